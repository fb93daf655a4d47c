/*
 * Builds the rows of a page list of transit aspects and related events around the first page
 * chart's moment. A dynamic report job is built from the chart's points and aspect set and run,
 * and its events are sorted by date. A window of events is then picked so that some events before
 * the chart time stay in view, and each row's cells are filled through the event-list column
 * helpers. Cell colours come from the shared helper in AGPageObjectListImminentLunarPhases. The
 * shown events are kept in dataEvents so that a left click on a row can show interpretations for
 * the matching event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using RalreVia.Common;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Colors;
using RalreVia.Common.Dynamic;
using RalreVia.Common.Planets;

namespace RalreVia.Rendering.Pages
{
    public class AGPageObjectListImminentAspects : AGPageObjectList
    {
        /// <summary>
        /// When positive, the number of events before the chart time to keep in view when the list
        /// is trimmed to maxDataItems; otherwise half of maxDataItems is used.
        /// </summary>
        public int preferredPastEventsCount { get; set; } = -1;

        /// <summary>
        /// The last run, and the chart it was made for, which is compared with isSameAsCalcChart to
        /// decide whether to run again.
        /// </summary>
        private DynamicRun? dynamicRun;
        private CalculatedChart? dynamicRunChart;
        /// <summary>
        /// Count of date-sorted events earlier than jdChart, set by RunFinished and used to place
        /// the visible window.
        /// </summary>
        private int dynEventCountPriorToChart;
        private double jdChart;

        /// <summary>
        /// Keeps the full default column set and the report locations set by RunFinished; click
        /// handling passes it to showDynInterpsForEvent.
        /// </summary>
        private readonly TEventListColumns eventListColumns = new TEventListColumns();
        /// <summary>
        /// Holds the visible events in row order, so a clicked row index maps straight to its
        /// event.
        /// </summary>
        private readonly List<TDynamicEvent> dataEvents = new List<TDynamicEvent>();

        public AGPageObjectListImminentAspects()
        {
            this.pageObjectCategory = PageObjectCategory.PageObject_AspectsList;
            this.columns = new List<AGPageObjectColumn>()
            {
                AGPageObjectColumn.columnOfType(0, 2, "P1"),
                AGPageObjectColumn.columnOfType(1, 2, "Asp"),
                AGPageObjectColumn.columnOfType(2, 2, "P2"),
                AGPageObjectColumn.columnOfType(3, 3, "When"),
            };
            this.Setup();
        }

        private void Setup()
        {
            this.eventListColumns.setDefaultColumnsPageObjectImminentMundaneTransits();
        }

        protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts(IList<CalculatedChart> pageCharts)
        {
            var calculatedChart = pageCharts.FirstOrDefault();
            // With no first chart, no natal details or no chart points, there is nothing to run,
            // so the list and the click map are emptied.
            if (calculatedChart?.chart?.StoredChart.NatalDetails is null ||
                calculatedChart.chartPoints is null)
            {
                this.dataEvents.Clear();
                return new List<IList<AGPageObjectDataItem>>();
            }

            // Clearing the run here makes the next check true, so the job runs again on each call.
            this.dynamicRun = null;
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

            // Entries without a value are dropped before windowing.
            var rowList = dynReportEvents.dynamicEventsEx
                .Where(e => e.HasValue)
                .Select(e => e.Value)
                .ToList();
            if (rowList.Count == 0)
            {
                this.dataEvents.Clear();
                return new List<IList<AGPageObjectDataItem>>();
            }

            // Example: 20 events, maxDataItems 8, 12 events before the chart and no preferred
            // count give a past count of 4 and a start of 8, so rows 8 to 15 show; with 19 events
            // before the chart the start of 15 is pulled back to 12.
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
            // Keeps the window inside the list, so the last page is full rather than short; with
            // no limit the start stays 0 and every row shows.
            windowStart = Math.Max(0, Math.Min(windowStart, rowList.Count - windowSize));

            var visibleRows = rowList
                .Skip(windowStart)
                .Take(windowSize)
                .ToList();

            this.dataEvents.Clear();
            this.dataEvents.AddRange(visibleRows);

            var result = new List<IList<AGPageObjectDataItem>>();
            // A separate column set drops its last column for display, while eventListColumns
            // keeps the full set for click handling.
            var visibleColumns = new TEventListColumns();
            visibleColumns.setDefaultColumnsPageObjectImminentMundaneTransits();
            if (visibleColumns.eventListColumnDefinitions.Count > 0)
                visibleColumns.eventListColumnDefinitions.RemoveAt(visibleColumns.eventListColumnDefinitions.Count - 1);

            for (int i = 0; i < visibleRows.Count; i++)
            {
                var dynEvent = visibleRows[i];
                var row = new List<AGPageObjectDataItem>();

                foreach (var colDef in visibleColumns.eventListColumnDefinitions)
                {
                    var colData = new TEventListColumnData();
                    visibleColumns.getEventListColumnDataForColumnDef(colDef, dynEvent, dynReportRun, colData);
                    var color = AGPageObjectListImminentLunarPhases.ColorForColumn(colDef, dynEvent, colData, dynReportRun);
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

            // A row index outside the shown events, such as after an empty refresh, is ignored.
            if (this.dynamicRun is null || itemIndex < 0 || itemIndex >= this.dataEvents.Count)
                return;

            this.showDynInterpsForEvent(this.dataEvents[itemIndex], this.dynamicRun, this.eventListColumns);
        }

        private void RunDynamicJobForChart(CalculatedChart calculatedChart)
        {
            var details = calculatedChart.chart?.StoredChart.NatalDetails;
            if (details is null)
            {
                this.dynamicRun = null;
                this.dynamicRunChart = null;
                return;
            }

            // jdChart must be set before RunFinished, which counts the events earlier than it.
            this.jdChart = details.JDUT;
            this.dynamicRun = new DynamicRun(null);
            var job = this.DynReportJobForImminentTransits(calculatedChart);
            // The chart's place is cloned, or a default place is used when none is stored.
            var location = details.Place?.Clone() ?? new ETPlace();

            this.dynamicRun.setupWithJob(job, calculatedChart, location);
            // The listing must run before RunFinished can sort its events and count those before
            // the chart.
            this.dynamicRun.runListing();
            this.dynamicRunChart = calculatedChart;
            this.RunFinished();
        }

        private DynReportJob DynReportJobForImminentTransits(CalculatedChart calculatedChart)
        {
            var chartDetails = calculatedChart.chart?.StoredChart.NatalDetails ?? new ETEventDetails();

            // A three-day span taken from the chart's own date and time zone, set to go to the
            // start of a day and then adjust by minus one day.
            var jobTimeSpan = new RalreVia.Common.Dynamic.TimeSpan()
            {
                duration = 3,
                durationUnits = TDurationUnits.DU_Days,
                gotoStartOf = true,
                startOfUnit = TTimeAdjustUnits.TA_Days,
                thenAdjust = true,
                adjustAmount = -1,
                adjustUnits = TTimeAdjustUnits.TA_Days,
                baseDateType = TimeSpanBaseDateType.TimeSpanBaseDate_UseSpecifiedDate,
                timezoneHours = chartDetails.TimeZone.Zone,
                specifiedDateTime = chartDetails.dateUtc,
            };

            // First selection: transits of every chart point that is not a chart angle, to the
            // same points, using a copy of the chart's aspect set.
            var dynMethodAll = new DynMethodSelection();
            dynMethodAll.pointDefinitionsFrom.Clear();
            foreach (var point in calculatedChart.chartPoints?.points ?? new List<TChartPoint>())
                if (!point.isChartAngle)
                    dynMethodAll.pointDefinitionsFrom.Add(point.Clone());
            dynMethodAll.pointDefinitionsTo.Clear();
            foreach (var point in calculatedChart.chartPoints?.points ?? new List<TChartPoint>())
                if (!point.isChartAngle)
                    dynMethodAll.pointDefinitionsTo.Add(point.Clone());
            dynMethodAll.aspectSet = calculatedChart.aspectSet?.Clone() ?? new TAspectSet();
            dynMethodAll.dynTypeFrom = new TDynType() { dynamicType = TDynamicType.Dyn_Transits };
            dynMethodAll.dynTypeTo = new TDynType() { dynamicType = TDynamicType.Dyn_Transits };

            // Second selection: transits from the same non-angle points to radix, with an empty
            // target list, an enter/leave event and an aspect set with every aspect switched off.
            var mundaneAspects = new DynMethodSelection();
            mundaneAspects.pointDefinitionsFrom.Clear();
            foreach (var point in calculatedChart.chartPoints?.points ?? new List<TChartPoint>())
                if (!point.isChartAngle)
                    mundaneAspects.pointDefinitionsFrom.Add(point.Clone());
            mundaneAspects.pointDefinitionsTo.Clear();
            mundaneAspects.dynTypeFrom = new TDynType() { dynamicType = TDynamicType.Dyn_Transits };
            mundaneAspects.dynTypeTo = new TDynType() { dynamicType = TDynamicType.Dyn_Radix };
            mundaneAspects.dynEvents.Add(TDynEvent.Evt_EnterLeave);
            var aspectSet = new TAspectSet();
            foreach (var aspectDefn in aspectSet.AspectRecs)
                aspectDefn.setIsOn(false);
            mundaneAspects.aspectSet = aspectSet;

            return new DynReportJob("Imminent Transits", "", jobTimeSpan, new List<DynMethodSelection> { dynMethodAll, mundaneAspects });
        }

        private void RunFinished()
        {
            if (this.dynamicRun?.dynReportEvents is null)
            {
                this.dynEventCountPriorToChart = 0;
                return;
            }

            // Sorting by date comes before the count below, since TakeWhile stops at the first
            // event not earlier than the chart.
            this.dynamicRun.dynReportEvents.setSortOrder(TSortOrder.Sort_Date, null);
            this.eventListColumns.eventListLocations.Clear();
            if (this.dynamicRun.reportLocation != null)
                this.eventListColumns.eventListLocations.Add(this.dynamicRun.createEventListForLocation(this.dynamicRun.reportLocation, false));
            else
                this.eventListColumns.eventListLocations.Add(TEventListLocation.eventListLocationForUT());

            // Counts the leading events earlier than jdChart; an event at exactly the chart time
            // is not counted.
            this.dynEventCountPriorToChart = this.dynamicRun.dynReportEvents.dynamicEvents.TakeWhile(dynEvent => dynEvent.julDayUT < this.jdChart).Count();
        }
    }
}
