using RalreVia.Common;
using RalreVia.Common.ChartDignities;
using RalreVia.Common.Dignities;
using RalreVia.Common.Planets;

namespace RalreVia.Tests;

public class DignityTests
{
    private const int Sun = (int)ChartPoint.Sun, Jupiter = (int)ChartPoint.Jupiter;

    [Fact]
    public void SunIsRulerInLeoExaltedInAriesFallenInLibraInDetrimentInAquarius()
    {
        var rulerships = Dignities.essDig.rulerships;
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
        dignities.rulerships.triplicityIndex = 0;
        var fire = dignities.rulerships.triplicityDignities.triplicity;
        Assert.Equal((Sun, Jupiter), (fire.GetRuler(TTripSect.tripDay, TTripOrigin.trDorothean), fire.GetRuler(TTripSect.tripNight, TTripOrigin.trDorothean)));

        // 10° Leo: ruler Sun 5 + triplicity by day Sun 3 = 8 (term Venus, face Saturn): the Sun is its almuten by day;
        // by night the triplicity goes to Jupiter and the Sun keeps 5.
        var day = TestCharts.Calculate(TestCharts.Chart("Greenwich", 2000, 6, 21, 12, 0, 51.48, 0));
        var night = TestCharts.Calculate(TestCharts.Chart("Greenwich", 2000, 6, 21, 0, 0, 51.48, 0));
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

        var chart = TestCharts.Calculate(TestCharts.Chart("London", 1990, 7, 15, 14, 30, 51.5, -0.1166667));
        var results = ChartDignities.calcAlmuten(figuris, chart, dignities, -1).almutenPointResults;
        Assert.NotEmpty(results);
        Assert.InRange(results[0].almutenPointScore.point, Sun - 2, (int)ChartPoint.Saturn);
        Assert.Equal(results.Max(r => r.almutenPointScore.score), results[0].almutenPointScore.score);
    }

    [Fact]
    public void ProfectedSignAdvancesOneSignAYear()
    {
        var chart = TestCharts.Calculate(TestCharts.Chart("London", 1990, 7, 15, 14, 30, 51.5, -0.1166667));
        double asc = TestCharts.Longitude(chart, ChartPoint.Ascendant);
        var lists = ChartDignities.calcProfectionsForYearType(ProfectionYearType.ProfectionYear_Tropical, ProfectionMonthType.ProfectionMonth_OneTwelthYear,
            ProfectionDayType.ProfectionDay_OneTwelthMonth, ProfectionHouseType.ProfectionHouse_WholeSign, DateTime.UtcNow,
            new DateTime(2020, 12, 1), chart, asc);
        var years = lists.listByLevel[(int)ProfectionLevel.ProfectionLevel_Year];
        int age = 30;
        Assert.Equal((AngleMath.InSign(asc) - 1 + age) % 12, years.items[years.indexofCurrentItem].sign_0Based);
    }

    [Fact]
    public void ZodiacalReleasingFromCancerLastsTwentyFiveYearsAndSubPeriodsFollowTheSigns()
    {
        var chart = TestCharts.Calculate(TestCharts.Chart("London", 1990, 7, 15, 14, 30, 51.5, -0.1166667));
        var lists = ChartDignities.calcReleasingsforReleasingType((int)ZodiacalReleasingType.ZodiacalReleasing_Cancer, DateTime.UtcNow,
            new DateTime(1991, 1, 1), 0, chart);
        var first = lists.listByLevel[0].items;
        Assert.Equal((3, 25 * 360.0), (first[0].sign_0Based, first[0].durationDays));
        Assert.Equal((4, 19 * 360.0), (first[1].sign_0Based, first[1].durationDays));
        var sub = lists.listByLevel[1].items;
        Assert.Equal([3, 4, 5, 6], sub.Take(4).Select(i => i.sign_0Based));
        Assert.Equal(25 * 30.0, sub[0].durationDays);
        Assert.Equal(first[0].startDateTime, sub[0].startDateTime);
    }
}
