/*
 * A WPF panel that lists the transit events for one chart point, found in a time window around the
 * present. Once the control is loaded and both selectedPointDefinition and baseDynChart are set,
 * updateDisplay builds a report job whose span depends on the point, runs it through a DynamicRun,
 * and sorts the events by date. It then rebuilds a vertical stack of rows: a start label, one row
 * per event, a "Now" label where the events cross the current time, and an end label. _dynamicRun
 * and _eventListColumns are replaced on each run and read by the row and cell builders. Clicking
 * an event row opens an interpretation popup for that event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RalreVia.Common;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Dynamic;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;
using RalreVia.App.Theme;
using RalreVia.App.Windows;
using RalreVia.Rendering;

namespace RalreVia.App.Controls;

/// <summary>
/// Passes itself to DynamicRun as the progress protocol; the progress and finish callbacks do
/// nothing, and the abort query reports _abortRun.
/// </summary>
public sealed class PlanetInfoVC : UserControl, IDynamicRunProgressUpdateProtocol
{
    /// <summary>
    /// Height of grid row 0, which holds the title; the scrolling list fills the rest as a star
    /// row.
    /// </summary>
    private const double kHeaderHeight = 28.0;

    private readonly Grid _root = new();
    private readonly TextBlock _header = new();
    private readonly ScrollViewer _scrollViewer = new();
    private readonly StackPanel _rows = new();
    /// <summary>
    /// Replaced by a new DynamicRun on every runSelectedDynamicJob call, so it holds only the
    /// latest results.
    /// </summary>
    private DynamicRun? _dynamicRun;
    /// <summary>
    /// Rebuilt by setupDynamicColumnHeaders before each run; row building and the date sort both
    /// read it.
    /// </summary>
    private TEventListColumns? _eventListColumns;
    private bool _abortRun;
    /// <summary>
    /// Child index in _rows of the "Now" label, set by ReloadTable to the past-event count plus one
    /// to allow for the start label.
    /// </summary>
    private int _nowRowIndex;

    public bool reverseVideo { get; set; }
    public TChartPointDefinition? selectedPointDefinition { get; set; }
    public CalculatedChart? baseDynChart { get; set; }

    /// <summary>
    /// updateDisplay returns early while the control is not loaded, so the owner can set the
    /// properties first; the Loaded handler then performs the first search, and WPF raises Loaded
    /// again each time the control re-enters a visual tree.
    /// </summary>
    public PlanetInfoVC()
    {
        MinWidth = 420;
        MinHeight = 260;
        SetResourceReference(BackgroundProperty, "Theme.Surface");
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(kHeaderHeight) });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Content = _root;

        _header.FontSize = 14;
        _header.FontWeight = FontWeights.SemiBold;
        _header.TextAlignment = TextAlignment.Center;
        _header.VerticalAlignment = VerticalAlignment.Center;
        _header.SetResourceReference(TextBlock.ForegroundProperty, "Theme.TextPrimary");
        _root.Children.Add(_header);

        _scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        // Pixel-based scrolling, rather than snapping to whole rows.
        _scrollViewer.CanContentScroll = false;
        _scrollViewer.Content = _rows;
        Grid.SetRow(_scrollViewer, 1);
        _root.Children.Add(_scrollViewer);

        Loaded += (_, _) => updateDisplay();
    }

    /// <summary>
    /// Runs the full search and rebuilds every row on each call, and does nothing until the control
    /// is loaded and both inputs are set.
    /// </summary>
    public void updateDisplay()
    {
        if (!IsLoaded || selectedPointDefinition is null || baseDynChart is null)
            return;

        setupJob();
        runSelectedDynamicJob();

        // If ReloadTable exits early for lack of events or columns, the index stays at 0.
        _nowRowIndex = 0;
        ReloadTable();
        _header.Text = "Transiting " + selectedPointDefinition.getNoTheNameFull();
    }

    /// <summary>
    /// Uses the default transits method with one from-point, a clone of the selected point, and
    /// picks the span from pointID1. In every case the adjustment is minus half the duration: 8
    /// days with -4 days for point 1, 4 months with -2 months for points 3, 5, 6 and 7, and 24
    /// months with -12 months otherwise.
    /// </summary>
    private DynReportJob setupJob()
    {
        var method = new DynMethodSelection();
        method.setDefaultMethodForTransitsMundane();
        method.pointDefinitionsFrom.Clear();
        method.pointDefinitionsFrom.Add(selectedPointDefinition!.Clone());

        // Qualified because this file imports both System and RalreVia.Common.Dynamic, so a bare
        // TimeSpan would be ambiguous.
        var period = new RalreVia.Common.Dynamic.TimeSpan();
        switch (selectedPointDefinition!.pointID1)
        {
            case 1:
                period.duration = 8;
                period.durationUnits = TDurationUnits.DU_Days;
                period.gotoStartOf = false;
                period.startOfUnit = TTimeAdjustUnits.TA_Days;
                period.thenAdjust = true;
                period.adjustAmount = -4;
                period.adjustUnits = TTimeAdjustUnits.TA_Days;
                break;
            case 3:
            case 5:
            case 6:
            case 7:
                period.duration = 4;
                period.durationUnits = TDurationUnits.DU_Months;
                period.gotoStartOf = false;
                period.startOfUnit = TTimeAdjustUnits.TA_Days;
                period.thenAdjust = true;
                period.adjustAmount = -2;
                period.adjustUnits = TTimeAdjustUnits.TA_Months;
                break;
            default:
                period.duration = 24;
                period.durationUnits = TDurationUnits.DU_Months;
                period.gotoStartOf = false;
                period.startOfUnit = TTimeAdjustUnits.TA_Days;
                period.thenAdjust = true;
                period.adjustAmount = -12;
                period.adjustUnits = TTimeAdjustUnits.TA_Months;
                break;
        }

        return new DynReportJob("PlanetBar", "", period, new List<DynMethodSelection> { method });
    }

    /// <summary>
    /// Defines five columns: method abbreviation, point glyph, aspect glyph, a second point glyph
    /// with PID 1, and the date. The UT location added here is replaced in runSelectedDynamicJob.
    /// </summary>
    private void setupDynamicColumnHeaders()
    {
        _eventListColumns = new TEventListColumns();
        _eventListColumns.eventListColumnDefinitions.Clear();
        _eventListColumns.eventListLocations.Clear();
        _eventListColumns.eventListLocations.Add(TEventListLocation.eventListLocationForUT());

        // agg appends one definition to the list created just above, so it must run after that
        // list exists.
        agg(TEventListColumnType.elct_MethodFromTypeAbbr, NSTextAlignment.Center, 0, 0.50f);
        agg(TEventListColumnType.elct_PointGlyph, NSTextAlignment.Center, 0, 0.32f);
        agg(TEventListColumnType.elct_AspectGlyph, NSTextAlignment.Center, 0, 0.32f);
        agg(TEventListColumnType.elct_PointGlyph, NSTextAlignment.Center, 1, 0.32f);
        agg(TEventListColumnType.elct_Date, NSTextAlignment.Center, 1, 1.0f);
    }

    /// <summary>
    /// The columns must be built first, because this method swaps their location list and the date
    /// sort reads them. The job's time span is then changed to use the current time as its
    /// specified base date, so the window follows the moment of the run.
    /// </summary>
    private void runSelectedDynamicJob()
    {
        if (baseDynChart is null)
            return;
        setupDynamicColumnHeaders();
        // The run uses a clone of the default home place, and the event list location is created
        // from that same place.
        ETPlace place = AppDefaults.shared.defPlaceHome.Clone();
        _dynamicRun = new DynamicRun(this);
        _dynamicRun.setupWithJob(setupJob(), baseDynChart, place);
        // The null-forgiving operators rely on setupWithJob having filled in the run, its job and
        // its time span.
        _dynamicRun.dynReportRun!.dynReportJob!.timeSpan!.specifiedDateTime = DateTime.Now;
        _dynamicRun.dynReportRun.dynReportJob.timeSpan.baseDateType = TimeSpanBaseDateType.TimeSpanBaseDate_UseSpecifiedDate;
        if (_eventListColumns is not null)
        {
            _eventListColumns.eventListLocations.Clear();
            _eventListColumns.eventListLocations.Add(_dynamicRun.createEventListForLocation(place, false));
        }
        // Cleared before each run, so an earlier value cannot stop the new listing.
        _abortRun = false;
        _dynamicRun.runListing();
        // The date order matters: ReloadTable assumes every past event comes before every future
        // one.
        _dynamicRun.dynReportEvents?.setSortOrder(TSortOrder.Sort_Date, _eventListColumns);
    }

    /// <summary>
    /// Clears old rows first, so the list is empty when there are no results. Example with 5
    /// events, 2 of them past: the start label, 2 past-styled rows, "Now", 3 upcoming rows and the
    /// end label, with _nowRowIndex = 3.
    /// </summary>
    private void ReloadTable()
    {
        _rows.Children.Clear();
        if (_dynamicRun?.dynReportEvents is null || _eventListColumns is null) return;
        var events = _dynamicRun.dynReportEvents.dynamicEvents;
        var now = DateTime.UtcNow;
        // The events are sorted by date, so the number of events before now is also the index of
        // the first event that has not yet happened.
        int rowIndex = events.Count(e => ETEventDetails.dateFromJDUT(e.julDayUT) < now);
        _nowRowIndex = rowIndex + 1;
        AddLabelRow("Search Started " + DateText(_dynamicRun.dynReportEvents.jdut1));
        for (int i = 0; i < events.Count; i++)
        {
            if (i == rowIndex) AddLabelRow($"Now: {DateTime.Now:g}");
            AddEventRow(events[i], i < rowIndex);
        }
        // The loop never reaches rowIndex when every event is past or the list is empty; with 0
        // events, 0 >= 0 puts "Now" straight after the start label.
        if (rowIndex >= events.Count) AddLabelRow($"Now: {DateTime.Now:g}");
        AddLabelRow("Search Ended " + DateText(_dynamicRun.dynReportEvents.jdut2));
    }

    private void AddLabelRow(string text)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(8, 5, 8, 5),
            TextAlignment = TextAlignment.Center
        };
        block.SetResourceReference(TextBlock.ForegroundProperty, "Theme.TextSecondary");
        _rows.Children.Add(block);
    }

    /// <summary>
    /// The last column shows the event's Julian day minus the current one, in days, which is
    /// negative for past events. Past rows and upcoming rows use different theme backgrounds.
    /// </summary>
    private void AddEventRow(TDynamicEvent dynEvent, bool isPast)
    {
        if (_dynamicRun?.dynReportRun is null || _eventListColumns is null) return;
        var row = new Grid
        {
            MinHeight = 24,
            Cursor = Cursors.Hand
        };
        row.SetResourceReference(Panel.BackgroundProperty, isPast ? "Theme.SurfaceAlt" : "Theme.AccentSubtle");
        // Star widths are shared in proportion to these ratios: they sum to 3.18, so the date
        // column gets 1.00/3.18, about 31% of the row.
        foreach (var ratio in new[] { 0.55, 0.36, 0.36, 0.36, 1.00, 0.55 })
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ratio, GridUnitType.Star) });

        AddCell(row, ColumnText(TEventListColumnType.elct_MethodFromTypeAbbr, 0, dynEvent), 0, false);
        AddCell(row, ColumnText(TEventListColumnType.elct_PointGlyph, 0, dynEvent), 1, true);
        AddCell(row, ColumnText(TEventListColumnType.elct_AspectGlyph, 0, dynEvent), 2, true);
        AddCell(row, ColumnText(TEventListColumnType.elct_PointGlyph, 1, dynEvent), 3, true);
        AddCell(row, ColumnText(TEventListColumnType.elct_Date, 1, dynEvent), 4, false);
        AddCell(row, DurationString(dynEvent.julDayUT - ETEventDetails.jdFromDateTimeUtc(DateTime.UtcNow)), 5, false);
        // The handler reads the fields at click time, so it uses whichever run and columns are
        // current at that moment.
        row.MouseLeftButtonUp += (_, _) =>
        {
            if (_dynamicRun is not null && _eventListColumns is not null)
                InterpsPopupController.ShowDynInterpsForEvent(Window.GetWindow(this), dynEvent, _dynamicRun, _eventListColumns);
        };
        _rows.Children.Add(row);
    }

    /// <summary>
    /// Builds a throwaway single-column definition for this event and lets _eventListColumns fill
    /// it in. It returns the glyph as a character when a non-zero glyph in the glyph font is
    /// reported, otherwise the text, and an empty string when there is no run.
    /// </summary>
    private string ColumnText(TEventListColumnType type, int pid, TDynamicEvent dynEvent)
    {
        if (_dynamicRun?.dynReportRun is null || _eventListColumns is null) return "";
        var data = new TEventListColumnData();
        var def = new TEventListColumnDef
        {
            columnType = type,
            columnAlignment = NSTextAlignment.Center,
            PID = pid,
            LocationID = 0,
            WidthRatio = 1
        };
        _eventListColumns.getEventListColumnDataForColumnDef(def, dynEvent, _dynamicRun.dynReportRun, data);
        return data.useGlyphFont && data.glyph != 0 ? GlyphHelper.StringFromGlyphAsChar(data.glyph) : data.text;
    }

    /// <summary>
    /// Glyph cells use AstroGlyphTextBlock stretched to fill the cell; text cells are centred
    /// TextBlocks that trim with an ellipsis when too narrow.
    /// </summary>
    private static void AddCell(Grid row, string text, int column, bool glyph)
    {
        FrameworkElement element;
        if (glyph)
        {
            var glyphText = new AstroGlyphTextBlock
            {
                Text = text,
                FontSize = 13,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            glyphText.SetResourceReference(AstroGlyphTextBlock.ForegroundProperty, "Theme.TextPrimary");
            element = glyphText;
        }
        else
        {
            var block = new TextBlock
            {
                Text = text,
                FontSize = 12,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            block.SetResourceReference(TextBlock.ForegroundProperty, "Theme.TextPrimary");
            element = block;
        }
        Grid.SetColumn(element, column);
        row.Children.Add(element);
    }

    /// <summary>
    /// Converts a Julian day in UT to the library's date string through ETDateTime.
    /// </summary>
    private static string DateText(double jdut)
    {
        ETDateTime d = new();
        d.setFromJD(jdut);
        return d.dateAsString();
    }

    private static string DurationString(double days) => Utils.durationString(days);
    public void dynamicRunProgressUpdate(string methodName, string status, float itemsToDo, float itemsDone) { }
    public void runFinished() { }
    public bool abortRun() => _abortRun;

    private void agg(TEventListColumnType type, NSTextAlignment alignment, int pid, float width)
    {
        _eventListColumns!.eventListColumnDefinitions.Add(new TEventListColumnDef
        {
            columnType = type,
            columnAlignment = alignment,
            PID = pid,
            WidthRatio = width
        });
    }
}
