/*
 * Checks chart calculation against reference values: tropical and sidereal positions, Sun
 * coordinates that do not depend on the zodiac, age harmonic charts, the chart type label,
 * progressed RAMC methods, and lunar returns under a user-defined zodiac. Charts are built and
 * calculated through TestCharts.
 */
using RalreVia.Common;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Planets;
using RalreVia.SwissEph;

namespace RalreVia.Tests;

public class ChartCalculationTests
{
    [Fact]
    public void ChartGivesTheSwetestPositions()
    {
        // swetest -b15.7.1990 -ut14:30 -p01 -house-0.1166667,51.5,P
        var chart = TestCharts.Calculate(TestCharts.Chart("London", 1990, 7, 15, 14, 30, 51.5, -0.1166667));
        // Precision 2 allows the computed longitudes to differ from swetest's by up to about
        // 0.005°.
        Assert.Equal(112.8455, TestCharts.Longitude(chart, ChartPoint.Sun), 2);
        Assert.Equal(24.7209, TestCharts.Longitude(chart, ChartPoint.Moon), 2);
        Assert.Equal(222.4845, TestCharts.Longitude(chart, ChartPoint.Ascendant), 2);
        Assert.Equal(148.4092, TestCharts.Longitude(chart, ChartPoint.Midheaven), 2);
    }

    [Fact]
    public void SiderealChartsGiveTheSwetestPositions()
    {
        // libswe, as swetest -b15.7.1990 -ut14:30 -p0 -house-0.1166667,51.5,P -sid1 (Lahiri) and -sid2 (De Luce) give them;
        // the Sun's right ascension and declination don't depend on the zodiac (SEFLG_EQUATORIAL): 114.66449, 21.50709.
        var chart = TestCharts.Chart("London", 1990, 7, 15, 14, 30, 51.5, -0.1166667);
        // The same chart is recalculated for each zodiac; only the stored zodiac byte changes
        // between the two passes.
        foreach (var (zodiac, sun, asc) in new[] { (TZodiacType.zodLahiri, 89.11676, 198.75577), (TZodiacType.zodDeLuce, 85.15810, 194.79711) })
        {
            chart.StoredChart.Zodiac = (byte)zodiac;
            var calculated = TestCharts.Calculate(chart);
            Assert.Equal(sun, TestCharts.Longitude(calculated, ChartPoint.Sun), 0.0002);
            Assert.Equal(asc, TestCharts.Longitude(calculated, ChartPoint.Ascendant), 0.0002);
            var equatorial = calculated.chartPoints.points.First(p => p.pointID1 == (int)ChartPoint.Sun).positionEquatorial;
            Assert.Equal(114.66449, equatorial.RA, 0.0002);
            Assert.Equal(21.50709, equatorial.Declination, 0.0002);
        }
    }

    [Fact]
    public void StoredChartMethodsAreHonoured()
    {
        // An age harmonic 30 years on: harmonic = the age, 10958 days / 365.24219907 = 30.00201 years.
        var chart = TestCharts.Chart("London", 2020, 7, 15, 14, 30, 51.5, -0.1166667);
        // The harmonic chart takes its age from BaseDetails, so the 1990 event set here is what
        // makes the age 30 years.
        chart.StoredChart.BaseDetails = TestCharts.Chart("London", 1990, 7, 15, 14, 30, 51.5, -0.1166667).StoredChart.EventDetails;
        (chart.StoredChart.ChartType, chart.StoredChart.ChartMethod) = (SFChartType.ctHarmonic, SFChartMethod.cmAge);
        var harmonic = TestCharts.Calculate(chart).chartPoints.points.First(p => p.pointID1 == (int)ChartPoint.Sun);
        // The natal Sun at 112.84553° times 30.00201 gives 3385.593°, and mod 360 this is
        // 145.593°.
        Assert.Equal(AngleMath.mod360(112.84553 * 10958 / 365.24219907), harmonic.positionCelestial.longitude, 0.01);

        (chart.StoredChart.ChartType, chart.StoredChart.ChartMethod) = (SFChartType.ctArcDirected, SFChartMethod.cmProfectedMonthly);
        // With cmProfectedMonthly, the abbreviation reads "Profected" even though the chart type
        // is arc directed.
        Assert.Equal("Profected", chart.StoredChart.chartTypeAbbr);
    }

