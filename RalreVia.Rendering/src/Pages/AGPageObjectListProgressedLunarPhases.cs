/*
 * Lists progressed lunar phase events for the first chart of the page and shows their
 * interpretations on click. dataItemsForPageCharts reuses a cached DynamicRun unless the chart has
 * changed; then RunDynamicJobForChart runs a new listing, and RunFinished sorts it by date and
 * sets its location. Rows start a few events before the natal time, with a divider at the first
 * later event and a highlight near the present. dataEvents holds the shown events in row order, so
 * dataWasClickedForColumnIndex can map a row index back to its event.
 */
using RalreVia.Common;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Dynamic;
using RalreVia.Common.Settings;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace RalreVia.Rendering.Pages
{
    /// <summary>進行月相イベントのリスト表示。
    ///
    /// リスト行   : event name / aspect / age / date / time / position
    /// 行クリック : イベントの解釈を表示</summary>
    public class AGPageObjectListProgressedLunarPhases : AGPageObjectList
    {
        /// <summary>
        /// Cached run, reused until the page chart differs from dynamicRunChart.
        /// </summary>
        private DynamicRun dynamicRun;
        private CalculatedChart dynamicRunChart;
        /// <summary>
        /// Natal Julian day (UT) of the run's chart; it splits past events from later ones.
        /// </summary>
        private double jdChart;
        private readonly TEventListColumns eventListColumns = new TEventListColumns();
        /// <summary>
        /// Holds the events behind the current rows, index for index, and is cleared on every empty
        /// result so clicks never reach stale events.
        /// </summary>
        private readonly List<TDynamicEvent> dataEvents = new List<TDynamicEvent>();

        /// <summary>
        /// Sets how many events before the natal time stay visible; negative values act as 0.
        /// </summary>
        public int preferredPastEventsCount { get; set; } = 1;

        public AGPageObjectListProgressedLunarPhases()
        {
            pageObjectCategory = PageObjectCategory.PageObject_PeriodsList;
            // Each row's cells are produced from eventListColumns' definitions, not from this
            // list.
            columns = new List<AGPageObjectColumn>
            {
                AGPageObjectColumn.columnOfType(0, 6.0, "Event"),
                AGPageObjectColumn.columnOfType(1, 2.0, "Asp"),
                AGPageObjectColumn.columnOfType(2, 3.0, "Age"),
                AGPageObjectColumn.columnOfType(3, 5.0, "Date"),
                AGPageObjectColumn.columnOfType(4, 4.0, "Time"),
                AGPageObjectColumn.columnOfType(5, 4.0, "Pos"),
            };
            header.showConfigurationIcon = true;
            eventListColumns.setDefaultColumnsPageObjectLunarPhases(true);
        }

        protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts(IList<CalculatedChart> pageCharts)
        {
            var calc = pageCharts.FirstOrDefault();
            if (calc?.chart?.StoredChart.NatalDetails == null)
            {
                dataEvents.Clear();
                return new List<IList<AGPageObjectDataItem>>();
            }

            // The listing is rerun only when no results are cached or the page chart is no longer
            // the one they were computed for.
            if (dynamicRun == null || dynamicRun.dynReportRun == null || dynamicRun.dynReportEvents == null
                || dynamicRunChart == null || !dynamicRunChart.isSameAsCalcChart(calc))
            {
                RunDynamicJobForChart(calc);
            }

            var reportEvents = dynamicRun?.dynReportEvents;
            var reportRun = dynamicRun?.dynReportRun;
            if (reportEvents == null || reportRun == null) {
                dataEvents.Clear();
                return new List<IList<AGPageObjectDataItem>>();
            }

            // Null entries of the nullable event list are dropped.
            var allDynamicEvents = reportEvents.dynamicEventsEx
                .Where(e => e.HasValue)
                .Select(e => e.Value)
                .ToList();
            if (allDynamicEvents.Count == 0)
            {
                dataEvents.Clear();
                return new List<IList<AGPageObjectDataItem>>();
            }

            // Counts the leading events before the natal time, which relies on the date sort set
            // in RunFinished. With 5 such events and preferredPastEventsCount 1, the list starts
            // at index 4, the last past event; with a count of 10 it starts at 0.
            var pastEvents = allDynamicEvents.TakeWhile(e => e.julDayUT < jdChart).Count();
            var firstVisibleIndex = Math.Max(0, pastEvents - Math.Max(0, preferredPastEventsCount));
            var visibleEvents = allDynamicEvents.Skip(firstVisibleIndex).ToList();

            dataEvents.Clear();
            dataEvents.AddRange(visibleEvents);
            rowDividerIndexes.Clear();

            var dataRows = new List<IList<AGPageObjectDataItem>>();
            var upcomingFocusIndex = -1;
            var nowJd = ETEventDetails.jdFromDateTimeUtc(DateTime.UtcNow);
            for (var i = 0; i < visibleEvents.Count; i++)
            {
                var eventDetails = visibleEvents[i];
                // The divider goes at the first event strictly after the natal time; an event
                // exactly at it is neither past nor a divider.
                if (rowDividerIndexes.Count == 0 && eventDetails.julDayUT > jdChart)
                    rowDividerIndexes.Add(i);
                // Focus falls on the row before the first event at or after now, clamped to 0. If
                // that event is row 3, row 2 is highlighted; if there is no such event, nothing
                // is.
                if (upcomingFocusIndex < 0 && eventDetails.julDayUT >= nowJd)
                    upcomingFocusIndex = Math.Max(0, i - 1);

                var cells = new List<AGPageObjectDataItem>();
                foreach (var columnDef in eventListColumns.eventListColumnDefinitions)
                {
                    var columnData = new TEventListColumnData();
                    eventListColumns.getEventListColumnDataForColumnDef(columnDef, eventDetails, reportRun, columnData);
                    if (columnDef.columnType == TEventListColumnType.elct_ReportEventName)
                    {
                        // The sign of the wrapped difference between the two event positions picks
                        // the waxing or waning name: -45 makes a semisquare Crescent, +45 makes it
                        // Balsamic. Unhandled aspects read Unset.
                        var isCrescent = AngleMath.range180(eventDetails.dynPos[1] - eventDetails.dynPos[0]) < 0.0;
                        columnData.text = eventDetails.dynAspectID switch
                        {
                            TAspectID.Conjunction => "New Moon",
                            TAspectID.Semisquare => isCrescent ? "Crescent" : "Balsamic",
                            TAspectID.Square => isCrescent ? "First Quarter" : "Last Quarter",
                            TAspectID.Sesquisquare => isCrescent ? "Gibbous" : "Disseminating",
                            TAspectID.Opposition => "Full Moon",
                            _ => "Unset"
                        };
                    }
                    // 潮位は 100 未満なら小数 1 桁、それ以上は整数で表示。
                    if (columnDef.columnType == TEventListColumnType.elct_Age
                        && double.TryParse(columnData.text, NumberStyles.Float, CultureInfo.InvariantCulture, out var rawValue))
                    {
                        // For example 12.34 becomes 12.3 and 123.4 becomes 123; text that does not
                        // parse is left as it is.
                        columnData.text = Math.Abs(rawValue) < 100
                            ? rawValue.ToString("0.0", CultureInfo.InvariantCulture)
                            : rawValue.ToString("0", CultureInfo.InvariantCulture);
                    }
                    // Colouring is shared with the imminent lunar phases list.
                    var color = AGPageObjectListImminentLunarPhases.ColorForColumn(columnDef, eventDetails, columnData, reportRun);
                    cells.Add(columnData.useGlyphFont
                        ? AGPageObjectDataItem.Glyph(columnData.text, color)
                        : AGPageObjectDataItem.Text(columnData.text, color));
                }
                dataRows.Add(cells);
            }

            if (upcomingFocusIndex >= 0 && upcomingFocusIndex < dataRows.Count)
            {
                // Every cell of the focused row is flagged, so the whole row is highlighted.
                foreach (var cell in dataRows[upcomingFocusIndex])
                    cell.highlight = true;
            }

            return dataRows;
        }

        protected override void dataWasClickedForColumnIndex(int columnIndex, int itemIndex, Rect itemRect, bool rightButton)
        {
            // Right clicks are ignored; the bounds check uses dataEvents, which matches the
            // returned rows one to one.
            if (rightButton) return;
            if (dynamicRun == null || itemIndex < 0 || itemIndex >= dataEvents.Count) return;
            showDynInterpsForEvent(dataEvents[itemIndex], dynamicRun, eventListColumns);
        }

        private void RunDynamicJobForChart(CalculatedChart calculatedChart)
        {
            // Set before the run so the past/future split matches this chart; it is 0 when the
            // chart is missing.
            jdChart = calculatedChart.chart?.StoredChart.NatalDetails.JDUT ?? 0;
            dynamicRun = new DynamicRun(null);
            var job = DynReportJob.createJobForProgressedLunarPhases(calculatedChart);
            // The location falls back from the home default to the natal place to a new ETPlace,
            // cloning whichever exists.
            var place = AppDefaults.shared.defPlaceHome?.Clone()
                        ?? calculatedChart.chart?.StoredChart.NatalDetails.Place?.Clone()
                        ?? new RalreVia.Common.ChartFiles.ETPlace();
            dynamicRun.setupWithJob(job, calculatedChart, place);
            dynamicRun.runListing();
            // Recorded only after the listing has run, so the cache check compares against the
            // chart these results belong to.
            dynamicRunChart = calculatedChart;
            RunFinished();
        }

        private void RunFinished()
        {
            if (dynamicRun?.dynReportEvents == null) return;
            // The past-event count and divider placement in dataItemsForPageCharts rely on this
            // date order.
            dynamicRun.dynReportEvents.setSortOrder(TSortOrder.Sort_Date, null);
            // Exactly one location is kept: the report location if set, otherwise UT.
            eventListColumns.eventListLocations.Clear();
            if (dynamicRun.reportLocation != null)
                eventListColumns.eventListLocations.Add(
                    dynamicRun.createEventListForLocation(dynamicRun.reportLocation, false));
            else
                eventListColumns.eventListLocations.Add(TEventListLocation.eventListLocationForUT());
        }
    }
}
