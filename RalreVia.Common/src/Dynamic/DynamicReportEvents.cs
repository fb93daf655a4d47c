/*
 * Keeps a list of TDynamicEvent values, reorders it by a chosen TSortOrder and serves views that
 * are built on first read and then cached. One view is a flat list that may drop enter/leave
 * events and gain null section-break markers; the others group events by exlGroupID. For group
 * sorting, setSortOrder sorts with sortFunctionEvents, stamps each event with its group's first,
 * last and first non-enter/leave dates through assignJDsToEXLGroups, then sorts again.
 * setSortOrder and a change of enterLeaveEventsOn set the cached views to null so the next read
 * rebuilds them, while deletions and setSortOrderTimeMap change the cached lists directly.
 */
using RalreVia.Common.Aspects;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;

namespace RalreVia.Common.Dynamic
{
    /// <summary>
    /// Holds dynamic report events, with sorting, grouping and section break support
    /// </summary>
    public class DynamicReportEvents
    {
        /// <summary>
        /// Master list that every sort reorders in place and from which the Ex list and group views
        /// are rebuilt; replacing or editing it does not clear those caches, only setSortOrder or a
        /// change of enterLeaveEventsOn does.
        /// </summary>
        public List<TDynamicEvent> dynamicEvents
        {
            get; set;
        }

        public TSortOrder sortOrder
        {
            get; set;
        }

        public double jdut1
        {
            get; set;
        }

        public double jdut2
        {
            get; set;
        }

        /// <summary>
        /// Set only by setSortOrder; the one-argument overload stores null, which makes
        /// dynamicEventsEx skip section breaks.
        /// </summary>
        public TEventListColumns eventListColumns
        {
            get; private set;
        }

        /// <summary>
        /// Starts unsorted with enter/leave events shown; whether section breaks are added is read
        /// from the shared app defaults once, at construction.
        /// </summary>
        public DynamicReportEvents()
        {
            dynamicEvents = new List<TDynamicEvent>();
            _dynamicEventsEx = null;

            sortOrder = TSortOrder.Sort_None;
            addAutoSectionBreaks = AppDefaults.shared.dynamicIncludeSectionBreaks;
            _enterLeaveEventsOn = true;
        }

        /// <summary>
        /// Taken only while section breaks are inserted into the Ex list; no other member locks on
        /// it.
        /// </summary>
        private readonly object dynamicEventsExLock = new object();

        #region Sorting

        /// <summary>
        /// Sorts lists in list of lists of dynamic events according to sort order context
        /// </summary>
        private static int sortFunctionGroups(List<TDynamicEvent> group1, List<TDynamicEvent> group2, TSortOrder context)
        {
            // Groups are compared by their first event only, so callers must pass non-empty
            // groups; exlGroups and exlGroupsEx never hold an empty one. After
            // assignJDsToEXLGroups every event of a group carries the same group dates, so the
            // first event can stand for the group in the date comparison.
            TDynamicEvent evGroup1 = group1[0];
            TDynamicEvent evGroup2 = group2[0];

            switch (context)
            {
                case TSortOrder.Sort_P1:
                case TSortOrder.Sort_P2:
                    {
                        // Sort_P1 reads slot 0 and Sort_P2 slot 1 of dynPointSortIndex; equal
                        // indexes fall back to group date order.
                        int index = context == TSortOrder.Sort_P1 ? 0 : 1;
                        int pointOrder = evGroup1.dynPointSortIndex[index].CompareTo(evGroup2.dynPointSortIndex[index]);
                        if (pointOrder == 0)
                        {
                            return sortFunctionGroups(group1, group2, TSortOrder.Sort_EXLGroupJD);
                        }
                        else
                        {
                            return pointOrder;
                        }
                    }

                case TSortOrder.Sort_Aspect:
                    {
                        // Aspect IDs are compared as integers, so groups follow the numeric order
                        // of the enum values.
                        int aspectOrder = ((int)evGroup1.dynAspectID).CompareTo((int)evGroup2.dynAspectID);
                        if (aspectOrder == 0)
                        {
                            return sortFunctionGroups(group1, group2, TSortOrder.Sort_EXLGroupJD);
                        }
                        else
                        {
                            return aspectOrder;
                        }
                    }

                case TSortOrder.Sort_Method:
                    {
                        int methodOrder = evGroup1.methodID.CompareTo(evGroup2.methodID);

                        if (methodOrder == 0)
                        {
                            return sortFunctionGroups(group1, group2, TSortOrder.Sort_EXLGroupJD);
                        }
                        else
                        {
                            return methodOrder;
                        }
                    }

                // No tie-break here: equal IDs return 0, and the stable OrderBy keeps such groups
                // in their current order.
                case TSortOrder.Sort_EXLGroup:
                    return evGroup1.exlGroupID.CompareTo(evGroup2.exlGroupID);

                // Orders groups by first-item date, then last-item date, then first
                // non-enter/leave date. Example: two groups both starting at JD 100, one ending at
                // 120 and one at 110, put the one ending at 110 first.
                case TSortOrder.Sort_EXLGroupJD:
                    {
                        int jdOrder = evGroup1.juldayUTExlGroupFirstItem.CompareTo(evGroup2.juldayUTExlGroupFirstItem);
                        if (jdOrder == 0)
                        {
                            jdOrder = evGroup1.juldayUTExlGroupLastItem.CompareTo(evGroup2.juldayUTExlGroupLastItem);
                        }

                        // Sort to show first of grp on main line, not EL
                        if (jdOrder == 0)
                        {
                            jdOrder = evGroup1.juldayUTExlGroupFirstNonELItem.CompareTo(evGroup2.juldayUTExlGroupFirstNonELItem);
                        }

                        return jdOrder;
                    }

                // A lower weighting value sorts first; equal weights fall back to group date
                // order.
                case TSortOrder.Sort_Weighting:
                    int weightOrder = dynamicEventWeighting(evGroup1).CompareTo(dynamicEventWeighting(evGroup2));
                    if (weightOrder == 0)
                    {
                        return sortFunctionGroups(group1, group2, TSortOrder.Sort_EXLGroupJD);
                    }
                    else
                    {
                        return weightOrder;
                    }

                // Orders without a group rule, such as Sort_Date, Sort_Pos1 or Sort_H1, compare as
                // equal, so setSortOrderTimeMap leaves the groups as they are.
                default:
                    break;
            }

            return 0;
        }

