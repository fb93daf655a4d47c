namespace RalreVia.Common.Reports
{
    /// <summary>What one row of a report shows: its kind, and the chart, aspect grid and item it belongs to.</summary>
    public readonly record struct ReportRow(ReportRowType reportRowType, int chartId, int infoGridId, int itemId);
}
