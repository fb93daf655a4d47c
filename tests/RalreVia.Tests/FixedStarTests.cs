/*
 * Loads the shipped fixed-star lists and checks the Sun–Regulus conjunction in a chart for noon at
 * Greenwich on 22 August 2000, looked up in the star-aspect grid by star index and chart point
 * index. The second test removes the Sun from the shared set of aspected points and expects the
 * conjunction to vanish. It puts the set back in a finally block so later tests see it unchanged.
 */
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;

namespace RalreVia.Tests;

public class FixedStarTests
{
    [Fact]
    public void ShippedStarListsLoadAndTheSunConjoinsRegulusInLateAugust()
    {
        var bright = TFixedStarSet.createWithFilename(AppDefaults.DefaultStarListFileForParans);
        Assert.Equal("Bright stars", bright.name);
        Assert.Contains(bright.starDefinitions, s => s.name == "Sirius" && s.magnitude < -1);
        // Every star in the parans list is at magnitude 1.5 or brighter (a smaller magnitude means
        // a brighter star).
        Assert.All(bright.starDefinitions, s => Assert.True(s.magnitude <= 1.5));

        var ecliptic = TFixedStarSet.createWithFilename(AppDefaults.DefaultStarListFileForAspects);
        var chart = TestCharts.Calculate(TestCharts.Chart("Greenwich", 2000, 8, 22, 12, 0, 51.48, 0));
        var grid = ChartCalcs.aspectsWithStars(ecliptic, chart);
        int regulus = ecliptic.starDefinitions.FindIndex(s => s.name == "Regulus");
        int sun = chart.chartPoints.points.FindIndex(p => p.pointType == TChartPointType.CP_Point && p.pointID1 == (int)ChartPoint.Sun);
        // The grid is indexed by star index first and chart point index second.
        var found = grid.foundAspectForPointIndex1(regulus, sun);
        Assert.True(found.anAspectWasFound);
        Assert.Equal(TAspectID.Conjunction, found.aspectID);
        Assert.True(Math.Abs(found.orbDegs) < 1);
    }

    [Fact]
    public void APointLeftOutOfTheAspectedSetGetsNoAspects()
    {
        var ecliptic = TFixedStarSet.createWithFilename(AppDefaults.DefaultStarListFileForAspects);
        var chartFile = TestCharts.Chart("Greenwich", 2000, 8, 22, 12, 0, 51.48, 0);
        int regulus = ecliptic.starDefinitions.FindIndex(s => s.name == "Regulus");
        bool SunConjoinsRegulus()
        {
            // Both the chart and its star aspects are recomputed on each call, so the current
            // value of the shared aspected set is used.
            var chart = TestCharts.Calculate(chartFile);
            int sun = chart.chartPoints.points.FindIndex(p => p.pointType == TChartPointType.CP_Point && p.pointID1 == (int)ChartPoint.Sun);
            return ChartCalcs.aspectsWithStars(ecliptic, chart).foundAspectForPointIndex1(regulus, sun).anAspectWasFound;
        }

        var aspected = TChartPointSets.shared.pointsDefaultAspected;
        try
        {
            TChartPointSets.shared.pointsDefaultAspected = aspected.Where(p => !(p.pointType == TChartPointType.CP_Point && p.pointID1 == (int)ChartPoint.Sun)).ToList();
            Assert.False(SunConjoinsRegulus());
        }
        finally
        {
            // Restoring in finally keeps the shared set intact even if the assertion throws. The
            // last check then confirms the Sun is aspected again.
            TChartPointSets.shared.pointsDefaultAspected = aspected;
        }
        Assert.True(SunConjoinsRegulus());
    }
}
