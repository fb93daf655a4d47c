/*
 * Builds the rows of a page list of lunar phase or lunar aspect events around the first page
 * chart's moment, using a report job made by DynReportJob.createJobForImminentLunarEvents from the
 * harmonic and object type. The run is cached and repeated only when the chart changes; its events
 * are sorted by date and a window keeps some past events in view. A row divider marks the first
 * event after the chart time, and for phase objects the event name cell is replaced by a phase
 * name. Static colour helpers here choose each cell's colour and are also used by the aspects
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using RalreVia.Common;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Colors;
using RalreVia.Common.Dynamic;
using RalreVia.Common.Planets;

namespace RalreVia.Rendering.Pages
{
    public class AGPageObjectListImminentLunarPhases : AGPageObjectList
    {
        /// <summary>
        /// Passed to the job factory; when set to LunPhaseObject_Phases the event name cell shows a
        /// phase name.
        /// </summary>
        public LunPhaseObjectType lunPhaseObjectType { get; set; }
        /// <summary>
        /// Harmonic passed to the job factory; changing it does not by itself mark the cached run
        /// as stale.
        /// </summary>
        public int harmonic { get; set; } = 2;
        /// <summary>
        /// When positive, the number of past events kept in view when trimming; otherwise half of
        /// maxDataItems.
        /// </summary>
        public int preferredPastEventsCount { get; set; } = -1;

        private DynamicRun? dynamicRun;
        private CalculatedChart? dynamicRunChart;
        private int dynEventCountPriorToChart;
        private double jdChart;

        private readonly TEventListColumns eventListColumns = new TEventListColumns();
        private readonly List<TDynamicEvent> dataEvents = new List<TDynamicEvent>();

        public AGPageObjectListImminentLunarPhases()
        {
            this.pageObjectCategory = PageObjectCategory.PageObject_PeriodsList;
            this.columns = new List<AGPageObjectColumn>()
            {
                AGPageObjectColumn.columnOfType(0, 6, "Event"),
                AGPageObjectColumn.columnOfType(1, 2, "Asp"),
                AGPageObjectColumn.columnOfType(2, 4, "When"),
                AGPageObjectColumn.columnOfType(3, 5, "Date"),
                AGPageObjectColumn.columnOfType(4, 4, "Time"),
                AGPageObjectColumn.columnOfType(5, 4, "Pos"),
            };
            // Default lunar-phase columns, used both for the cells and for click interpretations.
            this.eventListColumns.setDefaultColumnsPageObjectLunarPhases(false);
        }

        protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts(IList<CalculatedChart> pageCharts)
        {
            var calculatedChart = pageCharts.FirstOrDefault();
            if (calculatedChart?.chart?.StoredChart.NatalDetails is null)
            {
                this.dataEvents.Clear();
                return new List<IList<AGPageObjectDataItem>>();
            }

            // The job runs again only when there is no complete run or the chart differs from the
            // one it was run for.
            if (this.dynamicRun is null ||
                this.dynamicRun.dynReportRun is null ||
                this.dynamicRun.dynReportEvents is null ||
                this.dynamicRunChart is null ||
                !this.dynamicRunChart.isSameAsCalcChart(calculatedChart))
            {
                this.RunDynamicJobForChart(calculatedChart);
            }

            var dynReportEvents = this.dynamicRun?.dynReportEvents;
            var dynReportRun = this.dynamicRun?.dynReportRun;

            if (dynReportEvents is null || dynReportRun is null)
            {
                this.dataEvents.Clear();
                return new List<IList<AGPageObjectDataItem>>();
            }

            // Entries without a value are dropped.
            var rowList = dynReportEvents.dynamicEventsEx
                .Where(e => e.HasValue)
                .Select(e => e.Value)
                .ToList();
            if (rowList.Count == 0)
            {
                this.dataEvents.Clear();
                return new List<IList<AGPageObjectDataItem>>();
            }

            // Example: 30 events, maxDataItems 10, preferredPastEventsCount 3 and 5 events before
            // the chart give a start of 2, so rows 2 to 11 show.
            var windowSize = rowList.Count;
            var windowStart = 0;
            if (this.maxDataItems > 0 && windowSize > this.maxDataItems)
            {
                windowSize = this.maxDataItems;
                var pastCount = this.maxDataItems / 2;
                if (this.preferredPastEventsCount > 0)
                    pastCount = this.preferredPastEventsCount;
                windowStart = Math.Max(0, this.dynEventCountPriorToChart - pastCount);
            }
            // Clamped so the window stays within the list.
            windowStart = Math.Max(0, Math.Min(windowStart, rowList.Count - windowSize));

            var visibleRows = rowList
                .Skip(windowStart)
                .Take(windowSize)
                .ToList();

            this.dataEvents.Clear();
            this.dataEvents.AddRange(visibleRows);

            var result = new List<IList<AGPageObjectDataItem>>();
            // Divider indexes are rebuilt on each call, since the window can move.
            this.rowDividerIndexes.Clear();
            for (int i = 0; i < visibleRows.Count; i++)
            {
                var dynEvent = visibleRows[i];
                // Only the first event strictly after the chart time gets a divider; if none is
                // later, no divider is set.
                if (this.rowDividerIndexes.Count == 0 && dynEvent.julDayUT > this.jdChart)
                    this.rowDividerIndexes.Add(i);

                var row = new List<AGPageObjectDataItem>();

                foreach (var colDef in this.eventListColumns.eventListColumnDefinitions)
                {
                    var colData = new TEventListColumnData();
                    this.eventListColumns.getEventListColumnDataForColumnDef(colDef, dynEvent, dynReportRun, colData);

                    if (this.lunPhaseObjectType == LunPhaseObjectType.LunPhaseObject_Phases &&
                        colDef.columnType == TEventListColumnType.elct_ReportEventName)
                    {
                        // Conjunction shows New Moon and Opposition shows Full Moon; any other
                        // aspect shows Unset.
                        colData.text = dynEvent.dynAspectID switch
                        {
                            TAspectID.Conjunction => "New Moon",
                            TAspectID.Opposition => "Full Moon",
                            _ => "Unset",
                        };
                    }

                    var color = ColorForColumn(colDef, dynEvent, colData, dynReportRun);
                    row.Add(colData.useGlyphFont
                        ? AGPageObjectDataItem.Glyph(colData.text, color)
                        : AGPageObjectDataItem.Text(colData.text, color));
                }

                result.Add(row);
            }
            return result;
        }

        protected override void dataWasClickedForColumnIndex(int columnIndex, int itemIndex, Rect itemRect, bool rightButton)
        {
            if (rightButton)
                return;

            if (this.dynamicRun is null || itemIndex < 0 || itemIndex >= this.dataEvents.Count)
                return;

            this.showDynInterpsForEvent(this.dataEvents[itemIndex], this.dynamicRun, this.eventListColumns);
        }

        private void RunDynamicJobForChart(CalculatedChart calculatedChart)
        {
            var details = calculatedChart.chart?.StoredChart.NatalDetails;
            // Falls back to 0 only when there are no details, which the caller has already
            // excluded.
            this.jdChart = details?.JDUT ?? 0.0;
            this.dynamicRun = new DynamicRun(null);
            var job = DynReportJob.createJobForImminentLunarEvents(calculatedChart, this.harmonic, this.lunPhaseObjectType);
            var location = details?.Place ?? new ETPlace();

            this.dynamicRun.setupWithJob(job, calculatedChart, location);
            this.dynamicRun.runListing();
            this.dynamicRunChart = calculatedChart;

            this.RunFinished();
        }

        /// <summary>
        /// Sorts the events by date, sets the report location or UT for the columns, and counts the
        /// leading events earlier than jdChart.
        /// </summary>
        private void RunFinished()
        {
            if (this.dynamicRun?.dynReportEvents is null)
            {
                this.dynEventCountPriorToChart = 0;
                return;
            }

            this.dynamicRun.dynReportEvents.setSortOrder(TSortOrder.Sort_Date, null);
            this.eventListColumns.eventListLocations.Clear();
            if (this.dynamicRun.reportLocation != null)
                this.eventListColumns.eventListLocations.Add(this.dynamicRun.createEventListForLocation(this.dynamicRun.reportLocation, false));
            else
                this.eventListColumns.eventListLocations.Add(TEventListLocation.eventListLocationForUT());

            this.dynEventCountPriorToChart = this.dynamicRun.dynReportEvents.dynamicEvents.TakeWhile(dynEvent => dynEvent.julDayUT < this.jdChart).Count();
        }

        /// <summary>
        /// Picks a cell colour by column type and event: a few special cases come first, then
        /// aspect, point, and motion columns, with black otherwise.
        /// </summary>
        internal static Color ColorForColumn(TEventListColumnDef colDef, TDynamicEvent dynEvent, TEventListColumnData data, DynReportRun dynReportRun)
        {
            // A glyph cell with text SR uses sign colour index 13, the same colour used below for
            // negative speed.
            if (data.useGlyphFont && data.text == "SR")
                return AGPageObject.ColorFromLongInt(ColorCatalog.shared.currentSignColors.colorForSign(13));

            // Point columns for the second point of ingress, station and sign-at-start events are
            // coloured by sign instead of by point.
            var isSignColumn = (colDef.columnType == TEventListColumnType.elct_PointGlyph ||
                                colDef.columnType == TEventListColumnType.elct_PointName ||
                                colDef.columnType == TEventListColumnType.elct_PointAbbr) &&
                               colDef.PID == 1 &&
                               (dynEvent.dynEventType == TReportEvent.Hit_SignIngress ||
                                dynEvent.dynEventType == TReportEvent.Hit_StationRetro ||
                                dynEvent.dynEventType == TReportEvent.Hit_StationDirect ||
                                dynEvent.dynEventType == TReportEvent.Hit_SignAtStart);
            if (isSignColumn)
                return AGPageObject.ColorFromLongInt(ColorCatalog.shared.currentSignColors.colorForSign(Math.Clamp(dynEvent.dynPointID[1], 1, 12)));

            switch (colDef.columnType)
            {
                case TEventListColumnType.elct_AspectName:
                case TEventListColumnType.elct_AspectGlyph:
                case TEventListColumnType.elct_AspectAbbr:
                    return ColorForAspectColumn(dynEvent, dynReportRun);
                case TEventListColumnType.elct_PointGlyph:
                case TEventListColumnType.elct_PointName:
                case TEventListColumnType.elct_PointAbbr:
                    return ColorForPointDefinition(data.pointDefinition);
                case TEventListColumnType.elct_SignGlyph:
                case TEventListColumnType.elct_House:
                case TEventListColumnType.elct_Direction:
                case TEventListColumnType.elct_Speed:
                {
                    // The column's PID picks which point's speed is checked; a negative speed
                    // gives sign colour 13, otherwise black.
                    var pointIndex = colDef.PID;
                    return dynEvent.dynSpeed[pointIndex] < 0.0
                        ? AGPageObject.ColorFromLongInt(ColorCatalog.shared.currentSignColors.colorForSign(13))
                        : System.Windows.Media.Colors.Black;
                }
                default:
                    return System.Windows.Media.Colors.Black;
            }
        }

        /// <summary>
        /// Finds the aspect definition in the aspect set of the method selection that produced the
        /// event, and uses its colour, or black when none is found.
        /// </summary>
        internal static Color ColorForAspectColumn(TDynamicEvent dynEvent, DynReportRun dynReportRun)
        {
            TAspectDefn? aspectDefn;
            if (dynEvent.dynEventType == TReportEvent.Hit_EclipseLunar ||
                dynEvent.dynEventType == TReportEvent.Hit_EclipseSolar)
            {
                // A negative methodID is treated as 0, and an index past the list gives no
                // selection and so black; eclipses take the Opposition colour.
                aspectDefn = dynReportRun.dynReportJob?.dynMethodSelections
                    .ElementAtOrDefault(Math.Max(0, dynEvent.methodID))?.aspectSet?.aspectDefnForID(TAspectID.Opposition);
                return aspectDefn != null ? AGPageObject.ColorFromArgbInt(Aspects.colorForAspectDefn(aspectDefn)) : System.Windows.Media.Colors.Black;
            }

            aspectDefn = dynReportRun.dynReportJob?.dynMethodSelections
                .ElementAtOrDefault(Math.Max(0, dynEvent.methodID))?.aspectSet?.aspectDefnForID(dynEvent.dynAspectID);
            return aspectDefn != null ? AGPageObject.ColorFromArgbInt(Aspects.colorForAspectDefn(aspectDefn)) : System.Windows.Media.Colors.Black;
        }

        /// <summary>
        /// Only plain points whose pointID1 is a defined ChartPoint value get a point colour; all
        /// others are black.
        /// </summary>
        internal static Color ColorForPointDefinition(TChartPointDefinition? point)
        {
            if (point != null &&
                point.pointType == TChartPointType.CP_Point &&
                Enum.IsDefined(typeof(ChartPoint), point.pointID1))
            {
                return AGPageObject.ColorFromLongInt(ColorCatalog.shared.currentPointColors.colorForPoint((ChartPoint)point.pointID1));
            }
            return System.Windows.Media.Colors.Black;
        }
    }
}
