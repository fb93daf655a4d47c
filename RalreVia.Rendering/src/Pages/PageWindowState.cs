/*
 * Holds a page window's restorable state: the page, its frame, a GUID identifier, chart names,
 * pointer position, dial type and each chart serialised as Base64. The public constructor captures
 * this from a live page. fromSnapshot rebuilds a page by type and restores its aspect ratio and
 * state flag, then the private constructor pushes the dial type and pointer back onto its wheels.
 * Charts are not recalculated on restore; ensureCalculatedCharts later decodes them and calculates
 * them through a function the caller supplies. recaptureFromPage refreshes the captured fields
 * after the page changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace RalreVia.Rendering.Pages;

public class PageWindowState {
    public AGPage page { get; set; }
    public Rect frame { get; set; }
    public string identifier { get; set; }
    public string chartNamesList { get; set; }
    public double pointerPos360 { get; set; }
    public WheelDialType wheelDialType { get; set; }
    public List<string> chartDataList { get; set; } = new List<string>();

    public PageWindowState(AGPage page, Rect frame) {
        this.page = page;
        this.frame = frame;

        // Each new state gets a fresh identifier, which PagesWindowStatesList uses to match
        // entries.
        identifier = Guid.NewGuid().ToString("D");
        chartNamesList = page.chartNamesList;
        pointerPos360 = page.pointerPos360ForFirstWheelObject();
        // The dial type comes from the first wheel object, or FollowDefault when the page has
        // none.
        wheelDialType = page.allWheelObjects().FirstOrDefault()?.wheelDialType ?? WheelDialType.WheelDial_FollowDefault;

        chartDataList = ChartDataListFromPage(page);
    }

    private PageWindowState(AGPage page, Rect frame, string identifier, string chartNamesList, List<string> chartDataList, double pointerPos360, WheelDialType wheelDialType) {
        this.page = page;
        this.frame = frame;
        // A blank identifier gets a new GUID, and null chart names or chart data become empty.
        this.identifier = string.IsNullOrWhiteSpace(identifier) ? Guid.NewGuid().ToString("D") : identifier;
        this.chartNamesList = chartNamesList ?? "";
        this.chartDataList = chartDataList ?? new List<string>();
        this.pointerPos360 = pointerPos360;
        this.wheelDialType = wheelDialType;

        ApplyPageState();
    }

    public PageWindowStateSnapshot toSnapshot() {
        // Blank chart names fall back to the page's current names, and the chart data list is
        // copied.
        return new PageWindowStateSnapshot {
            PageType = page.pageType,
            Frame = PageWindowFrame.FromRect(frame),
            Identifier = identifier,
            ChartNamesList = string.IsNullOrWhiteSpace(chartNamesList) ? page.chartNamesList : chartNamesList,
            ChartDataList = chartDataList.ToList(),
            PointerPos360 = pointerPos360,
            WheelDialType = wheelDialType,
            AspectRatioXOverY = page.aspectRatioXOverY,
            StateFlag = page.stateFlag
        };
    }

    public static PageWindowState fromSnapshot(PageWindowStateSnapshot snapshot) {
        var page = AGPage.pageWithType(snapshot.PageType);
        // A non-positive stored aspect ratio keeps the new page's own value.
        page.aspectRatioXOverY = snapshot.AspectRatioXOverY <= 0 ? page.aspectRatioXOverY : snapshot.AspectRatioXOverY;
        page.stateFlag = snapshot.StateFlag;
        return new PageWindowState(page, snapshot.Frame.ToRect(), snapshot.Identifier, snapshot.ChartNamesList, snapshot.ChartDataList.ToList(), snapshot.PointerPos360, snapshot.WheelDialType);
    }

    public void ensureCalculatedCharts(Func<RalreVia.Common.ChartFiles.SelectedChart, RalreVia.Common.ChartCalcs.CalculatedChart> calculateChart) {
        // Does nothing once the page has charts, so repeated calls calculate only once.
        if (page.calculatedCharts.Count > 0) return;

        var calculatedCharts = new List<RalreVia.Common.ChartCalcs.CalculatedChart>();
        foreach (var chartData in chartDataList) {
            if (string.IsNullOrWhiteSpace(chartData)) continue;
            // Entries that fail Base64 decoding, chart parsing or calculation are skipped without
            // error, and null results are dropped.
            try {
                var selectedChart = RalreVia.Common.ChartFiles.SelectedChart.FromData(System.Convert.FromBase64String(chartData));
                var calculatedChart = calculateChart(selectedChart);
                if (calculatedChart != null) calculatedCharts.Add(calculatedChart);
            }
            catch { }
        }

        page.calculatedCharts = calculatedCharts;
        if (string.IsNullOrWhiteSpace(chartNamesList)) chartNamesList = page.chartNamesList;
    }

    public void recaptureFromPage() {
        chartNamesList = page.chartNamesList;
        pointerPos360 = page.pointerPos360ForFirstWheelObject();
        wheelDialType = page.allWheelObjects().FirstOrDefault()?.wheelDialType ?? WheelDialType.WheelDial_FollowDefault;
        chartDataList = ChartDataListFromPage(page);
    }

    private void ApplyPageState() {
        // FollowDefault leaves the wheels' dial types as they are; the pointer position is always
        // applied.
        if (wheelDialType != WheelDialType.WheelDial_FollowDefault) {
            page.setAllWheelObjectsToWheelDialType(wheelDialType);
        }
        page.setAllWheelObjectsToPointerPos360(pointerPos360);
    }

    private static List<string> ChartDataListFromPage(AGPage page) {
        var chartDataList = new List<string>();
        foreach (var calculatedChart in page.calculatedCharts) {
            // Entries without chart data are skipped, so the list can be shorter than
            // calculatedCharts.
            if (calculatedChart.chart == null) continue;

            // Custom point definitions and aspect sets are included only when the chart uses
            // custom ones.
            var selectedChart = new RalreVia.Common.ChartFiles.SelectedChart {
                chart = calculatedChart.chart.Clone(),
                customPointDefinitions = calculatedChart.usesCustomPointSet && calculatedChart.chartPoints != null
                    ? calculatedChart.chartPoints.points.Select(p => ((RalreVia.Common.Planets.TChartPointDefinition)p).Clone()).ToList()
                    : null,
                customAspectSet = calculatedChart.usesCustomAspectSet ? calculatedChart.aspectSet?.Clone() : null
            };
            chartDataList.Add(System.Convert.ToBase64String(selectedChart.toData()));
        }

        return chartDataList;
    }
}
