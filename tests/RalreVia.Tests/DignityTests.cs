using RalreVia.Common;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartDignities;
using RalreVia.Common.Dignities;
using RalreVia.Common.Planets;
using RalreVia.Common.Reports;

namespace RalreVia.Tests;

public class DignityTests
{
    private const int Sun = (int)ChartPoint.Sun, Jupiter = (int)ChartPoint.Jupiter;

    [Fact]
    public void SunIsRulerInLeoExaltedInAriesFallenInLibraInDetrimentInAquarius()
    {
        var rulerships = Dignities.essDig.rulerships;
        // signIndex is 0-based (0 Aries, 4 Leo, 6 Libra, 10 Aquarius) and must be set before
        // signDigs is read.
        TSignDigs Sign(int sign0Based) { rulerships.signRulerShips.signIndex = sign0Based; return rulerships.signRulerShips.signDigs; }
        Assert.Equal(Sun, Sign(4).Ruler);
        Assert.Equal((Sun, 19), (Sign(0).Exalted, Sign(0).ExaltedDegree));
        Assert.Equal(Sun, Sign(6).Fall);
        Assert.Equal(Sun, Sign(10).Detriment);
        Assert.NotEqual(Sun, Sign(10).Ruler);
    }

    [Fact]
    public void FireTriplicityIsRuledByTheSunByDayAndJupiterByNight()
    {
        var dignities = Dignities.essDig;
        var essential = dignities.almutenDefinition!;
        Assert.Equal("Essential Dignities", essential.fullName);
        // Triplicity index 0 is fire.
        dignities.rulerships.triplicityIndex = 0;
        var fire = dignities.rulerships.triplicityDignities.triplicity;
        Assert.Equal((Sun, Jupiter), (fire.GetRuler(TTripSect.tripDay, TTripOrigin.trDorothean), fire.GetRuler(TTripSect.tripNight, TTripOrigin.trDorothean)));

        // 10° Leo: ruler Sun 5 + triplicity by day Sun 3 = 8 (term Venus, face Saturn): the Sun is its almuten by day;
        // by night the triplicity goes to Jupiter and the Sun keeps 5.
        var day = TestCharts.Calculate(TestCharts.Chart("Greenwich", 2000, 6, 21, 12, 0, 51.48, 0));
        var night = TestCharts.Calculate(TestCharts.Chart("Greenwich", 2000, 6, 21, 0, 0, 51.48, 0));
        // 130.0 is 10° Leo: 120 for the first four signs plus 10.
        var byDay = Assert.Single(ChartDignities.calcAlmuten(essential, day, dignities, 130.0).almutenPointResults).almutenPointScore;
        var byNight = Assert.Single(ChartDignities.calcAlmuten(essential, night, dignities, 130.0).almutenPointResults).almutenPointScore;
        Assert.Equal((Sun, 8), (byDay.point, byDay.score));
        Assert.Equal((Sun, 5), (byNight.point, byNight.score));
    }

    [Fact]
    public void AlmutenOfAChartIsTheHighestScoringPlanet()
    {
        var dignities = new Dignities();
        dignities.setAlmutenPredefinedListA();
        var figuris = dignities.almutenDefinitions.First(d => d.brief == "Almuten Figuris");
        Assert.Equal(["Asc", "Sun", "Mon", "PF", "SyzygyElevated"], figuris.summationPointNames());

        // By day, ruler 5, exaltation 4, triplicity 3, Egyptian term 2, face 1 at each place: Asc 12°29' Scorpio (Mars 5, Venus 3,
        // Mercury 2, Sun 1), Sun 22°51' Cancer (Moon 5, Jupiter 4, Venus 3, Jupiter 2, Moon 1), Moon 24°43' Aries (Mars 5, Sun 4,
        // Sun 3, Mars 2, Venus 1), Part of Fortune Asc + Moon - Sun = 14°22' Leo (Sun 5, Sun 3, Saturn 2, Jupiter 1), prenatal
        // full Moon 15°39' Cancer, the end nearer the MC (Moon 5, Jupiter 4, Venus 3, Mercury 2, Mercury 1).
        // Sun 1 + 4 + 3 + 5 + 3 = 16 comes first, then Mars 5 + 5 + 2 = 12.
        var chart = TestCharts.Calculate(TestCharts.Chart("London", 1990, 7, 15, 14, 30, 51.5, -0.1166667));
        // Results come highest score first, so the first two are the Sun and then Mars.
        var results = ChartDignities.calcAlmuten(figuris, chart, dignities, -1).almutenPointResults;
        Assert.Equal([(Sun, 16), ((int)ChartPoint.Mars, 12)], results.Take(2).Select(r => (r.almutenPointScore.point, r.almutenPointScore.score)));
    }

