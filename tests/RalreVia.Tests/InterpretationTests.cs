using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartInterps;
using RalreVia.Common.Settings;

namespace RalreVia.Tests;

public class InterpretationTests
{
    private static ReportEntry SunInSign(InterpsWithUserEdits interps, CalculatedChart chart)
    {
        var chartInterps = new ChartInterps(interps, new InterpsWithUserEdits(AppContext.BaseDirectory, interps.userFilesPath));
        chartInterps.setChartWithRadix(chart, chart, Aspects.shared.defaultAspectSet);
        var planets = chartInterps.report.sections.Single(s => s.title == "Planets And Aspects");
        return planets.sections.First(s => s.title == "the Sun").sections.First(s => s.title.StartsWith("the Sun in "));
    }

    [Fact]
    public void ChartInterpsGiveTheShippedTextAndAUsersEditReplacesIt()
    {
        string userFolder = Path.Combine(SettingsPaths.Root, "Interpretations");
        var chart = TestCharts.Calculate(TestCharts.Chart("London", 1990, 7, 15, 14, 30, 51.5, -0.1166667));

        var interps = new InterpsWithUserEdits(AppContext.BaseDirectory, userFolder);
        var sunInCancer = SunInSign(interps, chart);
        Assert.Equal("the Sun in Cancer", sunInCancer.title);
        Assert.StartsWith("With the Sun in Cancer you are caring", sunInCancer.text);
        Assert.Equal("RalreVia Natal Interpretations", interps.title);

        Assert.True(interps.setInterpText(TInterpKey300.PointInSignDef, 3, 4, 0, "My own words on the Sun in Cancer."));
        Assert.True(interps.saveUserEditsToFileIfNecessary());

        var reopened = new InterpsWithUserEdits(AppContext.BaseDirectory, userFolder);
        Assert.Equal("My own words on the Sun in Cancer.", SunInSign(reopened, chart).text);
        var leo = new System.Text.StringBuilder();
        Assert.True(reopened.getInterpText(TInterpKey300.PointInSignDef, 3, 5, 0, leo));
        Assert.StartsWith("With the Sun in Leo", leo.ToString());
        Assert.False(reopened.lastLookupHasInterpsUser);
    }
}
