/*
 * Builds one display row per found event by asking the event list columns for column 0 as the
 * return date and column 1 as the type. Each row keeps its event and its list position so the
 * dialog can report which one was selected.
 */
using System.Windows.Media;
using RalreVia.Common.Dynamic;

namespace RalreVia.App.Windows;

public sealed class ReturnSelectRow
{
    public int Index { get; init; }

    public TDynamicEvent DynamicEvent { get; init; } = default!;

    public string ReturnDate { get; init; } = "";

    public string Type { get; init; } = "";

    public Brush TypeBrush { get; init; } = Brushes.Black;

    public static ReturnSelectRow FromDynamicEvent(
        int index,
        TDynamicEvent dynEvent,
        DynReportRun dynReportRun,
        TEventListColumns eventListColumns)
    {
        TEventListColumnData dateData = new TEventListColumnData();
        TEventListColumnData typeData = new TEventListColumnData();
        eventListColumns.getEventListColumnDataForColumnIndex(0, dynEvent, dynReportRun, dateData);
        eventListColumns.getEventListColumnDataForColumnIndex(1, dynEvent, dynReportRun, typeData);

        return new ReturnSelectRow
        {
            Index = index,
            DynamicEvent = dynEvent,
            ReturnDate = dateData.text,
            Type = typeData.text,
            TypeBrush = typeData.text == "R" ? Brushes.Red : Brushes.Black
        };
    }
}