    [Fact]
    public void EssentialDignitiesReportScoresEachPlanetAtItsOwnPlace()
    {
        // A day chart, the shipped essdig.alm: ruler 5, exaltation 4, day triplicity 3, Egyptian term 2, face 1 (detriment, fall 0).
        // Sun 8°59' Leo: ruler + triplicity = 8; Moon 10°54' Sagittarius: face 1; Mercury 4°15' Virgo: ruler + exaltation + term = 11;
        // Venus 14°54' Cancer: triplicity 3; Mars 12°58' Taurus: 0; Jupiter 26°21' Cancer: exaltation 4 (the term is Saturn's
        // from 26°); Saturn 20°44' Capricorn: ruler 5. Sorted by score.
        var chart = TestCharts.Calculate(TestCharts.Chart("Greenwich", 1990, 8, 1, 12, 0, 51.48, 0));
        var report = new Report(ReportType.RT_EssDigList, [chart], chart, Aspects.shared.defaultAspectSet,
            ReportSortOrderBasic.RSOB_ByLongitude, ReportSortOrderAspects.RSOA_ByOrb, ReportSortOrderEssDig.RSOE_ByScore);
        // The rows are walked in report order, keeping point-detail rows for the planets up to
        // Saturn. almutenPointResults is indexed by point ID minus one.
        var scores = Enumerable.Range(0, report.numItems).Select(report.reportRowItemForRow)
            .Where(r => r.reportRowType == ReportRowType.RR_EssDigPointDetails)
            .Select(r => chart.chartPoints.points[r.itemId].pointID1).Where(p => p <= (int)ChartPoint.Saturn)
            .Select(p => ((ChartPoint)p, report.dignityResultsForSelChartId(0).almutenPointResults[p - 1].almutenPointScore.score));
        // The expected list is in descending score, as RSOE_ByScore sorts it.
        Assert.Equal([(ChartPoint.Mercury, 11), (ChartPoint.Sun, 8), (ChartPoint.Saturn, 5), (ChartPoint.Jupiter, 4), (ChartPoint.Venus, 3),
            (ChartPoint.Moon, 1), (ChartPoint.Mars, 0)], scores);
    }

    [Fact]
    public void ProfectedSignAdvancesOneSignAYear()
    {
        var chart = TestCharts.Calculate(TestCharts.Chart("London", 1990, 7, 15, 14, 30, 51.5, -0.1166667));
        double asc = TestCharts.Longitude(chart, ChartPoint.Ascendant);
        // The target date 2020-12-01 is 30 years after the 1990-07-15 birth.
        var lists = ChartDignities.calcProfectionsForYearType(ProfectionYearType.ProfectionYear_Tropical, ProfectionMonthType.ProfectionMonth_OneTwelthYear,
            ProfectionDayType.ProfectionDay_OneTwelthMonth, ProfectionHouseType.ProfectionHouse_WholeSign, DateTime.UtcNow,
            new DateTime(2020, 12, 1), chart, asc);
        var years = lists.listByLevel[(int)ProfectionLevel.ProfectionLevel_Year];
        int age = 30;
        // InSign is 1-based, so −1 makes it 0-based. The Ascendant at 222.48° is Scorpio (7), and
        // (7 + 30) % 12 = 1, which is Taurus.
        Assert.Equal((AngleMath.InSign(asc) - 1 + age) % 12, years.items[years.indexofCurrentItem].sign_0Based);
    }

    [Fact]
    public void ZodiacalReleasingFromCancerLastsTwentyFiveYearsAndSubPeriodsFollowTheSigns()
    {
        var chart = TestCharts.Calculate(TestCharts.Chart("London", 1990, 7, 15, 14, 30, 51.5, -0.1166667));
        var lists = ChartDignities.calcReleasingsforReleasingType((int)ZodiacalReleasingType.ZodiacalReleasing_Cancer, DateTime.UtcNow,
            new DateTime(1991, 1, 1), 0, chart);
        var first = lists.listByLevel[0].items;
        // Periods use 360-day years: Cancer 25 × 360 = 9000 days, and the next sign, Leo, 19 × 360
        // = 6840.
        Assert.Equal((3, 25 * 360.0), (first[0].sign_0Based, first[0].durationDays));
        Assert.Equal((4, 19 * 360.0), (first[1].sign_0Based, first[1].durationDays));
        var sub = lists.listByLevel[1].items;
        // Sub-periods start from the major period's own sign and follow the zodiac.
        Assert.Equal([3, 4, 5, 6], sub.Take(4).Select(i => i.sign_0Based));
        // A sub-period takes the major period's years as 30-day months: 25 × 30 = 750 days.
        Assert.Equal(25 * 30.0, sub[0].durationDays);
        Assert.Equal(first[0].startDateTime, sub[0].startDateTime);
    }
}