        /// <summary>
        /// Sorts lists in flat list of dynamic events according to sort order context
        /// </summary>
        private static int sortFunctionEvents(TDynamicEvent dynEvent1, TDynamicEvent dynEvent2, TSortOrder context)
        {
            // Every key except the date and group-date orders breaks ties by date; Sort_Weighting
            // breaks ties by group dates instead.
            switch (context)
            {
                case TSortOrder.Sort_Date:
                case TSortOrder.Sort_Age:
                    // Date and age orders both sort by julDayUT ascending; equal times return 0
                    // and keep their prior order because OrderBy is stable.
                    return dynEvent1.julDayUT.CompareTo(dynEvent2.julDayUT);
                case TSortOrder.Sort_P1:
                case TSortOrder.Sort_P2:
                    {
                        int index = context == TSortOrder.Sort_P1 ? 0 : 1;
                        int pointOrder = dynEvent1.dynPointSortIndex[index].CompareTo(dynEvent2.dynPointSortIndex[index]);
                        if (pointOrder == 0)
                        {
                            return sortFunctionEvents(dynEvent1, dynEvent2, TSortOrder.Sort_Date);
                        }
                        else
                        {
                            return pointOrder;
                        }
                    }

                case TSortOrder.Sort_Pos1:
                case TSortOrder.Sort_Pos2:
                    {
                        int index = context == TSortOrder.Sort_Pos1 ? 0 : 1;
                        // Positions are compared as plain doubles, so the order follows their
                        // stored numeric values.
                        int posOrder = dynEvent1.dynPos[index].CompareTo(dynEvent2.dynPos[index]);
                        if (posOrder == 0)
                        {
                            return sortFunctionEvents(dynEvent1, dynEvent2, TSortOrder.Sort_Date);
                        }
                        else
                        {
                            return posOrder;
                        }
                    }

                case TSortOrder.Sort_Aspect:
                    {
                        int aspectOrder = ((int)dynEvent1.dynAspectID).CompareTo((int)dynEvent2.dynAspectID);
                        if (aspectOrder == 0)
                        {
                            return sortFunctionEvents(dynEvent1, dynEvent2, TSortOrder.Sort_Date);
                        }
                        else
                        {
                            return aspectOrder;
                        }
                    }

                case TSortOrder.Sort_H1:
                case TSortOrder.Sort_H2:
                    {
                        int index = context == TSortOrder.Sort_H1 ? 0 : 1;
                        // houseP slot 0 is used for Sort_H1 and slot 1 for Sort_H2; equal houses
                        // sort by date.
                        int houseOrder = dynEvent1.houseP[index].CompareTo(dynEvent2.houseP[index]);
                        if (houseOrder == 0)
                        {
                            return sortFunctionEvents(dynEvent1, dynEvent2, TSortOrder.Sort_Date);
                        }
                        else
                        {
                            return houseOrder;
                        }
                    }

                case TSortOrder.Sort_Method:
                    {
                        int methodOrder = dynEvent1.methodID.CompareTo(dynEvent2.methodID);

                        if (methodOrder == 0)
                        {
                            return sortFunctionEvents(dynEvent1, dynEvent2, TSortOrder.Sort_Date);
                        }
                        else
                        {
                            return methodOrder;
                        }
                    }

                case TSortOrder.Sort_Orb:
                    // A smaller orb value sorts first; equal orbs sort by date.
                    int orbOrder = dynEvent1.orb.CompareTo(dynEvent2.orb);
                    if (orbOrder == 0)
                    {
                        return sortFunctionEvents(dynEvent1, dynEvent2, TSortOrder.Sort_Date);
                    }
                    else
                    {
                        return orbOrder;
                    }

                // Groups sort by ID, and inside a group by date. assignJDsToEXLGroups relies on
                // this to find each group's first and last dates.
                case TSortOrder.Sort_EXLGroup:
                    int testOrder = dynEvent1.exlGroupID.CompareTo(dynEvent2.exlGroupID);
                    if (testOrder == 0)
                    {
                        return sortFunctionEvents(dynEvent1, dynEvent2, TSortOrder.Sort_Date);
                    }
                    else
                    {
                        return testOrder;
                    }

                case TSortOrder.Sort_EXLGroupJD:
                    {
                        // The fields compared here are written by assignJDsToEXLGroups;
                        // setSortOrder and exlGroups run that pass before sorting by this key.
                        int jdOrder = dynEvent1.juldayUTExlGroupFirstItem.CompareTo(dynEvent2.juldayUTExlGroupFirstItem);
                        if (jdOrder == 0)
                        {
                            jdOrder = dynEvent1.juldayUTExlGroupLastItem.CompareTo(dynEvent2.juldayUTExlGroupLastItem);
                        }

                        // Sort to show first of grp on main line, not EL
                        if (jdOrder == 0)
                        {
                            jdOrder = dynEvent1.juldayUTExlGroupFirstNonELItem.CompareTo(dynEvent2.juldayUTExlGroupFirstNonELItem);
                        }

                        return jdOrder;
                    }

                case TSortOrder.Sort_Weighting:
                    // Ties fall to the group-date order rather than to plain date.
                    int weightOrder = dynamicEventWeighting(dynEvent1).CompareTo(dynamicEventWeighting(dynEvent2));
                    if (weightOrder == 0)
                    {
                        return sortFunctionEvents(dynEvent1, dynEvent2, TSortOrder.Sort_EXLGroupJD);
                    }
                    else
                    {
                        return weightOrder;
                    }

                // Sort_None and any unlisted order compare as equal, so setSortOrder leaves the
                // list in its current order.
                default:
                    break;
            }

            return 0;
        }

