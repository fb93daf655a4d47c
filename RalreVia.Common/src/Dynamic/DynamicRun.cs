/*
 * Generates dated chart events over a report time span by stepping moving ("dynamic") point
 * positions through Julian days and locating exact crossings between two samples. A setup method
 * turns a job and a radix chart into a DynReportRun. A run method then walks every method
 * selection of the job, choosing a dynamic-to-radix search when the target type is transits and a
 * dynamic-to-dynamic search otherwise. Each search keeps two alternating sample point sets plus a
 * scratch set, refines stations, aspect, cusp and parallel crossings by repeated interpolation,
 * and appends TDynamicEvent records to one shared list. Progress, abort polling and completion go
 * through the optional delegate, and dynMethodIndex stamps each event with the selection that
 * produced it.
 */
using System;
using System.Collections.Generic;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;

namespace RalreVia.Common.Dynamic
{
    /// <summary>
    /// Holds the run's state between calls: setup fills dynReportRun and reportLocation, and a run
    /// rebuilds dynReportEvents and dynGEphemEvents. runStatus goes from Unstarted (constructor and
    /// setup) through Running to Complete, unless an abort or an out-of-range ephemeris during
    /// stepping left Aborted or TerminatedEphemerisOutOfBounds, which the end of a run keeps.
    /// </summary>
    public class DynamicRun
    {
        /// <summary>
        /// One static lock for all instances. The bodies of calcDynToRadix and calcDynToDyn run
        /// under it, so across the process only one method selection's stepping search runs at a
        /// time, even when several DynamicRun objects are used on different threads. The rest of
        /// runWithGEphem, including the post-processing of events, runs outside the lock.
        /// </summary>
        private static readonly object DynamicRunLock = new();

        /// <summary>
        /// Built by setupWithJob; until then it is null and a run takes the no-job path. The search
        /// code reads its baseDynChart (place, options and base points for the moving side),
        /// radixPosChart (target positions, houses and eclipse houses), dynReportJob and
        /// useRadixChartForHouses.
        /// </summary>
        public DynReportRun dynReportRun { get; set; }
        /// <summary>
        /// Set from the place passed to setupWithJob, or from the app's default home place in the
        /// predefined-job setups; createEventListForLocation does not read it and takes its
        /// location as a parameter instead.
        /// </summary>
        public ETPlace reportLocation { get; private set; }
        /// <summary>
        /// Every method selection of one run appends to this single list. runWithGEphem records the
        /// list length before each selection so its house and sort-index post-processing only
        /// touches the events that selection added. Setup methods set it to null, and
        /// addDynamicEventWithOrb drops events while it is null.
        /// </summary>
        public DynamicReportEvents dynReportEvents { get; private set; }
        /// <summary>
        /// Non-null only in graphic-ephemeris runs. Besides collecting position samples, its
        /// presence is what getTimeStepDays receives as isGEphem, and when the calc methods receive
        /// it as ephemEvents they cap the step at one fiftieth of the duration.
        /// </summary>
        public DynamicGEphemEvents dynGEphemEvents { get; private set; }
        /// <summary>
        /// Set only at the end of a run: a fixed text when no job was set up, otherwise a count of
        /// all events in dynReportEvents across every selection of the run.
        /// </summary>
        public string lastRunMessage { get; private set; } = "";
        /// <summary>
        /// Optional. Every callback goes through a null-conditional call, and abortRun treats a
        /// missing delegate as not aborted, so a run without one always goes on to completion.
        /// </summary>
        public IDynamicRunProgressUpdateProtocol @delegate { get; set; }

        /// <summary>
        /// Index of the method selection being processed. addDynamicEventWithOrb copies it into
        /// each event's methodID and into the group key exlGroupID, and graphic-ephemeris samples
        /// carry it as methodID, so every record can be traced back to its selection.
        /// </summary>
        public int dynMethodIndex { get; private set; }

        /// <summary>
        /// isInSearchMode makes each calc loop stop after the first step that leaves any event in
        /// the list and, in the dyn-to-radix search, turns on the out-of-range check;
        /// isRunningBackward makes both calc methods step from the start JD towards start minus
        /// duration.
        /// </summary>
        public DynamicRunStatus runStatus { get; private set; }
        public bool isInSearchMode { get; private set; }
        public bool isRunningBackward { get; private set; }

        /// <summary>
        /// Only stores the delegate and marks the run Unstarted; a setup method has to be called
        /// before a run produces any events.
        /// </summary>
        public DynamicRun(IDynamicRunProgressUpdateProtocol aDelegate)
        {
            @delegate = aDelegate;
            runStatus = DynamicRunStatus.DynamicRun_Unstarted;
        }

        /// <summary>
        /// Picks the sampling step in days for one point list and one dynamic type. For transits,
        /// flags gathered from the points are tested in a fixed order, each later match overwriting
        /// h, so the finest applicable step wins: a list with one of IDs 2–7 and a midpoint ends at
        /// 2.5 days, and adding a house cusp ends at a quarter hour. Progressions and directions
        /// ignore the points and use per-type constants. The searches only see a speed sign change
        /// or crossing between adjacent samples, so this step bounds how short an episode can be
        /// and still be caught.
        /// </summary>
        private double getTimeStepDays(List<TChartPointDefinition> dynamicPointDefinitions, TDynType dynPrimary, bool isGEphem)
        {
            double h = 0.0;
            bool hasAngles = false;
            bool hasNodes = false;
            bool hasMoonOrLilith = false;
            bool hasInnerPlanets = false;
            bool hasMidPoints = false;
            // Starts at 100 and is only lowered by plain points, so a list with no CP_Point
            // entries keeps 100 and, for transits with no other flag set, gets Math.Round(80.0) =
            // 80 days.
            int minRetroDurationDays = 100;
            HashSet<int> basicPointIDs = new();
            foreach (TChartPointDefinition dynamicPointDefinition in dynamicPointDefinitions)
            {
                switch (dynamicPointDefinition.pointType)
                {
                    case TChartPointType.CP_Point:
                        basicPointIDs.Add(dynamicPointDefinition.pointID1);
                        // Each plain point lowers the minimum to its typical retrograde duration
                        // from PointTables; table values 40 and 120, for example, leave 40, which
                        // gives a transit step of Math.Round(32.0) = 32 days.
                        minRetroDurationDays = Math.Min(minRetroDurationDays, PointTables.BasicPointTypicalRetroDurationDays[dynamicPointDefinition.pointID1]);
                        break;
                    // A midpoint contributes both of its base points to the ID checks below and
                    // sets hasMidPoints, but its base points do not lower minRetroDurationDays.
                    case TChartPointType.CP_MidPoint:
                        basicPointIDs.Add(dynamicPointDefinition.pointID1);
                        basicPointIDs.Add(dynamicPointDefinition.pointID2);
                        hasMidPoints = true;
                        break;
                    // Parts and house cusps go straight to the finest transit step; point types
                    // not listed in this switch add nothing.
                    case TChartPointType.CP_Part:
                    case TChartPointType.CP_HouseCusp:
                        hasAngles = true;
                        break;
                }
            }

            // The HashSet means each base ID is tested once however many plain points or midpoints
            // use it; the ID ranges below only set the flags that the transit step rules read.
            foreach (int pointID in basicPointIDs)
            {
                if (pointID >= 22 && pointID <= 26)
                {
                    hasAngles = true;
                }

                if (pointID == 1 || pointID == 36)
                {
                    hasMoonOrLilith = true;
                }

                if (pointID is 20 or 21)
                {
                    hasNodes = true;
                }

                if (pointID >= 2 && pointID <= 7)
                {
                    hasInnerPlanets = true;
                }
            }

            // Only the primary dynamic type decides the step; for dyn-to-dyn searches calcDynToDyn
            // calls this once per side and keeps the smaller result.
            switch (dynPrimary.dynamicType)
            {
                case TDynamicType.Dyn_Transits:
                    h = 7.0;
                    // Guards the rounding below: a table value of zero or less leaves the 7-day
                    // default instead of giving a step of zero or below, which would keep
                    // jdutCurrent from advancing in the calc loops.
                    if (minRetroDurationDays > 0)
                    {
                        // A minimum of 30 days gives Math.Round(24.0) = 24; a minimum of 1 gives
                        // Math.Round(0.8) = 1.
                        h = Math.Round(minRetroDurationDays * 0.8);
                    }

                    // Midpoints set 7 days even when the retrograde-based value was smaller, for
                    // example 1; only the flags tested after this can lower it again.
                    if (hasMidPoints)
                    {
                        h = 7.0;
                    }

                    if (hasInnerPlanets)
                    {
                        h = 2.5;
                    }

                    // Node IDs only count when the app default planet options use the true node;
                    // otherwise the earlier step stands.
                    if (hasNodes && AppDefaults.shared.defPlanetOptions.UseTrueNode)
                    {
                        h = 1.0;
                    }

                    // IDs 1 or 36 give one day, or a quarter day while graphic ephemeris samples
                    // are collected, so plotted curves for these points get four samples a day.
                    if (hasMoonOrLilith)
                    {
                        h = 1.0;
                        if (isGEphem)
                        {
                            h = 0.25;
                        }
                    }

                    // Parts, house cusps and IDs 22–26 override everything else with 1/96 of a
                    // day, i.e. 15 minutes, so a single such point makes the whole transit search
                    // sample at that rate.
                    if (hasAngles)
                    {
                        h = 0.010416666666666666;
                    }

                    break;
                // Fixed steps per progression type; Prog_User divides a constant by progUserRate,
                // so doubling the rate halves the step, and a rate of zero yields positive
                // infinity, which the calc loops clamp to one step straight to the report end.
                case TDynamicType.Dyn_Progs:
                    switch (dynPrimary.progType)
                    {
                        case TProgType.Prog_Secondary:
                            h = 60.0;
                            break;
                        case TProgType.Prog_Tertiary:
                            h = 5.0;
                            break;
                        case TProgType.Prog_Minor:
                            h = 3.0;
                            break;
                        case TProgType.Prog_User:
                            h = 0.16427399999999999 / dynPrimary.progUserRate;
                            break;
                        default:
                            h = 60.0;
                            break;
                    }

                    // Mean-quotidian progressed angles use a sixth of the step: secondary 60 days
                    // becomes 10, tertiary 5 becomes about 0.83.
                    if (dynPrimary.progAngType == ProgAngType.ProgAng_MeanQuotidian)
                    {
                        h /= 6.0;
                    }

                    break;
                // Directions use 60 days, or 60 divided by the user rate for Dir_UserRate, e.g. a
                // rate of 1.5 gives 40 days.
                case TDynamicType.Dyn_Dirns:
                    h = ((dynPrimary.dirType == TDirType.Dir_UserRate)
                        ? (60.0 / dynPrimary.dirUserRate)
                        : 60.0);
                    break;
                // Any other dynamic type is sampled once a day.
                default:
                    h = 1.0;
                    break;
            }

            return h;
        }

        /// <summary>
        /// Prepares a job for running. It resets status and events, stores the place, fills the
        /// job's time span from the radix natal details when the job asks for the radix date, and
        /// recalculates the radix chart with dynOptions into a separate CalculatedChart placed at
        /// the given place. That recalculated chart becomes the base for the moving side, while
        /// radixChart stays the source of target positions; the new DynReportRun holds both.
        /// </summary>
        public void setupWithJob(DynReportJob job, CalculatedChart radixChart, TPlanetOptions dynOptions,
            ETPlace place)
        {
            runStatus = DynamicRunStatus.DynamicRun_Unstarted;
            dynReportEvents = null;
            reportLocation = (ETPlace)place.Clone();

            // Runs before DynReportRun is built, so the job it wraps already carries the natal
            // details in its time span.
            ApplyRadixDateIfNeeded(job, radixChart);

            CalculatedChart calculatedChart = new();
            // When the radix chart lacks its chart, points or aspect set, calculatedChart is left
            // as newly constructed and is still handed to DynReportRun.
            if (radixChart.chart != null && radixChart.chartPoints != null && radixChart.aspectSet != null)
            {
                calculatedChart.calculateChart(radixChart.chart, dynOptions, radixChart.chartPoints, radixChart.aspectSet);
                if (calculatedChart.chart != null)
                {
                    // Relocates the base chart to the report place; the calc methods pass this
                    // place to setPlace on every working TChartPoints they create during stepping.
                    calculatedChart.chart.StoredChart.EventDetails.Place.setFromPlace(place);
                }
            }

            dynReportRun = new DynReportRun(calculatedChart, radixChart, true, job);
        }

        /// <summary>
        /// Convenience overload that keeps the radix chart's own options for the recalculated base
        /// chart.
        /// </summary>
        public void setupWithJob(DynReportJob job, CalculatedChart radixChart, ETPlace place)
        {
            setupWithJob(job, radixChart, radixChart.options, place);
        }

        /// <summary>
        /// Builds a job from a predefined type and sets it up at the app's default home place.
        /// setupWithJob repeats the resets and the radix-date step with the same inputs, so the
        /// outcome matches calling it alone with this job.
        /// </summary>
        public void setupWithPreDefinedJobType(TPredefinedReportJobType jobType, CalculatedChart radixChart)
        {
            runStatus = DynamicRunStatus.DynamicRun_Unstarted;
            dynReportEvents = null;
            reportLocation = (ETPlace)AppDefaults.shared.defPlaceHome.Clone();
            DynReportJob job = DynReportJob.createJobWithPreDefinedType(jobType);
            ApplyRadixDateIfNeeded(job, radixChart);
            setupWithJob(job, radixChart, reportLocation);
        }

        /// <summary>
        /// Same flow as setupWithPreDefinedJobType for the second predefined enum, which
        /// DynReportJob.createJobWithPreDefinedType2 turns into a job.
        /// </summary>
        public void setupWithPreDefinedJobType2(TPredefinedReportJobType2 jobType, CalculatedChart radixChart)
        {
            runStatus = DynamicRunStatus.DynamicRun_Unstarted;
            dynReportEvents = null;
            reportLocation = (ETPlace)AppDefaults.shared.defPlaceHome.Clone();
            DynReportJob job = DynReportJob.createJobWithPreDefinedType2(jobType);
            ApplyRadixDateIfNeeded(job, radixChart);
            setupWithJob(job, radixChart, reportLocation);
        }

        /// <summary>
        /// Progress goes to the delegate as a method label, a status text and two floats, items to
        /// do and items done; the calc loops report days covered out of the duration.
        /// </summary>
        private void dynamicRunProgressUpdate(string methodName, string status, float itemsToDo, float itemsDone)
        {
            @delegate?.dynamicRunProgressUpdate(methodName, status, itemsToDo, itemsDone);
        }

        private void runFinished()
        {
            @delegate?.runFinished();
        }

        /// <summary>
        /// Polls the delegate for a stop request; a true answer sets runStatus to Aborted, which
        /// the end of runWithGEphem keeps instead of writing Complete. calcDynToRadix calls it once
        /// per step and returns at once, skipping its eclipse pass; calcDynToDyn breaks out of its
        /// loop and still runs the eclipse pass.
        /// </summary>
        private bool abortRun()
        {
            bool aborted = @delegate?.abortRun() ?? false;
            if (aborted)
            {
                runStatus = DynamicRunStatus.DynamicRun_Aborted;
            }

            return aborted;
        }

        /// <summary>
        /// Only marks the run as requested; nothing is computed until one of the run methods is
        /// called.
        /// </summary>
        public void request()
        {
            runStatus = DynamicRunStatus.DynamicRun_Requested;
        }

        /// <summary>
        /// Listing run: no graphic ephemeris samples, no search mode, stepping forward.
        /// </summary>
        public void runListing()
        {
            runWithGEphem(false, false, true);
        }

        /// <summary>
        /// Like a listing run but also collects position samples in dynGEphemEvents, which narrows
        /// the step for IDs 1 and 36 and caps the step at a fiftieth of the duration.
        /// </summary>
        public void runGraphicEphemeris()
        {
            runWithGEphem(true, false, true);
        }

        /// <summary>
        /// Search run in the given direction: stepping stops at the first step that leaves any
        /// event in the list, and in dyn-to-radix searches a point out of ephemeris range ends it
        /// with TerminatedEphemerisOutOfBounds.
        /// </summary>
        public void runSearchGoingForward(bool forward)
        {
            runWithGEphem(false, true, forward);
        }

