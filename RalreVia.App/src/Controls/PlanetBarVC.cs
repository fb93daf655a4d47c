/*
 * Shows a 32-pixel bar at the bottom with the current transit longitude of ten planets, one
 * equal-width cell each. setup builds a current-transits chart for the stored place and calculates
 * those ten points. updateDisplay then writes each planet's glyph, longitude and retrograde mark
 * into its cell. A DispatcherTimer replaces the chart's date and recalculates every minute while
 * the control is loaded. Clicking a cell either calls planetBarItemSelectedBlock or opens a
 * HintPopup. The popup's lines come from PlanetBarItem, which runs a dynamic report on a
 * background task and lists the sign and station events nearest to now.
 */
#nullable enable
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;
using RalreVia.Rendering;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace RalreVia.App.Controls;

public sealed class PlanetBarVC : UserControl
{
    /// <summary>
    /// The bar is refreshed once every 60 seconds.
    /// </summary>
    private const double kUpdateIntervalSecs = 60;

    private readonly Grid _itemGrid = new();
    private readonly List<PlanetBarItem> _planetBarItems = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(kUpdateIntervalSecs) };

    private HintPopup? _tipPopup;
    private PlanetBarItem? _tipItem;
    /// <summary>
    /// This field and _lastTipDismissTick remember which tip closed last and when it closed, so
    /// ShowTipForBarItem can treat a click on that same item as a toggle.
    /// </summary>
    private PlanetBarItem? _lastDismissedTipItem;
    private long _lastTipDismissTick;

    /// <summary>
    /// Holds a copy of the shared default home place, so changes made through this control never
    /// touch the shared object.
    /// </summary>
    private RalreVia.Common.ChartFiles.ETPlace _place = AppDefaults.shared.defPlaceHome.Clone();

    public RalreVia.Common.ChartCalcs.CalculatedChart? calculatedChart { get; private set; }

    public RalreVia.Common.ChartFiles.ETPlace place
    {
        get => _place;
        set
        {
            // Assigning a place stores a copy and recalculates the whole chart at once.
            _place = value.Clone();
            setup();
        }
    }

    /// <summary>
    /// When this callback is set, clicks go to it instead of the built-in tip popup. It receives
    /// the clicked item and its border, which can be used for anchoring.
    /// </summary>
    public Action<PlanetBarItem, FrameworkElement>? planetBarItemSelectedBlock { get; set; }

    public PlanetBarVC()
    {
        Height = 32;
        VerticalAlignment = VerticalAlignment.Bottom;
        SetResourceReference(BackgroundProperty, "Theme.SurfaceAlt");

        var root = new Grid();
        root.SetResourceReference(BackgroundProperty, "Theme.SurfaceAlt");
        Content = root;

        // Row 0 holds the top divider, row 1 the bottom divider, and row 2 the planet cells.
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var topLine = new Border { Height = 1 };
        topLine.SetResourceReference(Border.BackgroundProperty, "Theme.BorderSubtle");
        root.Children.Add(topLine);

        var bottomLine = new Border { Height = 1 };
        bottomLine.SetResourceReference(Border.BackgroundProperty, "Theme.Border");
        Grid.SetRow(bottomLine, 1);
        root.Children.Add(bottomLine);

        _itemGrid.Margin = new Thickness(20, 5, 20, 5);
        Grid.SetRow(_itemGrid, 2);
        root.Children.Add(_itemGrid);

        // Creates ten equal columns, one for each planet kept by the filter below.
        for (var i = 0; i < 10; i++)
        {
            _itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        // Keeps the ten planets among ChartPoint values 1–12, in enum order. updateDisplay pairs
        // _planetBarItems with the calculated points by index, so this filter must stay identical
        // to the one in setup.
        for (var i = 1; i <= 12; i++)
        {
            var point = (ChartPoint)i;
            if (point is not (ChartPoint.Sun or ChartPoint.Moon or ChartPoint.Mercury or ChartPoint.Venus or ChartPoint.Mars or ChartPoint.Jupiter or ChartPoint.Saturn or ChartPoint.Uranus or ChartPoint.Neptune or ChartPoint.Pluto))
            {
                continue;
            }

            var barItem = new PlanetBarItem(point);
            _planetBarItems.Add(barItem);

            var view = CreateItemView(barItem);
            Grid.SetColumn(view, _planetBarItems.Count - 1);
            _itemGrid.Children.Add(view);
        }

        _timer.Tick += (_, _) => timerBlock();

        // The chart is calculated on first load only if the place setter has not already done it.
        // The timer is restarted here because Unloaded stops it.
        Loaded += (_, _) =>
        {
            if (calculatedChart == null)
            {
                setup();
            }

            if (!_timer.IsEnabled)
            {
                _timer.Start();
            }
        };

        Unloaded += (_, _) => _timer.Stop();
    }

    public void setup()
    {
        var planetOptions = AppDefaults.shared.defPlanetOptions;
        var requestedPoints = new List<TChartPointDefinition>();
        for (var i = 1; i <= 12; i++)
        {
            var point = (ChartPoint)i;
            if (point is not (ChartPoint.Sun or ChartPoint.Moon or ChartPoint.Mercury or ChartPoint.Venus or ChartPoint.Mars or ChartPoint.Jupiter or ChartPoint.Saturn or ChartPoint.Uranus or ChartPoint.Neptune or ChartPoint.Pluto))
            {
                continue;
            }

            requestedPoints.Add(TChartPointDefinition.AsPoint(i));
        }

        // Starts from a current-transits chart and then overwrites its place with this control's
        // place.
        var chart = RalreVia.Common.ChartFiles.TSF6Chart.CreateCurrentTransits();
        chart.StoredChart.EventDetails.Place.setFromPlace(_place);

        calculatedChart = new RalreVia.Common.ChartCalcs.CalculatedChart();
        // Falls back to an empty aspect set when no default aspect set exists.
        calculatedChart.calculateChart(chart, planetOptions, requestedPoints, RalreVia.Common.Aspects.Aspects.shared.defaultAspectSet ?? new RalreVia.Common.Aspects.TAspectSet());
        updateDisplay();

        // The timer only starts here when the control is loaded; otherwise the Loaded handler
        // starts it.
        if (IsLoaded && !_timer.IsEnabled)
        {
            _timer.Start();
        }
    }

    private FrameworkElement CreateItemView(PlanetBarItem item)
    {
        var root = new Border
        {
            Height = 20,
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 10, 0),
            Cursor = Cursors.Hand,
            SnapsToDevicePixels = true
        };
        root.SetResourceReference(Border.BackgroundProperty, "Theme.WindowBackground");
        root.SetResourceReference(Border.BorderBrushProperty, "Theme.Border");

        var font = new AstroGlyphTextBlock
        {
            FontSize = 12,
            GlyphFontStyle = RalreVia.Rendering.FontStyle.FontStyle_Normal,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        font.SetResourceReference(AstroGlyphTextBlock.ForegroundProperty, "Theme.TextSecondary");

        root.Child = font;
        // Storing the text block and border on the item lets updateDisplay set the cell text
        // later, and gives the item an anchor view.
        item.fontView = font;
        item.sourceView = root;

        // Only one path runs per click: the external callback when it is set, otherwise the
        // built-in tip.
        root.MouseLeftButtonUp += (_, _) =>
        {
            if (planetBarItemSelectedBlock != null)
            {
                planetBarItemSelectedBlock(item, root);
                return;
            }

            ShowTipForBarItem(item, root);
        };

        return root;
    }

    /// <summary>
    /// Replaces the stored chart's date with a new ETDateTime and recalculates the same
    /// CalculatedChart in place, then redraws. It does nothing before setup has produced a chart.
    /// </summary>
    private void timerBlock()
    {
        if (calculatedChart?.chart == null)
        {
            return;
        }

        calculatedChart.chart.StoredChart.EventDetails.DateTime = new RalreVia.Common.ChartFiles.ETDateTime();
        calculatedChart.recalculate();
        updateDisplay();
    }

    public void updateDisplay()
    {
        if (calculatedChart?.chartPoints == null)
        {
            return;
        }

        var points = calculatedChart.chartPoints.points;
        // Pairs items with points by index, stopping at the shorter of the two lists.
        for (var i = 0; i < _planetBarItems.Count && i < points.Count; i++)
        {
            var barItem = _planetBarItems[i];
            var point = points[i];
            var lon = point.positionValue(TPositionCoordinate.PC_Long);
            // A negative longitudinal speed counts as retrograde, and an extra glyph is then
            // appended to the cell text.
            var isRetro = point.speedValue(TPositionCoordinate.PC_Long) < 0;

            var text = $"{point.getGlyphFull()} {RalreVia.Common.Planets.TChartPoint.angleAsText(lon, RalreVia.Common.AngleType.Angle_Longitude, true, true, false)}";
            if (isRetro)
            {
                text += RalreVia.Common.GlyphHelper.StringFromGlyphAsChar(137);
            }

            // The item keeps references to the chart and point, because its tooltip report and
            // text are built from them.
            barItem.calculatedChart = calculatedChart;
            barItem.calculatedPoint = point;
            barItem.planet = (ChartPoint)point.pointID1;
            barItem.fontView.Text = text;
        }
    }

    private void ShowTipForBarItem(PlanetBarItem item, FrameworkElement source)
    {
        // Clicking the item whose tip is open, or one whose tip closed less than 500 ms earlier,
        // only dismisses, so repeated clicks toggle the tip. For example, a tip closed at tick 10
        // 000 and a click at 10 300 gives 300 < 500, so it does not reopen.
        var recentlyDismissedSameItem = ReferenceEquals(_tipItem, item) ||
            (ReferenceEquals(_lastDismissedTipItem, item) && Environment.TickCount64 - _lastTipDismissTick < 500);
        // Cleared so that the 500 ms window applies to a single click only.
        _lastDismissedTipItem = null;

        _tipPopup?.Dismiss();

        if (recentlyDismissedSameItem)
        {
            return;
        }

        var title = item.calculatedPoint?.getNoTheNameFull() ?? item.planet.ToString();
        // popup is declared before Show so that the onClosed and update lambdas can compare
        // against this exact instance.
        HintPopup? popup = null;
        popup = HintPopup.Show(
            source,
            title,
            TipLinesFromToolTipText(item.toolTipText),
            maxWidth: 560,
            belowTargetRect: new Rect(0, 0, Math.Max(1, source.ActualWidth), Math.Max(1, source.ActualHeight)),
            onClosed: () =>
            {
                // State is cleared only if this popup is still the current one, because a newer
                // popup may already have replaced it.
                if (ReferenceEquals(_tipPopup, popup))
                {
                    _tipPopup = null;
                    _tipItem = null;
                }

                _lastDismissedTipItem = item;
                _lastTipDismissTick = Environment.TickCount64;
            });
        _tipPopup = popup;
        _tipItem = item;

        // The completion may run at once on the UI thread, or later from a thread-pool task.
        // Either way it is sent to the dispatcher and ignored if this popup was replaced or has
        // closed.
        item.getToolTipTextWithCompletion(text =>
        {
            Dispatcher.InvokeAsync(() =>
            {
                if (!ReferenceEquals(_tipPopup, popup) || !popup.IsOpen)
                {
                    return;
                }

                popup.UpdateContent(title, TipLinesFromToolTipText(text));
            }, DispatcherPriority.Render);
        });
    }

    /// <summary>
    /// Turns tooltip text into popup lines. It replaces "&amp;deg" with a degree sign, splits on
    /// either line ending, and drops blank rows. It removes &lt;b&gt; and &lt;/b&gt; tags in any
    /// case and marks a row bold if it had a &lt;b&gt;. For example, "&lt;b&gt;&lt; Now
    /// &gt;&lt;/b&gt; Sun is at …" becomes a bold line "&lt; Now &gt; Sun is at …".
    /// </summary>
    private static IReadOnlyList<HintPopup.Line> TipLinesFromToolTipText(string tooltipText)
    {
        var result = new List<HintPopup.Line>();
        var rows = tooltipText.Replace("&deg", "°", StringComparison.Ordinal).Split(["\r\n", "\n"], StringSplitOptions.None);
        foreach (var row in rows)
        {
            if (string.IsNullOrWhiteSpace(row))
            {
                continue;
            }

            var cleaned = row.Replace("<b>", "", StringComparison.OrdinalIgnoreCase).Replace("</b>", "", StringComparison.OrdinalIgnoreCase);
            var isBold = row.Contains("<b>", StringComparison.OrdinalIgnoreCase);
            result.Add(new HintPopup.Line(cleaned, isBold));
        }

        return result;
    }
}