        /// <summary>
        /// Returns 1 / (1100 × first point weight − second point weight + aspect weight^0.01).
        /// Example: point weights 1 and 0.5 with aspect weight 1 give 1 / (1100 − 0.5 + 1) = 1 /
        /// 1100.5. An aspect weight of 0 adds nothing, since 0^0.01 is 0.
        /// </summary>
        public static float dynamicEventWeighting(TDynamicEvent dynEvent)
        {
            float point1Weight = dynEvent.dynPointWeight[0];
            float point2Weight = dynEvent.dynPointWeight[1];
            int aspectID = (int)dynEvent.dynAspectID;
            // Aspect IDs outside 1–26 get weight 0 instead of indexing AspectTables.AspectWeight.
            float aspectWeight = aspectID >= 1 && aspectID <= 26
                ? AspectTables.AspectWeight[aspectID] : 0;

            // For event families that are not point–aspect–point, the second point weight is
            // replaced by a fixed table entry or by 1. Stations skip the formula and always weigh
            // 1.
            switch (groupTypeFromEvent(dynEvent.dynEventType))
            {
                case TReportEventGroup.HitGroup_HouseIngress: point2Weight = PointTables.PointWeight[22]; break;
                case TReportEventGroup.HitGroup_SignIngress: point2Weight = PointTables.PointWeight[3]; break;
                case TReportEventGroup.HitGroup_Station: return 1f;
                case TReportEventGroup.HitGroup_Eclipse: point2Weight = PointTables.PointWeight[3]; break;
                case TReportEventGroup.HitGroup_PeriApo: point2Weight = 1f; break;
                case TReportEventGroup.HitGroup_Pattern: point2Weight = 1f; break;
                default: break;
            }

            float weight = (float)(1.0 / (1100.0 * point1Weight - point2Weight + Math.Pow(aspectWeight, 0.01)));
            return weight;
        }

        #endregion

        /// <summary>
        /// Reorders the cached group view in place by each group's first event; the master list and
        /// the other caches keep their order. The stored sortOrder also changes, and later section
        /// breaks and sorts read it.
        /// </summary>
        public void setSortOrderTimeMap (TSortOrder order)
        {
            // Sorts lists only; ignores content
            sortOrder = order;

            // Reading exlGroupsEx builds exlGroups and exlGroupsEx first if they are not cached
            // yet.
            List<List<TDynamicEvent>> groups = exlGroupsEx;

            // ToList copies the ordered groups out before Clear empties the same list, so
            // exlGroupsEx keeps its cached instance but in the new order.
            List<List<TDynamicEvent>> sortedGroups = groups.OrderBy(g => g, Comparer<List<TDynamicEvent>>.Create((g1, g2) => sortFunctionGroups(g1, g2, sortOrder))).ToList();

            groups.Clear();
            groups.AddRange(sortedGroups);
        }