    [Fact]
    public void ProgressedAnglesMoveByTheirMethod()
    {
        // The Naibod rate is the Sun's mean motion, 0.985647° a year; a place 10° west of the radix place puts the RAMC 10° back,
        // by right ascension as by longitude.
        Assert.Equal(10 + 100 * 0.985647, TChartPoints.ProgressedRAMC(ProgAngType.ProgAng_NaibodRA, 23.44, 51.5, 100, 0, 10, 0, 0, 0, 0, 0, 0), 3);
        foreach (var method in new[] { ProgAngType.ProgAng_NaibodRA, ProgAngType.ProgAng_NaibodLong })
            Assert.Equal(90, TChartPoints.ProgressedRAMC(method, 23.44, 51.5, 0, 10, 100, 0, 0, 0, 0, 0, 0), 3);

        // Mean quotidian: thirty years on, the RAMC is the sidereal time of the day thirty days after birth, at the birth place.
        var natal = TestCharts.Calculate(TestCharts.Chart("London", 1990, 7, 15, 14, 30, 51.5, -0.1166667));
        // The progressed set copies the natal place, options and point definitions, so only the
        // dynamic time and method differ from the natal chart.
        var progressed = new TChartPoints();
        progressed.setPlace(natal.chart.StoredChart.EventDetails.Place);
        progressed.calcOptions = natal.options;
        progressed.addPointDefinitions(natal.chartPoints.points);
        double jdNatal = natal.chartPoints.calcParameters.JDUTCalc;
        // Thirty tropical years after birth, with mean quotidian angles, the RAMC is read from
        // that progressed time.
        progressed.setJDUTDynamic(jdNatal + 30 * 365.24219907,
            new TDynType { dynamicType = TDynamicType.Dyn_Progs, progAngType = ProgAngType.ProgAng_MeanQuotidian }, natal.chartPoints);
        // swe_sidtime gives Greenwich sidereal time in hours; × 15 turns it into degrees, and
        // adding the east longitude (−0.1166667 for 0.1166667° W) moves it to London.
        Assert.Equal(AngleMath.mod360(Swe.swe_sidtime(jdNatal + 30) * 15 - 0.1166667), progressed.calcParameters.RAMCEvent, 3);
    }

    [Fact]
    public void UserDefinedZodiacLunarReturnUsesTheUserSVP()
    {
        var natal = TestCharts.Calculate(TestCharts.Chart("London", 1990, 7, 15, 14, 30, 51.5, -0.1166667));
        var from = TestCharts.Chart("From", 2020, 1, 1, 0, 0, 51.5, -0.1166667).StoredChart.EventDetails;
        var options = natal.options;
        options.Zodiac = TZodiacType.zodFaganBradley;
        // The Fagan–Bradley result is the reference that the user-defined zodiac must reproduce.
        var fagan = TChartPoints.calcLunarReturnForChart(natal.chart, options, from, ReturnCycleType.ReturnCycle_Next);
        options.Zodiac = TZodiacType.zodUserDefined;
        // Setting the user SVP to Fagan–Bradley's value should make the two zodiacs the same, so
        // the return positions agree to one decimal place.
        options.UserSVP1900 = PointTables.ZodiacSVPFor(TZodiacType.zodFaganBradley);
        var user = TChartPoints.calcLunarReturnForChart(natal.chart, options, from, ReturnCycleType.ReturnCycle_Next);
        Assert.Equal(fagan.xxCelestial[0], user.xxCelestial[0], 1);
    }
}
