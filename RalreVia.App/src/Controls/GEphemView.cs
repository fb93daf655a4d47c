/*
 * Draws a graphic ephemeris as a WPF element. Time runs left to right across the plot, and each
 * point's longitude, folded into a chosen modulus of degrees, runs top to bottom; a caption, a
 * date axis, a degree axis and side and edge labels sit around the plot. Callers set the run,
 * chart, method index, modulus, settings, lunation points and reverse video through properties,
 * and each setter asks WPF to render again. OnRender calls DrawEphem, which lays out the areas and
 * draws them in a fixed order, because later steps read positions and crossing points that earlier
 * steps store in fields. Mouse moves map the cursor back to a date and a degree and report them
 * through CursorTextChanged.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

using RalreVia.Common;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Aspects;
using RalreVia.Common.Colors;
using RalreVia.Common.Dynamic;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;
using RalreVia.Rendering;
using RalreVia.Rendering.Wheels;

namespace RalreVia.App.Controls;

public sealed class GEphemView : FrameworkElement
{
    /// <summary>
    /// Tick spacing for the date axis, chosen from the span's length in days.
    /// DrawTopAxisAnnotations switches on it to pick how far to step and how to label each tick.
    /// </summary>
    private enum XAxisIntervals
    {
        XAxisIntervals_Hours,
        XAxisIntervals_Days,
        XAxisIntervals_Months,
        XAxisIntervals_Quarters,
        XAxisIntervals_Years,
        XAxisIntervals_Decades,
    }

    /// <summary>
    /// Time range of the x axis as Julian days, plus the x pixel positions of the vertical ticks.
    /// DrawTopAxis fills those positions and DrawData reads them for its grid lines.
    /// </summary>
    private sealed class XAxisDetails
    {
        /// <summary>
        /// An empty instance has zero duration, so every drawing step that checks DurationDays
        /// skips its time-based work until SetXAxisDetails replaces it.
        /// </summary>
        public XAxisDetails() { }

        public XAxisDetails(double startJD, double endJD)
        {
            StartJD = startJD;
            EndJD = endJD;
            // Each limit carries a small surplus, so an exact day, month or year span stays in the
            // finer class. A 90-day span fails the 31.01 test and passes 731.01, so it gets month
            // ticks; a 20-year span (about 7305 days) gets year ticks.
            if (DurationDays < 1.01) xAxisIntervals = XAxisIntervals.XAxisIntervals_Hours;
            else if (DurationDays < 31.01) xAxisIntervals = XAxisIntervals.XAxisIntervals_Days;
            else if (DurationDays < 731.01) xAxisIntervals = XAxisIntervals.XAxisIntervals_Months;
            else if (DurationDays < 3653.01) xAxisIntervals = XAxisIntervals.XAxisIntervals_Quarters;
            else if (DurationDays < 73060.0) xAxisIntervals = XAxisIntervals.XAxisIntervals_Years;
            else xAxisIntervals = XAxisIntervals.XAxisIntervals_Decades;
        }

        public XAxisIntervals xAxisIntervals { get; } = XAxisIntervals.XAxisIntervals_Days;

        public double StartJD { get; }

        public double EndJD { get; }

        /// <summary>
        /// Can be zero or negative when the run has no dates. Callers test it against 0.001 before
        /// dividing by it.
        /// </summary>
        public double DurationDays => EndJD - StartJD;

        /// <summary>
        /// Filled by DrawTopAxisAnnotations only for ticks strictly inside the axis, so the frame's
        /// own edges are not doubled as grid lines.
        /// </summary>
        public List<double> VerticalXPositions { get; } = [];
    }

    /// <summary>
    /// Degree range of the y axis, plus its tick intervals in whole degrees. DrawLeftAxis records
    /// the y pixel of every minor or major tick so that DrawData can shade bands and draw grid
    /// lines at the same heights.
    /// </summary>
    private sealed class YAxisDetails
    {
        public YAxisDetails() { }

        public YAxisDetails(double startDeg, double endDeg, int minorInt, int majorInt, int textInt)
        {
            StartDeg = startDeg;
            EndDeg = endDeg;
            MinorInt = minorInt;
            MajorInt = majorInt;
            TextInt = textInt;
        }

        public double StartDeg { get; }

        public double EndDeg { get; }

        /// <summary>
        /// Minor tick step in degrees. A degree that is a multiple of it, but not of MajorInt, gets
        /// a half-length tick.
        /// </summary>
        public int MinorInt { get; } = 1;

        /// <summary>
        /// Major tick step in degrees. DrawData also uses it to decide which recorded heights get a
        /// full-width grid line.
        /// </summary>
        public int MajorInt { get; } = 5;

        /// <summary>
        /// Label step in degrees. A degree that is a multiple of it gets a text label, whether or
        /// not it also has a tick.
        /// </summary>
        public int TextInt { get; } = 1;

        public List<double> HorizontalYPositions { get; } = [];
    }

    /// <summary>
    /// Share of the smaller side that is left empty around the whole drawing. The caption also uses
    /// it as the inset for its left and right text.
    /// </summary>
    private const double BorderFraction = 0.01;

    private DynamicRun? _dynamicRun;
    /// <summary>
    /// Only StoredChart is read from this. It supplies the natal caption and the coordinate prefix
    /// in MethodCaption.
    /// </summary>
    private CalculatedChart? _calculatedChart;
    /// <summary>
    /// Used both to pick the method (clamped into range by SelectedMethod) and, unclamped, to
    /// filter events by their methodID.
    /// </summary>
    private int _dynamicMethodID;
    private double _modulusDegrees = 45.0;
    private GEphemSettings _ephemSettings = new() { showRadixPositions = true, showRadixAspects = true, showLunations = false };
    private IReadOnlyList<GEphemLunationPoint> _gEphemLunationPoints = Array.Empty<GEphemLunationPoint>();
    private bool _reverseVideo = false;
    /// <summary>
    /// Plot area from the last render, kept for hit-testing in GEphemView_MouseMove. It stays Empty
    /// until a render with a usable size, so mouse moves before then report nothing.
    /// </summary>
    private Rect _plotRect = Rect.Empty;

    private XAxisDetails _xAxisDetails = new();
    private YAxisDetails _yAxisDetails = new();
    /// <summary>
    /// Points where a point's line meets the plot edges. DrawData rebuilds this list on each
    /// render, and the edge-label methods read it later in the same render.
    /// </summary>
    private List<GEphemEvent> _edgeCrossPoints = [];
    /// <summary>
    /// Scales pen widths and dot sizes with the element's size; set in DrawEphem.
    /// </summary>
    private double _lineThicknessMultiplier = 1.0;
    /// <summary>
    /// Scales all font sizes from the left margin's width; set in DrawEphem.
    /// </summary>
    private double _fontScaleFactor = 1.0;
    private Brush _foreBrush = Brushes.Black;
    private Brush _backBrush = Brushes.White;
    private Pen _forePen = new(Brushes.Black, 1.0);
    /// <summary>
    /// Carries a date-and-degree string for the cursor position, or an empty string when the cursor
    /// is outside the plot, leaves the element, or there is no run to read from.
    /// </summary>
    public event EventHandler<string>? CursorTextChanged;

    /// <summary>
    /// Focusable and a cross cursor suit pointing at exact spots on the plot. Leaving the element
    /// clears any reported cursor text.
    /// </summary>
    public GEphemView()
    {
        Focusable = true;
        Cursor = Cursors.Cross;
        MouseMove += GEphemView_MouseMove;
        MouseLeave += (_, _) => CursorTextChanged?.Invoke(this, "");
    }

    /// <summary>
    /// Every setter below stores its value and calls InvalidateVisual, so WPF runs OnRender again
    /// with the new state. None of them draws directly.
    /// </summary>
    public CalculatedChart? calculatedChart
    {
        get => _calculatedChart;
        set
        {
            _calculatedChart = value;
            InvalidateVisual();
        }
    }

    public DynamicRun? dynamicRun
    {
        get => _dynamicRun;
        set
        {
            _dynamicRun = value;
            InvalidateVisual();
        }
    }

    public int dynamicMethodID
    {
        get => _dynamicMethodID;
        set
        {
            // Negative values become 0. SelectedMethod also clamps the upper end against the
            // method count.
            _dynamicMethodID = Math.Max(0, value);
            InvalidateVisual();
        }
    }

    public IReadOnlyList<GEphemLunationPoint> gEphemLunationPoints
    {
        get => _gEphemLunationPoints;
        set
        {
            _gEphemLunationPoints = value;
            InvalidateVisual();
        }
    }

    public double modulusDegrees
    {
        get => _modulusDegrees;
        set
        {
            // Kept at least one degree, because every fold and y mapping divides by this value. A
            // zero modulus would give infinite or NaN coordinates.
            _modulusDegrees = Math.Max(1.0, value);
            InvalidateVisual();
        }
    }

    public GEphemSettings ephemSettings
    {
        get => _ephemSettings;
        set
        {
            _ephemSettings = value;
            InvalidateVisual();
        }
    }

    public bool reverseVideo
    {
        get => _reverseVideo;
        set
        {
            _reverseVideo = value;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Draws across the element's full actual size, so layout depends only on ActualWidth and
    /// ActualHeight.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        DrawEphem(dc, new Rect(0.0, 0.0, ActualWidth, ActualHeight));
    }

    /// <summary>
    /// Draws the whole view into rect. The order matters: SetXAxisDetails and SetYAxisDetails must
    /// run before the axes; DrawTopAxis and DrawLeftAxis store tick positions that DrawData's grid
    /// uses; and DrawData fills _edgeCrossPoints before the two edge-label methods run.
    /// </summary>
    private void DrawEphem(DrawingContext dc, Rect rect)
    {
        // A size below 10 pixels, or a NaN size before layout, leaves nothing drawn, not even the
        // background.
        if (rect.Width < 10.0 || rect.Height < 10.0 || double.IsNaN(rect.Width) || double.IsNaN(rect.Height))
            return;

        // Reverse video swaps black and white for the foreground and background. The pens and text
        // drawn later take their colors from these fields.
        _foreBrush = _reverseVideo ? Brushes.White : Brushes.Black;
        _backBrush = _reverseVideo ? Brushes.Black : Brushes.White;
        _forePen = FrozenPen(_foreBrush, 1.0);
        dc.DrawRectangle(_backBrush, null, rect);

        double minSide = Math.Min(rect.Width, rect.Height);
        // For example, an 800 x 600 element gives minSide 600, so lines are 600/640 = 0.9375 times
        // their nominal width. Very small elements never go below half width.
        _lineThicknessMultiplier = Math.Max(0.5, minSide / 640.0);

        // With minSide 600: border 6, left and top margins 72, right and bottom margins 36,
        // caption height 27. The plot is then 788 - 72 - 36 = 680 wide and 588 - 72 - 36 - 27 =
        // 453 tall.
        double border = Math.Floor(minSide * BorderFraction);
        Rect offsetRect = Rect.Inflate(rect, -border, -border);
        double leftMargin = Math.Round(0.12 * minSide);
        double rightMargin = Math.Round(0.06 * minSide);
        double topMargin = Math.Round(0.12 * minSide);
        double bottomMargin = Math.Round(0.06 * minSide);
        double captionH = Math.Round(0.045 * minSide);

        // Kept at least 10 pixels, so a very cramped element still gives a plot that can be
        // divided by.
        double plotW = Math.Max(10.0, offsetRect.Width - leftMargin - rightMargin);
        double plotH = Math.Max(10.0, offsetRect.Height - topMargin - bottomMargin - captionH);

        var caption = new Rect(offsetRect.Left + leftMargin, offsetRect.Top, plotW, captionH);
        // The strip above the plot is split: about 56% for the date axis, and the rest for labels
        // of the line crossings at the top edge.
        var topModulusRow = new Rect(offsetRect.Left + leftMargin, offsetRect.Top + captionH, plotW, topMargin);
        double topAxisHeight = Math.Round(topModulusRow.Height * 0.56);
        var topAxisRow = new Rect(topModulusRow.Left, topModulusRow.Top, topModulusRow.Width, topAxisHeight);
        var topDateRow = new Rect(topModulusRow.Left, topModulusRow.Top + topAxisHeight, topModulusRow.Width, Math.Max(1.0, topModulusRow.Height - topAxisHeight));
        var plot = new Rect(offsetRect.Left + leftMargin, offsetRect.Top + captionH + topMargin, plotW, plotH);
        var bottomDateRow = new Rect(offsetRect.Left + leftMargin, plot.Bottom, plotW, bottomMargin);
        // The left and right columns have the same top and height as the plot. Y positions
        // computed in them line up with the plot's rows, and DrawData depends on that for its
        // grid.
        var leftModulusRow = new Rect(offsetRect.Left, plot.Top, leftMargin, plotH);
        var rightModulusRow = new Rect(offsetRect.Right - rightMargin, plot.Top, rightMargin, plotH);

        _plotRect = plot;

        SetXAxisDetails();
        SetYAxisDetails();
        // With a 72-pixel left margin this is 0.9, so the base 14-point text becomes 12.6.
        _fontScaleFactor = Math.Max(0.55, leftMargin / 80.0);

        DrawCaption(dc, caption);
        DrawTopAxis(dc, topAxisRow);
        DrawLeftAxis(dc, leftModulusRow);

        // Grid, axes and caption are drawn even while a run is incomplete. Lunations, aspects,
        // radix labels and edge labels wait for a complete run.
        bool haveData = _dynamicRun?.runStatus == DynamicRunStatus.DynamicRun_Complete;
        bool includeRadix = _ephemSettings.showRadixPositions && haveData;
        DrawData(dc, plot, includeRadix);

        if (!haveData)
            return;

        if (_ephemSettings.showLunations)
            DrawLunations(dc, plot);

        if (includeRadix && _ephemSettings.showRadixAspects)
            DrawAspects(dc, plot);

        // When the radix is shown, the right column holds the radix labels, so
        // DrawEdgeCrossPointsLeftRight is told to leave out its right side.
        if (includeRadix)
            DrawRadixCrossPoints(dc, rightModulusRow);

        DrawEdgeCrossPointsLeftRight(dc, leftModulusRow, rightModulusRow, includeRadix);
        DrawEdgeCrossPointsTopBottom(dc, topDateRow, bottomDateRow);
    }

    /// <summary>
    /// The date range comes from the report events when present, otherwise from the
    /// graphic-ephemeris events, otherwise 0.0. With 0 to 0, the duration checks turn off all
    /// time-based drawing.
    /// </summary>
    private void SetXAxisDetails()
    {
        double startJD = _dynamicRun?.dynReportEvents?.jdut1 ?? _dynamicRun?.dynGEphemEvents?.jdut1 ?? 0.0;
        double endJD = _dynamicRun?.dynReportEvents?.jdut2 ?? _dynamicRun?.dynGEphemEvents?.jdut2 ?? 0.0;
        _xAxisDetails = new XAxisDetails(startJD, endJD);
    }

    /// <summary>
    /// Picks tick and label steps from the modulus rounded to whole degrees. For the default 45°:
    /// ticks every degree, full ticks every 5°, labels every 10°. A 360° modulus gets minor ticks
    /// every 5°, major ticks and labels every 30°.
    /// </summary>
    private void SetYAxisDetails()
    {
        double rounded = Math.Round(_modulusDegrees);
        int minor;
        int major;
        int text;
        if (rounded <= 10.1)
        {
            minor = 1;
            major = 5;
            text = 1;
        }
        else if (rounded <= 30.1)
        {
            minor = 1;
            major = 5;
            text = 5;
        }
        else if (rounded <= 90.1)
        {
            minor = 1;
            major = 5;
            text = 10;
        }
        else if (rounded <= 180.1)
        {
            minor = 5;
            major = 10;
            text = 30;
        }
        else
        {
            minor = 5;
            major = 30;
            text = 30;
        }

        // The range always starts at 0 and ends at the unrounded modulus; DrawLeftAxis clamps its
        // last tick to that end.
        _yAxisDetails = new YAxisDetails(0.0, _modulusDegrees, minor, major, text);
    }

    private void DrawCaption(DrawingContext dc, Rect rect)
    {
        // Only the top two-thirds of the caption strip is outlined and used for text. The rest is
        // a gap above the axis.
        var highlighted = rect with { Height = rect.Height * 0.666 };
        dc.DrawRectangle(null, LinePen(1.0), highlighted);

        // Without a report job there is no method to name, so the outline is all that is drawn.
        if (_dynamicRun?.dynReportRun?.dynReportJob is null)
            return;

        double fontSize = 14.0 * _fontScaleFactor;
        double centerY = highlighted.Top + highlighted.Height * 0.5;
        double centerX = highlighted.Left + highlighted.Width * 0.5;
        string rightText = MethodCaption();

        // With radix positions on and a stored chart, the chart name goes on the left, the natal
        // date, time and place in the middle, and the method on the right. Otherwise only the
        // method caption appears, centred.
        if (_ephemSettings.showRadixPositions)
        {
            SF5ChartRecord? chartRecord = _calculatedChart?.chart?.StoredChart;
            if (chartRecord is not null)
            {
                ETEventDetails natal = chartRecord.NatalDetails;
                // The place's short name is capped with shortName(20) so the middle text stays
                // short.
                string left = $"{natal.DateTime.dateAsString()} {natal.DateTime.timeAsString(true, false)}, {natal.Place.shortName(20)}";
                DrawNormalText(dc, left, new Point(centerX, centerY), fontSize, _foreBrush, TextAlignment.Center);
                DrawNormalText(dc, natal.ChartName, new Point(highlighted.Left + highlighted.Width * BorderFraction, centerY), fontSize, _foreBrush, TextAlignment.Left);
                DrawNormalText(dc, rightText, new Point(highlighted.Right - highlighted.Width * BorderFraction, centerY), fontSize, _foreBrush, TextAlignment.Right);
                return;
            }
        }

        DrawNormalText(dc, rightText, new Point(centerX, centerY), fontSize, _foreBrush, TextAlignment.Center);
    }

    /// <summary>
    /// Builds the right-hand caption from the selected method's source type plus " in Longitude".
    /// It returns an empty string when no method is selected, which DrawNormalText then skips.
    /// </summary>
    private string MethodCaption()
    {
        DynMethodSelection? method = SelectedMethod();
        if (method is null)
            return "";

        SF5ChartRecord? chart = _calculatedChart?.chart?.StoredChart;
        // A coordinate prefix from PointTables.ChartCoordsAbbr is added only when the chart's
        // Coords value is 2; any other value, or no chart, adds nothing.
        string coords = chart?.Coords == 2 ? PointTables.ChartCoordsAbbr[(int)chart.Coords] + " " : "";
        return coords + DynMethodSelection.getDynTypeNameSimple(method.dynTypeFrom) + " in Longitude";
    }

    /// <summary>
    /// Outlines the date axis and splits it into an upper half for major labels and a lower half
    /// for minor ticks and labels, then steps through the dates from the report's local start.
    /// </summary>
    private void DrawTopAxis(DrawingContext dc, Rect rect)
    {
        dc.DrawRectangle(null, LinePen(1.0), rect);
        var majorRect = rect with { Height = Math.Round(rect.Height * 0.5) };
        var minorRect = rect with { Y = rect.Y + majorRect.Height, Height = rect.Height - majorRect.Height };
        dc.DrawLine(LinePen(1.0), new Point(minorRect.Left, minorRect.Top), new Point(minorRect.Right, minorRect.Top));

        // A span this short would give ticks at infinite or meaningless positions, so only the
        // outline and divider are drawn.
        if (_xAxisDetails.DurationDays <= 0.001)
            return;

        // SetXAxisDetails builds a new object each render, so this list already starts empty.
        // Clearing it keeps the list right if this method is ever called again on the same object.
        _xAxisDetails.VerticalXPositions.Clear();
        RalreVia.Common.Dynamic.TimeSpan? timeSpan = _dynamicRun?.dynReportRun?.dynReportJob?.timeSpan;
        if (timeSpan is null)
            return;

        // Works on a copy because the annotation loop moves the date forward in place; the time
        // span's own start event must not change.
        ETDateTime dateTime = CopyDateTime(timeSpan.getReportStartEventLocalTZ().DateTime);
        double minorFontSize = 14.0 * _fontScaleFactor;
        DrawTopAxisAnnotations(dc, majorRect, minorRect, dateTime, timeSpan.timezoneHours, minorFontSize);
    }

    /// <summary>
    /// Walks tick dates from the start until past the end. Each pass places a tick at the current
    /// date, then moves the date forward one interval. A minor label is drawn in the gap between
    /// the previous tick and this one, using the previous pass's text, so it sits centred on its
    /// interval. A major label is set when this tick opens a new larger period, and it names the
    /// period just ended.
    /// </summary>
    private void DrawTopAxisAnnotations(
        DrawingContext dc,
        Rect rectMajor,
        Rect rectMinor,
        ETDateTime dateTime,
        double timezoneHours,
        double fontSize)
    {
        string minorAnnotation = "";
        string majorAnnotation = "";
        string? lastMinorAnnotation = null;
        double last = rectMinor.Left;
        double lastMajorX = rectMinor.Left;
        double almostDone;

        do
        {
            // Adding timezoneHours / 24 moves the local-time JD onto the axis's time base;
            // GEphemView_MouseMove does the opposite subtraction. For example, a tick halfway
            // through a 10-day span gives 0.5.
            almostDone = (dateTime.JD + timezoneHours / 24.0 - _xAxisDetails.StartJD) / _xAxisDetails.DurationDays;
            double x = rectMinor.Left + rectMinor.Width * almostDone;

            switch (_xAxisDetails.xAxisIntervals)
            {
                case XAxisIntervals.XAxisIntervals_Hours:
                    minorAnnotation = dateTime.Hour.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // An hour of 23 or the end of the axis closes the current "Date" major span.
                    if (almostDone >= 1.0 || dateTime.Hour == 23)
                        majorAnnotation = "Date";
                    dateTime.setFromJD(dateTime.JD + 1.0 / 24.0);
                    break;

                case XAxisIntervals.XAxisIntervals_Days:
                    minorAnnotation = dateTime.Day.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // When the tick falls on the 1st, the major label must name the month that has
                    // just ended, so the label date is moved back one day. At the axis end (not on
                    // the 1st) it names the current month.
                    if (almostDone >= 1.0 || dateTime.Day == 1)
                    {
                        ETDateTime labelDate = CopyDateTime(dateTime);
                        if (dateTime.Day == 1)
                            labelDate.setFromJD(dateTime.JD - 1.0);
                        majorAnnotation = $"{MonthName(labelDate)} {YearText(labelDate.Year)}";
                    }
                    dateTime.setFromJD(dateTime.JD + 1.0);
                    break;

                case XAxisIntervals.XAxisIntervals_Months:
                    minorAnnotation = MonthName(dateTime);
                    // January opens a new year, so the label names the previous year; at the axis
                    // end it names the current year.
                    if (almostDone >= 1.0 || dateTime.Month == 1)
                    {
                        int yearForMajor = dateTime.Year;
                        if (dateTime.Month == 1)
                            yearForMajor -= 1;
                        majorAnnotation = YearText(yearForMajor);
                    }
                    // Moves to the 1st of the next month at 00:00:01, carrying into the next year
                    // past December. The new fields are then fed back through JD and setFromJD.
                    int year = dateTime.Year;
                    int month = dateTime.Month + 1;
                    while (month > 12)
                    {
                        month -= 12;
                        year += 1;
                    }
                    dateTime.Year = year;
                    dateTime.Month = (byte)month;
                    dateTime.Day = 1;
                    dateTime.Hour = 0;
                    dateTime.Minute = 0;
                    dateTime.Second = 1;
                    dateTime.setFromJD(dateTime.JD);
                    break;

                case XAxisIntervals.XAxisIntervals_Quarters:
                    {
                        // For example, May gives quarter (5 - 1) / 3 + 1 = 2, monthOffset 1, and
                        // next month 5 + 3 - 1 = 7, so the next tick is 1 July at the start of Q3.
                        int quarter = (dateTime.Month - 1) / 3 + 1;
                        minorAnnotation = $"Q{quarter}";
                        if (almostDone >= 1.0 || quarter == 1)
                        {
                            int quarterYear = dateTime.Year;
                            // A Q1 tick closes the previous year, so that year is labelled.
                            if (quarter == 1)
                                quarterYear -= 1;
                            majorAnnotation = YearText(quarterYear);
                        }
                        int monthOffset = (dateTime.Month - 1) % 3;
                        int nextYear = dateTime.Year;
                        int nextMonth = dateTime.Month + 3 - monthOffset;
                        while (nextMonth > 12)
                        {
                            nextMonth -= 12;
                            nextYear += 1;
                        }
                        dateTime.Year = nextYear;
                        dateTime.Month = (byte)nextMonth;
                        dateTime.Day = 1;
                        dateTime.Hour = 0;
                        dateTime.Minute = 0;
                        dateTime.Second = 1;
                        dateTime.setFromJD(dateTime.JD);
                        break;
                    }

                case XAxisIntervals.XAxisIntervals_Years:
                    {
                        minorAnnotation = YearText(dateTime.Year);
                        // Year 0 and negative years count BC as 1 - year, so year 0 gives point 1
                        // (1 BC) and year -9 gives 10. A point that is a multiple of 10 closes a
                        // decade.
                        int point = dateTime.Year <= 0 ? 1 - dateTime.Year : dateTime.Year;
                        if (almostDone >= 1.0 || point % 10 == 0)
                        {
                            if (dateTime.Year <= 0)
                            {
                                int decadeBc = (point / 10) * 10;
                                majorAnnotation = $"{decadeBc}s BC";
                            }
                            else
                            {
                                // For AD, a tick on a round year closes the previous decade: 2020
                                // gives (2019 / 10) * 10 = 2010, so "2010s". At the axis end, 2023
                                // gives "2020s".
                                int decade = dateTime.Year % 10 == 0 ? ((dateTime.Year - 1) / 10) * 10 : (dateTime.Year / 10) * 10;
                                majorAnnotation = $"{decade}s";
                            }
                        }
                        dateTime.Year += 1;
                        dateTime.setFromJD(dateTime.JD);
                        break;
                    }

                case XAxisIntervals.XAxisIntervals_Decades:
                    {
                        int y = dateTime.Year <= 0 ? 1 - dateTime.Year : dateTime.Year;
                        // Decades are counted from year 1, so 2001 gives 2000 and the minor label
                        // "0s", and 2011 gives "10s". When the decade ends in 00, the century
                        // label uses decade - 10: 2000 gives 1900, so "1900s" labels the century
                        // just closed.
                        int decade = ((y - 1) / 10) * 10;
                        minorAnnotation = $"{decade % 100}s";
                        if (almostDone >= 1.0 || decade % 100 == 0)
                        {
                            int century = ((decade - 10) / 100) * 100;
                            majorAnnotation = dateTime.Year <= 0 ? $"{century}s BC" : $"{century}s";
                        }
                        dateTime.Year += 10;
                        dateTime.setFromJD(dateTime.JD);
                        break;
                    }
            }

            // The pass that steps past the end is pinned to the right edge, so the last label
            // spans up to the edge of the frame.
            if (almostDone > 1.0)
                x = rectMinor.Left + rectMinor.Width;

            // Ticks within 0.1% of the left edge or 1% of the right edge are not drawn, since the
            // frame already has lines there. Only the drawn ticks become grid positions.
            if (almostDone > 0.001 && almostDone < 0.99)
            {
                _xAxisDetails.VerticalXPositions.Add(x);
                dc.DrawLine(LinePen(1.0), new Point(x, rectMinor.Top), new Point(x, rectMinor.Bottom));
            }

            if (!string.IsNullOrEmpty(lastMinorAnnotation))
            {
                // Min and Abs keep the width positive even if x is left of the previous tick.
                // DrawFitNormalText leaves out labels wider than their gap.
                var textRect = new Rect(Math.Min(last, x), rectMinor.Top, Math.Abs(x - last), rectMinor.Height);
                DrawFitNormalText(dc, lastMinorAnnotation, textRect, fontSize, _foreBrush);
            }

            if (majorAnnotation.Length > 0)
            {
                // At the right end no divider is drawn, because the frame's edge is there already.
                if (almostDone < 0.99)
                    dc.DrawLine(LinePen(1.0), new Point(x, rectMajor.Top), new Point(x, rectMajor.Bottom));
                var textRect = new Rect(Math.Min(lastMajorX, x), rectMajor.Top, Math.Abs(x - lastMajorX), rectMajor.Height);
                DrawFitNormalText(dc, majorAnnotation, textRect, fontSize, _foreBrush);
                majorAnnotation = "";
                // The next major label will span from this tick.
                lastMajorX = x;
            }

            lastMinorAnnotation = minorAnnotation;
            last = x;
        } while (almostDone < 1.1);
    }

    /// <summary>
    /// The left column's outer half holds the degree labels and ticks, running leftwards from its
    /// right edge. The inner half is left for DrawEdgeCrossPointsLeftRight. Each minor or major
    /// tick height is stored for DrawData.
    /// </summary>
    private void DrawLeftAxis(DrawingContext dc, Rect rect)
    {
        var innerRect = rect with { X = rect.X + Math.Round(0.5 * rect.Width), Width = Math.Round(rect.Width * 0.5) };
        dc.DrawLine(LinePen(1.0), new Point(innerRect.Left, innerRect.Top), new Point(innerRect.Left, innerRect.Bottom));

        var outerRect = rect with { Width = rect.Width - innerRect.Width };
        double top = outerRect.Top;
        double height = outerRect.Height;
        double right = outerRect.Right;
        // Negative, so ticks and labels extend left from the divider. A major tick is 20% of the
        // outer half's width and a minor tick 10%.
        double textOffset = -outerRect.Width * 0.2;
        double fontSize = 14.0 * _fontScaleFactor;

        _yAxisDetails.HorizontalYPositions.Clear();
        int start = (int)Math.Round(_yAxisDetails.StartDeg);
        int end = (int)Math.Round(_yAxisDetails.EndDeg);
        // Steps one whole degree at a time, including the rounded end, so a non-integer modulus
        // can give one step past EndDeg.
        for (int deg = start; deg <= end; deg++)
        {
            // Clamps that step to the true end. For a 22.6° modulus, degree 23 is drawn at 22.6°,
            // the bottom edge.
            double fraction = Math.Min(deg, _yAxisDetails.EndDeg);
            double y = top + height * (fraction - _yAxisDetails.StartDeg) / (_yAxisDetails.EndDeg - _yAxisDetails.StartDeg);
            double tickLength = 0.0;
            // Major is tested first, so a degree that is a multiple of both steps gets a full
            // tick.
            if (deg % _yAxisDetails.MajorInt == 0)
            {
                tickLength = 1.0;
                _yAxisDetails.HorizontalYPositions.Add(y);
            }
            else if (deg % _yAxisDetails.MinorInt == 0)
            {
                tickLength = 0.5;
                _yAxisDetails.HorizontalYPositions.Add(y);
            }

            if (tickLength > 0.0)
                dc.DrawLine(LinePen(1.0), new Point(right, y), new Point(right + textOffset * tickLength, y));

            // Labels are independent of ticks. An unticked label sits at the divider, and a ticked
            // one sits a quarter past its tick's end.
            if (deg % _yAxisDetails.TextInt == 0)
            {
                double textX = right + textOffset * tickLength * 1.25;
                DrawNormalText(dc, $"{deg}°", new Point(textX, y), fontSize, _foreBrush, TextAlignment.Right);
            }
        }
    }

    /// <summary>
    /// Draws the plot's background bands and grid, the frame, the dashed radix lines when asked,
    /// then one line per point of the selected method. Along the way it rebuilds _edgeCrossPoints.
    /// Grid positions come from the axis methods, so it must run after DrawTopAxis and
    /// DrawLeftAxis.
    /// </summary>
    private void DrawData(DrawingContext dc, Rect rect, bool includeRadix)
    {
        Brush band = _reverseVideo ? FrozenBrush(Color.FromRgb(20, 20, 20)) : FrozenBrush(Color.FromRgb(245, 245, 245));
        Pen gridPen = FrozenPen(_reverseVideo ? Color.FromRgb(70, 70, 70) : Color.FromRgb(190, 190, 190), 1.0);

        // Shades every other gap between stored tick heights (between entries 0 and 1, 2 and 3,
        // and so on), which gives alternating bands one tick step tall.
        for (int i = 1; i < _yAxisDetails.HorizontalYPositions.Count; i++)
        {
            if (i % 2 != 1)
                continue;
            double top = _yAxisDetails.HorizontalYPositions[i - 1];
            double bottom = _yAxisDetails.HorizontalYPositions[i];
            dc.DrawRectangle(band, null, new Rect(rect.Left, top, rect.Width, bottom - top));
        }

        foreach (double y in _yAxisDetails.HorizontalYPositions)
        {
            // Turns each stored height back into degrees and draws a grid line only on major
            // multiples. With a 45° modulus, the height stored for 10° maps back to 10, and 10 % 5
            // is 0, so it gets a line. This works because the left column and the plot share their
            // top and height.
            if (Math.Abs(_modulusDegrees * (y - rect.Top) / rect.Height % _yAxisDetails.MajorInt) < 0.001)
                dc.DrawLine(gridPen, new Point(rect.Left, y), new Point(rect.Right, y));
        }

        foreach (double x in _xAxisDetails.VerticalXPositions)
            dc.DrawLine(gridPen, new Point(x, rect.Top), new Point(x, rect.Bottom));

        dc.DrawRectangle(null, LinePen(1.0), rect);

        DynReportRun? reportRun = _dynamicRun?.dynReportRun;
        DynMethodSelection? method = SelectedMethod();
        // Without a report run, a selected method or a usable time span, only the grid and frame
        // are drawn.
        if (reportRun is null || method is null || _xAxisDetails.DurationDays <= 0.001)
            return;

        if (includeRadix)
        {
            TChartPoints? radixPoints = reportRun.radixPosChart?.chartPoints;
            if (radixPoints is not null)
            {
                // Radix (natal) longitudes are drawn as dashed lines, 4 pixels on and 4 off,
                // across the full width, each in its point's color and at its folded height.
                var radixDash = new DashStyle(new double[] { 4.0, 4.0 }, 0.0);
                foreach (TChartPoint point in radixPoints.points)
                {
                    double value = point.positionValue(TPositionCoordinate.PC_Long);
                    if (!PositionValid(value))
                        continue;
                    double y = YForPosition(rect, value);
                    var pen = new Pen(FrozenBrush(ColorForPoint(point)), 1.0 * _lineThicknessMultiplier) { DashStyle = radixDash };
                    if (pen.CanFreeze)
                        pen.Freeze();
                    dc.DrawLine(pen, new Point(rect.Left, y), new Point(rect.Right, y));
                }
            }
        }

        // A new list on each pass, so crossings from an earlier render or modulus never carry
        // over.
        _edgeCrossPoints = [];

        // pIndex is both the index into the method's point definitions and the itemID that
        // graphic-ephemeris events carry, so each line gathers just its own events, in time order.
        for (int pIndex = 0; pIndex < method.pointDefinitionsFrom.Count; pIndex++)
        {
            TChartPointDefinition pointDef = method.pointDefinitionsFrom[pIndex];
            var pointEvents = _dynamicRun?.dynGEphemEvents?.ephemEvents
                .Where(e => e.eventType == GEphemEventType.GEphemEvent_Point && e.itemID == pIndex && e.methodID == _dynamicMethodID)
                .OrderBy(e => e.julDayUT)
                .ToList();
            if (pointEvents is { Count: > 0 })
                DrawPointLine(dc, rect, pointDef, pIndex, pointEvents);
        }
    }

    /// <summary>
    /// Draws one point's longitude over time as a single StreamGeometry. When the folded position
    /// jumps by more than half the plot height, the path is taken as crossing the 0/modulus edge:
    /// it is cut there and restarted at the opposite edge. That crossing, the first valid event and
    /// the last event are recorded as edge points. A dot marks each sign change.
    /// </summary>
    private void DrawPointLine(DrawingContext dc, Rect rect, TChartPointDefinition pointDef, int pIndex, IReadOnlyList<GEphemEvent> pointEvents)
    {
        Color baseColor = ColorForPoint(pointDef);
        Pen linePen = FrozenPen(baseColor, 2.0 * _lineThicknessMultiplier);
        Brush dotBrush = FrozenBrush(baseColor);

        var stream = new StreamGeometry();
        using (StreamGeometryContext stc = stream.Open())
        {
            // The previous event's x, y, sign and folded position. They are only read once a
            // figure has begun, so their starting zeros never reach the output.
            double prevY = 0.0;
            double prevX = 0.0;
            double prevDpos2 = 0.0;
            int prevSign = 0;
            bool beginFigure = false;

            for (int k = 0; k < pointEvents.Count; k++)
            {
                GEphemEvent evt = pointEvents[k];
                if (!PositionValid(evt.positionValue))
                    continue;

                double x = XForJD(rect, evt.julDayUT);
                // The code treats the fold as lying between 0 and the modulus, so dpos / modulus
                // is the fraction of the plot height.
                double dpos = AngleMath.modulus(evt.positionValue, _modulusDegrees);
                double y = rect.Top + rect.Height * (dpos / _modulusDegrees);
                // Sign index from the raw longitude: 95° gives 3. A change from one event to the
                // next triggers an ingress marker.
                int sign = (int)Math.Truncate(evt.positionValue / 30.0);

                // The first valid event starts the figure unfilled and open, and is recorded as
                // the line's left-edge crossing.
                if (!beginFigure)
                {
                    stc.BeginFigure(new Point(x, y), false, false);
                    beginFigure = true;
                    AddEdgePoint(evt, pIndex, GEphemEventType.GEphemEvent_AxisCrossLeft, evt.positionValue);
                }
                else
                {
                    // Recorded only when the last event in the list is itself valid, because
                    // invalid events are skipped before this point.
                    if (k == pointEvents.Count - 1)
                        AddEdgePoint(evt, pIndex, GEphemEventType.GEphemEvent_AxisCrossRight, evt.positionValue);

                    double dy = y - prevY;
                    // A jump of more than half the height means the folded value crossed a
                    // multiple of the modulus. Drawing straight through would put a false vertical
                    // stroke across the plot.
                    if (Math.Abs(dy) > rect.Height * 0.5)
                    {
                        int wholeRevol = (int)Math.Truncate(evt.positionValue / _modulusDegrees);
                        double edgePos;
                        GEphemEventType edgeType;
                        // A downward jump on screen (dy > 0) is a Rising crossing at the next
                        // multiple of the modulus above the current longitude. An upward jump is a
                        // Falling crossing at the multiple at or below it.
                        if (dy > 0.0)
                        {
                            edgeType = GEphemEventType.GEphemEvent_AxisCrossRising;
                            edgePos = _modulusDegrees * (wholeRevol + 1);
                        }
                        else
                        {
                            edgeType = GEphemEventType.GEphemEvent_AxisCrossFalling;
                            edgePos = _modulusDegrees * wholeRevol;
                        }

                        // Finds where between the two events the line meets the edge, from the
                        // distances on each side. With a 45° modulus, prev dpos 2 and new dpos 44,
                        // the line moves 2° to the top and 1° beyond, so the fraction is 2 / (2 +
                        // 1) ≈ 0.667.
                        double edgeFraction = prevDpos2 < _modulusDegrees * 0.5
                            ? prevDpos2 / (prevDpos2 + (_modulusDegrees - dpos))
                            : (_modulusDegrees - prevDpos2) / (_modulusDegrees - prevDpos2 + dpos);
                        // Guards against a zero denominator or rounding outside 0 to 1; a bad
                        // value falls back to the earlier event.
                        edgeFraction = double.IsFinite(edgeFraction) ? Math.Clamp(edgeFraction, 0.0, 1.0) : 0.0;

                        GEphemEvent prevEvt = pointEvents[k - 1];
                        // The crossing time is interpolated linearly with the same fraction as the
                        // crossing x.
                        double edgeJD = prevEvt.julDayUT + edgeFraction * (evt.julDayUT - prevEvt.julDayUT);

                        AddEdgePoint(evt, pIndex, edgeType, edgePos, edgeJD);
                        double edgeX = prevX + edgeFraction * (x - prevX);
                        // The old figure runs to the edge it was heading for, and a new
                        // unconnected figure starts on the opposite edge, at the same x.
                        double edgeY = dy >= 0 ? rect.Top : rect.Bottom;
                        stc.LineTo(new Point(edgeX, edgeY), true, false);
                        edgeY = dy < 0 ? rect.Top : rect.Bottom;
                        stc.BeginFigure(new Point(edgeX, edgeY), false, false);
                    }

                    // Runs after any edge split but before the LineTo, and uses the previous
                    // event's x so the dot sits between the two events.
                    if (sign != prevSign)
                        DrawSignIngressMarker(dc, rect, dotBrush, pointEvents[k - 1], evt, sign, prevSign, prevX);

                    stc.LineTo(new Point(x, y), true, false);
                }

                prevX = x;
                prevY = y;
                prevSign = sign;
                prevDpos2 = dpos;
            }
        }

        // Freezing the finished geometry lets WPF render it without tracking further changes.
        stream.Freeze();
        dc.DrawGeometry(null, linePen, stream);
    }

    /// <summary>
    /// Puts a dot where the line crosses a 30° sign cusp between two events, placed by linear
    /// interpolation. A sign index change of at most one counts as an ordinary step, whichever way
    /// it goes; a larger change is taken as wrapping between the last sign and the first.
    /// </summary>
    private void DrawSignIngressMarker(
        DrawingContext dc,
        Rect rect,
        Brush brush,
        GEphemEvent lastEvent,
        GEphemEvent evt,
        int sign,
        int lastSign,
        double xLast)
    {
        bool forward = Math.Abs(sign - lastSign) < 1.5;
        // For 2 to 3, or 3 back to 2, the cusp is at 3 × 30 = 90°. For a wrap such as 11 to 0 the
        // cusp is at 0°.
        int boundary = forward ? Math.Max(sign, lastSign) : Math.Min(sign, lastSign);
        double boundaryDeg = boundary * 30.0;
        double span = evt.positionValue - lastEvent.positionValue;
        if (Math.Abs(span) < 1E-09)
            return;

        // For 89° to 91° this gives (90 - 89) / 2 = 0.5. Across a wrap the raw span is near -360,
        // so the fraction lands close to 1 and is clamped.
        double fraction = (boundaryDeg - lastEvent.positionValue) / span;
        if (!double.IsFinite(fraction))
            return;
        fraction = Math.Clamp(fraction, 0.0, 1.0);

        double x = xLast + fraction * (XForJD(rect, evt.julDayUT) - xLast);
        double y = YForPosition(rect, boundaryDeg);
        double radius = 4.0 * _lineThicknessMultiplier;
        dc.DrawEllipse(brush, null, new Point(x, y), radius, radius);
    }

    /// <summary>
    /// Stores a crossing as a new GEphemEvent under the source's method, the current modulus and
    /// the given point index. The crossing time defaults to the source event's own time when none
    /// is passed.
    /// </summary>
    private void AddEdgePoint(
        GEphemEvent source,
        int itemID,
        GEphemEventType type,
        double positionValue,
        double? julDayUT = null)
    {
        _edgeCrossPoints.Add(new GEphemEvent
        {
            methodID = source.methodID,
            modulusDegs = _modulusDegrees,
            itemID = itemID,
            eventType = type,
            positionValue = positionValue,
            julDayUT = julDayUT ?? source.julDayUT
        });
    }

    /// <summary>
    /// Puts an aspect glyph at the time and first position of each exact-aspect hit for the current
    /// method. Aspects missing from the method's aspect set, or with glyph 0, are skipped.
    /// </summary>
    private void DrawAspects(DrawingContext dc, Rect rect)
    {
        DynMethodSelection? method = SelectedMethod();
        if (method is null || _dynamicRun?.dynReportEvents is null || _xAxisDetails.DurationDays <= 0.001)
            return;

        double fontSize = 14.0 * _fontScaleFactor;
        foreach (TDynamicEvent dynEvent in _dynamicRun.dynReportEvents.dynamicEvents)
        {
            if (dynEvent.methodID != _dynamicMethodID || dynEvent.dynEventType != TReportEvent.Hit_ExactAsp)
                continue;
            TAspectDefn? aspect = method.aspectSet?.aspectDefnForID(dynEvent.dynAspectID);
            if (aspect is null || aspect.Glyph == 0)
                continue;

            double x = XForJD(rect, dynEvent.julDayUT);
            double y = YForPosition(rect, dynEvent.dynPos[0]);
            DrawGlyphText(dc, GlyphHelper.StringFromGlyphAsChar(aspect.Glyph), new Point(x, y), fontSize, BrushForAspect(aspect), TextAlignment.Center);
        }
    }

    /// <summary>
    /// Marks each lunation at its time and folded longitude with a circle and a letter. A dataFlag
    /// of 0 gets a dark fill, a colored outline and "N"; any other value gets a colored fill, a
    /// black outline and "F".
    /// </summary>
    private void DrawLunations(DrawingContext dc, Rect rect)
    {
        if (_xAxisDetails.DurationDays <= 0.001)
            return;

        double fontSize = 14.0 * _fontScaleFactor;
        foreach (GEphemLunationPoint lunationPoint in _gEphemLunationPoints)
        {
            double[]? celestial = lunationPoint.calcResult.xxCelestial;
            // Entries without celestial positions are skipped; only element 0, taken as the
            // longitude, is used.
            if (celestial is null || celestial.Length <= 0)
                continue;

            double x = XForJD(rect, lunationPoint.calcResult.JDUT);
            double dpos = AngleMath.modulus(lunationPoint.calcResult.xxCelestial[0], _modulusDegrees);
            double y = rect.Top + rect.Height * (dpos / _modulusDegrees);
            // A non-finite x or y ends the loop, so no later lunations are drawn in that render.
            if (!double.IsFinite(x))
                break;
            if (!double.IsFinite(y))
                return;

            bool reverse = lunationPoint.calcResult.dataFlag == 0;
            // With the monochrome override on, white replaces yellow.
            Brush colorBrush = AppDefaults.shared.monochromeOverrideIsOn ? Brushes.White : Brushes.Yellow;
            Brush fill = reverse ? Brushes.Black : colorBrush;
            Brush line = reverse ? colorBrush : Brushes.Black;
            Brush glyphBrush = reverse ? colorBrush : Brushes.Black;
            double radius = 7.0 * _lineThicknessMultiplier;
            dc.DrawEllipse(fill, FrozenPen(line, 0.5 * _lineThicknessMultiplier), new Point(x, y), radius, radius);
            DrawNormalText(dc, reverse ? "N" : "F", new Point(x, y), fontSize, glyphBrush, TextAlignment.Center);
        }
    }

    /// <summary>
    /// Labels the radix longitudes in the right column. Each valid point gets a leader from the
    /// plot edge at its true folded height to a spread-out height, then its point glyph and sign
    /// glyph. itemID stores the point's index so the labels can find it after sorting.
    /// </summary>
    private void DrawRadixCrossPoints(DrawingContext dc, Rect rect)
    {
        TChartPoints? radixPoints = _dynamicRun?.dynReportRun?.radixPosChart?.chartPoints;
        if (radixPoints is null)
            return;

        var events = new List<GEphemEvent>();
        for (int k = 0; k < radixPoints.points.Count; k++)
        {
            double value = radixPoints.points[k].positionValue(TPositionCoordinate.PC_Long);
            if (!PositionValid(value))
                continue;
            events.Add(new GEphemEvent
            {
                modulusDegs = _modulusDegrees,
                positionValue = value,
                itemID = k,
            });
        }

        List<GEphemEvent> orderedRadix = events.OrderBy(e => e.modulusValue).ToList();
        // Labels are sorted by folded height and pushed apart to at least 3% of the column height,
        // so close positions do not overprint.
        List<double> distributed = ShiftModulusValues(orderedRadix.Select(e => e.modulusValue).ToList(), 0.03);

        // Left to right: the leader runs from the plot edge to 10% of the width, the point glyph
        // is centred at 30%, and the sign glyph at 65%.
        double left = rect.Left;
        double jothisLeft = left + rect.Width * 0.1;
        double glyphX = left + rect.Width * 0.3;
        double signX = left + rect.Width * 0.65;
        double glyphSize = 13.0 * _fontScaleFactor;

        for (int k = 0; k < orderedRadix.Count; k++)
        {
            GEphemEvent evt = orderedRadix[k];
            if (evt.itemID < 0 || evt.itemID >= radixPoints.points.Count)
                continue;

            TChartPoint point = radixPoints.points[evt.itemID];
            double yFrom = rect.Top + rect.Height * (evt.modulusValue / _modulusDegrees);
            double yText = rect.Top + rect.Height * (distributed[k] / _modulusDegrees);
            Color color = ColorForPoint(point);

            dc.DrawLine(FrozenPen(color, 1.0 * _lineThicknessMultiplier), new Point(jothisLeft, yText), new Point(left, yFrom));
            DrawPointGlyph(dc, point, new Point(glyphX, yText), glyphSize);
            DrawSignGlyph(dc, evt.positionValue, new Point(signX, yText), glyphSize);
        }
    }

    /// <summary>
    /// Labels where lines start (left) and end (right), taken from the edge points DrawData
    /// recorded. On the left only the inner half of the column is used, since DrawLeftAxis fills
    /// the outer half with degree labels. The right side is left out when omitRight is set.
    /// </summary>
    private void DrawEdgeCrossPointsLeftRight(DrawingContext dc, Rect leftRect, Rect rightRect, bool omitRight)
    {
        for (int i = 0; i <= 1; i++)
        {
            if (i == 1 && omitRight)
                break;

            Rect rect = i == 0 ? leftRect with { X = leftRect.X + leftRect.Width * 0.5, Width = leftRect.Width * 0.5 } : rightRect;
            GEphemEventType eventType = i == 0
                ? GEphemEventType.GEphemEvent_AxisCrossLeft
                : GEphemEventType.GEphemEvent_AxisCrossRight;

            List<GEphemEvent> events = _edgeCrossPoints
                .Where(e => e.eventType == eventType && e.methodID == _dynamicMethodID)
                .OrderBy(e => e.modulusValue)
                .ToList();

            List<double> distributed = ShiftModulusValues(events.Select(e => e.modulusValue).ToList(), 0.03);

            double edge;
            double minor;
            double major;
            double text;
            // The two sides mirror each other: offsets run leftwards from the left column's right
            // edge and rightwards from the right column's left edge, at 10%, 30% and 65% of the
            // width.
            if (i == 0)
            {
                edge = rect.Right;
                minor = edge - rect.Width * 0.1;
                major = edge - rect.Width * 0.3;
                text = edge - rect.Width * 0.65;
            }
            else
            {
                edge = rect.Left;
                minor = edge + rect.Width * 0.1;
                major = edge + rect.Width * 0.3;
                text = edge + rect.Width * 0.65;
            }

            double glyphSize = 13.0 * _fontScaleFactor;
            for (int k = 0; k < events.Count; k++)
            {
                GEphemEvent evt = events[k];
                // Events whose method or item index no longer matches the job's definitions have
                // no definition and are not labelled.
                TChartPointDefinition? pointDef = MethodPointDefinition(evt);
                if (pointDef is null)
                    continue;

                double yFrom = rect.Top + rect.Height * (evt.modulusValue / _modulusDegrees);
                double yText = rect.Top + rect.Height * (distributed[k] / _modulusDegrees);
                Color color = ColorForPoint(pointDef);

                dc.DrawLine(FrozenPen(color, 1.0 * _lineThicknessMultiplier), new Point(minor, yText), new Point(edge, yFrom));
                DrawPointGlyph(dc, pointDef, new Point(major, yText), glyphSize);
                DrawSignGlyph(dc, evt.positionValue, new Point(text, yText), glyphSize);
            }
        }
    }

    /// <summary>
    /// Labels every Rising and Falling crossing twice: once below the plot and once above it, since
    /// a line leaves through one edge and comes back through the other. Labels are spread along the
    /// time axis by at least 1.5% of the span.
    /// </summary>
    private void DrawEdgeCrossPointsTopBottom(DrawingContext dc, Rect topRect, Rect bottomRect)
    {
        var edgeTimeEvents = _edgeCrossPoints
            .Where(e => (e.eventType == GEphemEventType.GEphemEvent_AxisCrossFalling || e.eventType == GEphemEventType.GEphemEvent_AxisCrossRising) && e.methodID == _dynamicMethodID)
            .OrderBy(e => e.julDayUT)
            .ToList();

        if (edgeTimeEvents.Count == 0 || _xAxisDetails.DurationDays <= 0.001)
            return;

        List<double> distributed = ShiftTimeValues(edgeTimeEvents.Select(e => e.julDayUT).ToList(), 0.015);
        double glyphSize = 13.0 * _fontScaleFactor;

        for (int i = 0; i <= 1; i++)
        {
            Rect rect = i == 0 ? bottomRect : topRect;
            // The bottom row builds downward from its top edge and the top row builds upward from
            // its bottom edge; both edges touch the plot.
            double edge = i == 0 ? rect.Top : rect.Bottom;
            double minor = i == 0 ? edge + rect.Height * 0.1 : edge - rect.Height * 0.1;
            double majorY = i == 0 ? edge + rect.Height * 0.333 : edge - rect.Height * 0.333;
            double textY = i == 0 ? edge + rect.Height * 0.666 : edge - rect.Height * 0.666;

            for (int k = 0; k < edgeTimeEvents.Count; k++)
            {
                GEphemEvent evt = edgeTimeEvents[k];
                TChartPointDefinition? pointDef = MethodPointDefinition(evt);
                if (pointDef is null)
                    continue;

                // XForJD uses only the row's Left and Width, which match the plot's, so these x
                // values line up with the plot.
                double fromX = XForJD(rect, evt.julDayUT);
                double toX = XForJD(rect, distributed[k]);
                Color color = ColorForPoint(pointDef);

                dc.DrawLine(FrozenPen(color, 1.0 * _lineThicknessMultiplier), new Point(fromX, edge), new Point(toX, minor));
                DrawPointGlyph(dc, pointDef, new Point(toX, majorY), glyphSize);
                // A crossing lies exactly on a multiple of the modulus, and that can be a sign
                // cusp (for example with a 30° modulus). Shifting 0.1° down for the bottom row and
                // up for the top row shows the sign on each side of it.
                double signPosition = i == 0 ? AngleMath.mod360(evt.positionValue - 0.1) : AngleMath.mod360(evt.positionValue + 0.1);
                DrawSignGlyph(dc, signPosition, new Point(toX, textY), glyphSize);
            }
        }
    }

    /// <summary>
    /// Spreads sorted positions so that neighbours are at least spacing apart, as fractions of the
    /// modulus. The forward pass pushes values down, with the first kept at least spacing / 2 from
    /// the top; the backward pass then pulls values up, keeping the last at least spacing / 2 from
    /// the bottom. With a 45° modulus and spacing 0.03, the values 10, 10.5 and 11 become 10, 11.35
    /// and 12.70.
    /// </summary>
    private List<double> ShiftModulusValues(List<double> values, double spacing)
    {
        // Works on a copy, so the caller's list is not changed.
        var shifted = values.ToList();
        double previous = -spacing * 0.5;
        for (int i = 0; i < shifted.Count; i++)
        {
            double value = shifted[i];
            if (value / _modulusDegrees - previous < spacing)
                shifted[i] = (previous + spacing) * _modulusDegrees;
            value = shifted[i];
            previous = value / _modulusDegrees;
        }

        previous = 1.0 + spacing * 0.5;
        for (int i = shifted.Count - 1; i >= 0; i--)
        {
            double value = shifted[i];
            double fraction = value / _modulusDegrees;
            if (previous - fraction < spacing)
                shifted[i] = (previous - spacing) * _modulusDegrees;
            value = shifted[i];
            previous = value / _modulusDegrees;
        }

        return shifted;
    }

    /// <summary>
    /// Same two-pass spreading as ShiftModulusValues, but on Julian days measured as fractions of
    /// the axis span. The input must be sorted by time, as DrawEdgeCrossPointsTopBottom supplies
    /// it.
    /// </summary>
    private List<double> ShiftTimeValues(List<double> values, double spacing)
    {
        var shifted = values.ToList();
        double previous = -spacing * 0.5;
        for (int i = 0; i < shifted.Count; i++)
        {
            double value = shifted[i] - _xAxisDetails.StartJD;
            if (value / _xAxisDetails.DurationDays - previous < spacing)
                shifted[i] = (previous + spacing) * _xAxisDetails.DurationDays + _xAxisDetails.StartJD;
            value = shifted[i] - _xAxisDetails.StartJD;
            previous = value / _xAxisDetails.DurationDays;
        }

        previous = 1.0 + spacing * 0.5;
        for (int i = shifted.Count - 1; i >= 0; i--)
        {
            double value = shifted[i] - _xAxisDetails.StartJD;
            double fraction = value / _xAxisDetails.DurationDays;
            if (previous - fraction < spacing)
                shifted[i] = (previous - spacing) * _xAxisDetails.DurationDays + _xAxisDetails.StartJD;
            value = shifted[i] - _xAxisDetails.StartJD;
            previous = value / _xAxisDetails.DurationDays;
        }

        return shifted;
    }

    /// <summary>
    /// Returns the method at _dynamicMethodID, clamped into the job's list, or null when there is
    /// no job or no method.
    /// </summary>
    private DynMethodSelection? SelectedMethod()
    {
        DynReportJob? job = _dynamicRun?.dynReportRun?.dynReportJob;
        if (job is null || job.dynMethodSelections.Count == 0)
            return null;

        int id = Math.Clamp(_dynamicMethodID, 0, job.dynMethodSelections.Count - 1);
        return job.dynMethodSelections[id];
    }

    /// <summary>
    /// Returns the point definition an edge event refers to, through its methodID and itemID. It
    /// returns null for any index outside the job's lists instead of throwing.
    /// </summary>
    private TChartPointDefinition? MethodPointDefinition(GEphemEvent evt)
    {
        DynReportJob? job = _dynamicRun?.dynReportRun?.dynReportJob;
        if (job is null || evt.methodID < 0 || evt.methodID >= job.dynMethodSelections.Count)
            return null;

        List<TChartPointDefinition> pointDefinitions = job.dynMethodSelections[evt.methodID].pointDefinitionsFrom;
        if (evt.itemID < 0 || evt.itemID >= pointDefinitions.Count)
            return null;

        return pointDefinitions[evt.itemID];
    }

    /// <summary>
    /// Maps a Julian day linearly onto rect's width; times outside the span land outside the rect.
    /// A zero or negative span puts every time at the left edge.
    /// </summary>
    private double XForJD(Rect rect, double jd)
    {
        if (_xAxisDetails.DurationDays <= 0.0)
            return rect.Left;
        return rect.Left + rect.Width * ((jd - _xAxisDetails.StartJD) / _xAxisDetails.DurationDays);
    }

    /// <summary>
    /// Rebuilds the date from its fields into a new value, so changes to the result leave the
    /// argument as it was.
    /// </summary>
    private static ETDateTime CopyDateTime(ETDateTime dateTime)
    {
        return new ETDateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second);
    }

    private static string MonthName(ETDateTime dateTime)
    {
        // An out-of-range month gives "?" instead of an index error.
        string[] months = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
        if (dateTime.Month < 1 || dateTime.Month > 12)
            return "?";
        return months[dateTime.Month - 1];
    }

    /// <summary>
    /// Year 0 and below are shown BC as 1 - year, so -43 becomes "44 BC". Years 1 to 99 get "AD" so
    /// they are not read as short forms.
    /// </summary>
    private static string YearText(int year)
    {
        if (year <= 0)
            return $"{1 - year} BC";
        if (year < 100)
            return $"{year} AD";
        return year.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Folds a longitude into the modulus and maps it onto rect's height, with 0 at the top.
    /// </summary>
    private double YForPosition(Rect rect, double position)
    {
        double dpos = AngleMath.modulus(position, _modulusDegrees);
        return rect.Top + rect.Height * (dpos / _modulusDegrees);
    }

    /// <summary>
    /// The values -1 and -99, and NaN, are treated as invalid; callers skip such positions.
    /// </summary>
    private static bool PositionValid(double value)
    {
        return value != -1.0 && value != -99.0 && !double.IsNaN(value);
    }

    private void DrawPointGlyph(DrawingContext dc, TChartPointDefinition point, Point center, double fontSize)
    {
        DrawGlyphText(dc, point.getGlyphFull(), center, fontSize, FrozenBrush(ColorForPoint(point)), TextAlignment.Center);
    }

    private void DrawSignGlyph(DrawingContext dc, double position, Point center, double fontSize)
    {
        // Sign index 1 to 12 from the longitude: 95° gives floor(95 / 30) + 1 = 4. The clamp
        // guards against a fold result of exactly 360.
        int signIndex = Math.Clamp((int)Math.Floor(AngleMath.mod360(position) / 30.0) + 1, 1, 12);
        var signGlyph = PointTables.SignGlyph[signIndex];
        Color signColor = Fore(WheelColor.FromLongInt(ColorCatalog.shared.currentSignColors.colorForSign(signIndex)));
        DrawGlyphText(dc, GlyphHelper.StringFromGlyphAsChar(signGlyph), center, fontSize, FrozenBrush(signColor), TextAlignment.Center);
    }

    /// <summary>
    /// Packs the color with red in the low byte, passes it through
    /// ColorAppearance.colorFromForeLongInt with the reverse-video and monochrome flags, and
    /// unpacks it in the same byte order.
    /// </summary>
    private Color Fore(Color c)
    {
        int word = c.B << 16 | c.G << 8 | c.R;
        int fore = ColorAppearance.colorFromForeLongInt(word, _reverseVideo, AppDefaults.shared.monochromeOverrideIsOn);
        return Color.FromRgb((byte)(fore & 0xff), (byte)((fore >> 8) & 0xff), (byte)((fore >> 16) & 0xff));
    }

    /// <summary>
    /// Only CP_Point definitions whose pointID1 is a defined ChartPoint get a catalog color.
    /// Anything else, including null, falls back to black, still passed through Fore so that
    /// reverse video and monochrome apply.
    /// </summary>
    private Color ColorForPoint(TChartPointDefinition? point)
    {
        if (point is not null && point.pointType == TChartPointType.CP_Point && Enum.IsDefined(typeof(ChartPoint), point.pointID1))
        {
            int longInt = ColorCatalog.shared.currentPointColors.colorForPoint((ChartPoint)point.pointID1);
            return Fore(WheelColor.FromLongInt(longInt));
        }

        return Fore(Colors.Black);
    }

    /// <summary>
    /// The raw value is read as alpha, red, green and blue from the high byte down. Only the RGB
    /// part goes through Fore; the alpha is put back afterwards.
    /// </summary>
    private Brush BrushForAspect(TAspectDefn aspect)
    {
        int raw = Aspects.colorForAspectDefn(aspect);
        byte a = (byte)((raw >> 24) & 0xff);
        byte rv = (byte)((raw >> 16) & 0xff);
        byte gv = (byte)((raw >> 8) & 0xff);
        byte bv = (byte)(raw & 0xff);
        Color c = Fore(Color.FromRgb(rv, gv, bv));
        return FrozenBrush(Color.FromArgb(a, c.R, c.G, c.B));
    }

    /// <summary>
    /// The anchor is the text's vertical centre and, by alignment, its right end, its middle or its
    /// left start. Empty text is skipped.
    /// </summary>
    private void DrawNormalText(DrawingContext dc, string text, Point anchor, double fontSize, Brush brush, TextAlignment alignment)
    {
        if (string.IsNullOrEmpty(text))
            return;

        FormattedText formatted = CreateFormattedText(text, fontSize, brush);
        Point origin = alignment switch
        {
            TextAlignment.Right => new Point(anchor.X - formatted.Width, anchor.Y - formatted.Height / 2.0),
            TextAlignment.Center => new Point(anchor.X - formatted.Width / 2.0, anchor.Y - formatted.Height / 2.0),
            _ => new Point(anchor.X, anchor.Y - formatted.Height / 2.0),
        };
        dc.DrawText(formatted, origin);
    }

    /// <summary>
    /// Centres text in rect, but draws nothing when the text is wider than rect, so crowded axis
    /// labels drop out instead of overlapping.
    /// </summary>
    private void DrawFitNormalText(DrawingContext dc, string text, Rect rect, double fontSize, Brush brush)
    {
        if (rect.Width <= 1.0 || rect.Height <= 1.0 || string.IsNullOrEmpty(text))
            return;

        FormattedText formatted = CreateFormattedText(text, fontSize, brush);
        if (formatted.Width > rect.Width)
            return;

        Point origin = new(rect.Left + (rect.Width - formatted.Width) / 2.0, rect.Top + (rect.Height - formatted.Height) / 2.0);
        dc.DrawText(formatted, origin);
    }

    private FormattedText CreateFormattedText(string text, double fontSize, Brush brush)
    {
        // Uses the element's DPI so that text is sized correctly on high-DPI screens.
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        return new FormattedText(
            text,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI"),
            fontSize,
            brush,
            dpi.PixelsPerDip);
    }

    /// <summary>
    /// Draws glyphs through FontView in the "RalreVia" font, centred on a box about half a font
    /// size wide per character and 1.4 font sizes tall. Only a SolidColorBrush's color is carried
    /// over; any other brush draws black.
    /// </summary>
    private static void DrawGlyphText(DrawingContext dc, string text, Point center, double fontSize, Brush brush, TextAlignment alignment)
    {
        if (string.IsNullOrEmpty(text))
            return;

        Color color = Colors.Black;
        if (brush is SolidColorBrush solid)
            color = solid.Color;

        Rect rect = Rect.Inflate(new Rect(center, new Size(0, 0)), fontSize * text.Length * 0.5, fontSize * 0.7);
        var view = new FontView
        {
            text = text,
            textColor = color,
        };
        view.loadFont("RalreVia", fontSize, RalreVia.Rendering.FontStyle.FontStyle_Normal, alignment, FVTextAlignmentVertical.Centre);
        view.Draw(dc, rect);
    }

    /// <summary>
    /// Reverses the plot mapping: x gives a Julian day, y a degree within the modulus. The day is
    /// moved back to local time with the job's timezone. The text is cleared outside the plot or
    /// when there is no span or job.
    /// </summary>
    private void GEphemView_MouseMove(object sender, MouseEventArgs e)
    {
        Point position = e.GetPosition(this);
        if (!_plotRect.Contains(position) || _xAxisDetails.DurationDays <= 0.001 || _dynamicRun?.dynReportRun?.dynReportJob is null)
        {
            CursorTextChanged?.Invoke(this, "");
            return;
        }

        double jd = _xAxisDetails.StartJD + _xAxisDetails.DurationDays * ((position.X - _plotRect.Left) / _plotRect.Width);
        double deg = _modulusDegrees * ((position.Y - _plotRect.Top) / _plotRect.Height);
        double tz = _dynamicRun.dynReportRun.dynReportJob.timeSpan.timezoneHours;
        var timeDate = new ETDateTime();
        timeDate.setFromJD(jd - tz / 24.0);
        string text = $"{timeDate.dateAsString()}, {AngleFormatter.angleAsStringMins(deg)}";
        CursorTextChanged?.Invoke(this, text);
    }

    /// <summary>
    /// The current foreground at a thickness scaled by the size multiplier.
    /// </summary>
    private Pen LinePen(double thickness)
    {
        return FrozenPen(_foreBrush, thickness * _lineThicknessMultiplier);
    }

    /// <summary>
    /// Freezing makes the brush and pen unchangeable, so WPF can render them without tracking
    /// changes; a fresh one is made for each call.
    /// </summary>
    private static Pen FrozenPen(Color color, double thickness)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        var pen = new Pen(brush, thickness);
        if (pen.CanFreeze)
            pen.Freeze();
        return pen;
    }

    private static Pen FrozenPen(Brush brush, double thickness)
    {
        var pen = new Pen(brush, thickness);
        if (pen.CanFreeze)
            pen.Freeze();
        return pen;
    }

    /// <summary>
    /// A frozen solid brush, for the same reason as FrozenPen.
    /// </summary>
    private static Brush FrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