        /// <summary>
        /// Runs every method selection of the job in order. For each it adjusts a working copy of
        /// the selection, computes the target positions of the "to" points on the radix chart, and
        /// dispatches to calcDynToRadix when the target type is transits or to calcDynToDyn
        /// otherwise; afterwards it fixes house numbers and sort indices of the events that
        /// selection added. Both direction flags are set first so the calc methods see them.
        /// </summary>
        private void runWithGEphem(bool gEphem, bool search, bool forward)
        {
            isInSearchMode = search;
            isRunningBackward = !forward;
            // With no job there is nothing to search: the method still reports start and end
            // progress, leaves fresh empty event containers, sets Complete and a message, and
            // calls runFinished so the delegate is told the run ended.
            if (dynReportRun?.dynReportJob == null)
            {
                runStatus = DynamicRunStatus.DynamicRun_Running;
                dynamicRunProgressUpdate("", "Starting", 1f, 0f);

                dynReportEvents = new DynamicReportEvents();
                dynGEphemEvents = gEphem ? new DynamicGEphemEvents() : null;

                dynamicRunProgressUpdate("", "Ending", 1f, 1f);
                runStatus = DynamicRunStatus.DynamicRun_Complete;
                lastRunMessage = "DynamicRun has not been set up with a job.";

                runFinished();
            }
            else
            {
                if (isInSearchMode)
                {
                    dynMethodIndex = 0;
                    while (dynMethodIndex < dynReportRun.dynReportJob.dynMethodSelections.Count)
                    {
                        DynMethodSelection dynMethodSel = dynReportRun.dynReportJob.dynMethodSelections[dynMethodIndex];
                        bool hasEnterLeave = dynMethodSel.dynEvents.Contains(TDynEvent.Evt_EnterLeave);
                        bool hasSignsAtStartEnd = dynMethodSel.dynEvents.Contains(TDynEvent.Evt_SignsAtStartEnd);
                        bool hasHousesAtStartEnd = dynMethodSel.dynEvents.Contains(TDynEvent.Evt_HousesAtStartEnd);
                        dynMethodIndex++;
                    }
                }

                runStatus = DynamicRunStatus.DynamicRun_Running;

                // The search starts from the time span's report start; a search whose time span
                // uses a specified date starts from the exact specified start instead.
                double reportStartJdutLocalTZ = dynReportRun.dynReportJob.timeSpan.getReportStartJDUTLocalTZ();
                if (isInSearchMode && dynReportRun.dynReportJob.timeSpan.baseDateType ==
                    TimeSpanBaseDateType.TimeSpanBaseDate_UseSpecifiedDate)
                {
                    reportStartJdutLocalTZ = dynReportRun.dynReportJob.timeSpan.getExactSpecifiedStartJDUT();
                }

                // The duration depends on the start JD passed in, so it is computed only after the
                // start has been chosen.
                double durationInDaysForStartJdut =
                    dynReportRun.dynReportJob.timeSpan.getDurationInDaysForStartJDUT(reportStartJdutLocalTZ);
                dynamicRunProgressUpdate("", "Starting", 1f, 0f);

                // Fresh containers per run, so events from an earlier run never carry over;
                // graphic samples are only collected when gEphem is set.
                dynReportEvents = new DynamicReportEvents();
                if (gEphem)
                {
                    dynGEphemEvents = new DynamicGEphemEvents();
                }
                else
                {
                    dynGEphemEvents = null;
                }

                dynMethodIndex = 0;
                while (dynMethodIndex < dynReportRun.dynReportJob.dynMethodSelections.Count)
                {
                    DynMethodSelection dynMethodSel = dynReportRun.dynReportJob.dynMethodSelections[dynMethodIndex];
                    // The edits below are made on the object Clone returns rather than on the
                    // job's list element read above, and the progression angle and day types are
                    // taken from the app default planet options whatever the selection held.
                    dynMethodSel = dynMethodSel.Clone();
                    // Each TDynType is read into a local, changed and assigned back, so the change
                    // reaches dynMethodSel whether TDynType is a struct or a class.
                    TDynType dynTypeFrom = dynMethodSel.dynTypeFrom;
                    dynTypeFrom.progAngType = AppDefaults.shared.defPlanetOptions.progAnglesType;
                    dynTypeFrom.progDayType = AppDefaults.shared.defPlanetOptions.progDayType;
                    dynMethodSel.dynTypeFrom = dynTypeFrom;
                    TDynType dynTypeTo = dynMethodSel.dynTypeTo;
                    dynTypeTo.progAngType = AppDefaults.shared.defPlanetOptions.progAnglesType;
                    dynTypeTo.progDayType = AppDefaults.shared.defPlanetOptions.progDayType;
                    dynMethodSel.dynTypeTo = dynTypeTo;
                    // Readable "from to" name used only as the progress label for this selection.
                    string methodName = DynMethodSelection.getDynTypeName(dynMethodSel.dynTypeFrom, false) + " to " +
                                         DynMethodSelection.getDynTypeName(dynMethodSel.dynTypeTo, false);
                    dynamicRunProgressUpdate(methodName, "", 1f, 0f);
                    // With a heliocentric base chart the "from" definitions are replaced by the
                    // heliocentric definitions a TChartPointSet derives from them; the "to" side
                    // follows the radix chart's coordinates instead, so the two sides can differ.
                    if (dynReportRun.baseDynChart?.options.Coords == ChartCoords.coordsHeliocentric)
                    {
                        TChartPointSet fromPointSet = new(dynMethodSel.pointDefinitionsFrom, "");
                        dynMethodSel.pointDefinitionsFrom = fromPointSet.pointDefinitionsHelio;
                    }

                    dynMethodSel.pointsFrom.addPointDefinitions(dynMethodSel.pointDefinitionsFrom);
                    // An empty target list falls back to the source list itself, so a selection
                    // with only "from" points compares those points with each other; the
                    // heliocentric swap below can then replace the list on the "to" side only.
                    if (dynMethodSel.pointDefinitionsTo.Count == 0)
                    {
                        dynMethodSel.pointDefinitionsTo = dynMethodSel.pointDefinitionsFrom;
                    }

                    if (dynReportRun.radixPosChart?.options.Coords == ChartCoords.coordsHeliocentric)
                    {
                        TChartPointSet toPointSet = new(dynMethodSel.pointDefinitionsTo, "");
                        dynMethodSel.pointDefinitionsTo = toPointSet.pointDefinitionsHelio;
                    }

                    dynMethodSel.pointsTo.addPointDefinitions(dynMethodSel.pointDefinitionsTo);
                    // Events before this index belong to earlier selections; the two loops after
                    // dispatch start here so each selection's events are processed once.
                    int firstEventIndex = dynReportEvents.dynamicEvents.Count;
                    // Target positions: the "to" points calculated once on the radix stored chart
                    // with the radix calcOptions. Dyn-to-radix searches aim at these fixed values,
                    // and dyn-to-dyn searches pass them as the base points used when refining
                    // stations and sign ingresses.
                    TChartPoints radixPoints = new();
                    radixPoints.addPointDefinitions(dynMethodSel.pointDefinitionsTo);
                    radixPoints.calculateChartPointsForStoredChart(dynReportRun.radixPosChart.chart.StoredChart,
                        dynReportRun.radixPosChart.chartPoints.calcOptions);

                    // Transit targets are fixed radix positions, so sensitive radix points are
                    // built once for the selection's main coordinate, and separately for
                    // declination and latitude when parallels in those coordinates are requested.
                    // Each entry pairs a longitude with a radix point or cusp, an aspect ID, an
                    // orb and an enter/leave kind.
                    if (dynMethodSel.dynTypeTo.dynamicType == TDynamicType.Dyn_Transits)
                    {
                        SensitiveRadixPoints sensitiveRadixPoints = new();
                        TPositionCoordinate positionCoordinateFromDynType =
                            DynMethodSelection.getPositionCoordinateFromDynType(dynMethodSel.dynTypeFrom);
                        sensitiveRadixPoints.setPointsFromChartPoints(radixPoints, dynMethodSel.aspectSet,
                            positionCoordinateFromDynType, dynMethodSel.dynEvents);
                        SensitiveRadixPoints sensitiveRadixPllDecs = null;
                        if (dynMethodSel.dynEvents.Contains(TDynEvent.Evt_ParallelsDec))
                        {
                            sensitiveRadixPllDecs = new SensitiveRadixPoints();
                            sensitiveRadixPllDecs.setPointsFromChartPoints(radixPoints, dynMethodSel.aspectSet,
                                TPositionCoordinate.PC_Decl, dynMethodSel.dynEvents);
                        }

                        SensitiveRadixPoints sensitiveRadixPllLats = null;
                        if (dynMethodSel.dynEvents.Contains(TDynEvent.Evt_ParallelsLat))
                        {
                            sensitiveRadixPllLats = new SensitiveRadixPoints();
                            sensitiveRadixPllLats.setPointsFromChartPoints(radixPoints, dynMethodSel.aspectSet,
                                TPositionCoordinate.PC_Lat, dynMethodSel.dynEvents);
                        }

                        calcDynToRadix(reportStartJdutLocalTZ, durationInDaysForStartJdut, radixPoints,
                            dynMethodSel.aspectSet, dynMethodSel.pointDefinitionsFrom, dynMethodSel.dynTypeFrom,
                            dynMethodSel.dynEvents, dynReportRun.dynReportJob.timeSpan, sensitiveRadixPoints,
                            sensitiveRadixPllLats, sensitiveRadixPllDecs, dynReportEvents, dynGEphemEvents);
                    }
                    else
                    {
                        // Dyn-to-dyn targets move, so aspects are found as crossings of the angle
                        // between two moving points; the aspect set's sensitive angles are created
                        // if missing and set up with transit chart type, AS_Other, and whether
                        // Evt_EnterLeave is requested.
                        if (dynMethodSel.aspectSet != null)
                        {
                            TAspectSet aspectSet = dynMethodSel.aspectSet;
                            if (aspectSet.sensitiveAngles == null)
                            {
                                aspectSet.sensitiveAngles = new TSensitiveAngles();
                            }

                            dynMethodSel.aspectSet.sensitiveAngles.setOptions(dynMethodSel.aspectSet,
                                TAspChartType.AS_Tran,
                                TAspPlanetType.AS_Other, dynMethodSel.dynEvents.Contains(TDynEvent.Evt_EnterLeave));
                        }

                        // fromToIdentical is true when DynMethodSelection.dynType accepts the two
                        // types and both lists hold the same points in the same order, or when the
                        // target list is empty. When true, pair loops start the target at the
                        // source index plus one, so points [A, B, C] give only (A,B), (A,C) and
                        // (B,C), with no self-pairs or mirrored duplicates, and peri/apo events
                        // are not searched twice.
                        bool fromToIdentical = true;
                        if (!DynMethodSelection.dynType(dynMethodSel.dynTypeFrom, dynMethodSel.dynTypeTo))
                        {
                            fromToIdentical = false;
                        }

                        if (fromToIdentical)
                        {
                            fromToIdentical = dynMethodSel.pointDefinitionsTo.Count == dynMethodSel.pointDefinitionsFrom.Count;
                        }
                        if (fromToIdentical)
                        {
                            for (int i = 0; i < dynMethodSel.pointDefinitionsFrom.Count; i++)
                            {
                                TChartPointDefinition chartPointDefinition = dynMethodSel.pointDefinitionsFrom[i];
                                if (!dynMethodSel.pointDefinitionsTo[i].isSamePoint(chartPointDefinition))
                                {
                                    fromToIdentical = false;
                                    break;
                                }
                            }
                        }

                        if (dynMethodSel.pointDefinitionsTo.Count == 0)
                        {
                            fromToIdentical = true;
                        }

                        calcDynToDyn(reportStartJdutLocalTZ, durationInDaysForStartJdut,
                            radixPoints, dynMethodSel.pointDefinitionsFrom, dynMethodSel.aspectSet, dynMethodSel.pointDefinitionsTo,
                            dynMethodSel.dynTypeFrom, dynMethodSel.dynTypeTo, fromToIdentical, dynMethodSel.dynEvents,
                            dynReportRun.dynReportJob.timeSpan, dynReportEvents, dynGEphemEvents);
                    }

                    // When the run uses the radix chart for houses, longitude events of this
                    // selection get both house numbers recomputed from the radix chart at their
                    // stored positions; a negative position, such as the −1 marker, gets house 0.
                    if (dynReportRun.useRadixChartForHouses)
                    {
                        for (int j = firstEventIndex; j < dynReportEvents.dynamicEvents.Count; j++)
                        {
                            TDynamicEvent dynEvent = dynReportEvents.dynamicEvents[j];
                            if (dynEvent.positionCoordinate == TPositionCoordinate.PC_Long)
                            {
                                for (int k = 0; k <= 1; k++)
                                {
                                    switch (dynEvent.dynEventType)
                                    {
                                        case TReportEvent.Hit_HouseIngress:
                                        case TReportEvent.Hit_HouseEgress:
                                            // This continue belongs to the enclosing k loop, so
                                            // house ingress and egress events keep the houses
                                            // their search assigned in both slots.
                                            continue;
                                    }

                                    dynEvent.houseP[k] = dynEvent.dynPos[k] >= 0.0
                                        ? dynReportRun.radixPosChart.chartPoints.isInHouse(dynEvent.dynPos[k])
                                        : 0;
                                }

                                // Written back because the event was read out of the list into a
                                // local; if TDynamicEvent is a struct, the new house numbers would
                                // otherwise be lost.
                                dynReportEvents.dynamicEvents[j] = dynEvent;
                            }
                        }
                    }

                    // Fills the two sort keys. Slot 0 ends up as the sortIndex of the source
                    // definition named by dynPointID[0], or 0 when that ID is not a valid index,
                    // such as −1. Slot 1 depends on the event: sign events use the sign number,
                    // house events the first house, aspect and in-orb events the target
                    // definition's sortIndex when the ID is a valid index, and everything else the
                    // raw second ID.
                    for (int l = firstEventIndex; l < dynReportEvents.dynamicEvents.Count; l++)
                    {
                        TDynamicEvent dynEvent = dynReportEvents.dynamicEvents[l];
                        TChartPointDefinition eventPointDefinition = null;
                        if (dynEvent.dynPointID[0] >= 0 && dynEvent.dynPointID[0] < dynMethodSel.pointDefinitionsFrom.Count)
                        {
                            eventPointDefinition = dynMethodSel.pointDefinitionsFrom[dynEvent.dynPointID[0]];
                        }
                        else
                        {
                            dynEvent.dynPointSortIndex[0] = dynEvent.dynPointID[0];
                        }

                        dynEvent.dynPointSortIndex[0] = eventPointDefinition?.sortIndex ?? 0;
                        switch (dynEvent.dynEventType)
                        {
                            case TReportEvent.Hit_SignIngress:
                            case TReportEvent.Hit_SignEgress:
                            case TReportEvent.Hit_SignAtStart:
                            case TReportEvent.Hit_SignAtEnd:
                                dynEvent.dynPointSortIndex[1] = dynEvent.dynPointID[1];
                                break;
                            case TReportEvent.Hit_HouseIngress:
                            case TReportEvent.Hit_HouseEgress:
                            case TReportEvent.Hit_HouseAtStart:
                            case TReportEvent.Hit_HouseAtEnd:
                                dynEvent.dynPointSortIndex[1] = dynEvent.houseP[0];
                                break;
                            case TReportEvent.Hit_ExactAsp:
                            case TReportEvent.Hit_EnterAsp:
                            case TReportEvent.Hit_LeaveAsp:
                            case TReportEvent.Hit_InOrbAtStart:
                            case TReportEvent.Hit_InOrbAtEnd:
                                if (dynEvent.dynPointID[1] >= 0 && dynEvent.dynPointID[1] < dynMethodSel.pointDefinitionsTo.Count)
                                {
                                    eventPointDefinition = dynMethodSel.pointDefinitionsTo[dynEvent.dynPointID[1]];
                                    dynEvent.dynPointSortIndex[1] = eventPointDefinition.sortIndex;
                                }
                                else
                                {
                                    dynEvent.dynPointSortIndex[1] = dynEvent.dynPointID[1];
                                }

                                break;
                            default:
                                dynEvent.dynPointSortIndex[1] = dynEvent.dynPointID[1];
                                break;
                        }

                        dynReportEvents.dynamicEvents[l] = dynEvent;
                    }

                    dynMethodIndex++;
                }

                // Complete is only set when neither an abort nor an out-of-range ephemeris changed
                // the status during stepping.
                dynamicRunProgressUpdate("", "Ending", 1f, 1f);
                if (runStatus != DynamicRunStatus.DynamicRun_Aborted &&
                    runStatus != DynamicRunStatus.DynamicRun_TerminatedEphemerisOutOfBounds)
                {
                    runStatus = DynamicRunStatus.DynamicRun_Complete;
                }
                // The count covers every event in the list, from all selections of this run.
                lastRunMessage = $"Dynamic run completed with {dynReportEvents.dynamicEvents.Count} event(s).";

                runFinished();
            }
        }

        /// <summary>
        /// Recomputes every point in dynChartPoints for the given JD and dynamic type from the base
        /// points; all searches go through this call, and the refinement methods leave their
        /// scratch sets holding the positions at the JD they return.
        /// </summary>
        private void calcDynPoints(TDynType dynType, double jdutDyn, TChartPoints baseChartPoints,
            TChartPoints dynChartPoints)
        {
            dynChartPoints.setJDUTDynamic(jdutDyn, dynType, baseChartPoints);
        }

