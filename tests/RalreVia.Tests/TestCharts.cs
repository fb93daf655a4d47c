using System.Runtime.CompilerServices;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;

namespace RalreVia.Tests;

/// <summary>Charts made and calculated the way AppController.computeCalculatedChart does.</summary>
public static class TestCharts
{
    /// <summary>Every test's settings and data go to a fresh folder, never the user's: the per-user folders are pointed
    /// there before RalreVia.Common loads, since Common reads its settings root as it loads (the ephemeris path).</summary>
    [ModuleInitializer]
    internal static void UseTestSettingsFolder()
    {
        // A module initializer runs once, before any test code, so every test in the run shares
        // this one new folder.
        string folder = Directory.CreateTempSubdirectory("ralrevia-tests").FullName;
        // Both variables must be set before Common is loaded, because it reads its settings root
        // when it loads.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
    }

    /// <summary>A natal chart for a UT moment; longitude in degrees east.</summary>
    public static TSF6Chart Chart(string name, int year, int month, int day, int hour, int minute, double latitude, double longitudeEast)
    {
        // Longitude is negated for ETPlace, so London's -0.1166667 east is stored as 0.1166667.
        var place = new ETPlace(name, "", (float)-longitudeEast, (float)latitude);
        var details = new ETEventDetails(name, place, new ETDateTime(year, (byte)month, (byte)day, (byte)hour, (byte)minute, 0),
            new ETTimeZone("UT", 0), 0);
        var record = new SF5ChartRecord
        {
            ChartType = SFChartType.ctNatal,
            ChartMethod = SFChartMethod.cmNoMethod,
            EventDetails = details,
            EventType = SFEventType.EventType_Event,
            HouseSystem = (byte)THouseSystem.PlacidusHouses,
        };
        return new TSF6Chart(record);
    }

    public static CalculatedChart Calculate(TSF6Chart chart, TAspectSet? aspectSet = null)
    {
        // Starts from the saved defaults, but coordinates, zodiac and house system come from the
        // chart's record, so the chart's own settings win.
        var options = AppDefaults.shared.defPlanetOptions;
        var record = chart.StoredChart;
        options.Coords = (ChartCoords)record.Coords;
        options.Zodiac = (TZodiacType)record.Zodiac;
        options.HSystem = (THouseSystem)record.HouseSystem;
        var points = new TChartPoints();
        // The point set depends on the chart's type and method.
        points.addPointDefinitions(TChartPointSets.shared.pointsDefaultForChartMethod(chart.getChartTypeMethod()));
        var calculated = new CalculatedChart();
        calculated.calculateChart(chart, options, points, aspectSet ?? Aspects.shared.defaultAspectSet);
        return calculated;
    }

    public static double Longitude(CalculatedChart chart, ChartPoint point) =>
        chart.chartPoints.basicPointPositions.position[(int)point].celestial.longitude;
}