        /// <summary>
        /// Sorts internal event list
        /// </summary>
        public void setSortOrder(TSortOrder order)
        {
            // Passes null columns, so Ex lists built after this get no section breaks.
            setSortOrder(order, null);
        }

        /// <summary>
        /// eventListColumns needed for schemes that have date but not time
        /// </summary>
        public void setSortOrder(TSortOrder order, TEventListColumns eventListColumns)
        {
            // The field is set first because the comparer lambda reads sortOrder, not the
            // parameter.
            sortOrder = order;
            this.eventListColumns = eventListColumns;

            // Sorts into a copy and writes it back with Clear and AddRange, so the dynamicEvents
            // instance stays the same for code that holds it.
            List<TDynamicEvent> sortedDynamicEvents = dynamicEvents.OrderBy(e => e, Comparer<TDynamicEvent>.Create((e1, e2) => sortFunctionEvents(e1, e2, sortOrder))).ToList();

            dynamicEvents.Clear();
            dynamicEvents.AddRange(sortedDynamicEvents);

            // Create EXLGroups and sort again if needed
            if (sortOrder == TSortOrder.Sort_EXLGroup)
            {
                // The list was just sorted by group ID with date tie-breaks, which this pass
                // needs. It writes the group dates into dynamicEvents, and the second sort then
                // orders whole groups by those dates.
                assignJDsToEXLGroups(dynamicEvents);

                sortedDynamicEvents = dynamicEvents.OrderBy(e => e, Comparer<TDynamicEvent>.Create((e1, e2) => sortFunctionEvents(e1, e2, TSortOrder.Sort_EXLGroupJD))).ToList();

                dynamicEvents.Clear();
                dynamicEvents.AddRange(sortedDynamicEvents);
            }

            // The derived views depend on the new order and dates, so they are dropped and rebuilt
            // on next read; deletions made through the Ex lists are lost here.
            _dynamicEventsEx = null;
            _exlGroups = null;
            _exlGroupsEx = null;
        }

        #region ENTER/LEAVE and STARTS/ENDS Events

        private bool _enterLeaveEventsOn;
        /// <summary>
        /// Results will not include any Enter, Leave, Starts, or Ends events if enterLeaveEventsOn is false
        /// </summary>
        public bool enterLeaveEventsOn
        {
            get { return _enterLeaveEventsOn; }
            set
            {
                // Caches are cleared only when the value actually changes, so setting the same
                // value keeps the current Ex lists and any deletions made in them.
                if (_enterLeaveEventsOn != value)
                {
                    _enterLeaveEventsOn = value;
                    // Clear _dynamicEventsEx and ExlGrpsEx so next get will recalc
                    _dynamicEventsEx = null;
                    _exlGroups = null;
                    _exlGroupsEx = null;
                }
            }
        }

        #endregion

        #region Deleting Individual Events

        /// <summary>
        /// Removes one entry from the cached Ex list, which may be an event or a null section
        /// break. Nothing happens if the cache is not built or the index is out of range. The
        /// master list keeps the event, so any rebuild brings it back.
        /// </summary>
        public void deleteEventExAtIndex(int index)
        {
            if (_dynamicEventsEx == null || index < 0 || index >= _dynamicEventsEx.Count)
            {
                return;
            }
            _dynamicEventsEx.RemoveAt(index);
        }

        /// <summary>
        /// Removes a group from the cached exlGroupsEx list only. Out-of-range indexes and an
        /// unbuilt cache are ignored, and the group returns when the cache is rebuilt.
        /// </summary>
        public void deleteEXLGroupExAtIndex(int index)
        {
            if (_exlGroupsEx == null || index < 0 || index >= _exlGroupsEx.Count)
            {
                return;
            }
            _exlGroupsEx.RemoveAt(index);
        }

        #endregion

        #region Event Lists Ex, and Opt Section Breaks

        /// <summary>
        /// When on, adds auto section break items to Ex list.
        /// </summary>
        public bool addAutoSectionBreaks
        {
            // Read only while dynamicEventsEx is being built, so a change affects the next
            // rebuild, not a list already cached.
            get; set;
        }

