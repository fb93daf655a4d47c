using RalreVia.Common;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Planets;

namespace RalreVia.Tests;

public class ChartCalculationTests
{
    [Fact]
    public void ChartGivesTheSwetestPositions()
    {
        // swetest -b15.7.1990 -ut14:30 -p01 -house-0.1166667,51.5,P
        var chart = TestCharts.Calculate(TestCharts.Chart("London", 1990, 7, 15, 14, 30, 51.5, -0.1166667));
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
        chart.StoredChart.BaseDetails = TestCharts.Chart("London", 1990, 7, 15, 14, 30, 51.5, -0.1166667).StoredChart.EventDetails;
        (chart.StoredChart.ChartType, chart.StoredChart.ChartMethod) = (SFChartType.ctHarmonic, SFChartMethod.cmAge);
        var harmonic = TestCharts.Calculate(chart).chartPoints.points.First(p => p.pointID1 == (int)ChartPoint.Sun);
        Assert.Equal(AngleMath.mod360(112.84553 * 10958 / 365.24219907), harmonic.positionCelestial.longitude, 0.01);

        (chart.StoredChart.ChartType, chart.StoredChart.ChartMethod) = (SFChartType.ctArcDirected, SFChartMethod.cmProfectedMonthly);
        Assert.Equal("Profected", chart.StoredChart.chartTypeAbbr);
    }
}
