/*
 * Builds and copies report job definitions. Each job holds a name, a description, a project
 * TimeSpan that sets the search window, and a list of DynMethodSelection entries that say which
 * points, aspect angles, method types and events to search. Two static preset factories map enum
 * values to fixed windows and point lists. The other static factories each build a
 * single-selection job around a calculated chart and, for most of them, a given moment and search
 * direction. Every factory fills a fresh TimeSpan, creates and edits DynMethodSelection entries,
 * and passes them to the four-argument constructor. elEventsStatus reads the Enter/Leave event
 * state across all selections, and toggleAllELEventsTo changes it for all of them at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Planets;

namespace RalreVia.Common.Dynamic
{
    /// <summary>
    /// Holds one report job. Only elEventsStatus is computed; the other four properties are plain
    /// settable state that the constructors and factories fill.
    /// </summary>
    public class DynReportJob
    {
        /// <summary>
        /// Recomputed on every read from the current selections, so it reflects changes made by
        /// toggleAllELEventsTo or directly on a selection's dynEvents. Example: three selections,
        /// two of them containing Evt_EnterLeave, give on = 2 and off = 1, which is Mixed.
        /// </summary>
        public JobELEventsStatus elEventsStatus
        {
            get
            {
                var eventsOnCount = dynMethodSelections.Count(dms => dms.dynEvents.Contains(TDynEvent.Evt_EnterLeave));
                var eventsOffCount = dynMethodSelections.Count - eventsOnCount;

                // Both tests need a non-zero count, so a job with exactly one selection is never
                // Mixed: it is AllOn or AllOff depending on that one entry.
                if ((eventsOnCount > 0) && (eventsOffCount == 0))
                {
                    return JobELEventsStatus.JobELEvents_AllOn;
                }
                else if ((eventsOffCount > 0) && (eventsOnCount == 0))
                {
                    return JobELEventsStatus.JobELEvents_AllOff;
                }
                else // mixed or empty
                {
                    return JobELEventsStatus.JobELEvents_Mixed;
                }
            }
        }
        public string name { get; set; } = "";
        public string description { get; set; } = "";
        /// <summary>
        /// This is the project's own TimeSpan type with duration, start-of and adjustment settings,
        /// not System.TimeSpan. A new job starts with whatever that type's constructor sets.
        /// </summary>
        public TimeSpan timeSpan { get; set; } = new TimeSpan();
        /// <summary>
        /// An ordered list of method selections. Each factory that returns a job builds one to
        /// three entries, and elEventsStatus and toggleAllELEventsTo walk every entry.
        /// </summary>
        public List<DynMethodSelection> dynMethodSelections { get; set; } = new List<DynMethodSelection>();

        /// <summary>
        /// Leaves every property at its initializer: an empty name and description, a new TimeSpan
        /// and an empty selection list. elEventsStatus reports that empty list as Mixed.
        /// </summary>
        public DynReportJob() { }
        /// <summary>
        /// Only the list is new; its elements are the ones the caller passed and are not run
        /// through Clone as in the copy constructor. A null list makes the List constructor throw
        /// ArgumentNullException.
        /// </summary>
        public DynReportJob(string aName, string aDescription, TimeSpan aTimeSpan, List<DynMethodSelection> aDynMethodSelection)
        {
            name = aName; description = aDescription; timeSpan = aTimeSpan;
            dynMethodSelections = new List<DynMethodSelection>(aDynMethodSelection);
        }

        /// <summary>
        /// Copy constructor. It clones the TimeSpan and each selection through their own Clone
        /// methods and keeps the selection order, so the new job gets its own list of cloned
        /// entries. other must not be null.
        /// </summary>
        public DynReportJob(DynReportJob other)
        {
            name = other.name; description = other.description; timeSpan = other.timeSpan.Clone();
            dynMethodSelections = other.dynMethodSelections.Select(dms => dms.Clone()).ToList();
        }

        /// <summary>
        /// Shorthand for the copy constructor. How deep the copy goes depends on TimeSpan.Clone and
        /// DynMethodSelection.Clone.
        /// </summary>
        public DynReportJob Clone() => new DynReportJob(this);
        
        /// <summary>
        /// Adds or removes Evt_EnterLeave on every selection. Afterwards elEventsStatus reads AllOn
        /// when enabled and AllOff when disabled, except for a job with no selections, which stays
        /// Mixed.
        /// </summary>
        public void toggleAllELEventsTo(bool enabled)
        {
            foreach (var dms in dynMethodSelections)
            {
                // When dynEvents is a HashSet, as the factories assign, adding an event already
                // present or removing one that is absent leaves the set unchanged, so repeated
                // calls are harmless.
                if (enabled)
                {
                    dms.dynEvents.Add(TDynEvent.Evt_EnterLeave);
                }
                else
                {
                    dms.dynEvents.Remove(TDynEvent.Evt_EnterLeave);
                }
            }
        }

        /// <summary>
        /// Returns a ready job for a preset enum value, or null for any value no case handles.
        /// Every case starts from a new TimeSpan and default DynMethodSelection entries and changes
        /// only the settings listed in that case. The name is looked up in
        /// DynamicConstants.PredefinedReportJobName at the enum's integer value, so that collection
        /// must have an entry for each handled value or the index lookup throws.
        /// </summary>
        public static DynReportJob? createJobWithPreDefinedType(TPredefinedReportJobType jobType)
        {
            // Stays null through the default branch, which the nullable return carries back to the
            // caller.
            DynReportJob? job = null;
            // A new TimeSpan is made on each call, so jobs from separate calls never share one.
            var timeSpan = new TimeSpan();
            DynMethodSelection dynMethodSelection;

            // All switch sections share one scope. Locals declared in one case, such as
            // chartPointDefinition and dynType, are reused in later cases without var.
            switch (jobType)
            {
                case TPredefinedReportJobType.PRJ_TransitsOuters1Yr:
                    // Window settings: duration 14 in month units, gotoStartOf at month level,
                    // then an adjustment of -1 month. The same seven settings recur in several
                    // presets below.
                    timeSpan.duration = 14;
                    timeSpan.durationUnits = TDurationUnits.DU_Months;
                    timeSpan.gotoStartOf = true;
                    timeSpan.startOfUnit = TTimeAdjustUnits.TA_Months;
                    timeSpan.thenAdjust = true;
                    timeSpan.adjustAmount = -1;
                    timeSpan.adjustUnits = TTimeAdjustUnits.TA_Months;

                    // The default selection is left untouched: its points, aspects, method types
                    // and events are whatever DynMethodSelection's constructor sets.
                    dynMethodSelection = new DynMethodSelection();
                
                    job = new DynReportJob(DynamicConstants.PredefinedReportJobName[(int)jobType], "", 
                        timeSpan, new List<DynMethodSelection>() { dynMethodSelection });
                
                    break;

                case TPredefinedReportJobType.PRJ_TransitsInners1Mth:
                    // Duration 45 in day units with no start-of snapping and a -7 day adjustment.
                    timeSpan.duration = 45;
                    timeSpan.durationUnits = TDurationUnits.DU_Days;
                    timeSpan.gotoStartOf = false;
                    timeSpan.startOfUnit = TTimeAdjustUnits.TA_Days;
                    timeSpan.thenAdjust = true;
                    timeSpan.adjustAmount = -7;
                    timeSpan.adjustUnits = TTimeAdjustUnits.TA_Days;

                    dynMethodSelection = new DynMethodSelection();
                    // Drops the constructor's default from-points so that only the four point
                    // numbers added below are on the from-side. The to-points keep their defaults.
                    dynMethodSelection.pointDefinitionsFrom.Clear();
                    TChartPointDefinition chartPointDefinition = TChartPointDefinition.AsPoint(3);
                    dynMethodSelection.pointDefinitionsFrom.Add(chartPointDefinition);
                    chartPointDefinition = TChartPointDefinition.AsPoint(5);
                    dynMethodSelection.pointDefinitionsFrom.Add(chartPointDefinition);
                    chartPointDefinition = TChartPointDefinition.AsPoint(6);
                    dynMethodSelection.pointDefinitionsFrom.Add(chartPointDefinition);
                    chartPointDefinition = TChartPointDefinition.AsPoint(7);
                    dynMethodSelection.pointDefinitionsFrom.Add(chartPointDefinition);

                    job = new DynReportJob(DynamicConstants.PredefinedReportJobName[(int)jobType], "",
                        timeSpan, new List<DynMethodSelection>() { dynMethodSelection });

                    break;

                case TPredefinedReportJobType.PRJ_TransitsLunar3Days:
                    // The shortest preset window: 3 days with a -1 day adjustment, and from-point
                    // 1 as the only from-point.
                    timeSpan.duration = 3;
                    timeSpan.durationUnits = TDurationUnits.DU_Days;
                    timeSpan.gotoStartOf = false;
                    timeSpan.startOfUnit = TTimeAdjustUnits.TA_Days;
                    timeSpan.thenAdjust = true;
                    timeSpan.adjustAmount = -1;
                    timeSpan.adjustUnits = TTimeAdjustUnits.TA_Days;

                    dynMethodSelection = new DynMethodSelection();
                    dynMethodSelection.pointDefinitionsFrom.Clear();

                    chartPointDefinition = TChartPointDefinition.AsPoint(1);
                    dynMethodSelection.pointDefinitionsFrom.Add(chartPointDefinition);

                    job = new DynReportJob(DynamicConstants.PredefinedReportJobName[(int)jobType], "",
                        timeSpan, new List<DynMethodSelection>() { dynMethodSelection });

                    break;

                case TPredefinedReportJobType.PRJ_TrPr1Yr:
                    timeSpan.duration = 14;
                    timeSpan.durationUnits = TDurationUnits.DU_Months;
                    timeSpan.gotoStartOf = true;
                    timeSpan.startOfUnit = TTimeAdjustUnits.TA_Months;
                    timeSpan.thenAdjust = true;
                    timeSpan.adjustAmount = -1;
                    timeSpan.adjustUnits = TTimeAdjustUnits.TA_Months;

                    // Two selections over one window. The first keeps the constructor's defaults;
                    // the second is reset by setDefaultMethodWithDynamicType to Dyn_Progs.
                    var dynMethodSelection1 = new DynMethodSelection();
                    var dynMethodSelection2 = new DynMethodSelection();
                    dynMethodSelection2.setDefaultMethodWithDynamicType(TDynamicType.Dyn_Progs);

                    job = new DynReportJob(DynamicConstants.PredefinedReportJobName[(int)jobType], "",
                        timeSpan, new List<DynMethodSelection>() { dynMethodSelection1, dynMethodSelection2 });

                    break;

                case TPredefinedReportJobType.PRJ_TrPrDr1Yr:
                    timeSpan.duration = 14;
                    timeSpan.durationUnits = TDurationUnits.DU_Months;
                    timeSpan.gotoStartOf = true;
                    timeSpan.startOfUnit = TTimeAdjustUnits.TA_Months;
                    timeSpan.thenAdjust = true;
                    timeSpan.adjustAmount = -1;
                    timeSpan.adjustUnits = TTimeAdjustUnits.TA_Months;

                    // The same pattern with three selections, default, Dyn_Progs and Dyn_Dirns,
                    // stored in dynMethodSelections in that order.
                    var dynMethodSelection1a = new DynMethodSelection();
                    var dynMethodSelection2a = new DynMethodSelection();
                    dynMethodSelection2a.setDefaultMethodWithDynamicType(TDynamicType.Dyn_Progs);
                    var dynMethodSelection3a = new DynMethodSelection();
                    dynMethodSelection3a.setDefaultMethodWithDynamicType(TDynamicType.Dyn_Dirns);

                    job = new DynReportJob(DynamicConstants.PredefinedReportJobName[(int)jobType], "",
                        timeSpan, new List<DynMethodSelection>() { dynMethodSelection1a, dynMethodSelection2a, dynMethodSelection3a });

                    break;

                case TPredefinedReportJobType.PRJ_Progs1Yr:
                    timeSpan.duration = 14;
                    timeSpan.durationUnits = TDurationUnits.DU_Months;
                    timeSpan.gotoStartOf = true;
                    timeSpan.startOfUnit = TTimeAdjustUnits.TA_Months;
                    timeSpan.thenAdjust = true;
                    timeSpan.adjustAmount = -1;
                    timeSpan.adjustUnits = TTimeAdjustUnits.TA_Months;
                    // A single selection reset to the Dyn_Progs defaults over the same yearly
                    // window as above.
                    dynMethodSelection = new DynMethodSelection();
                    dynMethodSelection.setDefaultMethodWithDynamicType(TDynamicType.Dyn_Progs);

                    job = new DynReportJob(DynamicConstants.PredefinedReportJobName[(int)jobType], "",
                        timeSpan, new List<DynMethodSelection>() { dynMethodSelection });

                    break;

                case TPredefinedReportJobType.PRJ_Dirns1Yr:
                    timeSpan.duration = 14;
                    timeSpan.durationUnits = TDurationUnits.DU_Months;
                    timeSpan.gotoStartOf = true;
                    timeSpan.startOfUnit = TTimeAdjustUnits.TA_Months;
                    timeSpan.thenAdjust = true;
                    timeSpan.adjustAmount = -1;
                    timeSpan.adjustUnits = TTimeAdjustUnits.TA_Months;

                    dynMethodSelection = new DynMethodSelection();
                    dynMethodSelection.setDefaultMethodWithDynamicType(TDynamicType.Dyn_Dirns);

                    job = new DynReportJob(DynamicConstants.PredefinedReportJobName[(int)jobType], "",
                        timeSpan, new List<DynMethodSelection>() { dynMethodSelection });

                    break;

                case TPredefinedReportJobType.PRJ_DirnsVanDam1Yr:
                    timeSpan.duration = 14;
                    timeSpan.durationUnits = TDurationUnits.DU_Months;
                    timeSpan.gotoStartOf = true;
                    timeSpan.startOfUnit = TTimeAdjustUnits.TA_Months;
                    timeSpan.thenAdjust = true;
                    timeSpan.adjustAmount = -1;
                    timeSpan.adjustUnits = TTimeAdjustUnits.TA_Months;

                    dynMethodSelection = new DynMethodSelection();
                    dynMethodSelection.setDefaultMethodWithDynamicType(TDynamicType.Dyn_Dirns);
                    // Reads the from method that setDefaultMethodWithDynamicType set up, changes
                    // only its dirType to Dir_PrimaryVD and writes it back. The write-back keeps
                    // the change even if dynTypeFrom returns a copy.
                    var dynType = dynMethodSelection.dynTypeFrom;
                    dynType.dirType = TDirType.Dir_PrimaryVD;
                    dynMethodSelection.dynTypeFrom = dynType;

                    job = new DynReportJob(DynamicConstants.PredefinedReportJobName[(int)jobType], "",
                        timeSpan, new List<DynMethodSelection>() { dynMethodSelection });

                    break;

                case TPredefinedReportJobType.PRJ_TransitsOutersMajorLifetime:
                    // This window is based on the radix chart date. It covers 101 in year units,
                    // with start-of at year level and a zero adjustment.
                    timeSpan.baseDateType = TimeSpanBaseDateType.TimeSpanBaseDate_UseRadixChartDate;
                    timeSpan.duration = 101;
                    timeSpan.durationUnits = TDurationUnits.DU_Years;
                    timeSpan.gotoStartOf = true;
                    timeSpan.startOfUnit = TTimeAdjustUnits.TA_Years;
                    timeSpan.thenAdjust = true;
                    timeSpan.adjustAmount = 0;
                    timeSpan.adjustUnits = TTimeAdjustUnits.TA_Years;

                    dynMethodSelection = new DynMethodSelection();
                    // Replaces both default point lists: the from-side gets points 9 to 13, and
                    // the to-side gets points 1, 3, 5, 6, 7, 22 and 23.
                    dynMethodSelection.pointDefinitionsFrom.Clear();

                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(9));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(10));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(11));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(12));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(13));

                    dynMethodSelection.pointDefinitionsTo.Clear();
                    dynMethodSelection.pointDefinitionsTo.Add(TChartPointDefinition.AsPoint(1));
                    dynMethodSelection.pointDefinitionsTo.Add(TChartPointDefinition.AsPoint(3));
                    dynMethodSelection.pointDefinitionsTo.Add(TChartPointDefinition.AsPoint(5));
                    dynMethodSelection.pointDefinitionsTo.Add(TChartPointDefinition.AsPoint(6));
                    dynMethodSelection.pointDefinitionsTo.Add(TChartPointDefinition.AsPoint(7));
                    dynMethodSelection.pointDefinitionsTo.Add(TChartPointDefinition.AsPoint(22));
                    dynMethodSelection.pointDefinitionsTo.Add(TChartPointDefinition.AsPoint(23));

                    // Edits the selection's own aspect set in place and then assigns it back. If
                    // that set is null, nothing is filtered and aspectSet stays null.
                    var dynAspectSet = dynMethodSelection.aspectSet;
                    // Harmonic 4 gives a 90 degree step. An aspect stays on only when its Angle
                    // divided by 90 is a whole number within 0.001. Angles 0, 90, 180 and 270
                    // pass; 60 (0.667) and 120 (1.333) are switched off.
                    var dynHarmonic = 4;
                    var dynAspectSetDegreesPerHarmonic = 360.0 / dynHarmonic;
                    if (dynAspectSet != null)
                    {
                        foreach (var aspectDefn in dynAspectSet.AspectRecsLongitude)
                        {
                            var evenMultipleOfHarmonic = aspectDefn.Angle / dynAspectSetDegreesPerHarmonic;
                            // Math.Truncate drops the fraction, so the test only accepts quotients
                            // at or slightly above a whole number. For example 90.05/90 = 1.00056
                            // passes, while 89.95/90 = 0.99944 fails.
                            var isMember = Math.Abs(evenMultipleOfHarmonic - Math.Truncate(evenMultipleOfHarmonic)) < 0.001;
                            aspectDefn.setIsOn(isMember);
                        }
                    }
                    dynMethodSelection.aspectSet = dynAspectSet;

                    job = new DynReportJob(DynamicConstants.PredefinedReportJobName[(int)jobType], "",
                        timeSpan, new List<DynMethodSelection>() { dynMethodSelection });

                    break;

                case TPredefinedReportJobType.PRJ_TrToTrOuters1Yr:
                    timeSpan.duration = 14;
                    timeSpan.durationUnits = TDurationUnits.DU_Months;
                    timeSpan.gotoStartOf = true;
                    timeSpan.startOfUnit = TTimeAdjustUnits.TA_Months;
                    timeSpan.thenAdjust = true;
                    timeSpan.adjustAmount = -1;
                    timeSpan.adjustUnits = TTimeAdjustUnits.TA_Months;

                    dynMethodSelection = new DynMethodSelection();
                    dynMethodSelection.pointDefinitionsFrom.Clear();
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(8));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(9));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(10));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(11));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(12));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(13));
                    // The to-side is given the from-side's list, so both sides search the same six
                    // points, numbers 8 to 13.
                    dynMethodSelection.pointDefinitionsTo = dynMethodSelection.pointDefinitionsFrom;

                    dynType = dynMethodSelection.dynTypeFrom;
                    dynType.dynamicType = TDynamicType.Dyn_Transits;
                    dynMethodSelection.dynTypeTo = dynType;
                    dynType = dynMethodSelection.dynTypeTo;
                    dynType.dynamicType = TDynamicType.Dyn_Transits;
                    dynMethodSelection.dynTypeTo = dynType;

                    // Adds to the default event set rather than replacing it, so Evt_SignIngress
                    // and Evt_Stationary join whatever events the constructor enabled. The second
                    // family's version of this preset replaces the set instead.
                    dynMethodSelection.dynEvents.Add(TDynEvent.Evt_SignIngress);
                    dynMethodSelection.dynEvents.Add(TDynEvent.Evt_Stationary);

                    job = new DynReportJob(DynamicConstants.PredefinedReportJobName[(int)jobType], "",
                        timeSpan, new List<DynMethodSelection>() { dynMethodSelection });

                    break;

                case TPredefinedReportJobType.PRJ_TrLunarPhases:
                    // This window is based on the current date: 13 in month units from the start
                    // of the month. thenAdjust is false while adjustAmount still holds -1.
                    timeSpan.baseDateType = TimeSpanBaseDateType.TimeSpanBaseDate_UseCurrentDate;
                    timeSpan.duration = 13;
                    timeSpan.durationUnits = TDurationUnits.DU_Months;
                    timeSpan.gotoStartOf = true;
                    timeSpan.startOfUnit = TTimeAdjustUnits.TA_Months;
                    timeSpan.thenAdjust = false;
                    timeSpan.adjustAmount = -1;
                    timeSpan.adjustUnits = TTimeAdjustUnits.TA_Months;

                    dynMethodSelection = new DynMethodSelection();
                    // Replaces both default lists, leaving point 1 on the from-side and point 3 on
                    // the to-side.
                    dynMethodSelection.pointDefinitionsFrom.Clear();
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(1));
                    dynMethodSelection.pointDefinitionsTo.Clear();
                    dynMethodSelection.pointDefinitionsTo.Add(TChartPointDefinition.AsPoint(3));

                    // Both sides get Dyn_Transits with Prog_Secondary and ProgMode_Mean. Each side
                    // is set through its own read, change and write-back.
                    dynType = dynMethodSelection.dynTypeFrom;
                    dynType.dynamicType = TDynamicType.Dyn_Transits;
                    dynType.progType = TProgType.Prog_Secondary;
                    dynType.progMode = TProgMode.ProgMode_Mean;
                    dynMethodSelection.dynTypeFrom = dynType;

                    dynType = dynMethodSelection.dynTypeTo;
                    dynType.dynamicType = TDynamicType.Dyn_Transits;
                    dynType.progType = TProgType.Prog_Secondary;
                    dynType.progMode = TProgMode.ProgMode_Mean;
                    dynMethodSelection.dynTypeTo = dynType;

                    dynAspectSet = dynMethodSelection.aspectSet;
                    // Reuses the locals declared in the lifetime preset with harmonic 4 again, so
                    // angles that are whole multiples of 90 stay on.
                    dynHarmonic = 4;
                    dynAspectSetDegreesPerHarmonic = 360.0 / dynHarmonic;
                    if (dynAspectSet != null)
                    {
                        foreach (var aspectDefn in dynAspectSet.AspectRecsLongitude)
                        {
                            var evenMultipleOfHarmonic = aspectDefn.Angle / dynAspectSetDegreesPerHarmonic;
                            var isMember = Math.Abs(evenMultipleOfHarmonic - Math.Truncate(evenMultipleOfHarmonic)) < 0.001;
                            aspectDefn.setIsOn(isMember);
                        }
                    }
                    dynMethodSelection.aspectSet = dynAspectSet;

                    job = new DynReportJob(DynamicConstants.PredefinedReportJobName[(int)jobType], "",
                        timeSpan, new List<DynMethodSelection>() { dynMethodSelection });

                    break;

                // A radix-date window of 100 in year units, with gotoStartOf and thenAdjust both
                // false.
                case TPredefinedReportJobType.PRJ_PrLunarPhases:
                    timeSpan.baseDateType = TimeSpanBaseDateType.TimeSpanBaseDate_UseRadixChartDate;
                    timeSpan.duration = 100;
                    timeSpan.durationUnits = TDurationUnits.DU_Years;
                    timeSpan.gotoStartOf = false;
                    timeSpan.startOfUnit = TTimeAdjustUnits.TA_Days;
                    timeSpan.thenAdjust = false;
                    timeSpan.adjustAmount = -1;
                    timeSpan.adjustUnits = TTimeAdjustUnits.TA_Months;

                    dynMethodSelection = new DynMethodSelection();
                    dynMethodSelection.pointDefinitionsFrom.Clear();
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(1));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(3));
                    // Both sides search points 1 and 3.
                    dynMethodSelection.pointDefinitionsTo = dynMethodSelection.pointDefinitionsFrom;

                    dynType = dynMethodSelection.dynTypeFrom;
                    dynType.dynamicType = TDynamicType.Dyn_Progs;
                    dynType.progType = TProgType.Prog_Secondary;
                    dynType.progMode = TProgMode.ProgMode_Mean;
                    dynMethodSelection.dynTypeFrom = dynType;

                    dynType = dynMethodSelection.dynTypeTo;
                    dynType.dynamicType = TDynamicType.Dyn_Progs;
                    dynType.progType = TProgType.Prog_Secondary;
                    dynType.progMode = TProgMode.ProgMode_Mean;
                    dynMethodSelection.dynTypeTo = dynType;

                    dynAspectSet = dynMethodSelection.aspectSet;
                    // Harmonic 8 gives a 45 degree step. 45, 135 and 225 stay on along with the
                    // multiples of 90, while 60 and 120 are switched off.
                    dynHarmonic = 8;
                    dynAspectSetDegreesPerHarmonic = 360.0 / dynHarmonic;
                    if (dynAspectSet != null)
                    {
                        foreach (var aspectDefn in dynAspectSet.AspectRecsLongitude)
                        {
                            var evenMultipleOfHarmonic = aspectDefn.Angle / dynAspectSetDegreesPerHarmonic;
                            var isMember = Math.Abs(evenMultipleOfHarmonic - Math.Truncate(evenMultipleOfHarmonic)) < 0.001;
                            aspectDefn.setIsOn(isMember);
                        }
                    }
                    dynMethodSelection.aspectSet = dynAspectSet;

                    job = new DynReportJob(DynamicConstants.PredefinedReportJobName[(int)jobType], "",
                        timeSpan, new List<DynMethodSelection>() { dynMethodSelection });

                    break;


                default:
                    break;
            }

            return job;
        }

        /// <summary>
        /// The second preset family, named from PredefinedReportJobName2 by the enum's integer
        /// value; it returns null for unhandled values. Its windows differ from the first family's,
        /// for example 12 months with a -6 month adjustment instead of 14 months with -1.
        /// </summary>
        public static DynReportJob? createJobWithPreDefinedType2(TPredefinedReportJobType2 jobType)
        {
            DynReportJob? job = null;

            var timeSpan = new TimeSpan();
            DynMethodSelection dynMethodSelection;

            switch (jobType)
            {
                case TPredefinedReportJobType2.PRJ2_TransitsOuters1Yr:
                    // Here startOfUnit is TA_Days while durationUnits and adjustUnits are months.
                    timeSpan.duration = 12;
                    timeSpan.durationUnits = TDurationUnits.DU_Months;
                    timeSpan.gotoStartOf = true;
                    timeSpan.startOfUnit = TTimeAdjustUnits.TA_Days;
                    timeSpan.thenAdjust = true;
                    timeSpan.adjustAmount = -6;
                    timeSpan.adjustUnits = TTimeAdjustUnits.TA_Months;

                    dynMethodSelection = new DynMethodSelection();

                    job = new DynReportJob(DynamicConstants.PredefinedReportJobName2[(int)jobType], "",
                        timeSpan, new List<DynMethodSelection>() { dynMethodSelection });

                    break;

                case TPredefinedReportJobType2.PRJ2_TransitsInners2Mths:
                    // Duration 2 in month units with a -1 month adjustment. The from-points are
                    // the same four as in the first family's 45-day preset.
                    timeSpan.duration = 2;
                    timeSpan.durationUnits = TDurationUnits.DU_Months;
                    timeSpan.gotoStartOf = true;
                    timeSpan.startOfUnit = TTimeAdjustUnits.TA_Days;
                    timeSpan.thenAdjust = true;
                    timeSpan.adjustAmount = -1;
                    timeSpan.adjustUnits = TTimeAdjustUnits.TA_Months;

                    dynMethodSelection = new DynMethodSelection();
                    dynMethodSelection.pointDefinitionsFrom.Clear();
                    TChartPointDefinition chartPointDefinition = TChartPointDefinition.AsPoint(3);
                    dynMethodSelection.pointDefinitionsFrom.Add(chartPointDefinition);
                    chartPointDefinition = TChartPointDefinition.AsPoint(5);
                    dynMethodSelection.pointDefinitionsFrom.Add(chartPointDefinition);
                    chartPointDefinition = TChartPointDefinition.AsPoint(6);
                    dynMethodSelection.pointDefinitionsFrom.Add(chartPointDefinition);
                    chartPointDefinition = TChartPointDefinition.AsPoint(7);
                    dynMethodSelection.pointDefinitionsFrom.Add(chartPointDefinition);

                    job = new DynReportJob(DynamicConstants.PredefinedReportJobName2[(int)jobType], "",
                        timeSpan, new List<DynMethodSelection>() { dynMethodSelection });

                    break;

                case TPredefinedReportJobType2.PRJ2_TransitsLunar4Days:
                    // Duration 4 in day units with a -2 day adjustment, and from-point 1 only.
                    timeSpan.duration = 4;
                    timeSpan.durationUnits = TDurationUnits.DU_Days;
                    timeSpan.gotoStartOf = false;
                    timeSpan.startOfUnit = TTimeAdjustUnits.TA_Days;
                    timeSpan.thenAdjust = true;
                    timeSpan.adjustAmount = -2;
                    timeSpan.adjustUnits = TTimeAdjustUnits.TA_Days;

                    dynMethodSelection = new DynMethodSelection();
                    dynMethodSelection.pointDefinitionsFrom.Clear();

                    chartPointDefinition = TChartPointDefinition.AsPoint(1);
                    dynMethodSelection.pointDefinitionsFrom.Add(chartPointDefinition);

                    job = new DynReportJob(DynamicConstants.PredefinedReportJobName2[(int)jobType], "",
                        timeSpan, new List<DynMethodSelection>() { dynMethodSelection });

                    break;

                case TPredefinedReportJobType2.PRJ2_NearByEvents1Yr:
                    timeSpan.duration = 12;
                    timeSpan.durationUnits = TDurationUnits.DU_Months;
                    timeSpan.gotoStartOf = true;
                    timeSpan.startOfUnit = TTimeAdjustUnits.TA_Days;
                    timeSpan.thenAdjust = true;
                    timeSpan.adjustAmount = -6;
                    timeSpan.adjustUnits = TTimeAdjustUnits.TA_Months;

                    // Three selections, defaults, Dyn_Progs and Dyn_Dirns, the same mix as
                    // PRJ_TrPrDr1Yr but over the 12-month window.
                    var dynMethodSelection1 = new DynMethodSelection();
                    var dynMethodSelection2 = new DynMethodSelection();
                    dynMethodSelection2.setDefaultMethodWithDynamicType(TDynamicType.Dyn_Progs);
                    var dynMethodSelection3 = new DynMethodSelection();
                    dynMethodSelection3.setDefaultMethodWithDynamicType(TDynamicType.Dyn_Dirns);

                    job = new DynReportJob(DynamicConstants.PredefinedReportJobName2[(int)jobType], "",
                        timeSpan, new List<DynMethodSelection>() { dynMethodSelection1, dynMethodSelection2, dynMethodSelection3 });

                    break;

                case TPredefinedReportJobType2.PRJ2_TrToTrOuters1Yr:
                    timeSpan.duration = 14;
                    timeSpan.durationUnits = TDurationUnits.DU_Months;
                    timeSpan.gotoStartOf = true;
                    timeSpan.startOfUnit = TTimeAdjustUnits.TA_Months;
                    timeSpan.thenAdjust = true;
                    timeSpan.adjustAmount = -1;
                    timeSpan.adjustUnits = TTimeAdjustUnits.TA_Months;

                    dynMethodSelection = new DynMethodSelection();
                    dynMethodSelection.pointDefinitionsFrom.Clear();
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(8));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(9));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(10));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(11));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(12));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(13));
                    dynMethodSelection.pointDefinitionsTo = dynMethodSelection.pointDefinitionsFrom;

                    var dynType = dynMethodSelection.dynTypeFrom;
                    dynType.dynamicType = TDynamicType.Dyn_Transits;
                    dynMethodSelection.dynTypeTo = dynType;
                    dynType = dynMethodSelection.dynTypeTo;
                    dynType.dynamicType = TDynamicType.Dyn_Transits;
                    dynMethodSelection.dynTypeTo = dynType;

                    // Replaces the event set with a new one holding only Evt_SignIngress, so any
                    // default events are dropped. The first family's TrToTrOuters preset adds to
                    // the defaults instead.
                    dynMethodSelection.dynEvents = new HashSet<TDynEvent> { TDynEvent.Evt_SignIngress };

                    job = new DynReportJob(DynamicConstants.PredefinedReportJobName2[(int)jobType], "",
                        timeSpan, new List<DynMethodSelection>() { dynMethodSelection });

                    break;

                case TPredefinedReportJobType2.PRJ2_TrToTrInners1Mth:
                    // Duration 45 in day units with a -7 day adjustment, and start-of at day level
                    // switched on. The ten from-points (3 and 5 to 13) are also used as the
                    // to-side.
                    timeSpan.duration = 45;
                    timeSpan.durationUnits = TDurationUnits.DU_Days;
                    timeSpan.gotoStartOf = true;
                    timeSpan.startOfUnit = TTimeAdjustUnits.TA_Days;
                    timeSpan.thenAdjust = true;
                    timeSpan.adjustAmount = -7;
                    timeSpan.adjustUnits = TTimeAdjustUnits.TA_Days;

                    dynMethodSelection = new DynMethodSelection();
                    dynMethodSelection.pointDefinitionsFrom.Clear();
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(3));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(5));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(6));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(7));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(8));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(9));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(10));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(11));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(12));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(13));
                    dynMethodSelection.pointDefinitionsTo = dynMethodSelection.pointDefinitionsFrom;

                    dynType = dynMethodSelection.dynTypeFrom;
                    dynType.dynamicType = TDynamicType.Dyn_Transits;
                    dynMethodSelection.dynTypeTo = dynType;
                    dynType = dynMethodSelection.dynTypeTo;
                    dynType.dynamicType = TDynamicType.Dyn_Transits;
                    dynMethodSelection.dynTypeTo = dynType;

                    dynMethodSelection.dynEvents = new HashSet<TDynEvent> { TDynEvent.Evt_SignIngress };

                    job = new DynReportJob(DynamicConstants.PredefinedReportJobName2[(int)jobType], "",
                        timeSpan, new List<DynMethodSelection>() { dynMethodSelection });

                    break;

                case TPredefinedReportJobType2.PRJ2_TrToTrLunar3Days:
                    timeSpan.duration = 3;
                    timeSpan.durationUnits = TDurationUnits.DU_Days;
                    timeSpan.gotoStartOf = true;
                    timeSpan.startOfUnit = TTimeAdjustUnits.TA_Days;
                    timeSpan.thenAdjust = true;
                    timeSpan.adjustAmount = -1;
                    timeSpan.adjustUnits = TTimeAdjustUnits.TA_Days;

                    dynMethodSelection = new DynMethodSelection();
                    dynMethodSelection.pointDefinitionsFrom.Clear();

                    chartPointDefinition = TChartPointDefinition.AsPoint(1);
                    dynMethodSelection.pointDefinitionsFrom.Add(chartPointDefinition);

                    dynMethodSelection.pointDefinitionsFrom.Clear();
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(1));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(3));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(5));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(6));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(7));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(8));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(9));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(10));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(11));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(12));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(13));
                    // The list that remains holds eleven points, 1, 3 and 5 to 13, and the to-side
                    // is given the same list.
                    dynMethodSelection.pointDefinitionsTo = dynMethodSelection.pointDefinitionsFrom;

                    dynType = dynMethodSelection.dynTypeFrom;
                    dynType.dynamicType = TDynamicType.Dyn_Transits;
                    dynMethodSelection.dynTypeTo = dynType;
                    dynType = dynMethodSelection.dynTypeTo;
                    dynType.dynamicType = TDynamicType.Dyn_Transits;
                    dynMethodSelection.dynTypeTo = dynType;

                    dynMethodSelection.dynEvents = new HashSet<TDynEvent> { TDynEvent.Evt_SignIngress };

                    job = new DynReportJob(DynamicConstants.PredefinedReportJobName2[(int)jobType], "",
                        timeSpan, new List<DynMethodSelection>() { dynMethodSelection });

                    break;


                case TPredefinedReportJobType2.PRJ2_TrToTrSyzygys:
                    // Duration 135 in day units with a -30 day adjustment, and only points 1 and 3
                    // on both sides.
                    timeSpan.duration = 135;
                    timeSpan.durationUnits = TDurationUnits.DU_Days;
                    timeSpan.gotoStartOf = true;
                    timeSpan.startOfUnit = TTimeAdjustUnits.TA_Days;
                    timeSpan.thenAdjust = true;
                    timeSpan.adjustAmount = -30;
                    timeSpan.adjustUnits = TTimeAdjustUnits.TA_Days;

                    dynMethodSelection = new DynMethodSelection();

                    dynMethodSelection.pointDefinitionsFrom.Clear();
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(1));
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(3));
                    dynMethodSelection.pointDefinitionsTo = dynMethodSelection.pointDefinitionsFrom;

                    dynType = dynMethodSelection.dynTypeFrom;
                    dynType.dynamicType = TDynamicType.Dyn_Transits;
                    dynMethodSelection.dynTypeTo = dynType;
                    dynType = dynMethodSelection.dynTypeTo;
                    dynType.dynamicType = TDynamicType.Dyn_Transits;
                    dynMethodSelection.dynTypeTo = dynType;

                    // Starts from a new TAspectSet rather than the selection's set or a chart's
                    // set. The aspect list and its on/off states before filtering are therefore
                    // the TAspectSet defaults.
                    var dynAspectSet = new TAspectSet();
                    // A 180 degree step keeps 0 and 180 (quotients 0 and 1). It switches off 90
                    // (quotient 0.5) and every other angle that is not a whole multiple of 180.
                    var dynAspectSetDegreesPerHarmonic = 180.0;
                    foreach (var aspectDefn in dynAspectSet.AspectRecsLongitude)
                    {
                        var evenMultipleOfHarmonic = aspectDefn.Angle / dynAspectSetDegreesPerHarmonic;
                        var isMember = Math.Abs(evenMultipleOfHarmonic - Math.Truncate(evenMultipleOfHarmonic)) < 0.001;
                        aspectDefn.setIsOn(isMember);
                    }
                    dynMethodSelection.aspectSet = dynAspectSet;

                    job = new DynReportJob(DynamicConstants.PredefinedReportJobName2[(int)jobType], "",
                        timeSpan, new List<DynMethodSelection>() { dynMethodSelection });

                    break;

                default:
                    break;
            }

            return job;

        }

        /// <summary>
        /// Builds one transit selection over a window around the chart's NatalDetails moment, for
        /// lunar phases, eclipses or ingresses. The lead-in before that moment and the run after it
        /// depend on lunPhaseObjectType and, for phases, on harmonic. Points, aspect filtering and
        /// events are then chosen per type, using a clone of the chart's aspect set.
        /// </summary>
        public static DynReportJob? createJobForImminentLunarEvents(CalculatedChart calculatedChart, int harmonic, LunPhaseObjectType lunPhaseObjectType)
        {
            var timeSpan = new TimeSpan();
            DynMethodSelection dynMethodSelection;

            // Falls back to a new ETEventDetails when calculatedChart has no chart. The ?. guards
            // only chart, so StoredChart must be set whenever chart is.
            var forEvent = calculatedChart.chart?.StoredChart.NatalDetails ?? new ETEventDetails();

            double beforeMomentApprox;
            double afterMomentApprox;
            switch (lunPhaseObjectType)
            {
                case LunPhaseObjectType.LunPhaseObject_Phases:
                default:

                    // Phases, and any unlisted value, use 30/harmonic*8 days on each side.
                    // Harmonic 4 gives 60 before and 60 after, harmonic 8 gives 30 each, and
                    // harmonic 2 gives 120 each. An unlisted value gets this window but no points
                    // below.
                    beforeMomentApprox = 30.0 / harmonic * 8.0;
                    afterMomentApprox = beforeMomentApprox;
                    break;

                case LunPhaseObjectType.LunPhaseObject_Eclipses:
                    // Eclipses ignore the harmonic argument. It is forced to 1, so the aspect
                    // filter below keeps only whole multiples of 360, and the window runs 183 days
                    // either side, 366 in total.
                    harmonic = 1;
                    beforeMomentApprox = 183;
                    afterMomentApprox = 183;
                    break;

                case LunPhaseObjectType.LunPhaseObject_Ingresses:
                    // Ingresses look 6 days back and 31 days forward, 37 days in all, and keep the
                    // caller's harmonic for the aspect filter.
                    beforeMomentApprox = 6;
                    afterMomentApprox = 31;
                    break;
            }

            // The cast truncates the day total. Harmonic 7 gives 34.29 days per side and 68.57 in
            // all, so duration becomes 68 days.
            timeSpan.duration = (int)(beforeMomentApprox + afterMomentApprox);
            timeSpan.durationUnits = TDurationUnits.DU_Days;
            timeSpan.gotoStartOf = false;
            timeSpan.startOfUnit = TTimeAdjustUnits.TA_Days;
            timeSpan.thenAdjust = false;
            timeSpan.adjustAmount = 0;
            timeSpan.adjustUnits = TTimeAdjustUnits.TA_Days;

            // Works on a clone of forEvent and moves its DateTime back by beforeMomentApprox
            // Julian days. The window therefore starts that far before the event, and with
            // duration = before + after it ends about afterMomentApprox days past it.
            var beforeMoment = forEvent.Clone();
            beforeMoment.DateTime.setFromJD(forEvent.DateTime.JD - beforeMomentApprox);

            // Selects the specified-date base and supplies the shifted clone as
            // specifiedEventDetails.
            timeSpan.baseDateType = TimeSpanBaseDateType.TimeSpanBaseDate_UseSpecifiedDate;
            timeSpan.specifiedEventDetails = beforeMoment;

            dynMethodSelection = new DynMethodSelection();
            // Both point lists are cleared first. Only Phases and Ingresses add points below, so
            // the Eclipses case leaves both lists empty.
            dynMethodSelection.pointDefinitionsFrom.Clear();
            dynMethodSelection.pointDefinitionsTo.Clear();

            if (lunPhaseObjectType == LunPhaseObjectType.LunPhaseObject_Phases)
            {
                dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(1));
                dynMethodSelection.pointDefinitionsTo.Add(TChartPointDefinition.AsPoint(3));
            }
            else
            {
                if (lunPhaseObjectType == LunPhaseObjectType.LunPhaseObject_Ingresses)
                {
                    dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(1));
                    // dynMethodSelection.pointDefinitionsTo remains empty
                }
            }

            // Filters a clone of the chart's aspect set. When the chart has no aspect set, the
            // selection's aspectSet becomes null and no filtering runs.
            var dynAspectSet = calculatedChart.aspectSet?.Clone();
            var dynAspectSetDegreesPerHarmonic = 360.0 / harmonic;

            if (dynAspectSet != null)
            {
                foreach (var aspectDefn in dynAspectSet.AspectRecsLongitude)
                {
                    var evenMultipleOfHarmonic = aspectDefn.Angle / dynAspectSetDegreesPerHarmonic;
                    var isMember = Math.Abs(evenMultipleOfHarmonic - Math.Truncate(evenMultipleOfHarmonic)) < 0.001;
                    aspectDefn.setIsOn(isMember);
                }
            }
            dynMethodSelection.aspectSet = dynAspectSet;


            var dynType = dynMethodSelection.dynTypeFrom;
            dynType.dynamicType = TDynamicType.Dyn_Transits;
            dynMethodSelection.dynTypeTo = dynType;
            dynType = dynMethodSelection.dynTypeTo;
            dynType.dynamicType = TDynamicType.Dyn_Transits;
            dynMethodSelection.dynTypeTo = dynType;


            // Phases keep the default event set. Eclipses and Ingresses replace it with a set
            // holding only one event.
            switch (lunPhaseObjectType)
            {
                case LunPhaseObjectType.LunPhaseObject_Phases:
                    break;

                case LunPhaseObjectType.LunPhaseObject_Eclipses:
                    dynMethodSelection.dynEvents = new HashSet<TDynEvent> { TDynEvent.Evt_Eclipse };
                    break;

                case LunPhaseObjectType.LunPhaseObject_Ingresses:
                    dynMethodSelection.dynEvents = new HashSet<TDynEvent> { TDynEvent.Evt_SignIngress };
                    break;
                default:
                    break;
            }

            // The job name is fixed, and no path here returns null despite the nullable return
            // type.
            var dynReportJob = new DynReportJob("Lunar Events", "", timeSpan, new List<DynMethodSelection>() { dynMethodSelection });

            return dynReportJob;
        }

        /// <summary>
        /// Builds one Dyn_Progs selection, set to Prog_Secondary and ProgMode_Mean on both sides,
        /// between points 1 and 3. It runs over a long window that starts before the chart's
        /// NatalDetails moment, and its aspect set is a clone of the chart's, filtered to a fixed
        /// 45 degree step.
        /// </summary>
        public static DynReportJob? createJobForProgressedLunarPhases(CalculatedChart calculatedChart)
        {
            var timeSpan = new TimeSpan();
            DynMethodSelection dynMethodSelection;

            var forEvent = calculatedChart.chart?.StoredChart.NatalDetails ?? new ETEventDetails();

            // 43830 = 120 × 365.25, the same year length as the 1826.25-day lead-in below.
            timeSpan.duration = 43830; //  120 years
            timeSpan.durationUnits = TDurationUnits.DU_Days;
            timeSpan.gotoStartOf = false;
            timeSpan.startOfUnit = TTimeAdjustUnits.TA_Days;
            timeSpan.thenAdjust = false;
            timeSpan.adjustAmount = 0;
            timeSpan.adjustUnits = TTimeAdjustUnits.TA_Days;

            var beforeMoment = forEvent.Clone();
            // Starting 5 years early and running 120 years, the window ends 115 years after the
            // NatalDetails moment.
            beforeMoment.DateTime.setFromJD(forEvent.DateTime.JD - 1826.25); // 5 years before

            timeSpan.baseDateType = TimeSpanBaseDateType.TimeSpanBaseDate_UseSpecifiedDate;
            timeSpan.specifiedEventDetails = beforeMoment;

            dynMethodSelection = new DynMethodSelection();
            dynMethodSelection.pointDefinitionsFrom.Clear();
            dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(1));
            dynMethodSelection.pointDefinitionsFrom.Add(TChartPointDefinition.AsPoint(3));
            dynMethodSelection.pointDefinitionsTo = dynMethodSelection.pointDefinitionsFrom;

            var dynType = dynMethodSelection.dynTypeFrom;
            dynType.dynamicType = TDynamicType.Dyn_Progs;
            dynType.progType = TProgType.Prog_Secondary;
            dynType.progMode = TProgMode.ProgMode_Mean;

            dynMethodSelection.dynTypeFrom = dynType;

            dynType = dynMethodSelection.dynTypeTo;
            dynType.dynamicType = TDynamicType.Dyn_Progs;
            dynType.progType = TProgType.Prog_Secondary;
            dynType.progMode = TProgMode.ProgMode_Mean;

            dynMethodSelection.dynTypeTo = dynType;

            var dynAspectSet = calculatedChart.aspectSet?.Clone();
            // A fixed 45 degree step, the same as harmonic 8. 0, 45, 90, 135 and 180 stay on; 60
            // and 120 go off.
            var dynAspectSetDegreesPerHarmonic = 45.0;

            if (dynAspectSet != null)
            {
                foreach (var aspectDefn in dynAspectSet.AspectRecsLongitude)
                {
                    var evenMultipleOfHarmonic = aspectDefn.Angle / dynAspectSetDegreesPerHarmonic;
                    var isMember = Math.Abs(evenMultipleOfHarmonic - Math.Truncate(evenMultipleOfHarmonic)) < 0.001;
                    aspectDefn.setIsOn(isMember);
                }
            }
            dynMethodSelection.aspectSet = dynAspectSet;

            var dynReportJob = new DynReportJob("Progressed Lunar Phases", "",
                timeSpan, new List<DynMethodSelection>() { dynMethodSelection });

            return dynReportJob;

        }

        /// <summary>
        /// Builds a job for chartPointFrom forming aspectID to chartPointTo, over a window sized to
        /// a point's return cycle near forEvent in the direction given by whichReturn. When
        /// toPointIsMundane, both sides use Dyn_Transits and the longer of the two return spans is
        /// kept; otherwise the to-side uses Dyn_Radix. No path returns null.
        /// </summary>
        public static DynReportJob? createJobForPointAspectPoint(CalculatedChart calculatedChart,
            TChartPoint chartPointFrom, TAspectID aspectID, TChartPoint chartPointTo,
            ETEventDetails forEvent, ReturnCycleType whichReturn, bool toPointIsMundane)
        {
            // createTimeSpanForPointReturn supplies the window for the from point; the mundane
            // check below may replace it.
            var timeSpan = TimeSpan.createTimeSpanForPointReturn(calculatedChart, chartPointFrom, forEvent, whichReturn);

            if (toPointIsMundane)
            {
                var timeSpanOne = TimeSpan.createTimeSpanForPointReturn(calculatedChart, chartPointTo, forEvent, whichReturn);
                // Compares the durations of the two return spans. On a swap, chartPointFrom and
                // chartPointTo trade places, which in the mundane branch below only changes the
                // order of the two entries in each list.
                if (timeSpanOne.duration > timeSpan.duration)// plot the longer one ...
                {
                    timeSpan = timeSpanOne;
                    (chartPointTo, chartPointFrom) = (chartPointFrom, chartPointTo); // ... for aesthetic reasons
                }
            }

            var gap = 60.0; // in seconds 
            var eventPlusGap = forEvent.Clone();
            // 60 seconds divided by 86400 is about 0.000694 of a Julian day. The base moves
            // forward for ReturnCycle_Next and backward for any other value, so it sits one minute
            // away from forEvent itself.
            eventPlusGap.DateTime.setFromJD(forEvent.DateTime.JD + (whichReturn == ReturnCycleType.ReturnCycle_Next ? gap : -gap) / 86400.0);
            timeSpan.specifiedEventDetails = eventPlusGap;



            var dynMethodSelection = new DynMethodSelection();
            dynMethodSelection.pointDefinitionsFrom.Clear();
            dynMethodSelection.pointDefinitionsTo.Clear();

            // In the non-mundane case each side gets one point. In the mundane case both points go
            // on both sides, so either point may aspect the other.
            if (!toPointIsMundane)
            {
                dynMethodSelection.pointDefinitionsFrom.Add((TChartPointDefinition)chartPointFrom);
                dynMethodSelection.pointDefinitionsTo.Add((TChartPointDefinition)chartPointTo);
            }
            else
            {
                dynMethodSelection.pointDefinitionsFrom.Add((TChartPointDefinition)chartPointFrom);
                dynMethodSelection.pointDefinitionsFrom.Add((TChartPointDefinition)chartPointTo);
                dynMethodSelection.pointDefinitionsTo.Add((TChartPointDefinition)chartPointFrom);
                dynMethodSelection.pointDefinitionsTo.Add((TChartPointDefinition)chartPointTo);
            }

            var dynAspectSet = calculatedChart.aspectSet?.Clone();
            // Only aspects whose ID equals aspectID stay on. If the cloned set has none with that
            // ID, every aspect is switched off.
            if (dynAspectSet != null)
            {
                foreach (var aspectDefn in dynAspectSet.AspectRecsLongitude)
                {
                    aspectDefn.setIsOn(aspectDefn.AspectID == aspectID);
                }
            }
            dynMethodSelection.aspectSet = dynAspectSet;


            var dynType = dynMethodSelection.dynTypeFrom;
            dynType.dynamicType = TDynamicType.Dyn_Transits;
            dynMethodSelection.dynTypeTo = dynType;
            dynType = dynMethodSelection.dynTypeTo;
            // The to-side method becomes Dyn_Transits when mundane and Dyn_Radix otherwise.
            if (toPointIsMundane)
            {
                dynType.dynamicType = TDynamicType.Dyn_Transits;
            } else
            {
                dynType.dynamicType = TDynamicType.Dyn_Radix;
            }
            dynMethodSelection.dynTypeTo = dynType;


            var dynReportJob = new DynReportJob("Point Aspect Point", "",
                timeSpan, new List<DynMethodSelection>() { dynMethodSelection });

            return dynReportJob;
        }

        /// <summary>
        /// Builds a job for chartPoint reaching the fixed longitude toLongitude. The window comes
        /// from chartPoint's return cycle, shifted one minute off forEvent, and only aspects that
        /// are multiples of 360/harmonic stay on: harmonic 1 keeps 0, and harmonic 2 keeps 0 and
        /// 180.
        /// </summary>
        public static DynReportJob? createJobForPointReturn(CalculatedChart calculatedChart, 
            TChartPoint chartPoint, double toLongitude, 
            ETEventDetails forEvent, ReturnCycleType whichReturn, int harmonic)
        {
            var timeSpan = TimeSpan.createTimeSpanForPointReturn(calculatedChart, chartPoint, forEvent, whichReturn);

            var gap = 60.0; // in seconds 
            var eventPlusGap = forEvent.Clone();
            eventPlusGap.DateTime.setFromJD(forEvent.DateTime.JD + (whichReturn == ReturnCycleType.ReturnCycle_Next ? gap : -gap) / 86400.0);
            timeSpan.specifiedEventDetails = eventPlusGap;

            var dynMethodSelection = new DynMethodSelection();
            dynMethodSelection.pointDefinitionsFrom.Clear();
            dynMethodSelection.pointDefinitionsFrom.Add((TChartPointDefinition)chartPoint);

            dynMethodSelection.pointDefinitionsTo.Clear();
            // AsFixedPos wraps the raw longitude as a point definition; no range check on
            // toLongitude is made here.
            dynMethodSelection.pointDefinitionsTo.Add(TChartPointDefinition.AsFixedPos(toLongitude));

            var dynAspectSet = calculatedChart.aspectSet?.Clone();
            // A harmonic of 0 does not throw here. 360.0/0 is infinity, every quotient becomes 0,
            // and all aspects stay on.
            var dynAspectSetDegreesPerHarmonic = 360.0 / harmonic;
            if (dynAspectSet != null)
            {
                foreach (var aspectDefn in dynAspectSet.AspectRecsLongitude)
                {
                    var evenMultipleOfHarmonic = aspectDefn.Angle / dynAspectSetDegreesPerHarmonic;
                    var isMember = Math.Abs(evenMultipleOfHarmonic - Math.Truncate(evenMultipleOfHarmonic)) < 0.001;
                    aspectDefn.setIsOn(isMember);
                }
            }
            dynMethodSelection.aspectSet = dynAspectSet;


            var dynType = dynMethodSelection.dynTypeFrom;
            dynType.dynamicType = TDynamicType.Dyn_Transits;
            dynMethodSelection.dynTypeTo = dynType;
            dynType = dynMethodSelection.dynTypeTo;
            dynType.dynamicType = TDynamicType.Dyn_Radix;
            dynMethodSelection.dynTypeTo = dynType;

            var dynReportJob = new DynReportJob("Returns to Point", "",
                timeSpan, new List<DynMethodSelection>() { dynMethodSelection });

            return dynReportJob;
        }

        /// <summary>
        /// Builds a job for chartPoint meeting any of twelve fixed longitudes, with only multiples
        /// of 360 left on. The window comes from chartPoint's return cycle and is shifted one
        /// minute off forEvent in the whichReturn direction.
        /// </summary>
        public static DynReportJob? createJobForAnySignIngress(CalculatedChart calculatedChart, 
            TChartPoint chartPoint, ETEventDetails forEvent, ReturnCycleType whichReturn)
        {
            var timeSpan = TimeSpan.createTimeSpanForPointReturn(calculatedChart, chartPoint, forEvent, whichReturn);

            var gap = 60.0; // in seconds 
            var eventPlusGap = forEvent.Clone();
            eventPlusGap.DateTime.setFromJD(forEvent.DateTime.JD + (whichReturn == ReturnCycleType.ReturnCycle_Next ? gap : -gap) / 86400.0);
            timeSpan.specifiedEventDetails = eventPlusGap;


            var dynMethodSelection = new DynMethodSelection();
            dynMethodSelection.pointDefinitionsFrom.Clear();
            dynMethodSelection.pointDefinitionsFrom.Add((TChartPointDefinition)chartPoint);

            dynMethodSelection.pointDefinitionsTo.Clear();
            // j runs from 0 to 11, giving longitudes 0, 30, up to 330; 360 is not added.
            for (var j = 0; j < 12; j++)
            {
                var sign = 30.0 * j;
                dynMethodSelection.pointDefinitionsTo.Add(TChartPointDefinition.AsFixedPos(sign));
            }

            // Harmonic is fixed at 1, so the step is 360. An angle of 0 (and 360 if present) stays
            // on and every other angle goes off.
            var dynHarmonic = 1;
            var dynAspectSet = calculatedChart.aspectSet?.Clone();
            var dynAspectSetDegreesPerHarmonic = 360.0 / dynHarmonic;
            if (dynAspectSet != null)
            {
                foreach (var aspectDefn in dynAspectSet.AspectRecsLongitude)
                {
                    var evenMultipleOfHarmonic = aspectDefn.Angle / dynAspectSetDegreesPerHarmonic;
                    var isMember = Math.Abs(evenMultipleOfHarmonic - Math.Truncate(evenMultipleOfHarmonic)) < 0.001;
                    aspectDefn.setIsOn(isMember);
                }
            }
            dynMethodSelection.aspectSet = dynAspectSet;


            var dynType = dynMethodSelection.dynTypeFrom;
            dynType.dynamicType = TDynamicType.Dyn_Transits;
            dynMethodSelection.dynTypeTo = dynType;
            dynType = dynMethodSelection.dynTypeTo;
            dynType.dynamicType = TDynamicType.Dyn_Radix;
            dynMethodSelection.dynTypeTo = dynType;


            var dynReportJob = new DynReportJob("Sign Ingresses", "",
                timeSpan, new List<DynMethodSelection>() { dynMethodSelection });

            return dynReportJob;
        }

        /// <summary>
        /// Builds a job for chartPoint reaching one house cusp or all twelve, with only
        /// TAspectID.Conjunction switched on. ingressIsMundane chooses both the window and the
        /// to-side method: a chart-angles window with Dyn_Transits when true, or chartPoint's
        /// return window with Dyn_Radix when false.
        /// </summary>
        public static DynReportJob? createJobForAnyHouseIngress(CalculatedChart calculatedChart, 
            TChartPoint chartPoint, int cusp, ETEventDetails forEvent, ReturnCycleType whichReturn, bool ingressIsMundane)
        {
            var dynMethodSelection = new DynMethodSelection();
            dynMethodSelection.pointDefinitionsFrom.Clear();
            dynMethodSelection.pointDefinitionsTo.Clear();
            dynMethodSelection.pointDefinitionsFrom.Add((TChartPointDefinition)chartPoint);

            // A cusp of 1 or more adds that single cusp without checking it against 12. Zero or a
            // negative value adds cusps 1 to 12 in order.
            if (cusp >= 1)
            {
                dynMethodSelection.pointDefinitionsTo.Add(TChartPointDefinition.AsHouseCusp(cusp));
            } else
            {
                for (var j = 1; j <= 12; j++)
                {
                    dynMethodSelection.pointDefinitionsTo.Add(TChartPointDefinition.AsHouseCusp(j));
                }
            }


            var dynAspectSet = calculatedChart.aspectSet?.Clone();
            if (dynAspectSet != null)
            {
                foreach (var aspectDefn in dynAspectSet.AspectRecsLongitude)
                {
                    // Only aspects whose ID is Conjunction stay on; all others are switched off.
                    aspectDefn.setIsOn(aspectDefn.AspectID == TAspectID.Conjunction);
                }
            }
            dynMethodSelection.aspectSet = dynAspectSet;


            var dynType = dynMethodSelection.dynTypeFrom;
            dynType.dynamicType = TDynamicType.Dyn_Transits;
            dynMethodSelection.dynTypeTo = dynType;
            dynType = dynMethodSelection.dynTypeTo;

            TimeSpan timeSpan;
            // The window and the to-side method are set in the same branch, so the two always
            // match the chosen ingress kind.
            if (ingressIsMundane)
            {
                dynType.dynamicType = TDynamicType.Dyn_Transits;
                timeSpan = TimeSpan.createTimeSpanForChartAngles(calculatedChart, forEvent, whichReturn);
            } else
            { 
                dynType.dynamicType = TDynamicType.Dyn_Radix;
                timeSpan = TimeSpan.createTimeSpanForPointReturn(calculatedChart, chartPoint, forEvent, whichReturn);
            }
            dynMethodSelection.dynTypeTo = dynType;

            // The same one-minute shift as in the other return-based factories. It is applied
            // after the branch so it covers both kinds of window.
            var gap = 60.0; // in seconds 
            var eventPlusGap = forEvent.Clone();
            eventPlusGap.DateTime.setFromJD(forEvent.DateTime.JD + (whichReturn == ReturnCycleType.ReturnCycle_Next ? gap : -gap) / 86400.0);
            timeSpan.specifiedEventDetails = eventPlusGap;

            var dynReportJob = new DynReportJob("House Ingresses", "",
                timeSpan, new List<DynMethodSelection>() { dynMethodSelection });

            return dynReportJob;
        }
    }
}