        /// <summary>
        /// Inserts null section break entries into the Ex list wherever the sorted key changes.
        /// </summary>
        private void addEventsExSectionBreaks(TEventListColumns eventListColumns)
        {
            // Runs after _dynamicEventsEx has been filled; it walks that list and inserts nulls
            // into it as it goes.
            lock (dynamicEventsExLock)
            {
                // Sections breaks needed for sorted lists; so need a sort order that's not None
                if (sortOrder == TSortOrder.Sort_None)
                {
                    return;
                }

                if (_dynamicEventsEx == null || _dynamicEventsEx.Count < 2)
                {
                    return;
                }

                // jdMin and jdMax are taken from the master list, not the filtered Ex list, and
                // are filled only for date and age orders; no other order reads them.
                double jdMin = Double.MaxValue;
                double jdMax = 2.2250738585072014E-308;

                // Only needed for sort of date/age
                if (sortOrder == TSortOrder.Sort_Date || sortOrder == TSortOrder.Sort_Age)
                {
                    for (int i = 0; i < dynamicEvents.Count; i++)
                    {
                        TDynamicEvent dateEvent = dynamicEvents[i];
                        jdMin = Math.Min(jdMin, dateEvent.julDayUT);
                        jdMax = Math.Max(jdMax, dateEvent.julDayUT);
                    }
                }

                // Default values serve as placeholders until a real event has been read.
                TDynamicEvent dynEventPrev = TDynamicEvent.CreateDefault();
                TDynamicEvent dynEvent = TDynamicEvent.CreateDefault();
                int calDatePrevValue = 0;
                int calDateValue = 0;
                // The first entry is the starting point for comparisons; if it is null, no
                // comparison happens until a non-null entry has become the previous one.
                TDynamicEvent? dynEnttryPrev = _dynamicEventsEx[0];
                if (dynEnttryPrev.HasValue)
                {
                    dynEventPrev = dynEnttryPrev.Value;
                    calDatePrevValue = eventListColumns.getCalDateValueForEvent(dynEventPrev); // Need to call only once per event, as gregorian conversion is slow
                }

                // j advances inside the body: by one for each entry, plus one more after a break
                // is inserted. This skips the new null, so the next pass compares the following
                // event with this one.
                for (int j = 1; j < _dynamicEventsEx.Count; )
                {
                    TDynamicEvent? dynEntry = _dynamicEventsEx[j];
                    if (dynEnttryPrev.HasValue && dynEntry.HasValue)
                    {
                        dynEvent = dynEntry.Value;

                        bool startNewSection = false;

                        switch (sortOrder)
                        {
                            case TSortOrder.Sort_Date:
                            case TSortOrder.Sort_Age:
                                eventListColumns.getCalDateFromValue(calDatePrevValue, out int prevYear, out int prevMonth, out int prevDay);
                                calDateValue = eventListColumns.getCalDateValueForEvent(dynEvent);
                                eventListColumns.getCalDateFromValue(calDateValue, out int year, out int month, out int day);
                                // The total span sets how fine the breaks are. Example: dates
                                // spanning 500 days exceed 273 but not 1095.75, so a break falls
                                // wherever the month or year changes. A span of 3 days or less
                                // gives no date breaks at all.
                                double jdSpan = jdMax - jdMin;
                                if (jdSpan > 10957.5) // ~ 30 years; break on decade
                                {
                                    // Integer division by 10 compares decades: year values 19 and
                                    // 20 give 1 and 2, so they fall in different sections, while
                                    // 20 and 29 do not.
                                    startNewSection = (prevYear / 10) != (year / 10);
                                }
                                else if (jdSpan > 1095.75) // ~ 3 years: break on year
                                {
                                    startNewSection = (prevYear != year);
                                } 
                                else if (jdSpan > 273.0) // ~ 9 months: Break if year or month different
                                {
                                    startNewSection = (prevMonth != month || prevYear != year);
                                }
                                else if (jdSpan > 3.0) // 3 days: break if day or month or year different
                                {
                                    startNewSection = (prevDay != day || prevMonth != month || prevYear != year);
                                }
                                // Never start new section on hours
                                break;

                            case TSortOrder.Sort_EXLGroup:
                                startNewSection = (dynEventPrev.exlGroupID != dynEvent.exlGroupID);
                                break;

                            case TSortOrder.Sort_P1:
                                // Breaks follow dynPointID although the sort used
                                // dynPointSortIndex, so a break appears wherever the point ID
                                // changes between neighbours.
                                startNewSection = (dynEventPrev.dynPointID[0] != dynEvent.dynPointID[0]);
                                break;
                            case TSortOrder.Sort_P2:
                                startNewSection = (dynEventPrev.dynPointID[1] != dynEvent.dynPointID[1]);
                                break;

                            case TSortOrder.Sort_Pos1:
                                // Breaks when AngleMath.InSign returns different results for the
                                // two positions.
                                startNewSection = (AngleMath.InSign(dynEventPrev.dynPos[0]) !=
                                                    AngleMath.InSign(dynEvent.dynPos[0]));
                                break;
                            case TSortOrder.Sort_Pos2:
                                startNewSection = (AngleMath.InSign(dynEventPrev.dynPos[1]) !=
                                                    AngleMath.InSign(dynEvent.dynPos[1]));
                                break;

                            case TSortOrder.Sort_Aspect:
                                startNewSection = (dynEventPrev.dynAspectID != dynEvent.dynAspectID);
                                break;

                            case TSortOrder.Sort_H1:
                                startNewSection = (dynEventPrev.houseP[0] != dynEvent.houseP[0]);
                                break;
                            case TSortOrder.Sort_H2:
                                startNewSection = (dynEventPrev.houseP[1] != dynEvent.houseP[1]);
                                break;

                            case TSortOrder.Sort_Method:
                                startNewSection = (dynEventPrev.methodID != dynEvent.methodID);
                                break;

                            case TSortOrder.Sort_Weighting: 
                                // Weights are compared for exact float equality, so any difference
                                // in the computed value starts a new section.
                                startNewSection =
                                    (dynamicEventWeighting(dynEventPrev) != dynamicEventWeighting(dynEvent));
                                break;
                            case TSortOrder.Sort_EXLGroupJD: 
                                startNewSection =
                                    (dynEventPrev.juldayUTExlGroupFirstItem != dynEvent.juldayUTExlGroupFirstItem);
                                break;

                            case TSortOrder.Sort_None:
                                startNewSection = false;
                                break;
                        }

                        if (startNewSection)
                        {
                            // The null goes just before the event that opens the new section.
                            _dynamicEventsEx.Insert(j, null);
                            j++;
                        }

                        j++;
                    }
                    else
                    {
                        // If either entry is null the comparison is skipped, but the entry still
                        // becomes the previous entry below.
                        j++;
                    }

                    // dynEntry was read before any insertion, so an inserted null never becomes
                    // the previous entry.
                    dynEnttryPrev = dynEntry;
                    dynEventPrev = dynEvent;
                    calDatePrevValue = calDateValue;
                }
            }
        }

