/*
 * Checks the dynamic-report engine against direct Swiss Ephemeris positions for one natal chart,
 * covering transits, secondary progressions, enter/leave orb points, the graphic ephemeris and the
 * calendar export. Most tests start from the same solar-return run: a point-return job is created,
 * set up on a DynamicRun, and then one of the run's methods is called. The results are read from
 * that run's event collections. The natal chart is calculated once and shared by all tests as a
 * static field.
 */
using System.Text;
using RalreVia.Common;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Dynamic;
using RalreVia.Common.Planets;
using RalreVia.SwissEph;

namespace RalreVia.Tests;

public class DynamicReportTests
{
    /// <summary>
    /// The time is 14:30 UT. Longitude is east-positive, so this place lies just west of Greenwich.
    /// </summary>
    private static readonly CalculatedChart Natal = TestCharts.Calculate(TestCharts.Chart("London", 1990, 7, 15, 14, 30, 51.5, -0.1166667));

    private static double SweLongitude(double jdUT, int sePlanet)
    {
        var xx = new double[6];
        // A negative return code marks a failed calculation. The first element of the array is the
        // ecliptic longitude.
        Assert.True(Swe.swe_calc_ut(jdUT, sePlanet, Swe.SEFLG_SPEED, xx, new StringBuilder(256)) >= 0);
        return xx[0];
    }

    /// <summary>The transiting Sun's returns to the natal Sun in the year from 2020-01-01, as the point-return command sets it up.</summary>
    private static DynamicRun SolarReturnRun()
    {
        var sun = Natal.chartPoints.points.First(p => p.pointType == TChartPointType.CP_Point && p.pointID1 == (int)ChartPoint.Sun);
        var from = TestCharts.Chart("From", 2020, 1, 1, 0, 0, 51.5, -0.1166667).StoredChart.EventDetails;
        // The job seeks the next return of the transiting Sun to the natal Sun's own longitude,
        // counted from midnight UT on 2020-01-01. The null-forgiving operator assumes the factory
        // returns a job for these inputs.
        var job = DynReportJob.createJobForPointReturn(Natal, sun, sun.positionCelestial.longitude, from, ReturnCycleType.ReturnCycle_Next, 1)!;
        var run = new DynamicRun(new DynamicRunSelfDelegate());
        run.setupWithJob(job, Natal, Natal.chart.StoredChart.EventDetails.Place);
        return run;
    }

    [Fact]
    public void TransitsFindTheSolarReturn()
    {
        var run = SolarReturnRun();
        run.runListing();
        Assert.Equal(DynamicRunStatus.DynamicRun_Complete, run.runStatus);
        var solarReturn = run.dynReportEvents.dynamicEvents.First();
        // The first event must be the exact conjunction, which is what a solar return is.
        Assert.Equal((TReportEvent.Hit_ExactAsp, TAspectID.Conjunction), (solarReturn.dynEventType, solarReturn.dynAspectID));
        Assert.Equal(new DateTime(2020, 7, 14), ETEventDetails.dateFromJDUT(solarReturn.julDayUT).Date);
        // Agreement to three decimal places means the Sun's longitude at the found moment matches
        // the natal Sun to within about 0.0005°.
        Assert.Equal(TestCharts.Longitude(Natal, ChartPoint.Sun), SweLongitude(solarReturn.julDayUT, Swe.SE_SUN), 3);

        // Searching forward from this run gives a single event, at the same moment as the
        // listing's return to five decimal places of a day.
        run.runSearchGoingForward(true);
        var next = Assert.Single(run.dynReportEvents.dynamicEvents);
        Assert.Equal(solarReturn.julDayUT, next.julDayUT, 5);
    }

    [Fact]
    public void ProgressionsGiveExactAspectsOfTheProgressedPlanets()
    {
        var runner = new DynamicRunSelfDelegate();
        bool finished = false;
        // The callback is expected to have run by the time runWithPreDefinedJobType returns, so
        // the flag is checked straight after the call.
        runner.runWithPreDefinedJobType(TPredefinedReportJobType.PRJ_Progs1Yr, Natal, () => finished = true);
        var run = runner.dynamicRun!;
        Assert.True(finished);
        Assert.Equal(DynamicRunStatus.DynamicRun_Complete, run.runStatus);
        var method = run.dynReportRun.dynReportJob.dynMethodSelections[0];
        // The one-year progressions job pairs progressed points with natal (radix) points.
        Assert.Equal((TDynamicType.Dyn_Progs, TDynamicType.Dyn_Radix), (method.dynTypeFrom.dynamicType, method.dynTypeTo.dynamicType));

        // Only points up to Pluto are kept, so that each has a Swiss Ephemeris body number in
        // PointSEEquiv.
        var planetEvents = run.dynReportEvents.dynamicEvents.Where(e => e.dynEventType == TReportEvent.Hit_ExactAsp
            && method.pointDefinitionsTo[e.dynPointID[1]].pointID1 <= (int)ChartPoint.Pluto).ToList();
        Assert.NotEmpty(planetEvents);
        double jdNatal = Natal.chartPoints.calcParameters.JDUTCalc;
        foreach (var e in planetEvents)
        {
            // Secondary progressions count one day after birth for each tropical year of
            // 365.24219907 days. For example, an event 36524.219907 days (100 years) after birth
            // gives a progressed moment 100 days after birth.
            double jdProgressed = jdNatal + (e.julDayUT - jdNatal) / 365.24219907;
            double progressed = SweLongitude(jdProgressed, PointTables.PointSEEquiv[method.pointDefinitionsFrom[e.dynPointID[0]].pointID1]);
            double natal = SweLongitude(jdNatal, PointTables.PointSEEquiv[method.pointDefinitionsTo[e.dynPointID[1]].pointID1]);
            // range180 folds the difference into ±180°. For example, 350° − 10° becomes −20°,
            // giving an absolute separation of 20°.
            double angle = Math.Abs(AngleMath.range180(progressed - natal));
            Assert.Equal(Aspects.shared.defaultAspectSet.aspectDefnForID(e.dynAspectID)!.Angle, angle, 1);
        }
    }

