/*
 * Draws a WPF time map for dynamic events: a header with column titles and a calendar scale, and
 * one row per event group showing its two points, aspect, method and a timeline graph.
 * ColumnsForWidth lays out fixed columns with the graph column taking the remaining width. Drawing
 * and header hit-testing both recompute the columns from a width, so header and rows line up at
 * the same width. Brushes are static shared state: EnsureBrushes loads theme brushes for the
 * reverse-video setting, and until then the white/gray field defaults are used. Times become x
 * positions by a linear mapping over the run's jdut1..jdut2 span.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using RalreVia.Common;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Colors;
using RalreVia.Common.Aspects;
using RalreVia.Common.Dynamic;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;
using RalreVia.Rendering;
using RalreVia.Rendering.Wheels;
using WMediaColor = System.Windows.Media.Color;
using WRect = System.Windows.Rect;
using WTextAlignment = System.Windows.TextAlignment;
using WTextTrimming = System.Windows.TextTrimming;

namespace RalreVia.App.Controls
{
  internal static class DynamicTimeMapLayout
  {
    /// <summary>
    /// Row n occupies y from n * RowHeight in the rows' local coordinates; HeaderHeight is the
    /// clickable height used by SortOrderForHeaderPoint.
    /// </summary>
    public const double HeaderHeight = 42;
    public const double RowHeight = 40;

    private const double PointColumnWidth = 42;
    private const double AspectColumnWidth = 42;
    private const double MethodColumnWidth = 60;
    private const double BlankColumnWidth = 16;
    private const double MinimumGraphWidth = 160;

    private static readonly Typeface TextTypeface = new Typeface("Segoe UI");

    /// <summary>
    /// Defaults stay in effect until the first EnsureBrushes call replaces them with theme
    /// resources.
    /// </summary>
    private static Brush HeaderBackground = Brushes.White;
    private static Brush WhiteBrush = Brushes.White;
    private static Brush AlternateBrush = Brushes.White;
    private static Brush SelectionBrush = Brushes.White;
    private static Brush GridBrush = Brushes.Gray;
    private static Brush FrameBrush = Brushes.Gray;
    private static Brush BlackBrush = Brushes.Black;
    private static Brush GreenBrush = FrozenBrush(WMediaColor.FromRgb(0, 130, 0));
    private static Brush BlueBrush = FrozenBrush(WMediaColor.FromRgb(0, 0, 150));
    private static Brush DirnsBrush = FrozenBrush(WMediaColor.FromRgb(150, 80, 0));
    private static bool _brushesBuilt;
    private static bool _reverseVideo;

    public static void EnsureBrushes(bool reverseVideo)
    {
      // Rebuilds only on the first call or when the reverse-video flag changes; otherwise the
      // cached brushes are kept.
      if (_brushesBuilt && _reverseVideo == reverseVideo) return;
      _reverseVideo = reverseVideo;
      RebuildBrushes();
      _brushesBuilt = true;
    }

    /// <summary>
    /// A missing resource, a non-brush resource or no running Application all fall back to gray.
    /// </summary>
    private static Brush Res(string key)
      => (Application.Current?.TryFindResource(key) as Brush) ?? Brushes.Gray;

    /// <summary>
    /// Packs the colour with red in the lowest byte, passes it through the foreground colour
    /// mapping for reverse video and the monochrome override, then unpacks with the same byte
    /// order; FromRgb(0,130,0) packs to 0x008200.
    /// </summary>
    private static WMediaColor ForeColorOf(WMediaColor c)
    {
      var lcol = ColorAppearance.colorFromForeLongInt(
        c.B << 16 | c.G << 8 | c.R,
        _reverseVideo,
        AppDefaults.shared.monochromeOverrideIsOn);
      return WMediaColor.FromRgb((byte)(lcol & 0xFF), (byte)((lcol >> 8) & 0xFF), (byte)((lcol >> 16) & 0xFF));
    }

    private static Brush Fore(WMediaColor c) => FrozenBrush(ForeColorOf(c));

    private static void RebuildBrushes()
    {
      WhiteBrush = Res("Theme.WindowBackground");
      HeaderBackground = Res("Theme.SurfaceAlt");
      AlternateBrush = Res("Theme.SurfaceSunken");
      SelectionBrush = Res("Theme.SelectionFill");
      GridBrush = Res("Theme.Border");
      FrameBrush = Res("Theme.TextSecondary");
      BlackBrush = Res("Theme.TextPrimary");
      // Routed through Fore so the method colours follow reverse video; the field initializers
      // hold the unmapped colours before the first rebuild.
      GreenBrush = Fore(WMediaColor.FromRgb(0, 130, 0));
      BlueBrush = Fore(WMediaColor.FromRgb(0, 0, 150));
      DirnsBrush = Fore(WMediaColor.FromRgb(150, 80, 0));
    }

    /// <summary>
    /// Fixed columns take 42+42+42+60 = 186; for width 600 the graph is 600-186-16 = 398 and blank
    /// spans 584..600, while width 300 is treated as 404, giving a 202-wide graph that extends past
    /// the visible width. Heights are 0; callers set them with WithHeight or WithYHeight.
    /// </summary>
    public static TimeMapColumns ColumnsForWidth(double width)
    {
      var effectiveWidth = Math.Max(width, 404);
      var x = 0.0;
      var point1 = new Rect(x, 0, PointColumnWidth, 0); x += PointColumnWidth;
      var aspect = new Rect(x, 0, AspectColumnWidth, 0); x += AspectColumnWidth;
      var point2 = new Rect(x, 0, PointColumnWidth, 0); x += PointColumnWidth;
      var method = new Rect(x, 0, MethodColumnWidth, 0); x += MethodColumnWidth;
      var graphWidth = Math.Max(MinimumGraphWidth, effectiveWidth - x - BlankColumnWidth);
      var graph = new Rect(x, 0, graphWidth, 0); x += graphWidth;
      var blank = new Rect(x, 0, BlankColumnWidth, 0);
      return new TimeMapColumns(point1, aspect, point2, method, graph, blank);
    }

    /// <summary>
    /// Expects a point in header-local coordinates, since WithHeight places every column at y=0;
    /// clicks in the graph or blank column, or below HeaderHeight, return null.
    /// </summary>
    public static TSortOrder? SortOrderForHeaderPoint(Point point, double width)
    {
      var columns = ColumnsForWidth(width);
      if (WithHeight(columns.P1, HeaderHeight).Contains(point)) return TSortOrder.Sort_P1;
      if (WithHeight(columns.Aspect, HeaderHeight).Contains(point)) return TSortOrder.Sort_Aspect;
      if (WithHeight(columns.P2, HeaderHeight).Contains(point)) return TSortOrder.Sort_P2;
      if (WithHeight(columns.Method, HeaderHeight).Contains(point)) return TSortOrder.Sort_Method;
      return null;
    }

    public static void DrawHeader(
      DrawingContext dc,
      Visual visual,
      Rect bounds,
      DynamicRun dynamicRun,
      DynamicTimeMapHeaderDivisions divisions)
    {
      dc.DrawRectangle(HeaderBackground, null, bounds);
      var columns = ColumnsForWidth(bounds.Width);

      DrawColumnHeader(dc, visual, WithHeight(columns.P1, bounds.Height), "P1");
      DrawColumnHeader(dc, visual, WithHeight(columns.Aspect, bounds.Height), "Asp");
      DrawColumnHeader(dc, visual, WithHeight(columns.P2, bounds.Height), "P2");
      DrawColumnHeader(dc, visual, WithHeight(columns.Method, bounds.Height), "Meth");
      var graphRect = WithHeight(columns.Graph, bounds.Height);
      DrawCalendarHeader(dc, visual, graphRect, dynamicRun, divisions);

      DrawVerticalLine(dc, columns.P1.Right, bounds.Top, bounds.Bottom, GridBrush);
      DrawVerticalLine(dc, columns.Aspect.Right, bounds.Top, bounds.Bottom, GridBrush);
      DrawVerticalLine(dc, columns.P2.Right, bounds.Top, bounds.Bottom, GridBrush);
      DrawVerticalLine(dc, columns.Method.Right, bounds.Top, bounds.Bottom, GridBrush);
      DrawVerticalLine(dc, columns.Graph.Right, bounds.Top, bounds.Bottom, GridBrush);
      // The bottom rule stops at the lesser of the bounds width and the blank column's right edge,
      // so at widths under 404 it is clipped to the bounds.
      DrawHorizontalLine(dc, bounds.Left, Math.Min(bounds.Width, columns.Blank.Right), bounds.Bottom - 0.5, GridBrush);
    }

    /// <summary>
    /// Each inner list of groups is one row, and its first event supplies the point, aspect and
    /// method columns. Rows are laid out from y=0 regardless of bounds.Top, and a selectedRow that
    /// matches no index highlights nothing.
    /// </summary>
    public static void DrawRows(
      DrawingContext dc,
      Visual visual,
      Rect bounds,
      DynamicRun dynamicRun,
      IReadOnlyList<IReadOnlyList<TDynamicEvent>> groups,
      DynamicTimeMapHeaderDivisions divisions,
      bool showEventTypeGlyphs,
      bool showDates,
      bool monthFirst,
      int selectedRow)
    {
      dc.DrawRectangle(WhiteBrush, null, bounds);
      var columns = ColumnsForWidth(bounds.Width);

      for (var row = 0; row < groups.Count; row++)
      {
        var y = row * RowHeight;
        var rowBounds = new Rect(0, y, Math.Min(bounds.Width, columns.Blank.Right), RowHeight);
        var rowBrush = row == selectedRow ? SelectionBrush : (row % 2 == 0 ? WhiteBrush : AlternateBrush);
        dc.DrawRectangle(rowBrush, null, rowBounds);

        var group = groups[row];
        // Empty groups or a missing report run still get their stripe and grid line, just no
        // content.
        if (group.Count > 0 && dynamicRun?.dynReportRun is not null)
        {
          DrawEventColumns(dc, visual, columns, y, group[0], dynamicRun);
          DrawTimeMapRow(
            dc,
            visual,
            WithYHeight(columns.Graph, y, RowHeight),
            group,
            dynamicRun,
            divisions,
            showEventTypeGlyphs,
            showDates,
            monthFirst);
        }
        DrawHorizontalLine(dc, rowBounds.Left, rowBounds.Right, y + RowHeight - 0.5, GridBrush);
      }

      // Dividers run to the larger of the bounds height and the rows' total height; with 3 rows in
      // a 200-tall area that is max(199.5, 119.5) = 199.5, so lines continue below the last row.
      var dividerHeight = Math.Max(bounds.Height - 0.5, groups.Count * RowHeight - 0.5);
      DrawVerticalLine(dc, columns.P1.Right, bounds.Top, dividerHeight, GridBrush);
      DrawVerticalLine(dc, columns.Aspect.Right, bounds.Top, dividerHeight, GridBrush);
      DrawVerticalLine(dc, columns.P2.Right, bounds.Top, dividerHeight, GridBrush);
      DrawVerticalLine(dc, columns.Method.Right, bounds.Top, dividerHeight, GridBrush);
      DrawVerticalLine(dc, columns.Graph.Right, bounds.Top, dividerHeight, GridBrush);
    }

    private static void DrawCalendarHeader(
      DrawingContext dc,
      Visual visual,
      Rect rect,
      DynamicRun dynamicRun,
      DynamicTimeMapHeaderDivisions divisions)
    {
      // Without events, divisions, or a positive duration (checked below, which keeps XForJD from
      // dividing by zero), only a plain label is shown.
      if (dynamicRun?.dynReportEvents is null || divisions is null)
      {
        DrawText(dc, visual, "Date/Time", rect, 11, BlackBrush, WTextAlignment.Center);
        return;
      }

      var startJd = dynamicRun.dynReportEvents.jdut1;
      var duration = dynamicRun.dynReportEvents.jdut2 - dynamicRun.dynReportEvents.jdut1;
      if (duration <= 0)
      {
        DrawText(dc, visual, "Date/Time", rect, 11, BlackBrush, WTextAlignment.Center);
        return;
      }

      // Insets the frame 2.5 horizontally and 0.5 vertically; the top half holds major divisions
      // and the bottom half minor ones.
      var graphRect = Rect.Inflate(rect, -2.5, -0.5);
      var framePen = new System.Windows.Media.Pen(FrameBrush, 1);
      dc.DrawRectangle(null, framePen, graphRect);

      var minorTop = graphRect.Top;
      // Snapped to a half pixel for a crisp 1px rule: top 0.5 and height 41 give floor(21) + 0.5 =
      // 21.5.
      var minorBottom = Math.Floor(graphRect.Top + graphRect.Height * 0.5) + 0.5;
      var majorBottom = graphRect.Bottom;
      DrawHorizontalLine(dc, graphRect.Left, graphRect.Right, minorBottom, FrameBrush);

      // previousX starts at the frame's left edge, so annotation 0 labels the span from that edge
      // to division 1; each later division i closes the span labelled by annotation i-1.
      var previousX = graphRect.Left;
      for (var i = 1; i < divisions.jdDivisionsMinor.Count; i++)
      {
        var x = XForJD(graphRect, divisions.jdDivisionsMinor[i], startJd, duration);
        DrawVerticalLine(dc, x, minorBottom, majorBottom, FrameBrush);
        var width = x - previousX;
        // Spans of zero or negative width are not labelled, and annotation lists shorter than the
        // division list are tolerated.
        if (width > 0 && i - 1 < divisions.jdAnnotationsMinor.Count)
        {
          DrawText(dc, visual, divisions.jdAnnotationsMinor[i - 1], new Rect(
            previousX, minorBottom, width, majorBottom - minorBottom), 10, BlackBrush, WTextAlignment.Center);
        }
        previousX = x;
      }

      previousX = graphRect.Left;
      for (var i = 1; i < divisions.jdDivisionsMajor.Count; i++)
      {
        var x = XForJD(graphRect, divisions.jdDivisionsMajor[i], startJd, duration);
        DrawVerticalLine(dc, x, minorTop, minorBottom, FrameBrush);
        var width = x - previousX;
        if (width > 0 && i - 1 < divisions.jdAnnotationsMajor.Count)
        {
          DrawText(dc, visual, divisions.jdAnnotationsMajor[i - 1], new Rect(
            previousX, minorTop, width, minorBottom - minorTop), 10, BlackBrush, WTextAlignment.Center);
        }
        previousX = x;
      }
    }

    /// <summary>
    /// Point index 0 is looked up in the method's from-definitions and 1 in its to-definitions;
    /// failed lookups give an empty glyph, which DrawGlyph skips, and a black brush.
    /// </summary>
    private static void DrawEventColumns(
      DrawingContext dc,
      Visual visual,
      TimeMapColumns columns,
      double y,
      TDynamicEvent dynEvent,
      DynamicRun dynamicRun)
    {
      var p1 = PointForEvent(dynamicRun, dynEvent, 0);
      var p2 = PointForEvent(dynamicRun, dynEvent, 1);
      var asp = AspectForEvent(dynamicRun, dynEvent);
      var meth = MethodForEvent(dynamicRun, dynEvent);
      DrawGlyph(dc, WithYHeight(columns.P1, y, RowHeight), p1?.glyphAsString ?? "", ColorForPoint(p1), 14);
      DrawGlyph(dc, WithYHeight(columns.Aspect, y, RowHeight), asp is null ? "" : GlyphHelper.StringFromGlyphAsChar((int)asp.Glyph), ColorForAspect(asp), 14);
      DrawGlyph(dc, WithYHeight(columns.P2, y, RowHeight), p2?.glyphAsString ?? "", ColorForPoint(p2), 14);
      DrawText(dc, visual, MethodText(meth), WithYHeight(columns.Method, y, RowHeight), 12, BrushForMethod(meth), WTextAlignment.Center);
    }

    /// <summary>
    /// Draws in two passes: lines and text first, then the event markers, so markers sit on top of
    /// the connecting lines.
    /// </summary>
    private static void DrawTimeMapRow(
      DrawingContext dc,
      Visual visual,
      Rect rect,
      IReadOnlyList<TDynamicEvent> items,
      DynamicRun dynamicRun,
      DynamicTimeMapHeaderDivisions divisions,
      bool showEventTypeGlyphs,
      bool showDates,
      bool monthFirst)
    {
      if (dynamicRun.dynReportEvents is null || dynamicRun.dynReportRun?.dynReportJob is null || items.Count == 0) return;

      // Insets the plot 2 pixels from the column's left edge and keeps its width at least 1.
      var bounds = new Rect(rect.Left + 2, rect.Top, Math.Max(1, rect.Width - 2), rect.Height);
      var startJd = dynamicRun.dynReportEvents.jdut1;
      var duration = dynamicRun.dynReportEvents.jdut2 - dynamicRun.dynReportEvents.jdut1;
      if (duration <= 0) return;

      double lineFrac = showEventTypeGlyphs && showDates ? 0.5 : (showEventTypeGlyphs ? 0.4 : (showDates ? 0.33 : 0.5));
      double abbrFrac = showEventTypeGlyphs && showDates ? 0.8 : 0.67;
      double dateFrac = showEventTypeGlyphs && showDates ? 0.25 : 0.67;
      var lineY = Math.Floor(bounds.Top + bounds.Height * lineFrac) + 0.5;
      var abbrY = Math.Floor(bounds.Top + bounds.Height * abbrFrac) + 0.5;
      var dateY = Math.Floor(bounds.Top + bounds.Height * dateFrac) + 0.5;

      if (divisions is not null)
      {
        foreach (var jd in divisions.jdDivisionsMinor)
        {
          var x = XForJD(bounds, jd, startJd, duration);
          DrawVerticalLine(dc, x, bounds.Top, bounds.Bottom, GridBrush);
        }
      }

      // The whole row is coloured by the first event's from-point.
      var pointBrush = ColorForPoint(PointForEvent(dynamicRun, items[0], 0));
      var pen = new System.Windows.Media.Pen(pointBrush, 1);
      Point? priorPoint = null;
      var lastAnnotationRect = Rect.Empty;
      // Seeded with the first event's time, so that event's eventDays is 0.
      var previousEventJd = items[0].julDayUT;

      foreach (var dynEvent in items)
      {
        var x = XForJD(bounds, dynEvent.julDayUT, startJd, duration);
        var point = new Point(x, lineY);
        var drawGlyph = true;
        var drawDate = true;
        var eventDays = dynEvent.julDayUT - previousEventJd;

        // priorPoint holds the open segment's start. In-orb-at-start opens it unlabelled; enter
        // opens it with a glyph but no date; exact connects from the open start only when within
        // 366 days of the previous event in the list, then restarts there; leave and in-orb-at-end
        // close it. Other event types leave the segment alone and get both labels.
        switch (dynEvent.dynEventType)
        {
          case TReportEvent.Hit_InOrbAtStart:
            priorPoint = point;
            drawGlyph = false;
            drawDate = false;
            break;
          case TReportEvent.Hit_EnterAsp:
            priorPoint = point;
            drawDate = false;
            break;
          case TReportEvent.Hit_ExactAsp:
            if (priorPoint is not null && eventDays <= 366) dc.DrawLine(pen, priorPoint.Value, point);
            priorPoint = point;
            break;
          case TReportEvent.Hit_LeaveAsp:
            if (priorPoint is not null) dc.DrawLine(pen, priorPoint.Value, point);
            priorPoint = null;
            drawDate = false;
            break;
          case TReportEvent.Hit_InOrbAtEnd:
            if (priorPoint is not null) dc.DrawLine(pen, priorPoint.Value, point);
            priorPoint = null;
            drawGlyph = false;
            drawDate = false;
            break;
        }

        if (showEventTypeGlyphs && drawGlyph)
        {
          // The abbreviation table is indexed by the enum's integer value. Labels are 80 wide,
          // centred on x (x - RowHeight is the half-width) and 40 high, centred vertically on
          // abbrY.
          var eventAbbr = DynamicConstants.ReportEventAbbr[(int)dynEvent.dynEventType];
          DrawText(dc, visual, eventAbbr, new Rect(x - RowHeight, abbrY - 20, 80, RowHeight), 11, pointBrush, WTextAlignment.Center);
        }

        if (showDates && drawDate)
        {
          var dateText = DateAnnotation(dynEvent, dynamicRun, divisions, monthFirst);
          var textRect = new Rect(x - RowHeight, dateY - 20, 80, RowHeight);
          // A date is skipped when it overlaps the last date actually drawn; only that one
          // rectangle is compared, and abbreviations are not checked for overlap.
          if (!textRect.IntersectsWith(lastAnnotationRect))
          {
            DrawText(dc, visual, dateText, textRect, 11, pointBrush, WTextAlignment.Center);
            lastAnnotationRect = textRect;
          }
        }

        previousEventJd = dynEvent.julDayUT;
      }

      // Enter and leave get a 6-pixel vertical tick, exact and any other type a diamond, and the
      // in-orb boundary events no marker.
      foreach (var dynEvent in items)
      {
        var x = XForJD(bounds, dynEvent.julDayUT, startJd, duration);
        var point = new Point(x, lineY);
        switch (dynEvent.dynEventType)
        {
          case TReportEvent.Hit_EnterAsp:
          case TReportEvent.Hit_LeaveAsp:
            dc.DrawLine(pen, new Point(point.X, point.Y - 3), new Point(point.X, point.Y + 3));
            break;
          case TReportEvent.Hit_ExactAsp:
            DrawDiamond(dc, point, pointBrush, 5, 2);
            break;
          case TReportEvent.Hit_InOrbAtStart:
          case TReportEvent.Hit_InOrbAtEnd:
            break;
          default:
            DrawDiamond(dc, point, pointBrush, 5, 2);
            break;
        }
      }
    }

    /// <summary>
    /// Requires dynReportRun and its job to be non-null. The time is shifted by -timezoneHours *
    /// 3600 seconds. Minor divisions of at most 366 days give day and month ordered by monthFirst;
    /// longer divisions or null divisions give month and Year % 100, which is not zero-padded, so a
    /// year ending in 05 shows as 5.
    /// </summary>
    private static string DateAnnotation(
      TDynamicEvent dynEvent,
      DynamicRun dynamicRun,
      DynamicTimeMapHeaderDivisions divisions,
      bool monthFirst)
    {
      var et = new ETDateTime();
      et.setFromJD(dynEvent.julDayUT);
      et.addTimeIntervalStaticTZ(-dynamicRun.dynReportRun.dynReportJob.timeSpan.timezoneHours * 3600);
      if (divisions is not null && divisions.minorDivisionDaysDuration <= 366)
      {
        return monthFirst ? $"{et.Month}/{et.Day}" : $"{et.Day}/{et.Month}";
      }
      return $"{et.Month}/{et.Year % 100}";
    }

    private static void DrawColumnHeader(DrawingContext dc, Visual visual, Rect rect, string text)
      => DrawText(dc, visual, text, rect, 11, BlackBrush, WTextAlignment.Center);

    /// <summary>
    /// Empty text or an empty rect draws nothing. Text is laid out left-aligned and trimmed with an
    /// ellipsis inside the rect, then placed by hand: with a rect 80 wide and text 30 wide,
    /// centring puts it at rect.Left + 25, and it is always centred vertically.
    /// </summary>
    private static void DrawText(
      DrawingContext dc,
      Visual visual,
      string text,
      Rect rect,
      double fontSize,
      Brush brush,
      WTextAlignment alignment)
    {
      if (string.IsNullOrEmpty(text) || rect.Width <= 0 || rect.Height <= 0) return;

      // Measures at the visual's DPI so text stays sharp on scaled displays.
      var pixelsPerDip = VisualTreeHelper.GetDpi(visual).PixelsPerDip;
      var formatted = new FormattedText(
        text,
        CultureInfo.CurrentCulture,
        FlowDirection.LeftToRight,
        TextTypeface,
        fontSize,
        brush,
        pixelsPerDip)
      {
        TextAlignment = WTextAlignment.Left,
        MaxTextWidth = Math.Max(1, rect.Width),
        MaxTextHeight = Math.Max(1, rect.Height),
        Trimming = WTextTrimming.CharacterEllipsis
      };

      var x = alignment switch
      {
        WTextAlignment.Right => rect.Right - Math.Min(formatted.WidthIncludingTrailingWhitespace, rect.Width),
        WTextAlignment.Center => rect.Left + (rect.Width - Math.Min(formatted.WidthIncludingTrailingWhitespace, rect.Width)) / 2,
        _ => rect.Left
      };
      var y = rect.Top + (rect.Height - formatted.Height) / 2;
      dc.DrawText(formatted, new Point(x, y));
    }

    /// <summary>
    /// Glyphs go through FontView with the RalreVia font rather than FormattedText; the colour is
    /// taken from the brush, so non-solid brushes render black.
    /// </summary>
    private static void DrawGlyph(DrawingContext dc, Rect rect, string text, Brush brush, double fontSize)
    {
      if (string.IsNullOrEmpty(text) || rect.Width <= 0 || rect.Height <= 0) return;

      var fontView = new FontView { text = text, textColor = ColorFromBrush(brush) };
      fontView.loadFont("RalreVia", fontSize, RalreVia.Rendering.FontStyle.FontStyle_Normal, WTextAlignment.Center, FVTextAlignmentVertical.Centre);
      fontView.Draw(dc, rect);
    }

    /// <summary>
    /// Filled, unoutlined diamond; extents 5 and 2 make it 10 high and 4 wide. Frozen because it is
    /// drawn once and never changed.
    /// </summary>
    private static void DrawDiamond(DrawingContext dc, Point point, Brush brush, double extentV, double extentH)
    {
      var geometry = new StreamGeometry();
      using (var ctx = geometry.Open())
      {
        ctx.BeginFigure(new Point(point.X, point.Y - extentV), isFilled: true, isClosed: true);
        ctx.LineTo(new Point(point.X + extentH, point.Y), isStroked: true, isSmoothJoin: false);
        ctx.LineTo(new Point(point.X, point.Y + extentV), isStroked: true, isSmoothJoin: false);
        ctx.LineTo(new Point(point.X - extentH, point.Y), isStroked: true, isSmoothJoin: false);
      }
      geometry.Freeze();
      dc.DrawGeometry(brush, null, geometry);
    }

    /// <summary>
    /// Linear mapping: with rect left 100, width 400, start 0, duration 10, jd 2.5 gives 0.25*400 =
    /// 100, rounded to 200, plus 0.5 = 200.5. Times outside the span yield x outside the rect and
    /// are not clipped. durationDays must be positive.
    /// </summary>
    private static double XForJD(Rect rect, double jd, double jdStart, double durationDays)
    {
      var proportion = (jd - jdStart) / durationDays;
      return Math.Round(rect.Left + proportion * rect.Width) + 0.5;
    }

    /// <summary>
    /// Both helpers discard the source rect's y; WithHeight always places it at 0.
    /// </summary>
    private static Rect WithHeight(Rect rect, double height) => new(rect.Left, 0, rect.Width, height);
    private static Rect WithYHeight(Rect rect, double y, double height) => new(rect.Left, y, rect.Width, height);

    private static void DrawVerticalLine(DrawingContext dc, double x, double y1, double y2, Brush brush)
    {
      // Rounding plus 0.5 puts the 1px line in the middle of a device pixel so it is not
      // antialiased across two pixels.
      dc.DrawLine(new System.Windows.Media.Pen(brush, 1), new Point(Math.Round(x) + 0.5, y1), new Point(Math.Round(x) + 0.5, y2));
    }

    private static void DrawHorizontalLine(DrawingContext dc, double x1, double x2, double y, Brush brush)
    {
      dc.DrawLine(new System.Windows.Media.Pen(brush, 1), new Point(x1, Math.Round(y) + 0.5), new Point(x2, Math.Round(y) + 0.5));
    }

    private static DynMethodSelection MethodForEvent(DynamicRun dynamicRun, TDynamicEvent dynEvent)
    {
      var job = dynamicRun.dynReportRun?.dynReportJob;
      // methodID indexes the job's method selections; a missing job or an out-of-range ID gives
      // null.
      if (job is null || dynEvent.methodID < 0 || dynEvent.methodID >= job.dynMethodSelections.Count) return null;
      return job.dynMethodSelections[dynEvent.methodID];
    }

    private static TChartPointDefinition PointForEvent(DynamicRun dynamicRun, TDynamicEvent dynEvent, int pointIndex)
    {
      var method = MethodForEvent(dynamicRun, dynEvent);
      if (method is null) return null;
      // dynPointID is indexed by pointIndex, and the ID is bounds-checked against the chosen
      // definition list before use.
      var pointID = dynEvent.dynPointID[pointIndex];
      var definitions = pointIndex == 0 ? method.pointDefinitionsFrom : method.pointDefinitionsTo;
      if (pointID < 0 || pointID >= definitions.Count) return null;
      return definitions[pointID];
    }

    private static TAspectDefn AspectForEvent(DynamicRun dynamicRun, TDynamicEvent dynEvent)
    {
      var method = MethodForEvent(dynamicRun, dynEvent);
      return method?.aspectSet?.aspectDefnForID(dynEvent.dynAspectID);
    }

    /// <summary>
    /// Shows the from and to dynamic type abbreviations joined by a hyphen, or empty text when
    /// there is no method.
    /// </summary>
    private static string MethodText(DynMethodSelection method)
      => method is null
        ? ""
        : $"{DynMethodSelection.getDynTypeAbbr(method.dynTypeFrom)}-{DynMethodSelection.getDynTypeAbbr(method.dynTypeTo)}";

    private static Brush ColorForPoint(TChartPointDefinition point)
    {
      // Only chart points of type CP_Point whose ID is a defined ChartPoint value use the catalog
      // colour; everything else is black.
      if (point is not null &&
          point.pointType == TChartPointType.CP_Point &&
          Enum.IsDefined(typeof(ChartPoint), point.pointID1))
      {
        var longColor = ColorCatalog.shared.currentPointColors.colorForPoint((ChartPoint)point.pointID1);
        return Fore(WheelColor.FromLongInt(longColor));
      }
      return BlackBrush;
    }

    private static Brush ColorForAspect(TAspectDefn aspect)
    {
      if (aspect is null) return BlackBrush;
      var lColor = Aspects.colorForAspectDefn(aspect);
      // Unpacks the aspect colour as ARGB from high byte to low; alpha is kept as is and only RGB
      // goes through the foreground mapping.
      var a = (byte)((lColor & 0xFF000000) >> 24);
      var r = (byte)((lColor & 0x00FF0000) >> 16);
      var g = (byte)((lColor & 0x0000FF00) >> 8);
      var b = (byte)(lColor & 0x000000FF);
      var fore = ForeColorOf(WMediaColor.FromRgb(r, g, b));
      return FrozenBrush(WMediaColor.FromArgb(a, fore.R, fore.G, fore.B));
    }

    /// <summary>
    /// Colour follows the method's from-type: transits green, progressions blue, directions brown;
    /// a null method or any other type is black.
    /// </summary>
    private static Brush BrushForMethod(DynMethodSelection method)
      => method?.dynTypeFrom.dynamicType switch
      {
        TDynamicType.Dyn_Transits => GreenBrush,
        TDynamicType.Dyn_Progs => BlueBrush,
        TDynamicType.Dyn_Dirns => DirnsBrush,
        _ => BlackBrush
      };

    private static WMediaColor ColorFromBrush(Brush brush)
      => brush is SolidColorBrush solid ? solid.Color : Colors.Black;

    /// <summary>
    /// Frozen brushes are read-only and can be shared across the static fields and used from any
    /// thread.
    /// </summary>
    private static SolidColorBrush FrozenBrush(WMediaColor color)
    {
      var brush = new SolidColorBrush(color);
      brush.Freeze();
      return brush;
    }
  }
}