/// <summary>
/// Holds the state for one planet cell, including the references set by updateDisplay. It builds
/// tooltip text from a dynamic transit report that it runs on a background task and reuses for an
/// hour. It also serves as the progress and abort callback for that run.
/// </summary>
public sealed class PlanetBarItem : RalreVia.Common.Dynamic.IDynamicRunProgressUpdateProtocol
{
    /// <summary>
    /// A finished report is reused until 3600 seconds have passed since its last run.
    /// </summary>
    private const double kDynReportRecalcIntervalSecs = 3600;
    /// <summary>
    /// Stays null until setupDynamicColumnHeaders runs at the start of the first report.
    /// </summary>
    private RalreVia.Common.Dynamic.TEventListColumns eventListColumns = null!;
    private bool reportIsRunning;
    private bool abortDynamicRun;
    private RalreVia.Common.Dynamic.DynamicRun? dynamicRun;
    private DateTime dynReportLastRunDate = DateTime.MinValue;
    private System.Threading.Tasks.Task? reportTask;
    /// <summary>
    /// The most recent caller waiting for the background result, which is invoked when the task
    /// finishes.
    /// </summary>
    private Action<string>? pendingCompletion;

    public string toolTipText { get; private set; } = "Calculating...";

    public AstroGlyphTextBlock fontView { get; set; } = null!;