    [Fact]
    public void EnterLeavePointsAndOrbsLieOnTheirSideOfTheExactAspect()
    {
        // Separating transit orbs half the applying ones: the natal Sun's conjunction has its own enter and leave points each way.
        var set = Aspects.shared.standardAspectSet.Clone();
        // Only aspects that are switched on are changed, and only their separating orb for
        // transits to other planets.
        foreach (var a in set.AspectRecs.Where(a => a.IsOn))
            a.AspectDefn.Orb[TSFAspectDefn.OrbIndex(TAspMotion.AS_Separating, TAspPlanetType.AS_Other, TAspChartType.AS_Tran)] /= 2;
        var points = new SensitiveRadixPoints();
        points.setPointsFromChartPoints(Natal.chartPoints, set, TPositionCoordinate.PC_Long, new HashSet<TDynEvent> { TDynEvent.Evt_EnterLeave });
        // In zodiac order, a retrograde leave point and a direct enter point come before the exact
        // point, and a direct leave point and a retrograde enter point come after it.
        Assert.Equal([TEnterLeaveOrb.EL_LeaveRetro, TEnterLeaveOrb.EL_EnterDirect, TEnterLeaveOrb.EL_Exact, TEnterLeaveOrb.EL_LeaveDirect, TEnterLeaveOrb.EL_EnterRetro],
            points.sensitivePointsUnsorted.Where(p => p.RadixPointID == 0 && p.DynamicAspectID == TAspectID.Conjunction).Select(p => p.EnterLeave));

        // Half a degree before an exact conjunction at 0°, across the start of the zodiac.
        var angles = new TSensitiveAngles();
        angles.setOptions(Aspects.shared.defaultAspectSet, TAspChartType.AS_Tran, TAspPlanetType.AS_Other, true);
        // 359.5° is tested while moving direct against the exact conjunction's entry. The orb is
        // measured across 0°, so it comes out as −0.5 rather than 359.5.
        var found = angles.angleIsInOrb(359.5, true, angles.angles.FindIndex(a => a.aspectID == TAspectID.Conjunction && a.enterLeave == TEnterLeaveOrb.EL_Exact));
        Assert.Equal((-0.5, TAspMotion.AS_Applying), (Math.Round(found.orb, 6), found.aspMotion));
    }

    [Fact]
    public void GraphicEphemerisGivesThePointsDayByDay()
    {
        var run = SolarReturnRun();
        run.runGraphicEphemeris();
        var points = run.dynGEphemEvents.ephemEvents.Where(e => e.eventType == GEphemEventType.GEphemEvent_Point).ToList();
        // A year of daily Sun points gives more than 300 entries, spanning over 360 days.
        Assert.True(points.Count > 300);
        Assert.All(points.Take(20), p => Assert.Equal(SweLongitude(p.julDayUT, Swe.SE_SUN), p.positionValue, 3));
        Assert.True(points.Last().julDayUT > points.First().julDayUT + 360);
    }

    [Fact]
    public void CalendarExportHasOneEventPerExportableEvent()
    {
        var run = SolarReturnRun();
        run.runListing();
        var now = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Passing nowUtc fixes the moment against which events are judged exportable, so the
        // counts stay stable.
        var result = DynamicCalendarExportService.CreateICalendar(run, new DynamicCalendarExportOptions(), DynamicCalendarExportService.DefaultProductInfo, nowUtc: now);
        int count = DynamicCalendarExportService.CountExportableEvents(run, now);
        Assert.Equal(2, count);
        Assert.Equal(count, result.EventCount);
        // Splitting on the marker gives one more piece than there are VEVENT blocks.
        Assert.Equal(count, result.Text.Split("BEGIN:VEVENT").Length - 1);
        Assert.StartsWith("BEGIN:VCALENDAR", result.Text);
        // The solar return's start is written in UTC basic format: 20:44 on 2020-07-14.
        Assert.Contains("DTSTART:20200714T2044", result.Text);
        // Moving the reference moment to 2021-01-01 leaves only one exportable event in the same
        // listing.
        Assert.Equal(1, DynamicCalendarExportService.CountExportableEvents(run, new DateTime(2021, 1, 1, 0, 0, 0, DateTimeKind.Utc)));
    }
}
