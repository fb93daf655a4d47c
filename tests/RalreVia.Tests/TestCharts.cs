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
    /// <summary>Every test's settings go to a fresh folder, never the user's.</summary>
    [ModuleInitializer]
    internal static void UseTestSettingsFolder() =>
        SettingsPaths.Root = Directory.CreateTempSubdirectory("ralrevia-tests").FullName;

    /// <summary>A natal chart for a UT moment; longitude in degrees east.</summary>
    public static TSF6Chart Chart(string name, int year, int month, int day, int hour, int minute, double latitude, double longitudeEast)
    {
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
        var options = AppDefaults.shared.defPlanetOptions;
        var record = chart.StoredChart;
        options.Coords = (ChartCoords)record.Coords;
        options.Zodiac = (TZodiacType)record.Zodiac;
        options.HSystem = (THouseSystem)record.HouseSystem;
        var points = new TChartPoints();
        points.addPointDefinitions(TChartPointSets.shared.pointsDefaultForChartMethod(chart.getChartTypeMethod()));
        var calculated = new CalculatedChart();
        calculated.calculateChart(chart, options, points, aspectSet ?? Aspects.shared.defaultAspectSet);
        return calculated;
    }

    public static double Longitude(CalculatedChart chart, ChartPoint point) =>
        chart.chartPoints.basicPointPositions.position[(int)point].celestial.longitude;
}