    public FrameworkElement sourceView { get; set; } = null!;

    public RalreVia.Common.ChartCalcs.CalculatedChart? calculatedChart { get; set; }

    public RalreVia.Common.Planets.TChartPoint? calculatedPoint { get; set; }

    public RalreVia.Common.Planets.ChartPoint planet { get; set; }

    public PlanetBarItem(RalreVia.Common.Planets.ChartPoint planet)
    {
        this.planet = planet;
    }

    /// <summary>
    /// Always calls the completion at once with the current text, which may still be
    /// "Calculating...". When a report has to run, it calls the same completion again later from
    /// the background task with the finished text.
    /// </summary>
    public void getToolTipTextWithCompletion(Action<string> completion)
    {
        // While a report is running, the newest caller replaces the earlier one as the receiver of
        // the result.
        if (reportIsRunning)
        {
            pendingCompletion = completion;
            completion(toolTipText);
            return;
        }

        var secs = (DateTime.Now - dynReportLastRunDate).TotalSeconds;
        // With a report less than an hour old, the text is rebuilt against the current time
        // without running the report again.
        if (dynamicRun != null && secs < kDynReportRecalcIntervalSecs && dynamicRun.dynReportEvents != null)
        {
            toolTipText = toolTipTextForCurrentTime();
            completion(toolTipText);
            return;
        }

        toolTipText = "Calculating...";
        completion(toolTipText);

        pendingCompletion = completion;
        // A task that has started but not yet set reportIsRunning is caught here, so only one
        // report task runs at a time.
        if (reportTask != null && !reportTask.IsCompleted)
        {
            return;
        }

        // Runs on the thread pool, so pendingCompletion is invoked off the UI thread.
        reportTask = System.Threading.Tasks.Task.Run(() =>
        {
            runSelectedDynamicJob();
            var text = toolTipTextForCurrentTime();
            toolTipText = text;
            pendingCompletion?.Invoke(text);
        });
    }