        /// <summary>
        /// A null field means the list is not built yet; null entries inside the list are section
        /// breaks.
        /// </summary>
        private List<TDynamicEvent?> _dynamicEventsEx;
        /// <summary>
        /// Gets dynamic events list filtered/modifed by input prefs: currently incl Enter/Leave; section breaks added if addAutoSectionBreaks.
        /// </summary>
        public List<TDynamicEvent?> dynamicEventsEx
        {
            get
            {
                // Built once and reused until setSortOrder or a change of enterLeaveEventsOn
                // clears it; later edits to dynamicEvents are not seen until then.
                if (_dynamicEventsEx == null)
                {
                    _dynamicEventsEx = new List<TDynamicEvent?>();

                    // With enter/leave events on, every event is copied. Otherwise enter, leave
                    // and in-orb-at-start/end hits are dropped, as isEnterOrLeaveEvent decides.
                    if (_enterLeaveEventsOn)
                    {
                        foreach (TDynamicEvent dynEvent in dynamicEvents)
                        {
                            _dynamicEventsEx.Add(dynEvent);
                        }
                    } 
                    else
                    {
                        for (int i = 0; i < dynamicEvents.Count; i++)
                        {
                            TDynamicEvent dynEvent = dynamicEvents[i];
                            if (!isEnterOrLeaveEvent(dynEvent))
                            {
                                _dynamicEventsEx.Add(dynEvent);
                            }
                        }                        
                    }

                    // Breaks need the column helper to turn events into calendar values, so with
                    // null columns the list has no breaks.
                    if (addAutoSectionBreaks && eventListColumns != null)
                    {
                        addEventsExSectionBreaks(eventListColumns);
                    }
                }

                return _dynamicEventsEx;
            }
        }

        /// <summary>
        /// dynEventsSortedEXL must be sorted by exlGroupID for write-back into list to work
        /// </summary>
        private void assignJDsToEXLGroups(List<TDynamicEvent> dynEventsSortedEXL)
        {
            // Walks the list once, tracking the current group's index range and dates. It writes
            // the dates into every member when the group ID changes, and again at the last
            // element. Events are value types, so each is read, changed and stored back at its
            // index. Example: a group at JD 100 (enter), 105 (exact) and 110 (leave) gets first
            // 100, first non-enter/leave 105 and last 110 on all three events.
            int grpStart = 0;
            int grpEnd = 0;
            double firstGrpItemJD = 0.0;
            double firstNonELGrpItemJD = 0.0;
            double lastGrpItemJD = 0.0;

            long currentGrpID = 0;

            for (int i = 0; i < dynEventsSortedEXL.Count; i++)
            {
                TDynamicEvent dynEvent = dynEventsSortedEXL[i];

                if (dynEvent.exlGroupID != currentGrpID)
                {
                    // Assign forward stretches in prior group
                    for (int j = grpStart; j <= grpEnd; j++)
                    {
                        TDynamicEvent eventAtJ = dynEventsSortedEXL[j];
                        eventAtJ.juldayUTExlGroupFirstItem = firstGrpItemJD;
                        eventAtJ.juldayUTExlGroupFirstNonELItem = firstNonELGrpItemJD;
                        eventAtJ.juldayUTExlGroupLastItem = lastGrpItemJD;
                        dynEventsSortedEXL[j] = eventAtJ;
                    }

                    grpStart = i;
                    grpEnd = i;
                    firstGrpItemJD = dynEvent.julDayUT;
                    firstNonELGrpItemJD = dynEvent.julDayUT;
                    lastGrpItemJD = dynEvent.julDayUT;

                    currentGrpID = dynEvent.exlGroupID;
                }
                else
                {
                    // Same group
                    grpEnd = i;
                    // The non-enter/leave date is replaced only while it still equals the group's
                    // first date, so only the first non-enter/leave event after the first item
                    // sets it.
                    if (!isEnterOrLeaveEvent(dynEvent) && firstNonELGrpItemJD == firstGrpItemJD)
                    {
                        firstNonELGrpItemJD = dynEvent.julDayUT;
                    }
                    lastGrpItemJD = dynEvent.julDayUT;
                }

                // The last group has no later ID change to trigger its flush, so it is flushed
                // here; an empty list writes nothing.
                if (i == dynEventsSortedEXL.Count - 1)
                {
                    // At very end; write back in prior forward data
                    for (int k = grpStart; k <= grpEnd; k++)
                    {
                        TDynamicEvent eventAtK = dynEventsSortedEXL[k];
                        eventAtK.juldayUTExlGroupFirstItem = firstGrpItemJD;
                        eventAtK.juldayUTExlGroupFirstNonELItem = firstNonELGrpItemJD;
                        eventAtK.juldayUTExlGroupLastItem = lastGrpItemJD;
                        dynEventsSortedEXL[k] = eventAtK;
                    }
                }
            }
        }

