/*
 * Calculates one London chart and builds a basic-details report to check that its planet rows
 * cover the sorted points in longitude order. The report type is then switched to the aspects
 * list, which must show one row per longitude aspect, ascending by absolute orb. The checks also
 * cover reading past the last row and show that the basic sort order leaves the aspects list
 * unchanged.
 */
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Reports;

namespace RalreVia.Tests;

public class ReportTests
{
    [Fact]
    public void ReportListsAChartsPointsAndAspects()
    {
        var chart = TestCharts.Calculate(TestCharts.Chart("London", 1990, 7, 15, 14, 30, 51.5, -0.1166667));
        var report = new Report(ReportType.RT_BasicDetails, [chart], chart, Aspects.shared.defaultAspectSet,
            ReportSortOrderBasic.RSOB_ByLongitude, ReportSortOrderAspects.RSOA_ByOrb, ReportSortOrderEssDig.RSOE_ByScore);
        // Rebuilds the row list on each call, so a change to reportType or a sort order shows up
        // on the next call.
        List<ReportRow> Rows() => Enumerable.Range(0, report.numItems).Select(report.reportRowItemForRow).ToList();

        var pointRows = Rows().Where(r => r.reportRowType == ReportRowType.RR_PlanetDetails).ToList();
        Assert.Equal(chart.chartPoints.pointsSorted.Count, pointRows.Count);
        // A planet row's itemId is its index into pointsSorted, running 0 to n-1.
        Assert.Equal(Enumerable.Range(0, pointRows.Count), pointRows.Select(r => r.itemId));
        var byLongitude = chart.chartPoints.pointsSorted.Select(p => p.positionCelestial.longitude).ToList();
        Assert.Equal(byLongitude.Order(), byLongitude);

        report.reportType = ReportType.RT_AspectsList;
        var aspectRows = Rows().Where(r => r.reportRowType == ReportRowType.RR_AspectDetails).ToList();
        Assert.Equal(chart.aspectInfoGrid.numAspectsOfLongitude, aspectRows.Count);
        Assert.NotEmpty(aspectRows);
        // itemId indexes the grid's sorted aspects, and RSOA_ByOrb must give ascending absolute
        // orbs.
        var orbs = aspectRows.Select(r => Math.Abs(chart.aspectInfoGrid.foundSortedAspectOfLongitudeForIndex(r.itemId).orbDegs)).ToList();
        Assert.Equal(orbs.Order(), orbs);
        chart.aspectInfoGrid.sortIntoOrder(AspectSortOrder.AspectSort_ByOrbAbsolute);
        var absoluteOrbs = Enumerable.Range(0, aspectRows.Count).Select(i => Math.Abs(chart.aspectInfoGrid.foundSortedAspectOfLongitudeForIndex(i).orbDegs)).ToList();
        Assert.Equal(absoluteOrbs.Order(), absoluteOrbs);
        // Row numItems is one past the end and yields a default ReportRow.
        Assert.Equal(default, report.reportRowItemForRow(report.numItems));

        // The report is still the aspects list, so changing the basic sort order must not bring
        // planet rows back.
        report.reportSortOrderBasic = ReportSortOrderBasic.RSOB_ByDeclination;
        Assert.Contains(Rows(), r => r.reportRowType == ReportRowType.RR_AspectDetails);
        Assert.DoesNotContain(Rows(), r => r.reportRowType == ReportRowType.RR_PlanetDetails);
    }
}
