/*
 * Two WPF elements draw a dynamic time map: a fixed-height header and a body of rows. Both render
 * through DynamicTimeMapLayout, which is handed brushes chosen by each element's reverse-video
 * flag. Callers hand the same run and divisions to both SetReport methods so the header and the
 * rows draw the same divisions. Header clicks become sort-order requests. In the body, clicks
 * select a 40-unit row and double clicks raise that row's index. Mouse moves over the graph column
 * turn X into a date string raised as cursor text, or null when no date applies.
 */
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Dynamic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace RalreVia.App.Controls;

/// <summary>
/// Time-axis header for dynamic time maps. It owns only scale/date navigation UI;
/// graphs draw the same divisions so tick positions remain aligned.
/// </summary>
public sealed class DynamicTimeMapHeaderView : FrameworkElement
{
    private DynamicRun? _dynamicRun;
    private DynamicTimeMapHeaderDivisions? _divisions;
    private bool _reverseVideo;

    public event EventHandler<TSortOrder>? SortRequested;

    public DynamicTimeMapHeaderView()
    {
        Cursor = Cursors.Hand;
    }

    public bool reverseVideo
    {
        get => _reverseVideo;
        set
        {
            if (_reverseVideo != value)
            {
                _reverseVideo = value;
                InvalidateVisual();
            }
        }
    }

    public void SetReport(DynamicRun dynamicRun, DynamicTimeMapHeaderDivisions divisions)
    {
        _dynamicRun = dynamicRun;
        _divisions = divisions;
        InvalidateVisual();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // An unbounded width, such as inside a horizontal scroll host, falls back to 640; the
        // header height is always 42.
        double width = double.IsInfinity(availableSize.Width) ? 640 : availableSize.Width;
        return new Size(width, 42);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Brushes are ensured on every render with the current flag, so toggling reverseVideo
        // takes effect on the next redraw.
        DynamicTimeMapLayout.EnsureBrushes(reverseVideo);
        DynamicTimeMapLayout.DrawHeader(dc, this, new Rect(0, 0, ActualWidth, ActualHeight), _dynamicRun, _divisions);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        Point point = e.GetPosition(this);
        // A null result means the point maps to no sort order, so the click is left unhandled and
        // may bubble.
        if (DynamicTimeMapLayout.SortOrderForHeaderPoint(point, ActualWidth) is { } order)
        {
            SortRequested?.Invoke(this, order);
            e.Handled = true;
        }
    }
}

/// <summary>
/// Native WPF body for Month Dynamic / Panel Dynamic time maps. It keeps the
/// report rows visible across the pane width.
/// </summary>
public sealed class DynamicTimeMapRowsView : FrameworkElement
{
    /// <summary>
    /// Starts empty so measuring and row hit-testing work before SetReport is called.
    /// </summary>
    private IReadOnlyList<IReadOnlyList<TDynamicEvent>> _groups = System.Array.Empty<IReadOnlyList<TDynamicEvent>>();
    private DynamicRun? _dynamicRun;
    private DynamicTimeMapHeaderDivisions? _divisions;
    private bool _showEventTypeGlyphs = true;
    private bool _showDates;
    private bool _monthFirst;
    private bool _reverseVideo;
    /// <summary>
    /// -1 means no selection. SetReport resets it because old indices would point into the previous
    /// groups.
    /// </summary>
    private int _selectedRow = -1;

    public bool reverseVideo
    {
        get => _reverseVideo;
        set
        {
            if (_reverseVideo != value)
            {
                _reverseVideo = value;
                InvalidateVisual();
            }
        }
    }

    public event EventHandler<int>? GroupDoubleClicked;
    public event EventHandler<string?>? CursorTextChanged;

    public DynamicTimeMapRowsView()
    {
        Focusable = true;
        ClipToBounds = true;
        Cursor = Cursors.Cross;
    }