        /// <summary>
        /// Cached groups; null until first read and reset together with the other caches.
        /// </summary>
        private List<List<TDynamicEvent>> _exlGroups;
        /// <summary>
        /// List of subsets of dynamic events list; each subset has events of same EXLGroupID. First item JD, last item JD, first non EL item JD are set for regardless of show enter/leave setting
        /// </summary>
        public List<List<TDynamicEvent>> exlGroups
        {
            get
            {
                // Return cached groups if already built
                if (_exlGroups != null)
                {
                    return _exlGroups;
                }

                List<TDynamicEvent> sourceItemsSortedExlGrp;
                // With enter/leave events off they are removed before dates are assigned, so a
                // group's first and last dates then come only from the remaining events.
                if (!_enterLeaveEventsOn)
                {
                    sourceItemsSortedExlGrp = new List<TDynamicEvent>();

                    for (int i = 0; i < dynamicEvents.Count; i++)
                    {
                        TDynamicEvent dynEvent = dynamicEvents[i];
                        if (!isEnterOrLeaveEvent(dynEvent))
                        {
                            sourceItemsSortedExlGrp.Add(dynEvent);
                        }
                    }
                } 
                else
                {
                    sourceItemsSortedExlGrp = new List<TDynamicEvent>(dynamicEvents);
                }

                // First sort by EXLGroupID, then simulate EXLGroupJD sorting from sorting functions
                sourceItemsSortedExlGrp = sourceItemsSortedExlGrp.OrderBy(e => e, Comparer<TDynamicEvent>.Create((e1, e2) => sortFunctionEvents(e1, e2, TSortOrder.Sort_EXLGroup))).ToList();

                assignJDsToEXLGroups(sourceItemsSortedExlGrp);

                // Re-sort into EXLGroupJD - rather than ^2 loop for secondary sort, sort secondary then primary. Equivalent to Sort_EXLGroupJD in dED's
                sourceItemsSortedExlGrp = sourceItemsSortedExlGrp.OrderBy(e => e, Comparer<TDynamicEvent>.Create((e1, e2) => sortFunctionEvents(e1, e2, TSortOrder.Sort_EXLGroupJD))).ToList();

                _exlGroups = new List<List<TDynamicEvent>>();

                // Create EXLGrp subsets
                long grpID = long.MaxValue;
                // Starting the ID at long.MaxValue makes the first event open a subset.
                List<TDynamicEvent> currentEXLsubset = null;

                foreach (TDynamicEvent dynEvent in sourceItemsSortedExlGrp)
                {
                    // Start new subset when EXLGrp ID changes
                    if (dynEvent.exlGroupID != grpID)
                    {
                        // A subset is cut wherever the ID changes in date-sorted order. Events of
                        // one group share their three group dates, so a group stays in one run
                        // unless another group has identical dates.
                        if (currentEXLsubset != null && currentEXLsubset.Count > 0)
                        {
                            _exlGroups.Add(currentEXLsubset);
                        }
                        currentEXLsubset = new List<TDynamicEvent>();
                    }

                    // Add to current EXLGrp subset
                    currentEXLsubset.Add(dynEvent);

                    grpID = dynEvent.exlGroupID;
                }

                // Add last subset
                if (currentEXLsubset != null && currentEXLsubset.Count > 0)
                {
                    _exlGroups.Add(currentEXLsubset);
                }

                return _exlGroups;
            }
        }