        /// <summary>
        /// Finds when the angle between two moving points stops changing, by false position on
        /// their relative speed. Each pass interpolates where speed reaches zero between the
        /// bracket ends (a linear fit through speed −0.2 at JD 100 and +0.3 at JD 101 crosses zero
        /// at 100.4), recomputes both points there, and replaces the bracket end whose speed has
        /// the same sign. It stops when two estimates differ by less than the tolerance; 0.0 means
        /// failure.
        /// </summary>
        private double exactDynStationaryAngleJD(TDynType dynTypeFrom, TDynType dynTypeTo, double jdut1, double jdut2,
            double speed1, double speed2, int pointFrom, int pointTo, TPositionCoordinate positionCoordinate,
            TChartPoints pointsFrom, TChartPoints pointsTo, TChartPoints dynamicChartPointsFromTemp,
            TChartPoints dynamicChartPointsToTemp)
        {
            // 1/864000 of a day, i.e. a tenth of a second.
            const double jdTolerance = 1.1574074074074074E-06;
            double stationJD;
            // Starts one day away from jdut1 so the convergence test cannot pass on the first
            // estimate.
            double previousJD = jdut1 - 1.0;
            while (true)
            {
                stationJD = AngleMath.LinearInterpY(speed1, jdut1, speed2, jdut2, 0.0);
                // NaN from the interpolation is reported as 0.0, which every caller treats as not
                // found.
                if (double.IsNaN(stationJD))
                {
                    stationJD = 0.0;
                    break;
                }

                calcDynPoints(dynTypeFrom, stationJD, pointsFrom, dynamicChartPointsFromTemp);
                calcDynPoints(dynTypeTo, stationJD, pointsTo, dynamicChartPointsToTemp);
                // The points are recomputed before this test, so even on the converging pass the
                // scratch sets match the JD that is returned.
                if (Math.Abs(stationJD - previousJD) < jdTolerance)
                {
                    break;
                }

                double relativeSpeed = dynamicChartPointsToTemp.points[pointTo].speedValue(positionCoordinate) -
                              dynamicChartPointsFromTemp.points[pointFrom].speedValue(positionCoordinate);
                // CopySign compares signs only; moving the end whose sign matches the new speed
                // keeps a sign change inside the bracket.
                if (Math.CopySign(1.0, relativeSpeed) == Math.CopySign(1.0, speed1))
                {
                    speed1 = relativeSpeed;
                    jdut1 = stationJD;
                }
                else
                {
                    speed2 = relativeSpeed;
                    jdut2 = stationJD;
                }

                previousJD = stationJD;
            }

            return stationJD;
        }

        /// <summary>
        /// Same false-position search as exactDynStationaryAngleJD but on one point's own speed in
        /// speedCoordinate, used for stations in longitude and turning points in radius; the
        /// scratch set ends at the returned JD.
        /// </summary>
        private double exactDynStationaryJD(TDynType dynPrimary, double jdut1, double jdut2, double speed1,
            double speed2, int point, TPositionCoordinate speedCoordinate, TChartPoints radixChartPoints,
            TChartPoints dynamicChartPointsTemp)
        {
            const double jdTolerance = 1.1574074074074074E-06;
            double stationJD;
            double previousJD = jdut1 - 1.0;
            while (true)
            {
                stationJD = AngleMath.LinearInterpY(speed1, jdut1, speed2, jdut2, 0.0);
                if (double.IsNaN(stationJD))
                {
                    stationJD = 0.0;
                    break;
                }

                calcDynPoints(dynPrimary, stationJD, radixChartPoints, dynamicChartPointsTemp);
                if (Math.Abs(stationJD - previousJD) < jdTolerance)
                {
                    break;
                }

                double speed = dynamicChartPointsTemp.points[point].speedValue(speedCoordinate);
                if (Math.CopySign(1.0, speed) == Math.CopySign(1.0, speed1))
                {
                    speed1 = speed;
                    jdut1 = stationJD;
                }
                else
                {
                    speed2 = speed;
                    jdut2 = stationJD;
                }

                previousJD = stationJD;
            }

            return stationJD;
        }

        /// <summary>
        /// Checks one point for a station between two samples. A circular coordinate that moved
        /// more than 90° is rejected. A speed sign change triggers the refinement; the event type
        /// then follows the speed sign at the later sample: 0 or more means it turned direct
        /// (Hit_Peri in radius), negative means it turned retrograde (Hit_Apo in radius). found is
        /// set on any sign change, even when the refinement returned 0.0.
        /// </summary>
        private TStationFoundInfo findStation(TPositionCoordinate positionCoordinate, TChartPoints radixPoints,
            TChartPoints points1, TChartPoints points2, int point, TDynType dynType, double jdut1, double jdut2,
            TChartPoints pointsTemp)
        {
            TStationFoundInfo result = default;
            result.found = false;
            result.xxCelestial = new double[6];
            // Stations are stored with a tiny nonzero speed whose sign carries the new direction,
            // rather than exactly zero.
            const double nominalStationSpeed = 1e-10;
            double pos1 = points1.points[point].positionValue(positionCoordinate);
            double speed1 = points1.points[point].speedValue(positionCoordinate);
            double pos2 = points2.points[point].positionValue(positionCoordinate);
            double speed2 = points2.points[point].speedValue(positionCoordinate);
            // Positions 359° and 1° give range180 of 2° and pass, while 10° to 200° gives −170°
            // and returns not found.
            if (PointTables.PositionCoordinateIsCircular[(int)positionCoordinate] &&
                Math.Abs(AngleMath.range180(pos2 - pos1)) > 90.0)
            {
                return result;
            }

            // Equal signs at both samples mean no station is seen in this step, however the speed
            // moved in between.
            if (Math.CopySign(1.0, speed1) != Math.CopySign(1.0, speed2))
            {
                result.finalJD = exactDynStationaryJD(dynType, jdut1, jdut2, speed1, speed2, point,
                    positionCoordinate, radixPoints, pointsTemp);
                if (result.finalJD != 0.0)
                {
                    // Position data are read from the scratch set, which the refinement left at
                    // finalJD.
                    double[] xxCelestial = new double[6];
                    pointsTemp.points[point].positionCelestial.asCArray(xxCelestial);
                    result.xxCelestial = xxCelestial;
                    result.thisPos = pointsTemp.points[point].positionValue(positionCoordinate);
                    // The later sample decides the new direction: speed 0 or above there means the
                    // point turned direct.
                    if (points2.points[point].speedValue(positionCoordinate) >= 0.0)
                    {
                        result.eventType = positionCoordinate == TPositionCoordinate.PC_Radius
                            ? TReportEvent.Hit_Peri
                            : TReportEvent.Hit_StationDirect;
                        result.stationSpeed = nominalStationSpeed;
                    }
                    else
                    {
                        result.eventType = positionCoordinate == TPositionCoordinate.PC_Radius
                            ? TReportEvent.Hit_Apo
                            : TReportEvent.Hit_StationRetro;
                        result.stationSpeed = 0.0 - nominalStationSpeed;
                    }
                }

                result.found = true;
            }

            return result;
        }

        /// <summary>
        /// Finds when the angle "to minus from" reaches requiredHitPos between jdut1 and jdut2, by
        /// false position on the offset from that target. Offsets are wrapped to ±180 so targets
        /// near 0°/360° work; offsets −2° at JD 100 and +3° at JD 101 give a first estimate of
        /// 100.4. posChange gives the direction of motion. The loop ends when the moved end shifted
        /// by less than the tolerance, or returns 0.0 when an estimate leaves the original
        /// interval.
        /// </summary>
        private double exactDynToDynHitJD(TPositionCoordinate positionCoordinate, TChartPoints fromPoints,
            TChartPoints toPoints, TDynType dynTypeFrom, TDynType dynTypeTo, double jdut1, double jdut2, double pos1,
            double pos2, double requiredHitPos, int pointFrom, int pointTo, TChartPoints dynamicChartPointsFromTemp,
            TChartPoints dynamicChartPointsToTemp)
        {
            const double jdTolerance = 1.1574074074074074E-06;
            const double notFoundJD = 0.0;
            double posChange = AngleMath.range180(pos2 - pos1);
            double[] bracketOffsets = new double[2];
            double[] bracketJDs = new double[2];
            bracketJDs[0] = jdut1;
            bracketJDs[1] = jdut2;
            bracketOffsets[0] = AngleMath.range180(pos1 - requiredHitPos);
            bracketOffsets[1] = AngleMath.range180(pos2 - requiredHitPos);
            double hitJD = notFoundJD;
            double hitOffset;
            // jdStep starts at 999 so the loop runs at least once.
            double jdStep = hitOffset = 999.0;
            while (jdStep > jdTolerance)
            {
                hitJD = bracketJDs[0] + ((bracketJDs[1] - bracketJDs[0]) * (-bracketOffsets[0] / (bracketOffsets[1] - bracketOffsets[0])));
                if (double.IsNaN(hitJD))
                {
                    hitJD = 0.0;
                    break;
                }

                calcDynPoints(dynTypeFrom, hitJD, fromPoints, dynamicChartPointsFromTemp);
                calcDynPoints(dynTypeTo, hitJD, toPoints, dynamicChartPointsToTemp);
                TChartPoint fromPoint = dynamicChartPointsFromTemp.points[pointFrom];
                TChartPoint toPoint = dynamicChartPointsToTemp.points[pointTo];
                hitOffset = AngleMath.range180(toPoint.positionValue(positionCoordinate) -
                                           fromPoint.positionValue(positionCoordinate) - requiredHitPos);
                // The XOR is true when the offset disagrees with the motion, i.e. the target is
                // not reached yet: posChange +5° with hitOffset −0.4° gives true ^ false, so the
                // lower end moves up to the estimate.
                if (posChange > 0.0 ^ hitOffset > 0.0)
                {
                    jdStep = Math.Abs(hitJD - bracketJDs[0]);
                    bracketJDs[0] = hitJD;
                    bracketOffsets[0] = hitOffset;
                }
                else
                {
                    jdStep = Math.Abs(hitJD - bracketJDs[1]);
                    bracketJDs[1] = hitJD;
                    bracketOffsets[1] = hitOffset;
                }

                // Estimates outside [jdut1, jdut2] mean the hit is not in this step; the calc
                // loops keep jdut1 below jdut2 in both run directions, which this test needs.
                if (hitJD >= jdut1 && hitJD <= jdut2)
                {
                    continue;
                }

                hitJD = 0.0;
                break;
            }

            return hitJD;
        }

        /// <summary>
        /// Same false-position search for one moving point against a fixed target position; the
        /// scratch set ends at the returned JD, and callers read speed and weight of the hit from
        /// it.
        /// </summary>
        private double exactDynToRadixHitJD(TPositionCoordinate positionCoordinate, TChartPoints radixPoints,
            TDynType dynPrimary, double jdut1, double jdut2, double pos1, double pos2, double requiredHitPos,
            int point, TChartPoints dynamicChartPointsTemp)
        {
            const double jdTolerance = 1.1574074074074074E-06;
            const double notFoundJD = 0.0;
            double posChange = AngleMath.range180(pos2 - pos1);
            double[] bracketOffsets = new double[2];
            double[] bracketJDs = new double[2];
            bracketJDs[0] = jdut1;
            bracketJDs[1] = jdut2;
            bracketOffsets[0] = AngleMath.range180(pos1 - requiredHitPos);
            bracketOffsets[1] = AngleMath.range180(pos2 - requiredHitPos);
            double hitJD = notFoundJD;
            double hitOffset;
            double jdStep = hitOffset = 999.0;
            while (jdStep > jdTolerance)
            {
                hitJD = bracketJDs[0] + ((bracketJDs[1] - bracketJDs[0]) * (-bracketOffsets[0] / (bracketOffsets[1] - bracketOffsets[0])));
                if (double.IsNaN(hitJD))
                {
                    hitJD = notFoundJD;
                    break;
                }

                calcDynPoints(dynPrimary, hitJD, radixPoints, dynamicChartPointsTemp);
                hitOffset = AngleMath.range180(
                    dynamicChartPointsTemp.points[point].positionValue(positionCoordinate) - requiredHitPos);
                if (posChange > 0.0 ^ hitOffset > 0.0)
                {
                    jdStep = Math.Abs(hitJD - bracketJDs[0]);
                    bracketJDs[0] = hitJD;
                    bracketOffsets[0] = hitOffset;
                }
                else
                {
                    jdStep = Math.Abs(hitJD - bracketJDs[1]);
                    bracketJDs[1] = hitJD;
                    bracketOffsets[1] = hitOffset;
                }

                if (hitJD >= jdut1 && hitJD <= jdut2)
                {
                    continue;
                }

                hitJD = notFoundJD;
                break;
            }

            return hitJD;
        }

        /// <summary>
        /// Builds one event and appends it to dynReportEvents. exlGroupID packs method, both point
        /// IDs and the aspect into one number: method 2, points 3 and 5, aspect 4 give 2000000 +
        /// 30000 + 500 + 4 = 2030504; the parts stay apart only while the point IDs and the aspect
        /// stay within 0–99. juldayUTExlGroupFirstItem starts as the event's own time.
        /// </summary>
        private void addDynamicEventWithOrb(TReportEvent dynEventType, int dynPointID1, int dynAspectID, int dynPointID2,
            double juldayUT, double dynPos1, double dynPos2, double dynSpeed1, double dynSpeed2, int houseP1,
            int houseP2, float weightP1, float weightP2, TPositionCoordinate positionCoordinate, double orb,
            TAspMotion aspMotion)
        {
            TDynamicEvent dynEvent = TDynamicEvent.CreateDefault();
            dynEvent.dynEventType = dynEventType;
            dynEvent.dynPointID[0] = dynPointID1;
            dynEvent.dynPointWeight[0] = weightP1;
            dynEvent.dynAspectID = (TAspectID)dynAspectID;
            dynEvent.dynPointID[1] = dynPointID2;
            dynEvent.dynPointWeight[1] = weightP2;
            dynEvent.julDayUT = juldayUT;
            dynEvent.dynPos[0] = dynPos1;
            dynEvent.dynSpeed[0] = dynSpeed1;
            dynEvent.houseP[0] = houseP1;
            dynEvent.dynPos[1] = dynPos2;
            dynEvent.dynSpeed[1] = dynSpeed2;
            dynEvent.houseP[1] = houseP2;
            dynEvent.positionCoordinate = positionCoordinate;
            dynEvent.orb = orb;
            dynEvent.aspMotion = aspMotion;
            dynEvent.methodID = dynMethodIndex;
            dynEvent.exlGroupID = dynMethodIndex * 1000000 + dynPointID1 * 10000 + dynPointID2 * 100 + dynAspectID;
            dynEvent.juldayUTExlGroupFirstItem = juldayUT;
            // The null-conditional drops the event when no list exists, as after a setup reset and
            // before a run.
            dynReportEvents?.dynamicEvents.Add(dynEvent);
        }

        /// <summary>
        /// Events without an orb: orb 0 and applying motion.
        /// </summary>
        private void addDynamicEvent(TReportEvent dynEventType, int dynPointID1, int dynAspectID, int dynPointID2,
            double juldayUT, double dynPos1, double dynPos2, double dynSpeed1, double dynSpeed2, int houseP1,
            int houseP2, float weightP1, float weightP2, TPositionCoordinate positionCoordinate)
        {
            addDynamicEventWithOrb(dynEventType, dynPointID1, dynAspectID, dynPointID2, juldayUT, dynPos1, dynPos2,
                dynSpeed1, dynSpeed2, houseP1, houseP2, weightP1, weightP2, positionCoordinate, 0.0,
                TAspMotion.AS_Applying);
        }