    /// <summary>
    /// Builds newline-separated lines: the nearest past sign event and station by date, then a bold
    /// "Now" line with the longitude and motion, then the next sign event and station. With no
    /// report results it returns only the "Now" line. With no calculated point it returns the
    /// existing text unchanged.
    /// </summary>
    private string toolTipTextForCurrentTime()
    {
        var lines = new List<string>();
        var point = calculatedPoint;
        if (point == null)
        {
            return toolTipText;
        }

        // The current moment as a UT Julian day, compared against each event's julDayUT.
        var JDNow = RalreVia.Common.ChartFiles.ETEventDetails.jdFromDateTimeUtc(DateTime.UtcNow);

        void AddEvent(RalreVia.Common.Dynamic.TDynamicEvent? dynEvent)
        {
            if (dynEvent == null)
            {
                return;
            }

            lines.Add(eventListColumns.tooltipEventAsText(dynEvent.Value, dynamicRun!.dynReportRun!, JDNow));
        }

        // Maps the speed status to a label; any status not listed here shows as "Direct".
        var directionText =
            point.speedStatus == RalreVia.Common.Planets.TChartPointSpeedStatus.SpeedStatus_Fast ? "Direct (Fast)" :
            point.speedStatus == RalreVia.Common.Planets.TChartPointSpeedStatus.SpeedStatus_Slow ? "Direct (Slow)" :
            point.speedStatus == RalreVia.Common.Planets.TChartPointSpeedStatus.SpeedStatus_StationaryDirect ? "Station (D)" :
            point.speedStatus == RalreVia.Common.Planets.TChartPointSpeedStatus.SpeedStatus_StationaryRetro ? "Station (R)" :
            point.speedStatus == RalreVia.Common.Planets.TChartPointSpeedStatus.SpeedStatus_Retrograde ? "Retrograde" :
            "Direct";

        var angleText = RalreVia.Common.Planets.TChartPoint.angleAsText(
            point.positionValue(RalreVia.Common.Planets.TPositionCoordinate.PC_Long),
            RalreVia.Common.AngleType.Angle_Longitude,
            false,
            true,
            false);

        var midPointText = $"<b>< Now ></b> {RalreVia.Common.Planets.PointTables.NoThePointName[(int)planet]} is at <b>{angleText}</b> {directionText}";

        if (dynamicRun?.dynReportEvents != null && dynamicRun.dynReportRun != null && eventListColumns != null)
        {
            RalreVia.Common.Dynamic.TDynamicEvent? nPrevious = null;
            RalreVia.Common.Dynamic.TDynamicEvent? sPrevious = null;
            RalreVia.Common.Dynamic.TDynamicEvent? nNext = null;
            RalreVia.Common.Dynamic.TDynamicEvent? sNext = null;

            // Events before now overwrite earlier ones of the same kind. Because
            // runSelectedDynamicJob sorts events by date, the last one kept is the nearest past
            // one. From now on, only the first sign event and the first station are kept.
            foreach (var dynEvent in dynamicRun.dynReportEvents.dynamicEvents)
            {
                if (dynEvent.julDayUT < JDNow)
                {
                    if (dynEvent.dynEventType == RalreVia.Common.Dynamic.TReportEvent.Hit_SignIngress ||
                        dynEvent.dynEventType == RalreVia.Common.Dynamic.TReportEvent.Hit_SignEgress)
                    {
                        nPrevious = dynEvent;
                    }
                    else if (dynEvent.dynEventType == RalreVia.Common.Dynamic.TReportEvent.Hit_StationRetro ||
                             dynEvent.dynEventType == RalreVia.Common.Dynamic.TReportEvent.Hit_StationDirect)
                    {
                        sPrevious = dynEvent;
                    }

                    continue;
                }

                if (nNext == null &&
                    (dynEvent.dynEventType == RalreVia.Common.Dynamic.TReportEvent.Hit_SignIngress ||
                     dynEvent.dynEventType == RalreVia.Common.Dynamic.TReportEvent.Hit_SignEgress))
                {
                    nNext = dynEvent;
                    continue;
                }

                if (sNext == null &&
                    (dynEvent.dynEventType == RalreVia.Common.Dynamic.TReportEvent.Hit_StationRetro ||
                     dynEvent.dynEventType == RalreVia.Common.Dynamic.TReportEvent.Hit_StationDirect))
                {
                    sNext = dynEvent;
                }
            }

            // The two past events are ordered by time so they read chronologically above the "Now"
            // line.
            foreach (var e in new RalreVia.Common.Dynamic.TDynamicEvent?[] { nPrevious, sPrevious }
                         .Where(e => e.HasValue)
                         .OrderBy(e => e!.Value.julDayUT))
            {
                AddEvent(e);
            }

            lines.Add(midPointText);

            foreach (var e in new RalreVia.Common.Dynamic.TDynamicEvent?[] { nNext, sNext }
                         .Where(e => e.HasValue)
                         .OrderBy(e => e!.Value.julDayUT))
            {
                AddEvent(e);
            }
        }
        else
        {
            lines.Add(midPointText);
        }

        // Joined with "\n", which TipLinesFromToolTipText splits on again.
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Replaces the column set with five columns and a single UT location. runSelectedDynamicJob
    /// later swaps that location for one built from the home place.
    /// </summary>
    private void setupDynamicColumnHeaders()
    {
        eventListColumns = new RalreVia.Common.Dynamic.TEventListColumns();
        eventListColumns.eventListColumnDefinitions.Clear();
        eventListColumns.eventListLocations.Clear();
        eventListColumns.eventListLocations.Add(RalreVia.Common.Dynamic.TEventListLocation.eventListLocationForUT());
        eventListColumns.eventListColumnDefinitions.Add(new RalreVia.Common.Dynamic.TEventListColumnDef { columnType = RalreVia.Common.Dynamic.TEventListColumnType.elct_ReportEventName, columnAlignment = RalreVia.Common.Dynamic.NSTextAlignment.Center, PID = 0, WidthRatio = 1 });
        eventListColumns.eventListColumnDefinitions.Add(new RalreVia.Common.Dynamic.TEventListColumnDef { columnType = RalreVia.Common.Dynamic.TEventListColumnType.elct_Date, columnAlignment = RalreVia.Common.Dynamic.NSTextAlignment.Center, PID = 0, WidthRatio = 1 });
        eventListColumns.eventListColumnDefinitions.Add(new RalreVia.Common.Dynamic.TEventListColumnDef { columnType = RalreVia.Common.Dynamic.TEventListColumnType.elct_Time, columnAlignment = RalreVia.Common.Dynamic.NSTextAlignment.Center, PID = 0, WidthRatio = 1 });
        eventListColumns.eventListColumnDefinitions.Add(new RalreVia.Common.Dynamic.TEventListColumnDef { columnType = RalreVia.Common.Dynamic.TEventListColumnType.elct_Date, columnAlignment = RalreVia.Common.Dynamic.NSTextAlignment.Center, PID = 1, WidthRatio = 1 });
        eventListColumns.eventListColumnDefinitions.Add(new RalreVia.Common.Dynamic.TEventListColumnDef { columnType = RalreVia.Common.Dynamic.TEventListColumnType.elct_Speed, columnAlignment = RalreVia.Common.Dynamic.NSTextAlignment.Center, PID = 1, WidthRatio = 1 });
    }

    /// <summary>
    /// Builds a transits-mundane job for this planet only, with a span that depends on the planet.
    /// The Sun gets 8 months with a -4 month adjustment. The Moon, Mercury, Venus and Mars get 28
    /// days adjusted by -2 days. The outer planets get 168 days adjusted by -12 days.
    /// </summary>
    private RalreVia.Common.Dynamic.DynReportJob setupJob()
    {
        var mysel = new RalreVia.Common.Dynamic.DynMethodSelection();
        mysel.setDefaultMethodForTransitsMundane();
        mysel.pointDefinitionsFrom.Clear();
        mysel.pointDefinitionsFrom.Add(RalreVia.Common.Planets.TChartPointDefinition.AsPoint((int)planet));

        var ts = new RalreVia.Common.Dynamic.TimeSpan();
        if (planet == RalreVia.Common.Planets.ChartPoint.Sun)
        {
            ts.duration = 8;
            ts.durationUnits = RalreVia.Common.Dynamic.TDurationUnits.DU_Months;
            ts.gotoStartOf = false;
            ts.startOfUnit = RalreVia.Common.Dynamic.TTimeAdjustUnits.TA_Days;
            ts.thenAdjust = true;
            ts.adjustAmount = -4;
            ts.adjustUnits = RalreVia.Common.Dynamic.TTimeAdjustUnits.TA_Months;
        }
        else if (planet == RalreVia.Common.Planets.ChartPoint.Moon ||
                 planet == RalreVia.Common.Planets.ChartPoint.Mercury ||
                 planet == RalreVia.Common.Planets.ChartPoint.Venus ||
                 planet == RalreVia.Common.Planets.ChartPoint.Mars)
        {
            ts.duration = 28;
            ts.durationUnits = RalreVia.Common.Dynamic.TDurationUnits.DU_Days;
            ts.gotoStartOf = false;
            ts.startOfUnit = RalreVia.Common.Dynamic.TTimeAdjustUnits.TA_Days;
            ts.thenAdjust = true;
            ts.adjustAmount = -2;
            ts.adjustUnits = RalreVia.Common.Dynamic.TTimeAdjustUnits.TA_Days;
        }
        else
        {
            ts.duration = 168;
            ts.durationUnits = RalreVia.Common.Dynamic.TDurationUnits.DU_Days;
            ts.gotoStartOf = false;
            ts.startOfUnit = RalreVia.Common.Dynamic.TTimeAdjustUnits.TA_Days;
            ts.thenAdjust = true;
            ts.adjustAmount = -12;
            ts.adjustUnits = RalreVia.Common.Dynamic.TTimeAdjustUnits.TA_Days;
        }

        return new RalreVia.Common.Dynamic.DynReportJob("PlanetBarItem", "", ts, new List<RalreVia.Common.Dynamic.DynMethodSelection> { mysel });
    }

    /// <summary>
    /// Runs synchronously on the calling thread and does nothing without a calculated chart. It
    /// uses the default home place rather than the bar's place. The event list is sorted by date
    /// once the run ends, which the tooltip scan depends on.
    /// </summary>
    private void runSelectedDynamicJob()
    {
        if (calculatedChart == null)
        {
            return;
        }

        setupDynamicColumnHeaders();
        var job = setupJob();
        var place = RalreVia.Common.Settings.AppDefaults.shared.defPlaceHome.Clone();

        dynamicRun = new RalreVia.Common.Dynamic.DynamicRun(this);
        dynamicRun.setupWithJob(job, calculatedChart, place);
        // Sets the job's base date to the moment of this run, instead of whatever setupWithJob
        // configured.
        dynamicRun.dynReportRun!.dynReportJob.timeSpan.specifiedDateTime = DateTime.Now;
        dynamicRun.dynReportRun.dynReportJob.timeSpan.baseDateType = RalreVia.Common.Dynamic.TimeSpanBaseDateType.TimeSpanBaseDate_UseSpecifiedDate;
        if (eventListColumns != null)
        {
            eventListColumns.eventListLocations.Clear();
            eventListColumns.eventListLocations.Add(dynamicRun.createEventListForLocation(place, false));
        }

        abortDynamicRun = false;
        // reportIsRunning stays true only while runListing executes. The last run time is recorded
        // right after it, which starts the one-hour reuse window.
        reportIsRunning = true;
        dynamicRun.runListing();
        dynamicRun.dynReportEvents?.setSortOrder(RalreVia.Common.Dynamic.TSortOrder.Sort_Date, eventListColumns);
        dynReportLastRunDate = DateTime.Now;
        reportIsRunning = false;
    }

    // IDynamicRunProgressUpdateProtocol implementation (called from background thread)
    public void dynamicRunProgressUpdate(string methodName, string status, float itemsToDo, float itemsDone) { }
    /// <summary>
    /// Called from the background thread when the run finishes; it records the finish time and
    /// clears the running flag.
    /// </summary>
    public void runFinished()
    {
        dynReportLastRunDate = DateTime.Now;
        reportIsRunning = false;
    }
    /// <summary>
    /// Reports abortDynamicRun, which runSelectedDynamicJob resets to false before each run.
    /// </summary>
    public bool abortRun() { return abortDynamicRun; }
}