        /// <summary>
        /// Cached filtered groups; null until first read and reset with the other caches.
        /// </summary>
        private List<List<TDynamicEvent>> _exlGroupsEx;
        /// <summary>
        /// Gets dynamic event exl subsets list filtered/modifed by input prefs: currently incl Enter/Leave.
        /// </summary>
        public List<List<TDynamicEvent>> exlGroupsEx
        {
            get
            {
                if (_exlGroupsEx == null)
                {
                    _exlGroupsEx = new List<List<TDynamicEvent>>(); ;

                    // With enter/leave events on, the same inner lists as exlGroups are added, so
                    // both views share those lists. Otherwise filtered copies are built, and
                    // groups that end up empty are dropped.
                    foreach (List<TDynamicEvent> group in exlGroups)
                    {
                        if (_enterLeaveEventsOn)
                        {
                            _exlGroupsEx.Add(group);
                        }
                        else
                        {
                            List<TDynamicEvent> groupEx = new List<TDynamicEvent>();
                            foreach (TDynamicEvent dynEvent in group)
                            {
                                // not enter or leave events
                                if (!isEnterOrLeaveEvent(dynEvent))
                                {
                                    groupEx.Add(dynEvent);
                                }
                            }

                            if (groupEx.Count > 0)
                            {
                                _exlGroupsEx.Add(groupEx);
                            }
                        }
                    }
                }

                return _exlGroupsEx;
            }
        }

        #endregion

        /// <summary>
        /// Reverses sort order
        /// </summary>
        public void reverseSortOrder()
        {
            // Reverses the master list and any built caches in place without changing sortOrder.
            // Section-break nulls stay between the same two events, and a later setSortOrder sorts
            // ascending again.
            dynamicEvents.Reverse();

            _dynamicEventsEx?.Reverse();
            _exlGroups?.Reverse();
            _exlGroupsEx?.Reverse();
        }

        #region Utility Functions

        /// <summary>
        /// Counts in-orb-at-start and in-orb-at-end hits along with enter and leave; pattern enter
        /// and leave events are not included.
        /// </summary>
        private bool isEnterOrLeaveEvent(TDynamicEvent dynEvent)
        {
            switch (dynEvent.dynEventType)
            {
                case TReportEvent.Hit_EnterAsp:
                case TReportEvent.Hit_LeaveAsp:
                case TReportEvent.Hit_InOrbAtStart:
                case TReportEvent.Hit_InOrbAtEnd:
                    return true;

                default: 
                    break;
            }

            return false;
        }

        /// <summary>
        /// Maps each event type to its family; any type not listed falls back to
        /// HitGroup_PointAspectPoint.
        /// </summary>
        public static TReportEventGroup groupTypeFromEvent(TReportEvent reportEvent)
        {
            switch (reportEvent)
            {
                case TReportEvent.Hit_ExactAsp:
                case TReportEvent.Hit_EnterAsp:
                case TReportEvent.Hit_LeaveAsp:
                case TReportEvent.Hit_InOrbAtStart:
                case TReportEvent.Hit_InOrbAtEnd:
                    return TReportEventGroup.HitGroup_PointAspectPoint;

                case TReportEvent.Hit_HouseIngress:
                case TReportEvent.Hit_HouseEgress:
                case TReportEvent.Hit_HouseAtStart:
                case TReportEvent.Hit_HouseAtEnd:
                    return TReportEventGroup.HitGroup_HouseIngress;

                case TReportEvent.Hit_SignIngress:
                case TReportEvent.Hit_SignEgress:
                case TReportEvent.Hit_SignAtStart:
                case TReportEvent.Hit_SignAtEnd:
                    return TReportEventGroup.HitGroup_SignIngress;

                case TReportEvent.Hit_StationDirect:
                case TReportEvent.Hit_StationRetro:
                    return TReportEventGroup.HitGroup_Station;

                case TReportEvent.Hit_EclipseSolar:
                case TReportEvent.Hit_EclipseLunar:
                    return TReportEventGroup.HitGroup_Eclipse;

                case TReportEvent.Hit_Peri:
                case TReportEvent.Hit_Apo:
                    return TReportEventGroup.HitGroup_PeriApo;

                case TReportEvent.Hit_TightestPattern:
                case TReportEvent.Hit_EnterPattern:
                case TReportEvent.Hit_LeavePattern:
                case TReportEvent.Hit_PatternInOrbAtStart:
                case TReportEvent.Hit_PatternInOrbAtEnd:
                    return TReportEventGroup.HitGroup_Pattern;

                default:
                    return TReportEventGroup.HitGroup_PointAspectPoint;
            }
        }

        /// <summary>
        /// Compares family, both point IDs and aspect, but not time. For example, an enter hit and
        /// an exact hit of the same point pair and aspect count as the same event.
        /// </summary>
        public static bool isSameEvent(TDynamicEvent event1, TDynamicEvent event2)
        {
            return
                groupTypeFromEvent(event1.dynEventType) == groupTypeFromEvent(event2.dynEventType) &&
                event1.dynPointID[0] == event2.dynPointID[0] &&
                event1.dynAspectID == event2.dynAspectID &&
                event1.dynPointID[1] == event2.dynPointID[1];
        }

        #endregion
    }
}
