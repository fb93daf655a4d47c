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
}