        /// <summary>
        /// Adds a sign-ingress event when a point's sign index differs between two positions. The
        /// crossed cusp belongs to the larger index unless the two differ by more than 6, meaning
        /// the move wrapped through 0°: 3→4 gives sign 4 at 90°, 12→1 gives sign 1 at 0°. Indices
        /// are 1-based, as the (sign − 1) × 30 cusp shows. One call finds at most one cusp.
        /// </summary>
        private void findDynToDynIngress(double Pos1, double Pos2, TChartPoints radixPoints, TDynType dynTypeFrom,
            TChartPoints dynamicPointsFrom1, TChartPoints dynamicPointsFromTemp, double jdut1, double jdut2,
            int lastDiv, int pointFrom, TChartPoint pointFrom1, TChartPoint pointFrom2,
            TPositionCoordinate positionCoordinate, int thisDiv)
        {
            if (thisDiv != lastDiv)
            {
                int sign = Math.Max(thisDiv, lastDiv);
                if (Math.Abs(lastDiv - thisDiv) > 6)
                {
                    sign = Math.Min(thisDiv, lastDiv);
                }

                double cuspLongitude = (sign - 1) * 30.0;
                double hitJD = exactDynToRadixHitJD(TPositionCoordinate.PC_Long, radixPoints, dynTypeFrom, jdut1, jdut2,
                    Pos1, Pos2, cuspLongitude, pointFrom, dynamicPointsFromTemp);
                if (hitJD != 0.0)
                {
                    double speed = dynamicPointsFromTemp.points[pointFrom].speedValue(positionCoordinate);
                    // A negative speed at the crossing means the point moved back into the
                    // previous sign, so ((sign + 10) % 12) + 1 turns 4 into 3 and 1 into 12.
                    if (speed < 0.0)
                    {
                        sign += 10;
                        sign %= 12;
                        sign++;
                    }

                    addDynamicEvent(TReportEvent.Hit_SignIngress, pointFrom, 1, sign, hitJD, cuspLongitude, -1.0,
                        dynamicPointsFromTemp.points[pointFrom].speedValue(positionCoordinate), 0.0, 0, 0, (float)speed,
                        sign, positionCoordinate);
                }
            }
        }

