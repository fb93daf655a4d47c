/*
 * Tests aspect finding within one chart and between two charts, aspect pattern counts among points
 * placed at fixed longitudes, and reading and writing aspect set files. Charts come from
 * TestCharts, and IndexOf turns a ChartPoint into the index the aspect grids use.
 */
using RalreVia.Common;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;

namespace RalreVia.Tests;

public class AspectTests
{
    /// <summary>
    /// Matches only plain points (CP_Point) whose pointID1 is the ChartPoint, and gives -1 when the
    /// chart has no such point.
    /// </summary>
    private static int IndexOf(CalculatedChart chart, ChartPoint point) =>
        chart.chartPoints.points.FindIndex(p => p.pointType == TChartPointType.CP_Point && p.pointID1 == (int)point);

    /// <summary>
    /// Computes the Greenwich chart for 21 January 2000 at the given hour and 40 minutes, then
    /// returns the Sun–Moon entry of its aspect grid.
    /// </summary>
    private static TFoundAspectWithPoints SunMoon(int hour)
    {
        var chart = TestCharts.Calculate(TestCharts.Chart("Greenwich", 2000, 1, 21, hour, 40, 51.48, 0));
        var found = chart.aspectInfoGrid.foundAspectExForPointIndex1(IndexOf(chart, ChartPoint.Sun), IndexOf(chart, ChartPoint.Moon));
        // range180 folds the difference into ±180, so the absolute value is the separation from 0
        // to 180.
        double separation = Math.Abs(AngleMath.range180(TestCharts.Longitude(chart, ChartPoint.Moon) - TestCharts.Longitude(chart, ChartPoint.Sun)));
        // The orb is the distance from an exact 180°, so this check holds only when the aspect
        // found is the opposition.
        Assert.Equal(180 - separation, Math.Abs(found.orbDegs), 3);
        return found;
    }

    [Fact]
    public void FullMoonIsAnOppositionApplyingBeforeAndSeparatingAfter()
    {
        // At 04:40 the orb is under 0.1° and still applying; by 10:40 the Moon has passed
        // exactness, so the same opposition separates.
        var atFullMoon = SunMoon(4);
        Assert.True(atFullMoon.anAspectWasFound);
        Assert.Equal(TAspectID.Opposition, atFullMoon.aspectID);
        Assert.True(Math.Abs(atFullMoon.orbDegs) < 0.1);
        Assert.True(atFullMoon.isApplying);

        var later = SunMoon(10);
        Assert.Equal(TAspectID.Opposition, later.aspectID);
        Assert.False(later.isApplying);
    }

    [Fact]
    public void SynastryGridFindsAspectsBetweenTwoCharts()
    {
        var natal = TestCharts.Calculate(TestCharts.Chart("Greenwich", 2000, 1, 1, 12, 0, 51.48, 0));
        var sixMonthsOn = TestCharts.Calculate(TestCharts.Chart("Greenwich", 2000, 7, 2, 12, 0, 51.48, 0));
        var grid = new CalculatedSynastryGrid();
        grid.calculateAspects(Aspects.shared.defaultAspectSet, sixMonthsOn, natal, 999f, true);
        var sunToSun = grid.aspectInfoGridLongitude.foundAspectForPointIndex1(IndexOf(sixMonthsOn, ChartPoint.Sun), IndexOf(natal, ChartPoint.Sun));
        Assert.True(sunToSun.anAspectWasFound);
        Assert.Equal(TAspectID.Opposition, sunToSun.aspectID);
    }

    /// <summary>How often the pattern stands among points fixed at the given longitudes, with the given aspect set.</summary>
    private static int PatternsFor(string abbr, TAspectSet set, params double[] positions)
    {
        // Each longitude becomes a fixed-position point, so the aspects depend only on the numbers
        // given, and the pattern search runs over the resulting grid.
        var points = new TChartPoints();
        points.addPointDefinitions(positions.Select(TChartPointDefinition.AsFixedPos));
        var chart = new CalculatedChart();
        chart.calculateChart(TestCharts.Chart("Greenwich", 2000, 1, 1, 12, 0, 51.48, 0), AppDefaults.shared.defPlanetOptions, points, set);
        // The null-forgiving operator assumes that the abbreviation names a known pattern
        // definition.
        return new AspectPatternSearch(AspectPatternCollection.aspectPatternDefinitionByAbbr(abbr)!, chart.aspectInfoGrid,
            chart.chartPoints).patternInstances.Count;
    }

    [Fact]
    public void GrandTrineNeedsThreePointsInTrine()
    {
        // 131−10 = 121, 248−131 = 117 and 10+360−248 = 122, so all three pairs are trines within a
        // few degrees. Moving 248 to 200 leaves 10 and 200 at 170° apart and 131 and 200 at 69°,
        // so no trine triangle remains.
        Assert.Equal(1, PatternsFor("GTr", Aspects.shared.defaultAspectSet, 10, 131, 248));
        Assert.Equal(0, PatternsFor("GTr", Aspects.shared.defaultAspectSet, 10, 131, 200));
    }

    [Fact]
    public void KeyPatternsAreFoundWhereTheirPointsStand()
    {
        // The minor aspects' set, with its quincunx and semisextile on, plus the standard set's trine, square and sextile.
        var set = Aspects.shared.aspectSetForFilename("MinorsOnly.asp").Clone();
        set.AspectRecs.AddRange(Aspects.shared.standardAspectSet.Clone().AspectRecs
            .Where(a => a.AspectID is TAspectID.Trine or TAspectID.Square or TAspectID.Sextile));
        foreach (var a in set.AspectRecs.Where(a => a.AspectID is TAspectID.Quincunx or TAspectID.Semisextile))
            a.setIsOn(true);
        // Pairs are 10–160 at 150°, 160–250 at 90°, 250–280 at 30°, 280–10 at 90°, 10–250 at 120°
        // and 160–280 at 120°.
        Assert.Equal(1, PatternsFor("SqK", set, 10, 160, 250, 280));
        // Pairs are 10–160 at 150°, 10–220 at 150°, 160–310 at 150°, 160–220 at 60°, 220–310 at
        // 90° and 310–10 at 60°.
        Assert.Equal(1, PatternsFor("DYd", set, 10, 160, 220, 310));
    }

    [Fact]
    public void AspectSetFilesRoundTripAndTruncatedFilesAreRefused()
    {
        var set = Aspects.shared.aspectSetForFilename("MinorsOnly.asp");
        Assert.Equal("MinorsOnly.asp", set.filename);
        Assert.Contains(set.AspectRecs, a => a.AspectID == TAspectID.Quintile && a.IsOn);
        // A non-default option is set so that the round trip shows the option is written and read
        // back.
        set.setOptions(AspectOptionsAG.AspectOptionsAG_MoietiesBySign);

        // The file goes into the settings root folder and stays there after the test.
        string path = Path.Combine(SettingsPaths.Root, "RoundTrip.asp");
        File.WriteAllBytes(path, set.toData());
        var read = TAspectSet.FromFile(path)!;
        Assert.Equal(set, read);
        Assert.Equal(AspectOptionsAG.AspectOptionsAG_MoietiesBySign, read.aspectOptions);
        Assert.NotEqual(Aspects.shared.standardAspectSet, read);

        // Dropping the last 10 bytes must make FromFile return null rather than a partly read set.
        File.WriteAllBytes(path, set.toData()[..^10]);
        Assert.Null(TAspectSet.FromFile(path));
    }
}