    public void SetReport(
        DynamicRun dynamicRun,
        IEnumerable<IReadOnlyList<TDynamicEvent>> groups,
        DynamicTimeMapHeaderDivisions divisions,
        bool showEventTypeGlyphs,
        bool showDates,
        bool monthFirst)
    {
        _dynamicRun = dynamicRun;
        // Materialized once so Count and row indices stay consistent between measure, render and
        // hit-testing.
        _groups = groups.ToList();
        _divisions = divisions;
        _showEventTypeGlyphs = showEventTypeGlyphs;
        _showDates = showDates;
        _monthFirst = monthFirst;
        _selectedRow = -1;
        // Measure is invalidated as well as visuals because the height depends on the group count.
        InvalidateMeasure();
        InvalidateVisual();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        double width = double.IsInfinity(availableSize.Width) ? 640 : availableSize.Width;
        // Each group takes 40 units, so 3 groups give 120. The minimum of 1 keeps an empty report
        // from measuring to zero height.
        return new Size(width, Math.Max(1, _groups.Count * 40d));
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        DynamicTimeMapLayout.EnsureBrushes(reverseVideo);
        DynamicTimeMapLayout.DrawRows(dc, this, new Rect(0, 0, ActualWidth, ActualHeight), _dynamicRun, _groups, _divisions, _showEventTypeGlyphs, _showDates, _monthFirst, _selectedRow);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // Taking focus here relies on the element being Focusable, set in the constructor.
        Focus();
        int row = RowIndexForPoint(e.GetPosition(this));
        if (row >= 0)
        {
            _selectedRow = row;
            InvalidateVisual();
        }

        // By this point the first block has already selected the row, so a double click both
        // selects it and raises the event.
        if (e.ClickCount == 2 && row >= 0)
        {
            GroupDoubleClicked?.Invoke(this, row);
            e.Handled = true;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dynamicRun?.dynReportEvents is null || _dynamicRun.dynReportRun?.dynReportJob is null)
        {
            // Null tells listeners to clear the readout when no run or job is available.
            CursorTextChanged?.Invoke(this, null);
            return;
        }

        TimeMapColumns columns = DynamicTimeMapLayout.ColumnsForWidth(ActualWidth);
        Point point = e.GetPosition(this);
        if (point.X < columns.Graph.Left || point.X > columns.Graph.Right || point.Y < 0 || point.Y > ActualHeight)
        {
            CursorTextChanged?.Invoke(this, null);
            return;
        }

        double total = _dynamicRun.dynReportEvents.jdut2 - _dynamicRun.dynReportEvents.jdut1;
        // Guards against a zero or negative time span and a zero-width graph, which would make the
        // mapping below meaningless or divide by zero.
        if (total <= 0 || columns.Graph.Width <= 0)
        {
            CursorTextChanged?.Invoke(this, null);
            return;
        }

        // X becomes a 0–1 fraction of the graph column. With Left 100, Width 400 and X 300 the
        // fraction is 0.5, giving jdut1 plus half the span.
        double width = (point.X - columns.Graph.Left) / columns.Graph.Width;
        double jd = _dynamicRun.dynReportEvents.jdut1 + (width * total);
        ETDateTime et = new();
        et.setFromJD(jd);
        // The interval is in seconds. A timezone of 2 hours shifts the time by −7200 seconds
        // before formatting.
        et.addTimeIntervalStaticTZ(-_dynamicRun.dynReportRun.dynReportJob.timeSpan.timezoneHours * 3600d);
        CursorTextChanged?.Invoke(this, et.dateAsString());
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        CursorTextChanged?.Invoke(this, null);
    }

    private int RowIndexForPoint(Point point)
    {
        // Rows are found by truncating Y over the 40-unit row height, so Y 85 gives row 2. Indices
        // past the last group return −1.
        int row = (int)(point.Y / 40d);
        return row >= 0 && row < _groups.Count ? row : -1;
    }
}