        /// <summary>
        /// Searches one step for events between moving points. For each source point it handles its
        /// own station and sign ingresses, then for each target point looks at the angle to − from.
        /// If their relative speed changes sign, it locates that moment and calls itself on both
        /// halves with stations off and only this pair, so each half has one-way motion and every
        /// crossing sits inside one bracket. Otherwise it walks the sensitive angles between the
        /// two sample angles and refines each crossing.
        /// </summary>
        private void findDynToDynHits(TPositionCoordinate positionCoordinate, TChartPoints radixPoints,
            TChartPoints fromPoints, TAspectSet dynamicAspects, TChartPoints toPoints, TDynType dynTypeFrom,
            TDynType dynTypeTo, bool fromToIdentical, HashSet<TDynEvent> extraEvents, bool findStations,
            int onePointOnlyFrom, int onePointOnlyTo, double jdut1, double jdut2, TChartPoints dynamicPointsFrom1,
            TChartPoints dynamicPointsFrom2, TChartPoints dynamicPointsTo1, TChartPoints dynamicPointsTo2,
            TChartPoints dynamicPointsFromTemp, TChartPoints dynamicPointsToTemp, DynamicReportEvents dynamicReport)
        {
            int firstFrom;
            int lastFrom;
            if (onePointOnlyFrom >= 0)
            {
                firstFrom = onePointOnlyFrom;
                lastFrom = onePointOnlyFrom;
            }
            else
            {
                firstFrom = 0;
                lastFrom = dynamicPointsFrom1.points.Count - 1;
            }

            int firstTo;
            int lastTo;
            if (onePointOnlyTo >= 0)
            {
                firstTo = onePointOnlyTo;
                lastTo = onePointOnlyTo;
            }
            else
            {
                firstTo = 0;
                lastTo = dynamicPointsTo1.points.Count - 1;
            }

            for (int i = firstFrom; i <= lastFrom; i++)
            {
                TChartPoint fromPoint1 = dynamicPointsFrom1.points[i];
                TChartPoint fromPoint2 = dynamicPointsFrom2.points[i];
                double fromPos1 = fromPoint1.positionValue(positionCoordinate);
                double fromPos2 = fromPoint2.positionValue(positionCoordinate);
                // Points whose longitude is −1 in either sample are skipped; the same marker is
                // checked for targets and throughout the other searches.
                if (fromPoint1.positionValue(TPositionCoordinate.PC_Long) == -1.0 ||
                    fromPoint2.positionValue(TPositionCoordinate.PC_Long) == -1.0)
                {
                    continue;
                }

                // For identical lists each source point is only paired with later points, unless
                // the call is restricted to one target.
                if (fromToIdentical && onePointOnlyTo < 0)
                {
                    firstTo = i + 1;
                }

                TStationFoundInfo tStationFoundInfo = default;
                tStationFoundInfo.found = false;
                tStationFoundInfo.finalJD = -1.0;
                // Stations are also computed for sign ingresses, because a point that turns inside
                // the step can cross a cusp twice; without sign ingresses, directions skip the
                // station lookup.
                if ((findStations && extraEvents.Contains(TDynEvent.Evt_Stationary) &&
                     dynTypeFrom.dynamicType != TDynamicType.Dyn_Dirns) ||
                    extraEvents.Contains(TDynEvent.Evt_SignIngress))
                {
                    tStationFoundInfo = findStation(positionCoordinate, radixPoints, dynamicPointsFrom1,
                        dynamicPointsFrom2, i, dynTypeFrom, jdut1, jdut2, dynamicPointsFromTemp);
                    if (findStations && tStationFoundInfo.found && extraEvents.Contains(TDynEvent.Evt_Stationary))
                    {
                        double dynPos2;
                        // The second position is a marker: −1 for circular coordinates, −99
                        // otherwise.
                        if (PointTables.PositionCoordinateIsCircular[(int)positionCoordinate])
                        {
                            dynPos2 = -1.0;
                        }
                        else
                        {
                            dynPos2 = -99.0;
                        }

                        addDynamicEvent(tStationFoundInfo.eventType, i, -1, -1, tStationFoundInfo.finalJD,
                            tStationFoundInfo.thisPos, dynPos2, tStationFoundInfo.stationSpeed, 0.0, 0, 0,
                            fromPoint1.pointWeight, -1f, positionCoordinate);
                    }
                }

                // With a station inside the step, the ingress search is split into start→station
                // and station→end, so a point that crosses a cusp and comes back yields two
                // events; otherwise the whole step is searched once.
                if (extraEvents.Contains(TDynEvent.Evt_SignIngress))
                {
                    if (tStationFoundInfo.found)
                    {
                        double lastPos = fromPoint1.positionValue(TPositionCoordinate.PC_Long);
                        double thisPos = tStationFoundInfo.thisPos;
                        int thisDiv = AngleMath.InSign(thisPos);
                        int lastDiv = AngleMath.InSign(lastPos);
                        findDynToDynIngress(lastPos, thisPos, radixPoints, dynTypeFrom, dynamicPointsFrom1,
                            dynamicPointsFromTemp, jdut1, tStationFoundInfo.finalJD, lastDiv, i, fromPoint1, fromPoint2,
                            positionCoordinate, thisDiv);
                        lastPos = tStationFoundInfo.thisPos;
                        thisPos = fromPoint2.positionValue(TPositionCoordinate.PC_Long);
                        thisDiv = AngleMath.InSign(thisPos);
                        lastDiv = AngleMath.InSign(lastPos);
                        findDynToDynIngress(lastPos, thisPos, radixPoints, dynTypeFrom, dynamicPointsFrom1,
                            dynamicPointsFromTemp, tStationFoundInfo.finalJD, jdut2, lastDiv, i, fromPoint1, fromPoint2, positionCoordinate,
                            thisDiv);
                    }
                    else
                    {
                        double lastPos2 = fromPoint1.positionValue(TPositionCoordinate.PC_Long);
                        double thisPos2 = fromPoint2.positionValue(TPositionCoordinate.PC_Long);
                        int thisDiv2 = AngleMath.InSign(thisPos2);
                        int lastDiv2 = AngleMath.InSign(lastPos2);
                        findDynToDynIngress(lastPos2, thisPos2, radixPoints, dynTypeFrom, dynamicPointsFrom1,
                            dynamicPointsFromTemp, jdut1, jdut2, lastDiv2, i, fromPoint1, fromPoint2, positionCoordinate,
                            thisDiv2);
                    }
                }

                for (int j = firstTo; j <= lastTo; j++)
                {
                    TChartPoint toPoint1 = dynamicPointsTo1.points[j];
                    TChartPoint toPoint2 = dynamicPointsTo2.points[j];
                    double toPos1 = toPoint1.positionValue(positionCoordinate);
                    double toPos2 = toPoint2.positionValue(positionCoordinate);
                    if (toPoint1.positionValue(TPositionCoordinate.PC_Long) == -1.0 ||
                        toPoint2.positionValue(TPositionCoordinate.PC_Long) == -1.0)
                    {
                        continue;
                    }

                    // angle and angle2 are the relative angle at the two samples in 0–360, and
                    // angleChange its wrapped change: 358° to 2° gives +4°, which sets the scan
                    // direction below.
                    double angle = AngleMath.mod360(toPoint1.positionValue(positionCoordinate) -
                                                    fromPoint1.positionValue(positionCoordinate));
                    double angle2 = AngleMath.mod360(toPoint2.positionValue(positionCoordinate) -
                                                     fromPoint2.positionValue(positionCoordinate));
                    double relativeSpeed1 = AngleMath.range180(toPoint1.speedValue(positionCoordinate) -
                                                       fromPoint1.speedValue(positionCoordinate));
                    double relativeSpeed2 = AngleMath.range180(toPoint2.speedValue(positionCoordinate) -
                                                       fromPoint2.speedValue(positionCoordinate));
                    double angleChange = AngleMath.range180(angle2 - angle);
                    // A sign change in relative speed means the angle turns within the step.
                    if (findStations && Math.CopySign(1.0, relativeSpeed1) != Math.CopySign(1.0, relativeSpeed2))
                    {
                        double stationJD = exactDynStationaryAngleJD(dynTypeFrom, dynTypeTo, jdut1, jdut2, relativeSpeed1, relativeSpeed2,
                            i, j, positionCoordinate, fromPoints, toPoints, dynamicPointsFromTemp,
                            dynamicPointsToTemp);
                        if (stationJD != 0.0)
                        {
                            // Fresh sets evaluated at the station JD act as an extra sample,
                            // placed at the base chart's place and options with the same point
                            // definitions as the samples.
                            TChartPoints stationPointsFrom = new();
                            stationPointsFrom.setPlace(dynReportRun.baseDynChart.chart.StoredChart.EventDetails.Place);
                            stationPointsFrom.calcOptions = dynReportRun.baseDynChart.options;
                            TChartPoints stationPointsTo = new();
                            stationPointsTo.setPlace(dynReportRun.baseDynChart.chart.StoredChart.EventDetails.Place);
                            stationPointsTo.calcOptions = dynReportRun.baseDynChart.options;
                            stationPointsFrom.addPointDefinitions(dynamicPointsFrom1.points);
                            stationPointsTo.addPointDefinitions(dynamicPointsTo1.points);
                            calcDynPoints(dynTypeFrom, stationJD, fromPoints, stationPointsFrom);
                            calcDynPoints(dynTypeTo, stationJD, toPoints, stationPointsTo);
                            // At the stationary moment the pair may sit inside an orb band;
                            // findAspectInOrb records that as an enter or leave when enter/leave
                            // events are wanted and the aspect set does not use the same applying
                            // and separating orbs for transits.
                            if (extraEvents.Contains(TDynEvent.Evt_EnterLeave))
                            {
                                if (dynamicAspects is not { } || !dynamicAspects.hasApplySepOrbsSameForChartType(TAspChartType.AS_Tran))
                                {
                                    TChartPoint stationFromPoint = stationPointsFrom.points[i];
                                    TChartPoint stationToPoint = stationPointsTo.points[j];
                                    double stationAngle =
                                        AngleMath.mod360(stationToPoint.positionValue(positionCoordinate) -
                                                         stationFromPoint.positionValue(positionCoordinate));
                                    double stationSpeed = AngleMath.range180(stationToPoint.speedValue(positionCoordinate) -
                                                                       stationFromPoint.speedValue(positionCoordinate));
                                    findAspectInOrb(positionCoordinate, fromPoints, toPoints, dynamicAspects, extraEvents,
                                        stationJD, i, j, stationAngle, stationSpeed, stationSpeed >= 0.0, false, false, dynamicReport);
                                }
                            }

                            // Each half is searched with findStations false and only pair (i, j),
                            // bounded by the sample on one side and the station sample on the
                            // other.
                            findDynToDynHits(positionCoordinate, radixPoints, fromPoints, dynamicAspects, toPoints,
                                dynTypeFrom, dynTypeTo, fromToIdentical, extraEvents, false, i, j, jdut1, stationJD,
                                dynamicPointsFrom1, stationPointsFrom, dynamicPointsTo1, stationPointsTo,
                                dynamicPointsFromTemp, dynamicPointsToTemp, dynamicReport);
                            findDynToDynHits(positionCoordinate, radixPoints, fromPoints, dynamicAspects, toPoints,
                                dynTypeFrom, dynTypeTo, fromToIdentical, extraEvents, false, i, j, stationJD, jdut2,
                                stationPointsFrom, dynamicPointsFrom2, stationPointsTo, dynamicPointsTo2,
                                dynamicPointsFromTemp, dynamicPointsToTemp, dynamicReport);
                            // The halves cover this pair fully, so the sensitive-angle scan below
                            // is skipped for it.
                            continue;
                        }
                    }

                    // The aspect set is asked for the sensitive angles between the two sample
                    // angles in the direction of angleChange; each is refined to an exact JD, and
                    // 0.0 means it was not reached within the step.
                    if ((dynamicAspects?.sensitiveAngles?.angles.Count ?? 0) > 0)
                    {
                        foreach (TSensitiveAngle sensitiveAngle in
                                 dynamicAspects.sensitiveAngles.sensitiveAnglesBetweenAngle1(angle, angle2, angleChange < 0.0))
                        {
                            double longitude = sensitiveAngle.longitude;
                            double hitJD = exactDynToDynHitJD(positionCoordinate, fromPoints, toPoints, dynTypeFrom,
                                dynTypeTo, jdut1, jdut2, angle, angle2, longitude, i, j, dynamicPointsFromTemp,
                                dynamicPointsToTemp);
                            if (hitJD == 0.0)
                            {
                                continue;
                            }

                            bool skipEvent = false;
                            TReportEvent tReportEvent = TReportEvent.Hit_ExactAsp;
                            // The enter/leave kind is read relative to an increasing angle: moving
                            // forward, EnterD… kinds give Hit_EnterAsp and LeaveD… kinds
                            // Hit_LeaveAsp; moving backward these swap, so EL_EnterDLeaveR with
                            // angleChange −1.5° gives Hit_LeaveAsp. Exact stays exact, and any
                            // other kind is dropped.
                            if (angleChange >= 0.0)
                            {
                                switch (sensitiveAngle.enterLeave)
                                {
                                    case TEnterLeaveOrb.EL_EnterDLeaveR:
                                    case TEnterLeaveOrb.EL_EnterDirect:
                                        tReportEvent = TReportEvent.Hit_EnterAsp;
                                        break;
                                    case TEnterLeaveOrb.EL_LeaveDEnterR:
                                    case TEnterLeaveOrb.EL_LeaveDirect:
                                        tReportEvent = TReportEvent.Hit_LeaveAsp;
                                        break;
                                    case TEnterLeaveOrb.EL_Exact:
                                        tReportEvent = TReportEvent.Hit_ExactAsp;
                                        break;
                                    default:
                                        skipEvent = true;
                                        break;
                                }
                            }
                            else
                            {
                                switch (sensitiveAngle.enterLeave)
                                {
                                    case TEnterLeaveOrb.EL_EnterDLeaveR:
                                    case TEnterLeaveOrb.EL_EnterDirect:
                                        tReportEvent = TReportEvent.Hit_LeaveAsp;
                                        break;
                                    case TEnterLeaveOrb.EL_LeaveDEnterR:
                                    case TEnterLeaveOrb.EL_LeaveDirect:
                                        tReportEvent = TReportEvent.Hit_EnterAsp;
                                        break;
                                    case TEnterLeaveOrb.EL_Exact:
                                        tReportEvent = TReportEvent.Hit_ExactAsp;
                                        break;
                                    default:
                                        skipEvent = true;
                                        break;
                                }
                            }

                            if (!skipEvent)
                            {
                                TAspMotion aspMotion = TAspMotion.AS_Applying;
                                double orb = sensitiveAngle.orb;
                                // Exact hits carry orb 0; leave hits are separating; enter hits
                                // keep the angle's orb and stay applying.
                                switch (tReportEvent)
                                {
                                    case TReportEvent.Hit_ExactAsp:
                                        orb = 0.0;
                                        break;
                                    case TReportEvent.Hit_LeaveAsp:
                                        aspMotion = TAspMotion.AS_Separating;
                                        break;
                                }

                                // Positions, speeds and weights come from the scratch sets, which
                                // the refinement left at hitJD.
                                addDynamicEventWithOrb(tReportEvent, i, (int)sensitiveAngle.aspectID, j, hitJD,
                                    dynamicPointsFromTemp.points[i].positionValue(positionCoordinate),
                                    dynamicPointsToTemp.points[j].positionValue(positionCoordinate),
                                    dynamicPointsFromTemp.points[i].speedValue(positionCoordinate),
                                    dynamicPointsToTemp.points[j].speedValue(positionCoordinate), 0, 0,
                                    dynamicPointsFromTemp.points[i].pointWeight,
                                    dynamicPointsToTemp.points[j].pointWeight, positionCoordinate, orb, aspMotion);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Searches one step for events of moving points against fixed radix targets. Per point it
        /// first splits the step at a station, as findDynToDynHits does, then walks the sensitive
        /// radix points by index from the start position in the direction of motion while they lie
        /// on the short arc to the end position, refining each crossing into an aspect, house or
        /// sign event.
        /// </summary>
        private void findDynToRadixHits(TPositionCoordinate positionCoordinate, TChartPoints radixPoints,
            TAspectSet dynamicAspects, TDynType dynPrimary, HashSet<TDynEvent> extraEvents,
            SensitiveRadixPoints sensitiveRadixPoints, bool findStations, int onePointOnly, double jdut1, double jdut2,
            TChartPoints dynamicChartPoints1, TChartPoints dynamicChartPoints2, TChartPoints dynamicChartPointsTemp,
            DynamicReportEvents dynamicReport)
        {
            int firstPoint;
            int lastPoint;
            if (onePointOnly >= 0)
            {
                firstPoint = onePointOnly;
                lastPoint = onePointOnly;
            }
            else
            {
                firstPoint = 0;
                lastPoint = dynamicChartPoints1.points.Count - 1;
            }

            for (int i = firstPoint; i <= lastPoint; i++)
            {
                TChartPoint dynPoint1 = dynamicChartPoints1.points[i];
                TChartPoint dynPoint2 = dynamicChartPoints2.points[i];
                double pos1 = dynPoint1.positionValue(positionCoordinate);
                double pos2 = dynPoint2.positionValue(positionCoordinate);
                if (dynPoint1.positionValue(TPositionCoordinate.PC_Long) == -1.0 ||
                    dynPoint2.positionValue(TPositionCoordinate.PC_Long) == -1.0)
                {
                    continue;
                }

                // Here speed is the wrapped change in position over the step, not a rate; more
                // than 90° in one step is treated as a jump and the point is skipped.
                double speed = AngleMath.range180(pos2 - pos1);
                if (Math.Abs(speed) > 90.0)
                {
                    continue;
                }

                // Directions skip stations. After a station is found, the point is handled only by
                // the two recursive calls on start→station and station→end, each with one-way
                // motion, and the loop moves on.
                if (findStations && dynPrimary.dynamicType != TDynamicType.Dyn_Dirns)
                {
                    TStationFoundInfo tStationFoundInfo = findStation(positionCoordinate, radixPoints,
                        dynamicChartPoints1, dynamicChartPoints2, i, dynPrimary, jdut1, jdut2, dynamicChartPointsTemp);
                    if (tStationFoundInfo.found)
                    {
                        if (extraEvents.Contains(TDynEvent.Evt_Stationary))
                        {
                            double dynPos2;
                            if (PointTables.PositionCoordinateIsCircular[(int)positionCoordinate])
                            {
                                dynPos2 = -1.0;
                            }
                            else
                            {
                                dynPos2 = -99.0;
                            }

                            addDynamicEvent(tStationFoundInfo.eventType, i, -1, -1, tStationFoundInfo.finalJD,
                                tStationFoundInfo.thisPos, dynPos2, tStationFoundInfo.stationSpeed, 0.0, 0, 0,
                                dynPoint1.pointWeight, -1f, positionCoordinate);
                        }

                        // A sample at the station JD, built like the other working sets, becomes
                        // the shared boundary of the two halves.
                        TChartPoints stationPoints = new();
                        stationPoints.setPlace(dynReportRun.baseDynChart.chart.StoredChart.EventDetails.Place);
                        stationPoints.calcOptions = dynReportRun.baseDynChart.options;
                        stationPoints.addPointDefinitions(dynamicChartPoints1.points);
                        calcDynPoints(dynPrimary, tStationFoundInfo.finalJD, radixPoints, stationPoints);
                        findDynToRadixHits(positionCoordinate, radixPoints, dynamicAspects, dynPrimary, extraEvents,
                            sensitiveRadixPoints, false, i, jdut1, tStationFoundInfo.finalJD, dynamicChartPoints1,
                            stationPoints, dynamicChartPointsTemp, dynamicReport);
                        findDynToRadixHits(positionCoordinate, radixPoints, dynamicAspects, dynPrimary, extraEvents,
                            sensitiveRadixPoints, false, i, tStationFoundInfo.finalJD, jdut2, stationPoints,
                            dynamicChartPoints2, dynamicChartPointsTemp, dynamicReport);
                        continue;
                    }
                }

                // Without sensitive points there is nothing to cross; a null set counts as empty.
                if ((sensitiveRadixPoints?.sensitivePoints.Count ?? 0) <= 0)
                {
                    continue;
                }

                // Moving forward, the walk starts one index past the nearest sensitive point,
                // wrapping for circular coordinates and giving up past the end for linear ones;
                // moving backward it starts at the nearest point itself. The walk stops at the
                // first point off the short arc between pos1 and pos2, so it relies on
                // neighbouring indices holding neighbouring longitudes.
                int sensitiveIndex = sensitiveRadixPoints.nearestSensitivePoint(pos1);
                int step;
                if (speed >= 0.0)
                {
                    step = 1;
                    sensitiveIndex += step;
                    if (PointTables.PositionCoordinateIsCircular[(int)positionCoordinate])
                    {
                        sensitiveIndex %= sensitiveRadixPoints.sensitivePoints.Count;
                    }
                    else if (sensitiveIndex >= sensitiveRadixPoints.sensitivePoints.Count)
                    {
                        continue;
                    }
                }
                else
                {
                    step = -1;
                }

                // The do-while ends when the index comes back to where it began, which bounds a
                // circular walk even when every sensitive point lies on the arc.
                int startIndex = sensitiveIndex;
                do
                {
                    SensitiveRadixPoint sensitiveRadixPoint = sensitiveRadixPoints.sensitivePoints[sensitiveIndex];
                    double longitude = sensitiveRadixPoint.longitude;
                    if (!AngleMath.InsideShortArc(longitude, pos1, pos2))
                    {
                        break;
                    }

                    double hitJD = exactDynToRadixHitJD(positionCoordinate, radixPoints, dynPrimary, jdut1, jdut2,
                        pos1, pos2, longitude, i, dynamicChartPointsTemp);
                    if (hitJD != 0.0)
                    {
                        TSensitiveRadixPointType radixPointType = sensitiveRadixPoint.RadixPointType;
                        bool skipEvent;
                        TReportEvent tReportEvent;
                        TAspMotion aspMotion;
                        double orb;
                        int divAtCusp;
                        int divBeforeCusp;
                        switch (radixPointType)
                        {
                            // Aspect positions of a radix point use the same enter/leave mapping
                            // as findDynToDynHits, keyed here on the moving point's own direction
                            // over the step.
                            case TSensitiveRadixPointType.SRP_ChartPoint:
                                skipEvent = false;
                                tReportEvent = TReportEvent.Hit_ExactAsp;
                                if (speed >= 0.0)
                                {
                                    switch (sensitiveRadixPoint.EnterLeave)
                                    {
                                        case TEnterLeaveOrb.EL_EnterDLeaveR:
                                        case TEnterLeaveOrb.EL_EnterDirect:
                                            tReportEvent = TReportEvent.Hit_EnterAsp;
                                            break;
                                        case TEnterLeaveOrb.EL_LeaveDEnterR:
                                        case TEnterLeaveOrb.EL_LeaveDirect:
                                            tReportEvent = TReportEvent.Hit_LeaveAsp;
                                            break;
                                        case TEnterLeaveOrb.EL_Exact:
                                            tReportEvent = TReportEvent.Hit_ExactAsp;
                                            break;
                                        default:
                                            skipEvent = true;
                                            break;
                                    }
                                }
                                else
                                {
                                    switch (sensitiveRadixPoint.EnterLeave)
                                    {
                                        case TEnterLeaveOrb.EL_EnterDLeaveR:
                                        case TEnterLeaveOrb.EL_EnterDirect:
                                            tReportEvent = TReportEvent.Hit_LeaveAsp;
                                            break;
                                        case TEnterLeaveOrb.EL_LeaveDEnterR:
                                        case TEnterLeaveOrb.EL_LeaveDirect:
                                            tReportEvent = TReportEvent.Hit_EnterAsp;
                                            break;
                                        case TEnterLeaveOrb.EL_Exact:
                                            tReportEvent = TReportEvent.Hit_ExactAsp;
                                            break;
                                        default:
                                            skipEvent = true;
                                            break;
                                    }
                                }

                                // Unhandled enter/leave kinds leave the switch without an event;
                                // the walk still moves on to the next sensitive point.
                                if (skipEvent)
                                {
                                    break;
                                }

                                aspMotion = TAspMotion.AS_Applying;
                                orb = sensitiveRadixPoint.orb;
                                switch (tReportEvent)
                                {
                                    case TReportEvent.Hit_ExactAsp:
                                        orb = 0.0;
                                        break;
                                    case TReportEvent.Hit_LeaveAsp:
                                        aspMotion = TAspMotion.AS_Separating;
                                        break;
                                }

                                // The second position, speed and weight come from the radix point
                                // the sensitive entry belongs to; the moving side's speed and
                                // weight come from the scratch set at hitJD.
                                addDynamicEventWithOrb(tReportEvent, i, (int)sensitiveRadixPoint.DynamicAspectID,
                                    sensitiveRadixPoint.RadixPointID, hitJD, sensitiveRadixPoint.longitude,
                                    radixPoints.points[sensitiveRadixPoint.RadixPointID].positionValue(
                                        positionCoordinate),
                                    dynamicChartPointsTemp.points[i].speedValue(positionCoordinate),
                                    radixPoints.points[sensitiveRadixPoint.RadixPointID].speedValue(positionCoordinate),
                                    0, 0, dynamicChartPointsTemp.points[i].pointWeight,
                                    radixPoints.points[sensitiveRadixPoint.RadixPointID].pointWeight,
                                    positionCoordinate, orb, aspMotion);
                                break;
                            // For cusps RadixPointID is the division number at the cusp and ((id +
                            // 10) % 12) + 1 the one before it, so 1 → 12 and 5 → 4. Moving
                            // forward, the point leaves the previous division and enters the
                            // cusp's one; moving backward the reverse. The egress event is added
                            // only when start/end house events are requested, the ingress always.
                            case TSensitiveRadixPointType.SRP_HouseCusp:
                                divAtCusp = sensitiveRadixPoint.RadixPointID;
                                divBeforeCusp = sensitiveRadixPoint.RadixPointID + 10;
                                divBeforeCusp %= 12;
                                divBeforeCusp++;
                                if (extraEvents.Contains(TDynEvent.Evt_HousesAtStartEnd))
                                {
                                    int houseLeft = (speed >= 0.0) ? divBeforeCusp : divAtCusp;
                                    addDynamicEvent(TReportEvent.Hit_HouseEgress, i, 1, -1, hitJD,
                                        sensitiveRadixPoint.longitude, sensitiveRadixPoint.longitude,
                                        dynamicChartPointsTemp.points[i].speedValue(positionCoordinate), 0.0, houseLeft,
                                        houseLeft, dynamicChartPointsTemp.points[i].pointWeight, houseLeft, positionCoordinate);
                                }

                                int houseEntered = (speed >= 0.0) ? divAtCusp : divBeforeCusp;
                                addDynamicEvent(TReportEvent.Hit_HouseIngress, i, 1, -1, hitJD,
                                    sensitiveRadixPoint.longitude, sensitiveRadixPoint.longitude,
                                    dynamicChartPointsTemp.points[i].speedValue(positionCoordinate), 0.0, houseEntered,
                                    houseEntered, dynamicChartPointsTemp.points[i].pointWeight, houseEntered, positionCoordinate);
                                break;
                            // Sign cusps follow the house rule, with Evt_SignsAtStartEnd gating
                            // the egress event and the sign number stored as second point ID.
                            case TSensitiveRadixPointType.SRP_SignCusp:
                            {
                                divAtCusp = sensitiveRadixPoint.RadixPointID;
                                divBeforeCusp = sensitiveRadixPoint.RadixPointID + 10;
                                divBeforeCusp %= 12;
                                divBeforeCusp++;
                                if (extraEvents.Contains(TDynEvent.Evt_SignsAtStartEnd))
                                {
                                    int signLeft = (speed >= 0.0) ? divBeforeCusp : divAtCusp;
                                    addDynamicEvent(TReportEvent.Hit_SignEgress, i, 1, signLeft, hitJD,
                                        sensitiveRadixPoint.longitude, -1.0,
                                        dynamicChartPointsTemp.points[i].speedValue(positionCoordinate), 0.0, 0, 0,
                                        dynamicChartPointsTemp.points[i].pointWeight, signLeft, positionCoordinate);
                                }

                                int signEntered = (speed >= 0.0) ? divAtCusp : divBeforeCusp;
                                addDynamicEvent(TReportEvent.Hit_SignIngress, i, 1, signEntered, hitJD,
                                    sensitiveRadixPoint.longitude, -1.0,
                                    dynamicChartPointsTemp.points[i].speedValue(positionCoordinate), 0.0, 0, 0,
                                    dynamicChartPointsTemp.points[i].pointWeight, signEntered, positionCoordinate);
                                break;
                            }
                        }
                    }

                    // Steps to the neighbouring sensitive point, wrapping at both ends for
                    // circular coordinates and ending the walk at either end for linear ones.
                    int sensitivePointCount = sensitiveRadixPoints.sensitivePoints.Count;
                    sensitiveIndex += step;
                    if (PointTables.PositionCoordinateIsCircular[(int)positionCoordinate])
                    {
                        if (sensitiveIndex < 0)
                        {
                            sensitiveIndex = sensitivePointCount - 1;
                        }

                        if (sensitiveIndex > sensitivePointCount - 1)
                        {
                            sensitiveIndex = 0;
                        }
                    }
                    else if (sensitiveIndex < 0 || sensitiveIndex > sensitivePointCount - 1)
                    {
                        break;
                    }
                } while (sensitiveIndex != startIndex);
            }
        }

        /// <summary>
        /// Finds turning points in distance (PC_Radius) for each point between two samples,
        /// skipping points with no longitude and axis points. A found turn stores the point in the
        /// first ID slot for a source point or in the second for a target point, with element 0 of
        /// the station's celestial array as first position and its house taken from radixPoints.
        /// </summary>
        private void findPeriApoHits(TChartPoints radixPoints, TDynType dynPrimary, double jdut1, double jdut2,
            TChartPoints dynamicChartPoints1, TChartPoints dynamicChartPoints2, bool isFromPoint,
            TChartPoints dynamicChartPointsTemp, DynamicReportEvents dynamicReport)
        {
            TPositionCoordinate positionCoordinate = TPositionCoordinate.PC_Radius;
            int firstPoint = 0;
            int lastPoint = dynamicChartPoints1.points.Count - 1;
            for (int i = firstPoint; i <= lastPoint; i++)
            {
                TChartPoint dynPoint1 = dynamicChartPoints1.points[i];
                TChartPoint dynPoint2 = dynamicChartPoints2.points[i];
                if (dynPoint1.positionValue(TPositionCoordinate.PC_Long) != -1.0 &&
                    dynPoint2.positionValue(TPositionCoordinate.PC_Long) != -1.0 && !dynPoint1.isPrimaryAxisPoint &&
                    !dynPoint1.isNonPrimaryAxisPoint)
                {
                    TStationFoundInfo tStationFoundInfo = findStation(positionCoordinate, radixPoints,
                        dynamicChartPoints1, dynamicChartPoints2, i, dynPrimary, jdut1, jdut2, dynamicChartPointsTemp);
                    if (tStationFoundInfo.found)
                    {
                        // Source and target turns differ only in which ID and weight slot holds
                        // the point; the unused ID slot is −1.
                        if (isFromPoint)
                        {
                            addDynamicEvent(tStationFoundInfo.eventType, i, -1, -1, tStationFoundInfo.finalJD,
                                tStationFoundInfo.xxCelestial[0], tStationFoundInfo.thisPos, 0.0, 0.0,
                                radixPoints.isInHouse(tStationFoundInfo.xxCelestial[0]), 0,
                                dynPoint1.pointWeight, -1f, positionCoordinate);
                        }
                        else
                        {
                            addDynamicEvent(tStationFoundInfo.eventType, -1, -1, i, tStationFoundInfo.finalJD,
                                tStationFoundInfo.xxCelestial[0], tStationFoundInfo.thisPos, 0.0, 0.0,
                                radixPoints.isInHouse(tStationFoundInfo.xxCelestial[0]), 0, 0f,
                                dynPoint2.pointWeight, positionCoordinate);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Records aspect orb states for one pair at one instant. At report start or end it walks
        /// exact aspect angles forward from the angle after thisAngle and, when there is more than
        /// one exact aspect, backward from the one before, recording each whose orb contains
        /// thisAngle as in orb at start or end. Otherwise it looks at two unsorted neighbours of
        /// each exact angle on the walk and records an enter or leave when thisAngle lies between
        /// them.
        /// </summary>
        private void findAspectInOrb(TPositionCoordinate positionCoordinate, TChartPoints pointsFrom,
            TChartPoints pointsTo, TAspectSet dynamicAspects, HashSet<TDynEvent> extraEvents, double thisJDUT,
            int pointFrom, int pointTo, double thisAngle, double thisSpeed, bool isDirect, bool isReportStart,
            bool isReportEnd, DynamicReportEvents dynamicReport)
        {
            if ((dynamicAspects?.sensitiveAngles?.angles.Count ?? 0) < 1)
            {
                return;
            }

            TSensitiveAngles sensitiveAngles = dynamicAspects.sensitiveAngles;
            int startIndex = sensitiveAngles.prevSensitiveAngle(thisAngle);
            for (int i = 0; i <= 1; i++)
            {
                int sign;
                int angleIndex;
                if (i == 0)
                {
                    sign = 1;
                    angleIndex = (startIndex + 1) % sensitiveAngles.angles.Count;
                }
                else
                {
                    // A single exact aspect is already covered by the forward pass.
                    if (sensitiveAngles.numExactAspects <= 1)
                    {
                        break;
                    }

                    sign = -1;
                    angleIndex = startIndex;
                }

                angleIndex = sensitiveAngles.nextExactAngle(angleIndex, sign, thisAngle);
                if (angleIndex < 0)
                {
                    break;
                }

                startIndex = angleIndex;
                while (true)
                {
                    int indexInUnsortedArray = sensitiveAngles.angles[angleIndex].indexInUnsortedArray;
                    if (isReportStart || isReportEnd)
                    {
                        // Without enter/leave events nothing is recorded at report start or end,
                        // and the whole method returns.
                        if (!extraEvents.Contains(TDynEvent.Evt_EnterLeave))
                        {
                            return;
                        }

                        TSensitiveAngleFound tSensitiveAngleFound = sensitiveAngles.angleIsInOrb(thisAngle,
                            thisSpeed > 0.0,
                            angleIndex);
                        if (tSensitiveAngleFound.found)
                        {
                            TSensitiveAngle inOrbAngle = sensitiveAngles.angles[angleIndex];
                            TReportEvent dynEventType = isReportStart ? TReportEvent.Hit_InOrbAtStart : TReportEvent.Hit_InOrbAtEnd;
                            TChartPoint fromPoint = pointsFrom.points[pointFrom];
                            TChartPoint toPoint = pointsTo.points[pointTo];
                            addDynamicEventWithOrb(dynEventType, pointFrom, (int)inOrbAngle.aspectID, pointTo,
                                thisJDUT, fromPoint.positionValue(positionCoordinate),
                                toPoint.positionValue(positionCoordinate),
                                fromPoint.positionValue(positionCoordinate),
                                toPoint.positionValue(positionCoordinate), 0, 0,
                                fromPoint.pointWeight, toPoint.pointWeight, positionCoordinate,
                                tSensitiveAngleFound.orb, tSensitiveAngleFound.aspMotion);
                        }
                    }
                    else
                    {
                        // The neighbours one and two places away in the unsorted array, on the
                        // side opposite to the walk direction, bound the band thisAngle is tested
                        // against.
                        int nearIndex = indexInUnsortedArray - sign;
                        int farIndex = indexInUnsortedArray - sign * 2;
                        if (nearIndex >= 0 && nearIndex < sensitiveAngles.anglesUnsorted.Count && farIndex >= 0 &&
                            farIndex < sensitiveAngles.anglesUnsorted.Count)
                        {
                            TSensitiveAngle nearAngle = sensitiveAngles.anglesUnsorted[nearIndex];
                            TSensitiveAngle farAngle = sensitiveAngles.anglesUnsorted[farIndex];
                            if (AngleMath.InsideShortArc(thisAngle, nearAngle.longitude,
                                    farAngle.longitude))
                            {
                                double arcDelta = AngleMath.range180(farAngle.longitude - nearAngle.longitude);
                                TReportEvent dynEventType;
                                TAspMotion aspMotion;
                                bool skipEvent = false;
                                // Three-way XOR choosing leave or enter: arcDelta > 0, direct
                                // motion and forward pass give true ^ true ^ false = false, so
                                // enter and applying; flipping any one of the three gives leave
                                // and separating.
                                if (arcDelta > 0.0 ^ isDirect ^ sign == -1)
                                {
                                    dynEventType = TReportEvent.Hit_LeaveAsp;
                                    aspMotion = TAspMotion.AS_Separating;
                                }
                                else
                                {
                                    dynEventType = TReportEvent.Hit_EnterAsp;
                                    aspMotion = TAspMotion.AS_Applying;
                                }

                                // The orb is the signed distance from the exact angle, wrapped to
                                // ±180, while the aspect ID comes from the near neighbour.
                                double orb = AngleMath.range180(thisAngle - sensitiveAngles.angles[angleIndex].longitude);
                                TChartPoint fromPoint = pointsFrom.points[pointFrom];
                                TChartPoint toPoint = pointsTo.points[pointTo];
                                addDynamicEventWithOrb(dynEventType, pointFrom, (int)nearAngle.aspectID, pointTo,
                                    thisJDUT, fromPoint.positionValue(positionCoordinate),
                                    toPoint.positionValue(positionCoordinate),
                                    fromPoint.positionValue(positionCoordinate),
                                    toPoint.positionValue(positionCoordinate),
                                    pointsFrom.isInHouse(fromPoint.positionValue(TPositionCoordinate.PC_Long)),
                                    pointsTo.isInHouse(toPoint.positionValue(TPositionCoordinate.PC_Long)),
                                    fromPoint.pointWeight,
                                    toPoint.pointWeight, positionCoordinate, orb, aspMotion);
                            }
                        }
                    }

                    // Advances one index in the pass direction with wrap-around, then jumps to the
                    // next exact angle; the pass ends when none is found or it comes back to where
                    // it began.
                    angleIndex += (int)Math.CopySign(1.0, sign);
                    angleIndex = (angleIndex + sensitiveAngles.angles.Count) % sensitiveAngles.angles.Count;
                    angleIndex = sensitiveAngles.nextExactAngle(angleIndex, sign, thisAngle);
                    if (angleIndex < 0 || angleIndex == startIndex)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Records orb states of one moving point against the sensitive radix points at one
        /// instant, in the same two modes as findAspectInOrb. nextExactAspect is limited by the
        /// aspect set's maxTransitOrb, or 0 without an aspect set, and each pass ends only when it
        /// returns a negative index.
        /// </summary>
        private void findPointInOrb(TPositionCoordinate positionCoordinate, TChartPoints radixPoints,
            TAspectSet dynamicAspects, TDynType dynPrimary, HashSet<TDynEvent> extraEvents,
            SensitiveRadixPoints sensitiveRadixPoints, double thisJDUT, int point, float pointWeight, double thisPos,
            double thisSpeed, bool isDirect, bool isReportStart, bool isReportEnd, DynamicReportEvents dynamicReport)
        {
            if ((sensitiveRadixPoints?.sensitivePoints.Count ?? 0) < 1)
            {
                return;
            }

            SensitiveRadixPoints sensitivePointSet = sensitiveRadixPoints;
            int nearestIndex = sensitivePointSet.nearestSensitivePoint(thisPos);
            for (int i = 0; i <= 1; i++)
            {
                int sign;
                int pointIndex;
                if (i == 0)
                {
                    sign = 1;
                    pointIndex = (nearestIndex + 1) % sensitivePointSet.sensitivePoints.Count;
                }
                else
                {
                    sign = -1;
                    pointIndex = nearestIndex;
                }

                while (true)
                {
                    pointIndex = sensitivePointSet.nextExactAspect(pointIndex, sign, thisPos,
                        dynamicAspects?.maxTransitOrb ?? 0.0);
                    if (pointIndex < 0)
                    {
                        break;
                    }

                    int indexInUnsortedArray = sensitivePointSet.sensitivePoints[pointIndex].indexInUnsortedArray;
                    if (isReportStart || isReportEnd)
                    {
                        if (!extraEvents.Contains(TDynEvent.Evt_EnterLeave))
                        {
                            return;
                        }

                        // At report start or end the point counts as in orb when it lies between
                        // the unsorted neighbours one place either side of the exact entry, if the
                        // aspect set uses the same applying and separating orbs for transits or
                        // the point moves direct; a retrograde point otherwise tests the
                        // neighbours two places away.
                        bool outsideOrb = true;
                        if (dynamicAspects is { } && dynamicAspects.hasApplySepOrbsSameForChartType(TAspChartType.AS_Tran))
                        {
                            if (indexInUnsortedArray - 1 >= 0 &&
                                indexInUnsortedArray + 1 < sensitivePointSet.sensitivePointsUnsorted.Count)
                            {
                                double prevLongitude = sensitivePointSet.sensitivePointsUnsorted[indexInUnsortedArray - 1].longitude;
                                double nextLongitude = sensitivePointSet.sensitivePointsUnsorted[indexInUnsortedArray + 1].longitude;
                                if (AngleMath.InsideShortArc(thisPos, prevLongitude, nextLongitude))
                                {
                                    outsideOrb = false;
                                }
                            }
                        }
                        else if (isDirect)
                        {
                            if (indexInUnsortedArray - 1 >= 0 &&
                                indexInUnsortedArray + 1 < sensitivePointSet.sensitivePointsUnsorted.Count)
                            {
                                double prevLongitude =
                                    sensitivePointSet.sensitivePointsUnsorted[indexInUnsortedArray - 1].longitude;
                                double nextLongitude =
                                    sensitivePointSet.sensitivePointsUnsorted[indexInUnsortedArray + 1].longitude;
                                if (AngleMath.InsideShortArc(thisPos, prevLongitude, nextLongitude))
                                {
                                    outsideOrb = false;
                                }
                            }
                        }
                        else if (indexInUnsortedArray - 2 >= 0 &&
                                 indexInUnsortedArray + 2 < sensitivePointSet.sensitivePointsUnsorted.Count)
                        {
                            double prevLongitude =
                                sensitivePointSet.sensitivePointsUnsorted[indexInUnsortedArray - 2].longitude;
                            double nextLongitude =
                                sensitivePointSet.sensitivePointsUnsorted[indexInUnsortedArray + 2].longitude;
                            if (AngleMath.InsideShortArc(thisPos, prevLongitude, nextLongitude))
                            {
                                outsideOrb = false;
                            }
                        }

                        if (!outsideOrb)
                        {
                            TReportEvent dynEventType = isReportStart ? TReportEvent.Hit_InOrbAtStart : TReportEvent.Hit_InOrbAtEnd;
                            SensitiveRadixPoint sensitiveRadixPoint =
                                sensitivePointSet.sensitivePoints[pointIndex];
                            double orb = AngleMath.range180(thisPos - sensitiveRadixPoint.longitude);
                            // Motion from direction and side: a direct point with orb −1.2° gives
                            // true ^ true = false, so applying; the same point with a positive
                            // orb, or a retrograde point with a negative orb, separates.
                            TAspMotion aspMotion = (isDirect ^ (orb < 0.0)) ? TAspMotion.AS_Separating :
                                TAspMotion.AS_Applying;

                            addDynamicEventWithOrb(dynEventType, point, (int)sensitiveRadixPoint.DynamicAspectID,
                                sensitiveRadixPoint.RadixPointID, thisJDUT, thisPos, radixPoints
                                    .points[sensitiveRadixPoint.RadixPointID]
                                    .positionValue(positionCoordinate), thisSpeed,
                                radixPoints.points[sensitiveRadixPoint.RadixPointID]
                                    .speedValue(positionCoordinate), 0, 0, pointWeight,
                                radixPoints.points[sensitiveRadixPoint.RadixPointID].pointWeight, positionCoordinate,
                                orb, aspMotion);
                        }
                    }
                    else
                    {
                        // Same near and far neighbour test as in findAspectInOrb, here over the
                        // unsorted sensitive radix points.
                        int nearIndex = indexInUnsortedArray - sign;
                        int farIndex = indexInUnsortedArray - sign * 2;
                        if (nearIndex >= 0 && nearIndex < sensitivePointSet.sensitivePointsUnsorted.Count && farIndex >= 0 &&
                            farIndex < sensitivePointSet.sensitivePointsUnsorted.Count)
                        {
                            double nearLongitude = sensitivePointSet.sensitivePointsUnsorted[nearIndex].longitude;
                            double farLongitude = sensitivePointSet.sensitivePointsUnsorted[farIndex].longitude;
                            if (AngleMath.InsideShortArc(thisPos, nearLongitude, farLongitude))
                            {
                                double arcDelta = AngleMath.range180(farLongitude - nearLongitude);
                                bool skipEvent = false;
                                TReportEvent dynEventType;
                                TAspMotion aspMotion;
                                if (arcDelta > 0.0 ^ isDirect ^ sign == -1)
                                {
                                    dynEventType = TReportEvent.Hit_LeaveAsp;
                                    aspMotion = TAspMotion.AS_Separating;
                                }
                                else
                                {
                                    dynEventType = TReportEvent.Hit_EnterAsp;
                                    aspMotion = TAspMotion.AS_Applying;
                                }

                                if (!skipEvent)
                                {
                                    SensitiveRadixPoint nearRadixPoint =
                                        sensitivePointSet.sensitivePointsUnsorted[nearIndex];
                                    // The orb is measured from the exact entry, while the aspect
                                    // and radix point IDs come from the near neighbour.
                                    double orb = AngleMath.range180(thisPos -
                                                                     sensitivePointSet
                                                                         .sensitivePointsUnsorted[indexInUnsortedArray]
                                                                         .longitude);
                                    addDynamicEventWithOrb(dynEventType, point,
                                        (int)nearRadixPoint.DynamicAspectID,
                                        nearRadixPoint.RadixPointID, thisJDUT, thisPos,
                                        radixPoints.points[nearRadixPoint.RadixPointID]
                                            .positionValue(positionCoordinate),
                                        thisSpeed,
                                        radixPoints.points[nearRadixPoint.RadixPointID]
                                            .speedValue(positionCoordinate), 0, 0, pointWeight,
                                        radixPoints.points[nearRadixPoint.RadixPointID].pointWeight,
                                        positionCoordinate, orb, aspMotion);
                                }
                            }
                        }
                    }

                    pointIndex += (int)Math.CopySign(1.0, sign);
                    pointIndex = (pointIndex + sensitivePointSet.sensitivePoints.Count) %
                            sensitivePointSet.sensitivePoints.Count;
                }
            }
        }

        /// <summary>
        /// Runs one dyn-to-radix method selection under the shared lock. Three point sets hold the
        /// source definitions: slots 0 and 1 alternate as earlier and later sample, slot 2 is
        /// scratch for refinement. After start-of-report events it steps to the end JD, computing
        /// each next sample and searching the interval for hits in the main coordinate, parallels
        /// and peri/apo, adding end-of-report events on the last step; eclipses come last.
        /// </summary>
        private void calcDynToRadix(double jdutStart, double durationDays, TChartPoints radixPoints,
            TAspectSet dynamicAspects, List<TChartPointDefinition> dynamicPointDefinitions, TDynType dynPrimary,
            HashSet<TDynEvent> extraEvents, TimeSpan timeSpan, SensitiveRadixPoints sensitiveRadixPoints,
            SensitiveRadixPoints sensitiveRadixPllLats, SensitiveRadixPoints sensitiveRadixPllDecs,
            DynamicReportEvents dynamicReport, DynamicGEphemEvents ephemEvents)
        {
            lock (DynamicRunLock)
            {
                TPositionCoordinate positionCoordinate = DynMethodSelection.getPositionCoordinateFromDynType(dynPrimary);
                List<TChartPoints> dynChartPoints = [];
                for (int i = 0; i < 3; i++)
                {
                    dynChartPoints.Add(new TChartPoints());
                    dynChartPoints[i].setPlace(dynReportRun.baseDynChart.chart.StoredChart.EventDetails.Place);
                    dynChartPoints[i].calcOptions = dynReportRun.baseDynChart.options;
                    foreach (TChartPointDefinition dynamicPointDefinition in dynamicPointDefinitions)
                    {
                        dynChartPoints[i].addPointDefinition(dynamicPointDefinition);
                    }

                    // Primary directions of this type first fill each set from the radix stored
                    // chart and evaluate it at the radix calculation JD before stepping starts.
                    if (dynPrimary.dynamicType == TDynamicType.Dyn_Dirns &&
                        dynPrimary.dirType == TDirType.Dir_PrimaryVD)
                    {
                        dynChartPoints[i].calculateChartPointsForStoredChart(radixPoints.storedChart, radixPoints.calcOptions);
                        calcDynPoints(dynPrimary, radixPoints.calcParameters.JDUTCalc, radixPoints, dynChartPoints[i]);
                    }
                }

                // Running backward, the end lies duration days before the start.
                double jdutEnd;
                if (isRunningBackward)
                {
                    jdutEnd = jdutStart - durationDays;
                }
                else
                {
                    jdutEnd = jdutStart + durationDays;
                }

                dynamicReport.jdut1 = jdutStart;
                dynamicReport.jdut2 = jdutEnd;
                // The step comes from the source points only; isGEphem is read from the field,
                // which runWithGEphem also passes in as ephemEvents.
                double stepDays = getTimeStepDays(dynamicPointDefinitions, dynPrimary, dynGEphemEvents != null);
                double jdutCurrent = jdutStart;
                int currentSlot = 0;
                int nextSlot = 1;
                calcDynPoints(dynPrimary, jdutCurrent, radixPoints, dynChartPoints[currentSlot]);
                if (ephemEvents != null)
                {
                    // With samples collected, at least 50 steps cover the span: a 365-day span
                    // caps the step at 7.3 days.
                    double maxStepDays = durationDays / 50.0;
                    if (stepDays > maxStepDays)
                    {
                        stepDays = maxStepDays;
                    }

                    ephemEvents.jdut1 = jdutStart;
                    ephemEvents.jdut2 = jdutEnd;
                    for (int j = 0; j < dynChartPoints[currentSlot].points.Count; j++)
                    {
                        TChartPoint startPoint = dynChartPoints[currentSlot].points[j];
                        ephemEvents.ephemEvents.Add(new GEphemEvent
                        {
                            eventType = GEphemEventType.GEphemEvent_Point, itemID = j,
                            positionValue = startPoint.positionValue(positionCoordinate),
                            julDayUT = jdutCurrent, methodID = dynMethodIndex
                        });
                    }
                }

                // Start-of-report events: in-orb states in the main coordinate and the requested
                // parallels, then the starting house and sign.
                if (extraEvents.Contains(TDynEvent.Evt_EnterLeave))
                {
                    for (int k = 0; k < dynChartPoints[currentSlot].points.Count; k++)
                    {
                        TChartPoint startPoint = dynChartPoints[currentSlot].points[k];
                        double pointPos = startPoint.positionValue(positionCoordinate);
                        double pointSpeed = startPoint.speedValue(positionCoordinate);
                        // Only the in-orb checks skip a −1 position; the house and sign events
                        // below are still added for such a point.
                        if (pointPos != -1.0)
                        {
                            findPointInOrb(positionCoordinate, radixPoints, dynamicAspects, dynPrimary, extraEvents,
                                sensitiveRadixPoints, jdutCurrent, k, startPoint.pointWeight, pointPos, pointSpeed,
                                pointSpeed >= 0.0, true, false, dynamicReport);
                            double parallelPos;
                            double parallelSpeed;
                            if (extraEvents.Contains(TDynEvent.Evt_ParallelsDec))
                            {
                                parallelPos = startPoint.positionValue(TPositionCoordinate.PC_Decl);
                                parallelSpeed = startPoint.speedValue(TPositionCoordinate.PC_Decl);
                                findPointInOrb(TPositionCoordinate.PC_Decl, radixPoints, dynamicAspects, dynPrimary,
                                    extraEvents, sensitiveRadixPllDecs, jdutCurrent, k,
                                    startPoint.pointWeight, parallelPos, parallelSpeed, parallelSpeed >= 0.0, true, false, dynamicReport);
                            }

                            if (extraEvents.Contains(TDynEvent.Evt_ParallelsLat))
                            {
                                parallelPos = startPoint.positionValue(TPositionCoordinate.PC_Lat);
                                parallelSpeed = startPoint.speedValue(TPositionCoordinate.PC_Lat);
                                findPointInOrb(TPositionCoordinate.PC_Lat, radixPoints, dynamicAspects, dynPrimary,
                                    extraEvents, sensitiveRadixPllLats, jdutCurrent, k,
                                    startPoint.pointWeight, parallelPos, parallelSpeed, parallelSpeed >= 0.0, true, false, dynamicReport);
                            }
                        }

                        if (extraEvents.Contains(TDynEvent.Evt_HousesAtStartEnd))
                        {
                            double pointLong = startPoint.positionValue(TPositionCoordinate.PC_Long);
                            double pointLongSpeed = startPoint.speedValue(TPositionCoordinate.PC_Long);
                            int house = radixPoints.isInHouse(startPoint.positionValue(TPositionCoordinate.PC_Long));
                            addDynamicEvent(TReportEvent.Hit_HouseAtStart, k, 1, -1, jdutCurrent, pointLong,
                                radixPoints.getHouseCusp(house), pointLongSpeed, 0.0, house, house, startPoint.pointWeight,
                                house, TPositionCoordinate.PC_Long);
                        }

                        if (!extraEvents.Contains(TDynEvent.Evt_SignsAtStartEnd))
                        {
                            continue;
                        }

                        double longitude = startPoint.positionValue(TPositionCoordinate.PC_Long);
                        double dynSpeed = startPoint.speedValue(TPositionCoordinate.PC_Long);
                        // Sign from longitude: Math.Truncate(95.3 / 30) + 1 = 4, whose cusp is (4
                        // − 1) × 30 = 90°.
                        int sign = (int)Math.Truncate(longitude / 30.0);
                        sign++;
                        int pointHouse = radixPoints.isInHouse(startPoint.positionValue(TPositionCoordinate.PC_Long));
                        addDynamicEvent(TReportEvent.Hit_SignAtStart, k, 1, sign, jdutCurrent, longitude,
                            (sign - 1) * 30.0, dynSpeed, 0.0, pointHouse, pointHouse, startPoint.pointWeight, pointHouse,
                            TPositionCoordinate.PC_Long);
                    }
                }

                // Compares in the direction of travel; the last step is clamped to land exactly on
                // jdutEnd, which ends the loop.
                while (isRunningBackward ? (jdutCurrent > jdutEnd) : (jdutCurrent < jdutEnd))
                {
                    double jdutNext;
                    double jdut1;
                    double jdut2;
                    int slot1;
                    int slot2;
                    // Backward, the interval runs from the new sample to the current one and the
                    // slots swap, so jdut1 < jdut2 and slot1 is always the earlier sample, as the
                    // refinement brackets need.
                    if (isRunningBackward)
                    {
                        jdutNext = jdutCurrent - stepDays;
                        if (jdutNext < jdutEnd)
                        {
                            jdutNext = jdutEnd;
                        }

                        jdut1 = jdutNext;
                        jdut2 = jdutCurrent;
                        slot1 = nextSlot;
                        slot2 = currentSlot;
                    }
                    else
                    {
                        jdutNext = jdutCurrent + stepDays;
                        if (jdutNext > jdutEnd)
                        {
                            jdutNext = jdutEnd;
                        }

                        jdut1 = jdutCurrent;
                        jdut2 = jdutNext;
                        slot1 = currentSlot;
                        slot2 = nextSlot;
                    }

                    ETDateTime stepDate = new();
                    stepDate.setFromJD(jdutNext);
                    // Progress is days covered out of the duration, with the sample date as status
                    // text.
                    dynamicRunProgressUpdate("Dynamic Events", stepDate.dateAsString(), (float)durationDays,
                        (float)Math.Abs(jdutNext - jdutStart));
                    calcDynPoints(dynPrimary, jdutNext, radixPoints, dynChartPoints[nextSlot]);
                    // Only search runs stop on a longitude of −1 in the new sample here; the
                    // status set survives to the end of the run.
                    if (isInSearchMode)
                    {
                        bool outOfBounds = false;
                        foreach (TChartPoint point in dynChartPoints[nextSlot].points)
                        {
                            if (point.positionCelestial.longitude == -1.0)
                            {
                                outOfBounds = true;
                                break;
                            }
                        }

                        if (outOfBounds)
                        {
                            runStatus = DynamicRunStatus.DynamicRun_TerminatedEphemerisOutOfBounds;
                            break;
                        }
                    }

                    if (ephemEvents != null)
                    {
                        for (int i3 = 0; i3 < dynChartPoints[nextSlot].points.Count; i3++)
                        {
                            TChartPoint nextPoint = dynChartPoints[nextSlot].points[i3];
                            ephemEvents.ephemEvents.Add(new GEphemEvent
                            {
                                eventType = GEphemEventType.GEphemEvent_Point, itemID = i3,
                                positionValue = nextPoint.positionValue(positionCoordinate),
                                julDayUT = jdutNext, methodID = dynMethodIndex
                            });
                        }
                    }

                    // Slot 2 is the shared scratch set, so each search leaves it at its last
                    // refined JD and nothing may rely on its contents between calls.
                    findDynToRadixHits(positionCoordinate, radixPoints, dynamicAspects, dynPrimary, extraEvents,
                        sensitiveRadixPoints, true, -1, jdut1, jdut2, dynChartPoints[slot1], dynChartPoints[slot2], dynChartPoints[2],
                        dynamicReport);
                    if (extraEvents.Contains(TDynEvent.Evt_ParallelsDec))
                    {
                        findDynToRadixHits(TPositionCoordinate.PC_Decl, radixPoints, dynamicAspects, dynPrimary,
                            extraEvents, sensitiveRadixPllDecs, true, -1, jdut1, jdut2, dynChartPoints[slot1],
                            dynChartPoints[slot2], dynChartPoints[2], dynamicReport);
                    }

                    if (extraEvents.Contains(TDynEvent.Evt_ParallelsLat))
                    {
                        findDynToRadixHits(TPositionCoordinate.PC_Lat, radixPoints, dynamicAspects, dynPrimary,
                            extraEvents, sensitiveRadixPllLats, true, -1, jdut1, jdut2, dynChartPoints[slot1],
                            dynChartPoints[slot2], dynChartPoints[2], dynamicReport);
                    }

                    if (extraEvents.Contains(TDynEvent.Evt_PeriApo))
                    {
                        findPeriApoHits(radixPoints, dynPrimary, jdut1, jdut2, dynChartPoints[slot1], dynChartPoints[slot2], true, dynChartPoints[2],
                            dynamicReport);
                    }

                    // End-of-report events are only added on the step that reached jdutEnd
                    // exactly, using the new sample.
                    if (jdutNext == jdutEnd && extraEvents.Contains(TDynEvent.Evt_EnterLeave))
                    {
                        for (int l = 0; l < dynChartPoints[currentSlot].points.Count; l++)
                        {
                            TChartPoint endPoint = dynChartPoints[nextSlot].points[l];
                            double pointPos = endPoint.positionValue(positionCoordinate);
                            double pointSpeed = endPoint.speedValue(positionCoordinate);
                            if (pointPos != -1.0)
                            {
                                findPointInOrb(positionCoordinate, radixPoints, dynamicAspects, dynPrimary, extraEvents,
                                    sensitiveRadixPoints, jdutNext, l, endPoint.pointWeight, pointPos, pointSpeed, pointSpeed >= 0.0,
                                    false, true, dynamicReport);
                                if (extraEvents.Contains(TDynEvent.Evt_ParallelsDec))
                                {
                                    double parallelPos =
                                        endPoint.positionValue(TPositionCoordinate.PC_Decl);
                                    double parallelSpeed =
                                        endPoint.speedValue(TPositionCoordinate.PC_Decl);
                                    findPointInOrb(TPositionCoordinate.PC_Decl, radixPoints, dynamicAspects, dynPrimary,
                                        extraEvents, sensitiveRadixPllDecs, jdutNext, l, endPoint.pointWeight,
                                        parallelPos, parallelSpeed, parallelSpeed >= 0.0, false, true, dynamicReport);
                                }

                                if (extraEvents.Contains(TDynEvent.Evt_ParallelsLat))
                                {
                                    double parallelPos =
                                        endPoint.positionValue(TPositionCoordinate.PC_Lat);
                                    double parallelSpeed = endPoint.speedValue(TPositionCoordinate.PC_Lat);
                                    findPointInOrb(TPositionCoordinate.PC_Lat, radixPoints, dynamicAspects, dynPrimary,
                                        extraEvents, sensitiveRadixPllLats, jdutNext, l, endPoint.pointWeight,
                                        parallelPos, parallelSpeed, parallelSpeed >= 0.0, false, true, dynamicReport);
                                }
                            }

                            if (extraEvents.Contains(TDynEvent.Evt_HousesAtStartEnd))
                            {
                                double pointLong = endPoint.positionValue(TPositionCoordinate.PC_Long);
                                double pointLongSpeed = endPoint.speedValue(TPositionCoordinate.PC_Long);
                                int house = radixPoints.isInHouse(
                                    endPoint.positionValue(TPositionCoordinate.PC_Long));
                                addDynamicEvent(TReportEvent.Hit_HouseAtEnd, l, 1, -1, jdutNext, pointLong,
                                    radixPoints.getHouseCusp(house), pointLongSpeed, 0.0, house, house,
                                    endPoint.pointWeight, house, TPositionCoordinate.PC_Long);
                            }

                            if (extraEvents.Contains(TDynEvent.Evt_SignsAtStartEnd))
                            {
                                double longitude = endPoint.positionValue(TPositionCoordinate.PC_Long);
                                double dynSpeed = endPoint.speedValue(TPositionCoordinate.PC_Long);
                                int sign = (int)Math.Truncate(longitude / 30.0);
                                sign++;
                                int pointHouse = radixPoints.isInHouse(
                                    endPoint.positionValue(TPositionCoordinate.PC_Long));
                                addDynamicEvent(TReportEvent.Hit_SignAtEnd, l, 1, sign, jdutNext, longitude,
                                    (sign - 1) * 30.0, dynSpeed, 0.0, pointHouse, pointHouse, endPoint.pointWeight, sign,
                                    TPositionCoordinate.PC_Long);
                            }
                        }
                    }

                    // The new sample becomes current and the old slot is reused for the next one,
                    // so each step computes one new sample.
                    jdutCurrent = jdutNext;
                    currentSlot = nextSlot;
                    nextSlot = 1 - nextSlot;
                    // A search run stops as soon as the event list is non-empty.
                    if (isInSearchMode && dynReportEvents.dynamicEvents.Count > 0)
                    {
                        break;
                    }

                    // An abort returns from the method at once, so no eclipse events are added for
                    // this selection.
                    if (abortRun())
                    {
                        return;
                    }
                }

                // Eclipse events come from the shared TEclipses list rather than from stepping:
                // starting at the report start, it asks for the next eclipse in the run direction
                // until none is left or one lies past the end.
                if (!extraEvents.Contains(TDynEvent.Evt_Eclipse))
                {
                    return;
                }

                TEclipses sharedInstance = TEclipses.sharedInstance;
                double jdut = jdutStart;
                while (true)
                {
                    TEclipse eclipse = sharedInstance.getNextEclipseFromJD(jdut, isRunningBackward);
                    if (eclipse == null)
                    {
                        break;
                    }

                    if (isRunningBackward ? (eclipse.jdUT_exactPhase < jdutEnd) : (eclipse.jdUT_exactPhase > jdutEnd))
                    {
                        break;
                    }

                    jdut = eclipse.jdUT_exactPhase;
                    TChartPoints chartPoints = dynReportRun.radixPosChart.chartPoints;
                    double longitudeTropicalExactPhase = eclipse.longitudeTropicalExactPhase;
                    int eclipseHouse = chartPoints.isInHouse(longitudeTropicalExactPhase);
                    // The house uses the eclipse's tropical longitude, while the stored longitude
                    // adds the radix chart's getSDForZodiac value for its zodiac.
                    double eclipseLong = eclipse.longitudeTropicalExactPhase +
                                   chartPoints.getSDForZodiac(chartPoints.calcOptions.Zodiac);
                    TReportEvent tReportEvent =
                        eclipse.isSolarEclipse ? TReportEvent.Hit_EclipseSolar : TReportEvent.Hit_EclipseLunar;
                    // Solar eclipses are tagged with the south node ID and lunar ones with the
                    // north node ID, placed in the first point slot here.
                    ChartPoint chartPoint =
                        eclipse.isSolarEclipse ? ChartPoint.SouthNode : ChartPoint.NorthNode;
                    addDynamicEvent(tReportEvent, (int)chartPoint, -1, -1, jdut, eclipseLong, -1.0, 0.0, 0.0, eclipseHouse,
                        eclipseHouse, 1f, 1f, TPositionCoordinate.PC_Long);
                    // Moving one day past the found eclipse keeps the next lookup from returning
                    // the same one.
                    jdut = isRunningBackward ? (jdut - 1.0) : (jdut + 1.0);
                }
            }
        }

        /// <summary>
        /// Runs one dyn-to-dyn method selection under the shared lock. Both sides must use the same
        /// position coordinate. It keeps three sets per side as calcDynToRadix does, steps with the
        /// finer of the two sides' steps, and records in-orb states for each pair at start and end,
        /// hits, stations and peri/apo events between samples, then eclipses.
        /// </summary>
        private void calcDynToDyn(double jdutStart, double durationDays, TChartPoints radixPoints,
            List<TChartPointDefinition> fromPointDefinitions, TAspectSet dynamicAspects,
            List<TChartPointDefinition> toPointDefinitions, TDynType dynTypeFrom, TDynType dynTypeTo,
            bool fromToIdentical, HashSet<TDynEvent> extraEvents, TimeSpan timeSpan, DynamicReportEvents dynamicReport,
            DynamicGEphemEvents ephemEvents)
        {
            lock (DynamicRunLock)
            {
                TPositionCoordinate positionCoordinateFromDynType =
                    DynMethodSelection.getPositionCoordinateFromDynType(dynTypeFrom);
                TPositionCoordinate positionCoordinateTo =
                    DynMethodSelection.getPositionCoordinateFromDynType(dynTypeTo);
                // Differing coordinates end the selection here, so it adds no events at all,
                // eclipses included.
                if (positionCoordinateFromDynType != positionCoordinateTo)
                {
                    return;
                }

                TChartPoints[] pointsFrom = new TChartPoints[3];
                TChartPoints[] pointsTo = new TChartPoints[3];
                for (int i = 0; i < 3; i++)
                {
                    pointsFrom[i] = new TChartPoints();
                    pointsTo[i] = new TChartPoints();

                    pointsFrom[i].setPlace(dynReportRun.baseDynChart.chart.StoredChart.EventDetails.Place);
                    pointsFrom[i].calcOptions = dynReportRun.baseDynChart.options;
                    foreach (TChartPointDefinition fromPointDefinition in fromPointDefinitions)
                    {
                        pointsFrom[i].addPointDefinition(fromPointDefinition);
                    }

                    if (dynTypeFrom.dynamicType == TDynamicType.Dyn_Dirns &&
                        dynTypeFrom.dirType == TDirType.Dir_PrimaryVD)
                    {
                        pointsFrom[i].calculateChartPointsForStoredChart(radixPoints.storedChart, radixPoints.calcOptions);
                        calcDynPoints(dynTypeFrom, radixPoints.calcParameters.JDUTCalc, radixPoints, pointsFrom[i]);
                    }

                    pointsTo[i].setPlace(dynReportRun.baseDynChart.chart.StoredChart.EventDetails.Place);
                    pointsTo[i].calcOptions = dynReportRun.baseDynChart.options;
                    foreach (TChartPointDefinition toPointDefinition in toPointDefinitions)
                    {
                        pointsTo[i].addPointDefinition(toPointDefinition);
                    }

                    if (dynTypeTo.dynamicType == TDynamicType.Dyn_Dirns && dynTypeTo.dirType == TDirType.Dir_PrimaryVD)
                    {
                        pointsTo[i].calculateChartPointsForStoredChart(radixPoints.storedChart, radixPoints.calcOptions);
                        calcDynPoints(dynTypeTo, radixPoints.calcParameters.JDUTCalc, radixPoints, pointsTo[i]);
                    }
                }

                double jdutEnd;
                if (isRunningBackward)
                {
                    jdutEnd = jdutStart - durationDays;
                }
                else
                {
                    jdutEnd = jdutStart + durationDays;
                }

                dynamicReport.jdut1 = jdutStart;
                dynamicReport.jdut2 = jdutEnd;
                // A 2.5-day source step and a 60-day target step give 2.5.
                double stepDays = Math.Min(getTimeStepDays(fromPointDefinitions, dynTypeFrom, dynGEphemEvents != null),
                    getTimeStepDays(toPointDefinitions, dynTypeTo, dynGEphemEvents != null));
                double jdutCurrent = jdutStart;
                int currentSlot = 0;
                int nextSlot = 1;
                // Both sides are evaluated from the base dynamic chart's points, not from the
                // radix target set as in calcDynToRadix.
                calcDynPoints(dynTypeFrom, jdutCurrent, dynReportRun.baseDynChart.chartPoints, pointsFrom[currentSlot]);
                calcDynPoints(dynTypeTo, jdutCurrent, dynReportRun.baseDynChart.chartPoints, pointsTo[currentSlot]);
                if (ephemEvents != null)
                {
                    double maxStepDays = durationDays / 50.0;
                    if (stepDays > maxStepDays)
                    {
                        stepDays = maxStepDays;
                    }

                    ephemEvents.jdut1 = jdutStart;
                    ephemEvents.jdut2 = jdutEnd;
                    for (int j = 0; j < pointsFrom[currentSlot].points.Count; j++)
                    {
                        TChartPoint startPoint = pointsFrom[currentSlot].points[j];
                        ephemEvents.ephemEvents.Add(new GEphemEvent
                        {
                            eventType = GEphemEventType.GEphemEvent_Point, itemID = j,
                            positionValue = startPoint.positionValue(positionCoordinateFromDynType),
                            julDayUT = jdutCurrent, methodID = dynMethodIndex
                        });
                    }
                }

                // Start-of-report in-orb states for every valid pair, using the relative angle mod
                // 360 and the unwrapped relative speed.
                if (extraEvents.Contains(TDynEvent.Evt_EnterLeave))
                {
                    for (int k = 0; k < pointsFrom[currentSlot].points.Count; k++)
                    {
                        TChartPoint fromPoint = pointsFrom[currentSlot].points[k];
                        double fromPos = fromPoint.positionValue(positionCoordinateFromDynType);
                        double fromSpeed = fromPoint.speedValue(positionCoordinateFromDynType);
                        if (fromPos == -1.0)
                        {
                            continue;
                        }

                        // Same pair rule as findDynToDynHits: identical lists start the target at
                        // k + 1.
                        int firstTo;
                        if (fromToIdentical)
                        {
                            firstTo = k + 1;
                        }
                        else
                        {
                            firstTo = 0;
                        }

                        for (int l = firstTo; l < pointsTo[currentSlot].points.Count; l++)
                        {
                            TChartPoint toPoint = pointsTo[currentSlot].points[l];
                            double toPos = toPoint.positionValue(positionCoordinateFromDynType);
                            double toSpeed = toPoint.speedValue(positionCoordinateFromDynType);
                            if (toPos == -1.0)
                            {
                                continue;
                            }

                            double angle = AngleMath.mod360(toPos - fromPos);
                            double relativeSpeed = toSpeed - fromSpeed;
                            findAspectInOrb(positionCoordinateFromDynType, pointsFrom[currentSlot], pointsTo[currentSlot], dynamicAspects,
                                extraEvents, jdutCurrent, k, l, angle, relativeSpeed, relativeSpeed >= 0.0, true, false,
                                dynamicReport);
                        }
                    }
                }

                while (isRunningBackward ? (jdutCurrent > jdutEnd) : (jdutCurrent < jdutEnd))
                {
                    double jdutNext;
                    double jdut1;
                    double jdut2;
                    int slot1;
                    int slot2;
                    if (isRunningBackward)
                    {
                        jdutNext = jdutCurrent - stepDays;
                        if (jdutNext < jdutEnd)
                        {
                            jdutNext = jdutEnd;
                        }

                        jdut1 = jdutNext;
                        jdut2 = jdutCurrent;
                        slot1 = nextSlot;
                        slot2 = currentSlot;
                    }
                    else
                    {
                        jdutNext = jdutCurrent + stepDays;
                        if (jdutNext > jdutEnd)
                        {
                            jdutNext = jdutEnd;
                        }

                        jdut1 = jdutCurrent;
                        jdut2 = jdutNext;
                        slot1 = currentSlot;
                        slot2 = nextSlot;
                    }

                    ETDateTime stepDate = new();
                    stepDate.setFromJD(jdutNext);
                    dynamicRunProgressUpdate("Dynamic Events", stepDate.dateAsString(), (float)durationDays,
                        (float)Math.Abs(jdutNext - jdutStart));
                    calcDynPoints(dynTypeFrom, jdutNext, dynReportRun.baseDynChart.chartPoints, pointsFrom[nextSlot]);
                    calcDynPoints(dynTypeTo, jdutNext, dynReportRun.baseDynChart.chartPoints, pointsTo[nextSlot]);
                    // Unlike the radix variant, a −1 longitude on either side ends every run here,
                    // not only search runs.
                    bool outOfBounds = false;
                    foreach (TChartPoint fromPoint in pointsFrom[nextSlot].points)
                    {
                        if (fromPoint.positionCelestial.longitude == -1.0)
                        {
                            outOfBounds = true;
                            break;
                        }
                    }

                    foreach (TChartPoint toPoint in pointsTo[nextSlot].points)
                    {
                        if (toPoint.positionCelestial.longitude == -1.0)
                        {
                            outOfBounds = true;
                            break;
                        }
                    }

                    if (outOfBounds)
                    {
                        runStatus = DynamicRunStatus.DynamicRun_TerminatedEphemerisOutOfBounds;
                        break;
                    }

                    // Graphic samples record only the source points.
                    if (ephemEvents != null)
                    {
                        for (int m = 0; m < pointsFrom[nextSlot].points.Count; m++)
                        {
                            TChartPoint nextPoint = pointsFrom[nextSlot].points[m];
                            ephemEvents.ephemEvents.Add(new GEphemEvent
                            {
                                eventType = GEphemEventType.GEphemEvent_Point, itemID = m,
                                positionValue = nextPoint.positionValue(positionCoordinateFromDynType),
                                julDayUT = jdutNext, methodID = dynMethodIndex
                            });
                        }
                    }

                    // Both sides' base points are passed for fromPoints and toPoints, and slot 2
                    // of each side serves as its scratch set.
                    findDynToDynHits(positionCoordinateFromDynType, radixPoints, dynReportRun.baseDynChart.chartPoints,
                        dynamicAspects, dynReportRun.baseDynChart.chartPoints, dynTypeFrom, dynTypeTo, fromToIdentical,
                        extraEvents, true, -1, -1, jdut1, jdut2, pointsFrom[slot1], pointsFrom[slot2], pointsTo[slot1],
                        pointsTo[slot2], pointsFrom[2], pointsTo[2], dynamicReport);
                    // Target peri/apo events are searched only when the lists differ, since
                    // identical lists would give the same events again.
                    if (extraEvents.Contains(TDynEvent.Evt_PeriApo))
                    {
                        findPeriApoHits(dynReportRun.baseDynChart.chartPoints, dynTypeFrom, jdut1, jdut2,
                            pointsFrom[slot1], pointsFrom[slot2], true, pointsFrom[2], dynamicReport);
                        if (!fromToIdentical)
                        {
                            findPeriApoHits(dynReportRun.baseDynChart.chartPoints, dynTypeTo, jdut1, jdut2,
                                pointsTo[slot1], pointsTo[slot2], false, pointsTo[2], dynamicReport);
                        }
                    }

                    // End-of-report in-orb states use the new sample of both sides, with the same
                    // pair rule as at the start.
                    if (jdutNext == jdutEnd && extraEvents.Contains(TDynEvent.Evt_EnterLeave))
                    {
                        for (int n = 0; n < pointsFrom[nextSlot].points.Count; n++)
                        {
                            TChartPoint fromPoint = pointsFrom[nextSlot].points[n];
                            double fromPos = fromPoint.positionValue(positionCoordinateFromDynType);
                            double fromSpeed = fromPoint.speedValue(positionCoordinateFromDynType);
                            if (fromPos == -1.0)
                            {
                                continue;
                            }

                            int firstTo;
                            if (fromToIdentical)
                            {
                                firstTo = n + 1;
                            }
                            else
                            {
                                firstTo = 0;
                            }

                            for (int toIndex = firstTo; toIndex < pointsTo[nextSlot].points.Count; toIndex++)
                            {
                                TChartPoint toPoint = pointsTo[nextSlot].points[toIndex];
                                double toPos = toPoint.positionValue(positionCoordinateFromDynType);
                                double toSpeed = toPoint.speedValue(positionCoordinateFromDynType);
                                if (toPos == -1.0)
                                {
                                    continue;
                                }

                                double angle = AngleMath.mod360(toPos - fromPos);
                                double relativeSpeed = toSpeed - fromSpeed;
                                findAspectInOrb(positionCoordinateFromDynType, pointsFrom[nextSlot], pointsTo[nextSlot],
                                    dynamicAspects, extraEvents, jdutNext, n, toIndex, angle, relativeSpeed, relativeSpeed >= 0.0,
                                    false, true, dynamicReport);
                            }
                        }
                    }

                    jdutCurrent = jdutNext;
                    currentSlot = nextSlot;
                    nextSlot = 1 - nextSlot;
                    // Search stop and abort both break, so the eclipse pass below still runs.
                    if ((isInSearchMode && dynReportEvents.dynamicEvents.Count > 0) || abortRun())
                    {
                        break;
                    }
                }

                if (!extraEvents.Contains(TDynEvent.Evt_Eclipse))
                {
                    return;
                }

                TEclipses sharedInstance = TEclipses.sharedInstance;
                double jdut = jdutStart;
                while (true)
                {
                    TEclipse eclipse = sharedInstance.getNextEclipseFromJD(jdut, isRunningBackward);
                    if (eclipse == null)
                    {
                        return;
                    }

                    if (isRunningBackward ? (eclipse.jdUT_exactPhase < jdutEnd) : (eclipse.jdUT_exactPhase > jdutEnd))
                    {
                        return;
                    }

                    jdut = eclipse.jdUT_exactPhase;
                    TChartPoints chartPoints = dynReportRun.radixPosChart.chartPoints;
                    double longitudeTropicalExactPhase = eclipse.longitudeTropicalExactPhase;
                    int eclipseHouse = chartPoints.isInHouse(longitudeTropicalExactPhase);
                    double eclipseLong = eclipse.longitudeTropicalExactPhase +
                                   chartPoints.getSDForZodiac(chartPoints.calcOptions.Zodiac);
                    TReportEvent tReportEvent =
                        eclipse.isSolarEclipse ? TReportEvent.Hit_EclipseSolar : TReportEvent.Hit_EclipseLunar;
                    ChartPoint chartPoint =
                        eclipse.isSolarEclipse ? ChartPoint.SouthNode : ChartPoint.NorthNode;
                    // Here both point IDs are −1 and the node ID goes into the aspect argument;
                    // the loop ends by returning once no eclipse is left in range.
                    addDynamicEvent(tReportEvent, -1, (int)chartPoint, -1, jdut, eclipseLong, -1.0, 0.0, 0.0, eclipseHouse,
                        eclipseHouse, 1f, 1f, TPositionCoordinate.PC_Long);
                    jdut = isRunningBackward ? (jdut - 1.0) : (jdut + 1.0);
                }
            }
        }

        /// <summary>
        /// Builds the event-list location for the report range; without a job it falls back to a UT
        /// list. Forward runs cover start to start plus duration, and backward runs end at the
        /// start: start 2460000 with 30 days gives 2460000–2460030 forward and 2459970–2460000
        /// backward.
        /// </summary>
        public TEventListLocation createEventListForLocation(ETPlace location, bool fallbackToUT)
        {
            TimeSpan timeSpan = dynReportRun?.dynReportJob?.timeSpan;
            if (timeSpan == null)
            {
                return TEventListLocation.eventListLocationForUT();
            }

            double startJd = timeSpan.getReportStartJDUTLocalTZ();
            double dur = timeSpan.getDurationInDaysForStartJDUT(startJd);
            double end = startJd + dur;
            if (isRunningBackward)
            {
                end = startJd;
                startJd = end - dur;
            }

            return TEventListLocation.eventListLocationFor(location, startJd, end,
                fallbackToUT);
        }


        /// <summary>
        /// Copies the radix chart's natal details into the job's time span when the job is set to
        /// use the radix chart date; any other base date type, or a radix chart without a chart or
        /// natal details, leaves the job unchanged.
        /// </summary>
        public static void ApplyRadixDateIfNeeded(DynReportJob job, CalculatedChart radixChart)
        {
            if (job.timeSpan.baseDateType != TimeSpanBaseDateType.TimeSpanBaseDate_UseRadixChartDate)
            {
                return;
            }

            ETEventDetails natal = radixChart.chart?.StoredChart.NatalDetails;
            if (natal is null) return;

            job.timeSpan.specifiedEventDetails = natal;
        }

        /// <summary>
        /// Result of findStation. finalJD of 0.0 means the refinement failed; xxCelestial is always
        /// a six-element array, all zeros unless a station JD was found.
        /// </summary>
        private struct TStationFoundInfo
        {
            public bool found;
            public TReportEvent eventType;
            public double stationSpeed;
            public double finalJD;
            public double thisPos;
            public double[] xxCelestial;
        }
    }
}
