/*
 * A WPF element draws an overlay on top of a map: a caption bar, then either a waiting cover or
 * the projected map. The projected map is made of feature polylines, offline place labels, badges
 * where features meet the viewport edges, point labels, a measuring line and a zoom box. The
 * public setters only store state and call RequestRender, and OnRender reads every field on the
 * next pass. Each render also rebuilds _annotationItems, so hit testing through
 * annotationFoundAtPointOrNil and HitTestCore always reflects the last drawn frame.
 * SetWaitingState and SetOnlineMapState share a pending TaskCompletionSource: the next cover
 * render completes it with true, and any later state change completes it with false.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using RalreVia.App.Windows;
using RalreVia.Rendering;

namespace RalreVia.App.Windows;

public sealed class AstroMapOverlayControl : FrameworkElement
{
    /// <summary>
    /// Half of a badge's height, 9.5 px. Frame widths, hit rectangles and the clamping of badge
    /// positions past the edge ends are all built from it.
    /// </summary>
    private const double AnnotationHalfSize = 19.0 / 2.0;
    /// <summary>
    /// Serves three roles. It is the full badge height, the smallest gap allowed between
    /// neighbouring badge centres on one edge, and how far outside the viewport edge a badge centre
    /// sits.
    /// </summary>
    private const double EdgeBadgeMinSeparation = 19.0;
    /// <summary>
    /// Height of the caption bar drawn across the top of the surface. With the vertical inset it
    /// fixes the caption text box at 20 px high.
    /// </summary>
    private const double MapTopLabelHeight = 40;
    private const double MapBorderWidth = 40;
    private const double CaptionHorizontalInset = 40;
    /// <summary>
    /// Also used by HitTestCore as the hit distance, so a point counts as a hit only within 10 px
    /// of an annotation centre.
    /// </summary>
    private const double CaptionVerticalInset = 10;

    private static readonly Typeface LabelTypeface = new("Segoe UI");
    /// <summary>
    /// When null and no waiting cover is shown, OnRender draws only the caption and clears the
    /// annotation list.
    /// </summary>
    private AstroMapState? _state;
    private IReadOnlyList<AstroMapProjectedMapLabel> _offlineMapLabels = Array.Empty<AstroMapProjectedMapLabel>();
    private AstroMapCaption _caption = new("", "", "");
    /// <summary>
    /// Replaced wholesale at the end of every render and emptied on early exits, so hits only find
    /// badges that are currently on screen.
    /// </summary>
    private IReadOnlyList<AstroMapAnnotation> _annotationItems = Array.Empty<AstroMapAnnotation>();
    /// <summary>
    /// A width or height of 1 px or less makes OnRender fall back to the whole surface as the
    /// viewport.
    /// </summary>
    private Rect _viewportRect;
    private ImageSource? _waitingCoverImage;
    private Rect? _zoomBoxRect;
    private AstroMapMeasureLine? _measureLine;
    private bool _suppressMapDrawing;
    /// <summary>
    /// Cleared after the first cover render so the WaitingCoverRendered stage is recorded once per
    /// SetWaitingState call that suppresses the map.
    /// </summary>
    private bool _recordWaitingCoverRender;
    private bool _recordOnlineOverlayRender;
    /// <summary>
    /// Non-null only while a suppressing waiting state is waiting for its first render. It is
    /// completed with true by that render, or with false when the state changes first.
    /// </summary>
    private TaskCompletionSource<bool>? _waitingCoverRenderedCompletion;

    /// <summary>
    /// Each brush property is registered with AffectsRender, so assigning a new brush re-runs
    /// OnRender without a RequestRender call.
    /// </summary>
    public static readonly DependencyProperty CaptionBackgroundProperty =
        DependencyProperty.Register(
            nameof(CaptionBackground),
            typeof(Brush),
            typeof(AstroMapOverlayControl),
            new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CaptionForegroundProperty =
        DependencyProperty.Register(
            nameof(CaptionForeground),
            typeof(Brush),
            typeof(AstroMapOverlayControl),
            new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty MapFrameBrushProperty =
        DependencyProperty.Register(
            nameof(MapFrameBrush),
            typeof(Brush),
            typeof(AstroMapOverlayControl),
            new FrameworkPropertyMetadata(Brushes.LightGray, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty AnnotationBackgroundProperty =
        DependencyProperty.Register(
            nameof(AnnotationBackground),
            typeof(Brush),
            typeof(AstroMapOverlayControl),
            new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty AnnotationBorderProperty =
        DependencyProperty.Register(
            nameof(AnnotationBorder),
            typeof(Brush),
            typeof(AstroMapOverlayControl),
            new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush CaptionBackground
    {
        get => (Brush)GetValue(CaptionBackgroundProperty);
        set => SetValue(CaptionBackgroundProperty, value);
    }

    public Brush CaptionForeground
    {
        get => (Brush)GetValue(CaptionForegroundProperty);
        set => SetValue(CaptionForegroundProperty, value);
    }

    public Brush MapFrameBrush
    {
        get => (Brush)GetValue(MapFrameBrushProperty);
        set => SetValue(MapFrameBrushProperty, value);
    }

    public Brush AnnotationBackground
    {
        get => (Brush)GetValue(AnnotationBackgroundProperty);
        set => SetValue(AnnotationBackgroundProperty, value);
    }

    public Brush AnnotationBorder
    {
        get => (Brush)GetValue(AnnotationBorderProperty);
        set => SetValue(AnnotationBorderProperty, value);
    }

    /// <summary>
    /// Equal rectangles return early so repeated layout updates don't trigger redraws.
    /// </summary>
    public void SetViewportRect(Rect viewportRect)
    {
        if (_viewportRect == viewportRect) return;
        _viewportRect = viewportRect;
        RequestRender();
    }

    /// <summary>
    /// The comparison uses the caption type's == operator; only a caption that compares unequal
    /// causes a redraw.
    /// </summary>
    public void SetCaption(AstroMapCaption caption)
    {
        if (_caption == caption) return;
        _caption = caption;
        RequestRender();
    }

    public void SetOfflineMapLabels(IReadOnlyList<AstroMapProjectedMapLabel> labels)
    {
        // Skips only on the same list instance or when both lists are empty. A new list with
        // identical contents still triggers a redraw.
        if (ReferenceEquals(_offlineMapLabels, labels) ||
            (_offlineMapLabels.Count == 0 && labels.Count == 0))
        {
            return;
        }

        _offlineMapLabels = labels;
        RequestRender();
    }

    /// <summary>
    /// Unlike the other setters, this one always redraws and does no equality check. It leaves the
    /// waiting-cover fields untouched, so a suppressed map stays suppressed.
    /// </summary>
    public void SetOfflineMapState(AstroMapState? state, IReadOnlyList<AstroMapProjectedMapLabel> offlineMapLabels)
    {
        _state = state;
        _offlineMapLabels = offlineMapLabels;
        RequestRender();
    }

    public void SetWaitingState(ImageSource? image, bool suppressMapDrawing)
    {
        // Nothing changes when both the image reference and the suppression flag match the current
        // values, and any pending completion stays alive.
        if (ReferenceEquals(_waitingCoverImage, image) && _suppressMapDrawing == suppressMapDrawing)
        {
            return;
        }

        _waitingCoverImage = image;
        _suppressMapDrawing = suppressMapDrawing;
        // The render stage is recorded only when the map is hidden, because only then does
        // OnRender take the cover branch that records it.
        _recordWaitingCoverRender = suppressMapDrawing;
        // Completing a previous waiter with false before replacing it means no caller awaiting
        // WaitForWaitingCoverRenderAsync is left hanging.
        _waitingCoverRenderedCompletion?.TrySetResult(false);
        // RunContinuationsAsynchronously keeps code awaiting this task from running inline inside
        // OnRender when the render calls TrySetResult.
        _waitingCoverRenderedCompletion = _recordWaitingCoverRender
            ? new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously)
            : null;
        RequestRender();
    }

    /// <summary>
    /// Returns an already completed task when no cover render is pending. The true or false result
    /// is not visible through the non-generic Task returned here.
    /// </summary>
    public Task WaitForWaitingCoverRenderAsync()
    {
        return _waitingCoverRenderedCompletion?.Task ?? Task.CompletedTask;
    }

    /// <summary>
    /// Switches to the live map in one step. It drops offline labels and the cover, clears
    /// suppression, and assigns the viewport without comparing it.
    /// </summary>
    public void SetOnlineMapState(Rect viewportRect, AstroMapState state)
    {
        _viewportRect = viewportRect;
        _state = state;
        _offlineMapLabels = Array.Empty<AstroMapProjectedMapLabel>();
        _waitingCoverImage = null;
        _suppressMapDrawing = false;
        // Makes the next full map render record the OnlineOverlayRendered stage once.
        _recordOnlineOverlayRender = true;
        _waitingCoverRenderedCompletion?.TrySetResult(false);
        _waitingCoverRenderedCompletion = null;
        RequestRender();
    }

    /// <summary>
    /// Passing null removes the zoom box; the equality check prevents redundant redraws during a
    /// drag.
    /// </summary>
    public void SetZoomBoxRect(Rect? rect)
    {
        if (_zoomBoxRect == rect) return;
        _zoomBoxRect = rect;
        RequestRender();
    }

    public void SetMeasureLine(Point? start, Point? current)
    {
        // A line exists only when both points are given, so passing null for either point clears
        // it.
        var next = start is { } start0 && current is { } current0
            ? new AstroMapMeasureLine(start0, current0)
            : null;
        if (_measureLine == next) return;
        _measureLine = next;
        RequestRender();
    }

    /// <summary>
    /// Every setter goes through here, so the diagnostics count each invalidation request,
    /// including ones WPF later coalesces into one render.
    /// </summary>
    private void RequestRender()
    {
        AstroMapPerformanceDiagnostics.RecordOverlayInvalidationRequest();
        InvalidateVisual();
    }

    /// <summary>
    /// Returns the first annotation whose centre lies strictly within distance on both axes of the
    /// point, or null. Free-standing point annotations are searched first, then edge badges in the
    /// order top, bottom, left, right.
    /// </summary>
    public AstroMapAnnotation? annotationFoundAtPointOrNil(Point point, double distance)
    {
        foreach (var annotation in _annotationItems.Where(a => a.AxisType == AstroMapAnnotationAxisType.None))
        {
            if (Math.Abs(annotation.xyPlotActual.X - point.X) < distance &&
                Math.Abs(annotation.xyPlotActual.Y - point.Y) < distance)
            {
                return annotation;
            }
        }

        // All badges on one edge share the same perpendicular coordinate from BadgeCenterForLabel.
        // If the first badge is too far away across the edge, the break skips the rest of that
        // edge. Example with distance 10: a top badge at (100, 21) matches the point (105, 25),
        // because 5 < 10 and 4 < 10.
        foreach (var axisType in new[] { AstroMapAnnotationAxisType.Top, AstroMapAnnotationAxisType.Bottom, AstroMapAnnotationAxisType.Left, AstroMapAnnotationAxisType.Right })
        {
            foreach (var annotation in _annotationItems.Where(a => a.AxisType == axisType))
            {
                if (axisType is AstroMapAnnotationAxisType.Top or AstroMapAnnotationAxisType.Bottom)
                {
                    if (Math.Abs(annotation.xyPlotActual.Y - point.Y) >= distance) break;
                    if (Math.Abs(annotation.xyPlotActual.X - point.X) < distance) return annotation;
                }
                else
                {
                    if (Math.Abs(annotation.xyPlotActual.X - point.X) >= distance) break;
                    if (Math.Abs(annotation.xyPlotActual.Y - point.Y) < distance) return annotation;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Reporting no hit away from annotations leaves the rest of the overlay out of hit testing, so
    /// only points near a drawn annotation land on this element.
    /// </summary>
    protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters)
    {
        return annotationFoundAtPointOrNil(hitTestParameters.HitPoint, CaptionVerticalInset) is { }
            ? new PointHitTestResult(this, hitTestParameters.HitPoint)
            : null;
    }

    /// <summary>
    /// Draw order sets the stacking. The caption comes first, then the cover or the map content,
    /// then the measuring line and the zoom box on top.
    /// </summary>
    protected override void OnRender(DrawingContext drawingContext)
    {
        var renderStart = AstroMapPerformanceDiagnostics.Timestamp();
        // The finally block records the render time on every exit path, including the early
        // returns.
        try
        {
            base.OnRender(drawingContext);
            var surface = new Rect(0, 0, ActualWidth, ActualHeight);
            // A surface that has not been laid out, or is tiny, draws nothing and leaves no stale
            // hit targets.
            if (surface.Width <= 1 || surface.Height <= 1)
            {
                _annotationItems = Array.Empty<AstroMapAnnotation>();
                return;
            }

            var viewport = _viewportRect.Width > 1 && _viewportRect.Height > 1 ? _viewportRect : surface;
            DrawCaption(drawingContext, surface);

            // While the map is suppressed, only the caption, the cover (or a plain fill) and the
            // frame are drawn, and nothing can be hit.
            if (_suppressMapDrawing)
            {
                if (_waitingCoverImage is { } coverImage)
                {
                    // The image is drawn at its own width and height from the rounded surface
                    // origin, not stretched to the viewport.
                    drawingContext.DrawImage(
                        coverImage,
                        new Rect(Math.Round(surface.X), Math.Round(surface.Y), coverImage.Width, coverImage.Height));
                }
                else
                {
                    // Without a cover image, the viewport is filled with the caption background so
                    // the old map does not show through.
                    drawingContext.DrawRectangle(CaptionBackground, null, viewport);
                }
                DrawFrame(drawingContext, surface, viewport);
                _annotationItems = Array.Empty<AstroMapAnnotation>();
                if (_recordWaitingCoverRender)
                {
                    _recordWaitingCoverRender = false;
                    AstroMapPerformanceDiagnostics.RecordTransitionStage(AstroMapTransitionStage.WaitingCoverRendered);
                }
                // Completes any waiter with true after the cover has been emitted to this render.
                // The field is then nulled so later renders don't touch it again.
                _waitingCoverRenderedCompletion?.TrySetResult(true);
                _waitingCoverRenderedCompletion = null;
                return;
            }

            if (_state is not { } state)
            {
                _annotationItems = Array.Empty<AstroMapAnnotation>();
                return;
            }

            var annotationItems = new List<AstroMapAnnotation>();
            // Offline labels are drawn before the features, so feature lines pass over the place
            // names.
            DrawOfflineMapLabels(drawingContext, viewport, _offlineMapLabels);

            foreach (var feature in state.Features)
            {
                DrawFeature(drawingContext, viewport, feature, state.Zoom);
            }

            // Edge badges and then point labels append to the same fresh list, which becomes the
            // hit-test list only after both have been drawn.
            DrawAllEdgeLabels(drawingContext, surface, viewport, state.Features, state.Zoom, annotationItems);
            DrawProjectedLabels(drawingContext, viewport, state.Features, state.Zoom, annotationItems);
            _annotationItems = annotationItems;
            DrawMeasureLine(drawingContext);
            DrawZoomBoxRect(drawingContext);
            if (_recordOnlineOverlayRender)
            {
                _recordOnlineOverlayRender = false;
                AstroMapPerformanceDiagnostics.RecordTransitionStage(AstroMapTransitionStage.OnlineOverlayRendered);
            }
        }
        finally
        {
            AstroMapPerformanceDiagnostics.RecordOverlayRender(renderStart);
        }
    }

    /// <summary>
    /// The frame is inset by half a pixel so the 1 px stroke falls on pixel centres and stays
    /// inside the viewport, with a 3 px corner radius.
    /// </summary>
    private void DrawFrame(DrawingContext dc, Rect surface, Rect viewport)
    {
        var pen = new Pen(MapFrameBrush, 1);
        if (pen.CanFreeze) pen.Freeze();
        dc.DrawRoundedRectangle(
            null,
            pen,
            new Rect(viewport.X + 0.5, viewport.Y + 0.5, viewport.Width - 1, viewport.Height - 1),
            3,
            3);
    }

    /// <summary>
    /// The caption needs a surface wider than 100 px and taller than 40 px. Smaller surfaces get no
    /// caption bar at all.
    /// </summary>
    private void DrawCaption(DrawingContext dc, Rect surface)
    {
        if (surface.Width <= 100 || surface.Height <= 40)
        {
            return;
        }

        var top = new Rect(surface.X, surface.Y, surface.Width, MapTopLabelHeight);
        var background = CaptionBackground;
        var foreground = CaptionForeground;
        dc.DrawRectangle(background, null, top);
        // The text box is inset 40 px horizontally and 10 px vertically. On an 800 px wide surface
        // it spans x 40 to 760 and y 10 to 30.
        var textRect = new Rect(
            surface.X + CaptionHorizontalInset,
            surface.Y + CaptionVerticalInset,
            Math.Max(1, surface.Width - CaptionHorizontalInset * 2),
            Math.Max(1, MapTopLabelHeight - CaptionVerticalInset * 2));
        var border = new Pen(foreground, 1);
        if (border.CanFreeze) border.Freeze();
        dc.DrawRectangle(null, border, textRect);

        // Scales the font to the box height: the 20 px box gives 20 / 20 * 12 = 12. The three
        // parts share one box, so long left and centre texts can overlap.
        var fontSize = textRect.Height / 20.0 * 12.0;
        DrawCaptionText(dc, _caption.Left, textRect, TextAlignment.Left, fontSize, foreground);
        DrawCaptionText(dc, _caption.Center, textRect, TextAlignment.Center, fontSize, foreground);
        DrawCaptionText(dc, _caption.Right, textRect, TextAlignment.Right, fontSize, foreground);
    }

    /// <summary>
    /// Places one caption part inside the box, horizontally by alignment and always centred
    /// vertically. Blank text draws nothing.
    /// </summary>
    private void DrawCaptionText(
        DrawingContext dc,
        string text,
        Rect rect,
        TextAlignment alignment,
        double fontSize,
        Brush brush)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        var formatted = CreateText(text, fontSize, brush);
        // Left and right parts keep a 1 % padding from the box sides, which is 7.2 px on a 720 px
        // box. The centre part is centred on the box.
        var left = alignment switch
        {
            TextAlignment.Right => rect.Right - formatted.Width - rect.Width * 0.01,
            TextAlignment.Center => rect.X + (rect.Width - formatted.Width) / 2.0,
            _ => rect.X + rect.Width * 0.01
        };
        var top = rect.Y + (rect.Height - formatted.Height) / 2.0;
        dc.DrawText(formatted, new Point(left, top));
    }

    /// <summary>
    /// Degenerate rectangles under 1 px in either dimension are skipped, so a click without a drag
    /// shows no box.
    /// </summary>
    private void DrawZoomBoxRect(DrawingContext dc)
    {
        if (_zoomBoxRect is not { } rect || rect.Width < 1 || rect.Height < 1)
        {
            return;
        }

        // A white fill at about 38 % opacity (alpha 96) lightens the selected area under a dashed
        // grey 2 px outline.
        var fill = new SolidColorBrush(Color.FromArgb(96, 255, 255, 255));
        if (fill.CanFreeze) fill.Freeze();
        var stroke = FrozenPen(Color.FromArgb(255, 128, 128, 128), 2, dashed: true);
        dc.DrawRectangle(fill, stroke, rect);
    }

    /// <summary>
    /// Drawn in the caption foreground brush.
    /// </summary>
    private void DrawMeasureLine(DrawingContext dc)
    {
        if (_measureLine is not { } line)
        {
            return;
        }

        var pen = new Pen(CaptionForeground, 1);
        if (pen.CanFreeze) pen.Freeze();
        // A small cross at the start point and one measuring line to the current point.
        dc.DrawLine(pen, new Point(line.Start.X - 5, line.Start.Y), new Point(line.Start.X + 5, line.Start.Y));
        dc.DrawLine(pen, new Point(line.Start.X, line.Start.Y - 5), new Point(line.Start.X, line.Start.Y + 5));
        dc.DrawLine(pen, line.Start, line.Current);
    }

    /// <summary>
    /// Polylines need at least two points. The stroke width scales with viewport size and zoom,
    /// then by feature kind, and never drops below 0.35.
    /// </summary>
    private void DrawFeature(DrawingContext dc, Rect viewport, AstroMapProjectedFeature feature, double zoom)
    {
        if (feature.Points.Count < 2)
        {
            return;
        }

        // The geometry is drawn unclipped.

        var color = ParseColor(feature.Color);
        var baseLineWidth = BaseLineWidth(viewport, zoom);
        // Example: a 1000 px viewport at zoom 1 gives a base width of 0.75, so an Ecliptic line is
        // max(0.35, 0.375) and an unlisted kind is 1.5.
        var pen = FrozenPen(color, Math.Max(0.35, baseLineWidth * RelativeLineWidthForKind(feature.Kind)), feature.Dashed);
        var geometry = BuildFeatureGeometry(viewport, feature);
        if (geometry is null)
        {
            return;
        }

        dc.DrawGeometry(null, pen, geometry);
    }

    /// <summary>
    /// Builds one open, unfilled figure from the finite points in order. It returns null when fewer
    /// than two usable points remain.
    /// </summary>
    private static Geometry? BuildFeatureGeometry(
        Rect viewport,
        AstroMapProjectedFeature feature)
    {
        var figureStarted = false;
        var segmentCount = 0;
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            foreach (var point in feature.Points)
            {
                // NaN or infinite points are skipped, and the next finite point is joined straight
                // to the previous one across the gap.
                if (!IsFinite(point.X) || !IsFinite(point.Y))
                {
                    continue;
                }

                var overlayPoint = ToOverlayPoint(viewport, point);
                if (!figureStarted)
                {
                    context.BeginFigure(overlayPoint, isFilled: false, isClosed: false);
                    figureStarted = true;
                }
                else
                {
                    context.LineTo(overlayPoint, isStroked: true, isSmoothJoin: true);
                }

                // Despite its name, this counts points added to the figure; two points are enough
                // for one drawable segment.
                segmentCount++;
            }
        }

        if (segmentCount < 2)
        {
            return null;
        }

        // Freezing makes the geometry read-only, like the pens and brushes built in this class.
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Draws the non-edge labels of each feature at their projected points. Each drawn label that
    /// carries info text becomes a point annotation for hit testing.
    /// </summary>
    private void DrawProjectedLabels(
        DrawingContext dc,
        Rect viewport,
        IReadOnlyList<AstroMapProjectedFeature> features,
        double zoom,
        List<AstroMapAnnotation> annotationItems)
    {
        foreach (var feature in features)
        {
            foreach (var label in feature.Labels)
            {
                var point = ToOverlayPoint(viewport, label.Point);
                // Labels tied to a viewport side are drawn as edge badges by DrawAllEdgeLabels
                // instead.
                if (label.Side is "top" or "bottom" or "left" or "right")
                {
                    continue;
                }

                if (!viewport.Contains(point))
                {
                    continue;
                }

                // ChartLocation labels always become crosshairs and never produce an annotation,
                // whatever text or info they carry.
                if (feature.Kind == "ChartLocation")
                {
                    DrawCrossHairs(dc, viewport, zoom, point);
                    continue;
                }

                // Blank text stops the label before any annotation is added, so such labels cannot
                // be hit.
                if (string.IsNullOrWhiteSpace(label.Text))
                {
                    continue;
                }

                var frameStyle = FrameStyleForLabel(feature.Kind, label);
                var color = ParseColor(label.Color);
                var color2 = string.IsNullOrWhiteSpace(label.Color2) ? color : ParseColor(label.Color2);
                DrawAnnotationSymbol(dc, point, label.Text, color, frameStyle, label.Text2, color2, label.Image, label.Image2);
                // Label-level info and interpretation text win over the feature's own; the
                // annotation is added only when some info is present.
                var info = string.IsNullOrWhiteSpace(label.Info) ? feature.Info : label.Info;
                if (!string.IsNullOrWhiteSpace(info))
                {
                    annotationItems.Add(
                        new AstroMapAnnotation(
                            AstroMapAnnotationAxisType.None,
                            point,
                            AnnotationHitRect(point, frameStyle),
                            info,
                            string.IsNullOrWhiteSpace(label.InterpText) ? feature.InterpText : label.InterpText));
                }
            }
        }
    }

    /// <summary>
    /// Draws offline place names clipped by their anchor point, so a label whose point lies outside
    /// the viewport is dropped even if its text would fit.
    /// </summary>
    private void DrawOfflineMapLabels(DrawingContext dc, Rect viewport, IReadOnlyList<AstroMapProjectedMapLabel> labels)
    {
        foreach (var label in labels)
        {
            var point = ToOverlayPoint(viewport, label.Point);
            if (!viewport.Contains(point))
            {
                continue;
            }

            var color = FrozenBrush(ParseColor(label.Color));
            var shadowColor = FrozenBrush(ParseColor(label.ShadowColor));
            // Font size is clamped to the range 7.5 to 18, so a source size of 30 renders at 18.
            var text = CreateText(label.Text, Math.Clamp(label.FontSize, 7.5, 18), color);
            // City names start 6 px to the right of their point. Every other kind is centred on
            // the point. Both are centred vertically.
            var origin = label.Kind == "city"
                ? new Point(point.X + 6, point.Y - text.Height * 0.5)
                : new Point(point.X - text.Width * 0.5, point.Y - text.Height * 0.5);
            // The shadow goes first, then the colored text. Marker labels
            // also get a small dot at their point.
            dc.DrawText(
                CreateText(label.Text, Math.Clamp(label.FontSize, 7.5, 18), shadowColor),
                new Point(origin.X + 1, origin.Y + 1));
            dc.DrawText(text, origin);
            // The marker is a 3 px dot in the label colour with a 1.8 px centre in the shadow
            // colour.
            if (label.DrawMarker)
            {
                dc.DrawEllipse(color, null, point, 3, 3);
                dc.DrawEllipse(shadowColor, null, point, 1.8, 1.8);
            }
        }
    }

    /// <summary>
    /// The crosshair and circle scale with the base line width. A 1000 px viewport at zoom 1 gives
    /// arms of 4.5 px, a circle radius of 3.375 and a stroke of 0.75.
    /// </summary>
    private static void DrawCrossHairs(DrawingContext dc, Rect viewport, double zoom, Point point)
    {
        var crossWidth = 6 * BaseLineWidth(viewport, zoom);
        var radius = crossWidth;
        var circleSize = radius * 0.75;
        var strokeWidth = crossWidth / 6.0;
        // The shadow copy, in semi-transparent grey, is offset 1 px down and right and drawn
        // first, so the black mark sits on top.
        var shadowBrush = Color.FromArgb(90, 128, 128, 128);
        var shadow = FrozenPen(shadowBrush, strokeWidth);
        var main = FrozenPen(Colors.Black, strokeWidth);

        var shadowCenter = new Point(point.X + 1, point.Y + 1);
        dc.DrawLine(shadow, new Point(shadowCenter.X - crossWidth, shadowCenter.Y), new Point(shadowCenter.X + crossWidth, shadowCenter.Y));
        dc.DrawLine(shadow, new Point(shadowCenter.X, shadowCenter.Y - crossWidth), new Point(shadowCenter.X, shadowCenter.Y + crossWidth));
        dc.DrawEllipse(null, shadow, shadowCenter, circleSize, circleSize);

        dc.DrawLine(main, new Point(point.X - crossWidth, point.Y), new Point(point.X + crossWidth, point.Y));
        dc.DrawLine(main, new Point(point.X, point.Y - crossWidth), new Point(point.X, point.Y + crossWidth));
        dc.DrawEllipse(null, main, point, circleSize, circleSize);
    }

    /// <summary>
    /// Collects edge badges from two sources, explicit side labels and automatic viewport
    /// crossings, then lays out and draws each side independently.
    /// </summary>
    private void DrawAllEdgeLabels(
        DrawingContext dc,
        Rect surface,
        Rect viewport,
        IReadOnlyList<AstroMapProjectedFeature> features,
        double zoom,
        List<AstroMapAnnotation> annotationItems)
    {
        var edgeLabels = new List<AstroMapEdgeLabel>();
        foreach (var feature in features)
        {
            var hasExplicitEdgeLabel = false;
            foreach (var label in feature.Labels)
            {
                // Missing text, info, colour and interpretation on an explicit edge label fall
                // back to the feature's values. The image comes from the feature when the label
                // text is blank, and from the label otherwise.
                if (label.Side is "top" or "bottom" or "left" or "right")
                {
                    hasExplicitEdgeLabel = true;
                    var text = string.IsNullOrWhiteSpace(label.Text) ? feature.Label : label.Text;
                    var info = string.IsNullOrWhiteSpace(label.Info) ? feature.Info : label.Info;
                    var color = ParseColor(string.IsNullOrWhiteSpace(label.Color) ? feature.Color : label.Color);
                    var color2 = string.IsNullOrWhiteSpace(label.Color2) ? color : ParseColor(label.Color2);
                    edgeLabels.Add(new AstroMapEdgeLabel(
                        text,
                        label.Side,
                        FrameStyleForLabel(feature.Kind, label),
                        color,
                        string.IsNullOrWhiteSpace(label.Text2) ? "" : label.Text2,
                        color2,
                        ToOverlayPoint(viewport, label.Point),
                        feature.Kind,
                        info,
                        string.IsNullOrWhiteSpace(label.InterpText) ? feature.InterpText : label.InterpText,
                        string.IsNullOrWhiteSpace(label.Text) ? feature.Image : label.Image,
                        label.Image2));
                }
            }

            // Automatic crossings are added only for features that allow them, have no explicit
            // edge label and have a non-blank label. Each qualifying crossing yields one badge.
            if (!feature.SuppressAutoEdgeLabels && !hasExplicitEdgeLabel && !string.IsNullOrWhiteSpace(feature.Label))
            {
                foreach (var crossing in FindViewportCrossings(feature, viewport))
                {
                    // MC features get badges only on the top edge and IC features only on the
                    // bottom edge; other kinds get them on every edge they cross.
                    if (!ShouldLabelCrossing(feature.Kind, crossing.Side))
                    {
                        continue;
                    }

                    edgeLabels.Add(new AstroMapEdgeLabel(feature.Label, crossing.Side, FrameStyleForKind(feature.Kind), ParseColor(feature.Color), "", ParseColor(feature.Color), crossing.Point, feature.Kind, feature.Info, feature.InterpText, feature.Image, null));
                }
            }
        }

        // Each side is laid out separately, so badges on different edges never push each other
        // apart.
        DrawEdgeLabelGroup(dc, surface, viewport, edgeLabels.Where(l => l.Side == "top").ToList(), zoom, annotationItems);
        DrawEdgeLabelGroup(dc, surface, viewport, edgeLabels.Where(l => l.Side == "bottom").ToList(), zoom, annotationItems);
        DrawEdgeLabelGroup(dc, surface, viewport, edgeLabels.Where(l => l.Side == "left").ToList(), zoom, annotationItems);
        DrawEdgeLabelGroup(dc, surface, viewport, edgeLabels.Where(l => l.Side == "right").ToList(), zoom, annotationItems);
    }

    /// <summary>
    /// Spreads one edge's badges along that edge until neighbours are at least 19 px apart, then
    /// draws them in that order. The list arrives newly built by DrawAllEdgeLabels and is sorted in
    /// place.
    /// </summary>
    private void DrawEdgeLabelGroup(
        DrawingContext dc,
        Rect surface,
        Rect viewport,
        List<AstroMapEdgeLabel> labels,
        double zoom,
        List<AstroMapAnnotation> annotationItems)
    {
        if (labels.Count == 0)
        {
            return;
        }

        // Every label in the list shares the same side, so the first one decides the axis.
        var side = labels[0].Side;
        var horizontal = side is "top" or "bottom";
        // Badges are ordered by where their feature meets the edge: by X on top and bottom, by Y
        // on left and right.
        labels.Sort((a, b) => (horizontal ? a.Projected.X : a.Projected.Y).CompareTo(horizontal ? b.Projected.X : b.Projected.Y));

        // Badges may slide up to half a badge (9.5 px) past either end of the edge, but no
        // further.
        var axisMin = horizontal ? viewport.Left - AnnotationHalfSize : viewport.Top - AnnotationHalfSize;
        var axisMax = horizontal ? viewport.Right + AnnotationHalfSize : viewport.Bottom + AnnotationHalfSize;
        // Each pass pushes every too-close neighbour pair apart. The loop stops on a pass with no
        // change, or after 50 passes whether or not every gap reached 19.
        for (var pass = 0; pass < 50; pass++)
        {
            var changed = false;
            for (var i = 0; i < labels.Count - 1; i++)
            {
                var a = labels[i];
                var b = labels[i + 1];
                var f = a.AdjustedAxis;
                var s = b.AdjustedAxis;
                var diff = s - f;
                if (diff >= EdgeBadgeMinSeparation)
                {
                    continue;
                }

                // Each badge of the pair moves half the shortfall. Example: positions 100 and 110
                // differ by 10, so each moves 4.5, giving 95.5 and 114.5, exactly 19 apart.
                var halfGap = (EdgeBadgeMinSeparation - diff) * 0.5;
                labels[i] = a with { AdjustedAxis = Math.Max(f - halfGap, axisMin) };
                labels[i + 1] = b with { AdjustedAxis = Math.Min(s + halfGap, axisMax) };
                changed = true;
            }

            if (!changed)
            {
                break;
            }
        }

        // All leaders are drawn before any badge, so a badge is never crossed by a neighbour's
        // leader line.
        foreach (var label in labels)
        {
            DrawEdgeBadgeLeader(dc, viewport, label, zoom);
        }

        foreach (var label in labels)
        {
            DrawEdgeBadgeSymbol(dc, viewport, label, annotationItems);
        }
    }

    /// <summary>
    /// Draws the connector from the badge to the exact edge point where the feature meets the
    /// viewport, in the feature's colour and kind-scaled width.
    /// </summary>
    private void DrawEdgeBadgeLeader(DrawingContext dc, Rect viewport, AstroMapEdgeLabel label, double zoom)
    {
        var edgePoint = EdgePointForLabel(viewport, label);
        var badgeCenter = BadgeCenterForLabel(viewport, label);
        // For wide badges on the left or right edge, the connector starts at the badge's inner
        // side; 14.25 is half the 28.5 px wide frame.
        var connector = new Point(badgeCenter.X + EdgeLeaderXOffset(label), badgeCenter.Y);
        var baseLineWidth = BaseLineWidth(viewport, zoom);
        var pen = FrozenPen(label.Color, Math.Max(0.35, baseLineWidth * RelativeLineWidthForKind(label.FeatureKind)));
        dc.DrawLine(pen, connector, edgePoint);
    }

    private void DrawEdgeBadgeSymbol(DrawingContext dc, Rect viewport, AstroMapEdgeLabel label, List<AstroMapAnnotation> annotationItems)
    {
        var center = BadgeCenterForLabel(viewport, label);
        DrawAnnotationSymbol(dc, center, label.Text, label.Color, label.FrameStyle, label.Text2, label.Color2, label.Image, label.Image2);
        // Only badges with info become hit targets, tagged with their edge so the hit search can
        // group them by side.
        if (!string.IsNullOrWhiteSpace(label.Info))
        {
            annotationItems.Add(
                new AstroMapAnnotation(
                    AxisTypeForSide(label.Side),
                    center,
                    AnnotationHitRect(center, label.FrameStyle),
                    label.Info,
                    label.InterpText));
        }
    }

    /// <summary>
    /// Keeps the projected coordinate along the edge and snaps the other coordinate onto the
    /// viewport boundary. An unknown side returns the projected point unchanged.
    /// </summary>
    private static Point EdgePointForLabel(Rect viewport, AstroMapEdgeLabel label)
    {
        return label.Side switch
        {
            "top" => new Point(label.Projected.X, viewport.Top),
            "bottom" => new Point(label.Projected.X, viewport.Bottom),
            "left" => new Point(viewport.Left, label.Projected.Y),
            "right" => new Point(viewport.Right, label.Projected.Y),
            _ => label.Projected
        };
    }

    /// <summary>
    /// Puts the badge 19 px outside the edge at its spread-out position. An unknown side falls back
    /// to the projected point.
    /// </summary>
    private static Point BadgeCenterForLabel(Rect viewport, AstroMapEdgeLabel label)
    {
        return label.Side switch
        {
            "top" => new Point(label.AdjustedAxis, viewport.Top - EdgeBadgeMinSeparation),
            "bottom" => new Point(label.AdjustedAxis, viewport.Bottom + EdgeBadgeMinSeparation),
            "left" => new Point(viewport.Left - EdgeBadgeMinSeparation, label.AdjustedAxis),
            "right" => new Point(viewport.Right + EdgeBadgeMinSeparation, label.AdjustedAxis),
            _ => label.Projected
        };
    }

    private static double EdgeLeaderXOffset(AstroMapEdgeLabel label)
    {
        if (label.FrameStyle != AstroMapAnnotationFrameStyle.RoundedRectWide)
        {
            return 0;
        }

        return label.Side switch
        {
            "left" => 14.25,
            "right" => -14.25,
            _ => 0
        };
    }

    /// <summary>
    /// Uses the same rectangle as the drawn frame, grown by 3 px on every side. A normal badge
    /// gives 25 by 25, and a wide one 34.5 by 25.
    /// </summary>
    private static Rect AnnotationHitRect(Point center, AstroMapAnnotationFrameStyle frameStyle)
    {
        var halfWidth = AnnotationHalfSize * FrameWidthMultiplier(frameStyle) / 2.0;
        var rect = new Rect(center.X - halfWidth, center.Y - AnnotationHalfSize, halfWidth * 2, EdgeBadgeMinSeparation);
        rect.Inflate(3, 3);
        return rect;
    }

    private static AstroMapAnnotationAxisType AxisTypeForSide(string side)
    {
        return side switch
        {
            "top" => AstroMapAnnotationAxisType.Top,
            "bottom" => AstroMapAnnotationAxisType.Bottom,
            "left" => AstroMapAnnotationAxisType.Left,
            "right" => AstroMapAnnotationAxisType.Right,
            _ => AstroMapAnnotationAxisType.None
        };
    }

    /// <summary>
    /// A valid frame style name on the label, matched case-insensitively, overrides the default for
    /// the feature kind.
    /// </summary>
    private static AstroMapAnnotationFrameStyle FrameStyleForLabel(string featureKind, AstroMapProjectedLabel label)
    {
        // Blank or unparsable names fall back to FrameStyleForKind.
        return !string.IsNullOrWhiteSpace(label.FrameStyle) && Enum.TryParse<AstroMapAnnotationFrameStyle>(label.FrameStyle, true, out var sourceFrameStyle)
            ? sourceFrameStyle
            : FrameStyleForKind(featureKind);
    }

    /// <summary>
    /// MC and IC get rounded rectangles, eclipse paths get circles, and the two parans kinds get
    /// wide rectangles. Every other kind gets an ellipse.
    /// </summary>
    private static AstroMapAnnotationFrameStyle FrameStyleForKind(string kind)
    {
        return kind switch
        {
            "MC" or "IC" => AstroMapAnnotationFrameStyle.RoundedRect,
            "EclipsePathCentral" or "EclipsePathPartial" => AstroMapAnnotationFrameStyle.Circle,
            "ParansRiseSetToRiseSet" or "ParansRiseSetToMcIc" => AstroMapAnnotationFrameStyle.RoundedRectWide,
            _ => AstroMapAnnotationFrameStyle.Ellipse
        };
    }

    /// <summary>
    /// Frames are 19 px wide normally and 28.5 px for the wide style, since width is 9.5 times this
    /// factor.
    /// </summary>
    private static double FrameWidthMultiplier(AstroMapAnnotationFrameStyle frameStyle)
    {
        return frameStyle == AstroMapAnnotationFrameStyle.RoundedRectWide ? 3.0 : 2.0;
    }

    /// <summary>
    /// The line width grows with the cube root of zoom and with viewport width, clamped to the
    /// range 0.5 to 3.
    /// </summary>
    private static double BaseLineWidth(Rect viewport, double zoom)
    {
        // Zoom is floored at 0.001 before the cube root, so zero or negative zoom gives a scale of
        // 0.1 instead of failing. Example: a 1200 px viewport at zoom 8 gives 1200 * 0.00075 * 2 =
        // 1.8.
        var zoomScale = Math.Pow(Math.Max(zoom, 0.001), 1.0 / 3.0);
        return Math.Clamp(viewport.Width * 0.00075 * zoomScale, 0.5, 3.0);
    }

    /// <summary>
    /// Reference lines such as the equator, tropics and ecliptic draw thin, partial eclipse paths
    /// draw at base width, and everything else draws at double width.
    /// </summary>
    private static double RelativeLineWidthForKind(string kind)
    {
        return kind switch
        {
            "Equator" or "Tropic" or "Ecliptic" or "SignsCulminating" or "SignsRising" => 0.5,
            "EclipsePathPartial" => 1.0,
            _ => 2.0,
        };
    }

    /// <summary>
    /// Draws one badge: first the frame for the style, then a single content choice. Numeric text
    /// wins, then a split pair of glyphs in wide frames, then an image, then plain glyph text.
    /// </summary>
    private void DrawAnnotationSymbol(
        DrawingContext dc,
        Point center,
        string text,
        Color glyphColor,
        AstroMapAnnotationFrameStyle frameStyle,
        string text2 = "",
        Color? glyphColor2 = null,
        ImageSource? image = null,
        ImageSource? image2 = null)
    {
        var halfWidth = AnnotationHalfSize * FrameWidthMultiplier(frameStyle) / 2.0;
        var frameRect = new Rect(center.X - halfWidth, center.Y - AnnotationHalfSize, halfWidth * 2, EdgeBadgeMinSeparation);
        var frame = AnnotationBackground;
        var border = new Pen(AnnotationBorder, 1);
        // Circle frames have a radius of 9.5, ellipses 7.6 by 9.5, and both rectangle kinds use
        // the 19 px high frame rectangle. A style not listed here draws no frame.
        switch (frameStyle)
        {
            case AstroMapAnnotationFrameStyle.Circle:
                dc.DrawEllipse(frame, border, center, AnnotationHalfSize, AnnotationHalfSize);
                break;
            case AstroMapAnnotationFrameStyle.Ellipse:
                dc.DrawEllipse(frame, border, center, AnnotationHalfSize * 0.8, AnnotationHalfSize);
                break;
            case AstroMapAnnotationFrameStyle.Rect:
                dc.DrawRectangle(frame, border, frameRect);
                break;
            case AstroMapAnnotationFrameStyle.RoundedRect:
            case AstroMapAnnotationFrameStyle.RoundedRectWide:
                dc.DrawRoundedRectangle(frame, border, frameRect, 2.85, 2.85);
                break;
        }

        var glyph = FrozenBrush(glyphColor);
        // Numeric text ignores any image and the second glyph.
        if (IsNumericAnnotationText(text))
        {
            DrawNumericAnnotationText(dc, text, frameRect, glyph);
            return;
        }

        var glyph2 = FrozenBrush(glyphColor2 ?? glyphColor);
        // Only wide frames show two symbols side by side, and only when two non-blank parts can be
        // obtained from the texts.
        if (frameStyle == AstroMapAnnotationFrameStyle.RoundedRectWide &&
            TryGetSideBySideGlyphs(text, text2, out var glyph1Text, out var glyphRightText))
        {
            DrawSideBySideSymbols(dc, frameRect, glyph1Text, glyph, image, glyphRightText, glyph2, image2);
            return;
        }

        if (image is not null)
        {
            DrawSymbolImage(dc, image, center, frameStyle);
            return;
        }

        DrawGlyphText(dc, text, frameRect, glyph);
    }

    /// <summary>
    /// Centres the image inside the frame. Ellipses get a larger inset: 11.4 px square versus 15.2
    /// px for other frames.
    /// </summary>
    private static void DrawSymbolImage(
        DrawingContext dc,
        ImageSource image,
        Point center,
        AstroMapAnnotationFrameStyle frameStyle)
    {
        var inset = frameStyle == AstroMapAnnotationFrameStyle.Ellipse ? 0.4 : 0.2;
        var size = Math.Max(0, AnnotationHalfSize * (1 - inset) * 2);
        dc.DrawImage(
            image,
            new Rect(center.X - size * 0.5, center.Y - size * 0.5, size, size));
    }

    /// <summary>
    /// Projected points are relative to the viewport's top-left corner; this shifts them into
    /// overlay coordinates.
    /// </summary>
    private static Point ToOverlayPoint(Rect viewport, AstroMapScreenPoint point)
    {
        return new Point(
            viewport.Left + point.X,
            viewport.Top + point.Y);
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>
    /// Tests every consecutive point pair against the four viewport edges. The work is done in
    /// viewport-local coordinates, where the edges are 0, width and height.
    /// </summary>
    private static List<AstroMapLineCrossing> FindViewportCrossings(
        AstroMapProjectedFeature feature,
        Rect viewport)
    {
        var crossings = new List<AstroMapLineCrossing>();
        if (feature.Points.Count < 2)
        {
            return crossings;
        }

        for (var index = 1; index < feature.Points.Count; index++)
        {
            var p0 = feature.Points[index - 1];
            var p1 = feature.Points[index];

            AddSegmentCrossing(crossings, p0, p1, viewport, "top", horizontalEdge: true, boundary: 0);
            AddSegmentCrossing(crossings, p0, p1, viewport, "bottom", horizontalEdge: true, boundary: viewport.Height);
            AddSegmentCrossing(crossings, p0, p1, viewport, "left", horizontalEdge: false, boundary: 0);
            AddSegmentCrossing(crossings, p0, p1, viewport, "right", horizontalEdge: false, boundary: viewport.Width);
        }

        return crossings;
    }

    /// <summary>
    /// Adds the point where one segment crosses one edge line, if it falls within the viewport and
    /// is not a near duplicate of an earlier crossing on that side.
    /// </summary>
    private static void AddSegmentCrossing(
        List<AstroMapLineCrossing> crossings,
        AstroMapScreenPoint p0,
        AstroMapScreenPoint p1,
        Rect viewport,
        string side,
        bool horizontalEdge,
        double boundary)
    {
        if (!IsFinite(p0.X) || !IsFinite(p0.Y) || !IsFinite(p1.X) || !IsFinite(p1.Y))
        {
            return;
        }

        // A horizontal edge is a line of constant Y, so the segment is parameterised by Y; a
        // vertical edge is parameterised by X.
        var start = horizontalEdge ? p0.Y : p0.X;
        var delta = (horizontalEdge ? p1.Y : p1.X) - start;
        // Segments parallel to the edge line, or almost so, cannot cross it and are ignored, which
        // also avoids dividing by zero.
        if (Math.Abs(delta) < 0.000001)
        {
            return;
        }

        // t is the fraction along the segment where the edge line is reached. The tiny tolerance
        // keeps endpoints lying exactly on the edge. Example: (50, -10) to (70, 10) against the
        // top edge gives t = 0.5 and x = 60.
        var t = (boundary - start) / delta;
        if (t < -0.000001 || t > 1.000001)
        {
            return;
        }

        var x = p0.X + (p1.X - p0.X) * t;
        var y = p0.Y + (p1.Y - p0.Y) * t;
        // The crossing must lie along the viewport's extent, with half a pixel of slack, or it is
        // a crossing of the infinite edge line outside the viewport.
        if (x < -0.5 || x > viewport.Width + 0.5 || y < -0.5 || y > viewport.Height + 0.5)
        {
            return;
        }

        var point = new Point(viewport.Left + x, viewport.Top + y);
        // Crossings within 2 px of one already found on the same side are dropped, so a vertex
        // sitting on the edge, shared by two segments, yields one badge.
        if (crossings.Any(c => c.Side == side && DistanceSquared(c.Point, point) < 2.0 * 2.0))
        {
            return;
        }

        crossings.Add(new AstroMapLineCrossing(side, point));
    }

    private static bool ShouldLabelCrossing(string kind, string side)
    {
        return kind switch
        {
            "MC" => side == "top",
            "IC" => side == "bottom",
            _ => true
        };
    }

    private static double DistanceSquared(Point a, Point b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// True for non-blank text made only of digits and dots, such as "12" or "3.5"; such text is
    /// drawn as a number instead of a glyph.
    /// </summary>
    private static bool IsNumericAnnotationText(string text)
    {
        return !string.IsNullOrWhiteSpace(text) && text.All(static ch => char.IsDigit(ch) || ch == '.');
    }

    private void DrawNumericAnnotationText(DrawingContext dc, string text, Rect frameRect, Brush brush)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // Single characters use the larger 14.25 size and longer numbers use 11.4. The text is
        // centred in the frame and raised 1.14 px.
        var size = text.Length == 1 ? 14.25 : 11.4;
        var formatted = CreateText(text, size, brush);
        var origin = new Point(
            frameRect.Left + (frameRect.Width - formatted.Width) / 2.0,
            frameRect.Top + (frameRect.Height - formatted.Height) / 2.0 - 1.14);
        dc.DrawText(formatted, origin);
    }

    /// <summary>
    /// Hands the text, its colour and a size to FontView, asking it to centre the text both ways
    /// within the rectangle. Only solid brushes pass their colour; any other brush draws black.
    /// </summary>
    private static void DrawGlyphText(DrawingContext dc, string text, Rect rect, Brush brush)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        var color = Colors.Black;
        if (brush is SolidColorBrush solidBrush)
        {
            color = solidBrush.Color;
        }

        var fontView = new FontView
        {
            text = text,
            textColor = color
        };
        // One character draws at 13.3 and longer text at half that size, 6.65.
        var glyphSize = text.Length <= 1 ? 13.3 : 6.65;
        fontView.loadFont("RalreVia", glyphSize, RalreVia.Rendering.FontStyle.FontStyle_Normal, TextAlignment.Center, FVTextAlignmentVertical.Centre);
        fontView.Draw(dc, rect);
    }

    /// <summary>
    /// Yields the two symbols for a wide badge and returns true only when both are non-blank. Two
    /// non-blank texts are used as given. A single text is split only when it holds exactly two
    /// text elements, so "AB" gives "A" and "B".
    /// </summary>
    private static bool TryGetSideBySideGlyphs(string text, string text2, out string glyph1, out string glyph2)
    {
        glyph1 = text;
        glyph2 = text2;

        if (!string.IsNullOrWhiteSpace(text) && !string.IsNullOrWhiteSpace(text2))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            glyph1 = "";
            glyph2 = "";
            return false;
        }

        // Splitting by text elements keeps a base character and its combining marks, or a
        // surrogate pair, together as one symbol.
        var parts = System.Globalization.StringInfo.ParseCombiningCharacters(text);
        if (parts.Length != 2)
        {
            glyph1 = text;
            glyph2 = "";
            return false;
        }

        glyph1 = text[parts[0]..parts[1]];
        glyph2 = text[parts[1]..];
        return !string.IsNullOrWhiteSpace(glyph1) && !string.IsNullOrWhiteSpace(glyph2);
    }

    /// <summary>
    /// Lays out two 19 px wide cells whose centres sit 5.7 px either side of the frame centre. They
    /// overlap by 7.6 px inside the 28.5 px wide frame.
    /// </summary>
    private static void DrawSideBySideSymbols(
        DrawingContext dc,
        Rect frameRect,
        string glyph1,
        Brush brush1,
        ImageSource? image1,
        string glyph2,
        Brush brush2,
        ImageSource? image2)
    {
        var centerX = frameRect.Left + frameRect.Width * 0.5;
        const double offsetX = 5.7;
        var glyphRect1 = new Rect(centerX - offsetX - AnnotationHalfSize, frameRect.Top, EdgeBadgeMinSeparation, frameRect.Height);
        var glyphRect2 = new Rect(centerX + offsetX - AnnotationHalfSize, frameRect.Top, EdgeBadgeMinSeparation, frameRect.Height);

        DrawHalfSymbol(dc, glyph1, brush1, image1, glyphRect1);
        DrawHalfSymbol(dc, glyph2, brush2, image2, glyphRect2);
    }

    /// <summary>
    /// An image, when present, replaces the glyph and is drawn 15.2 px square, centred in the cell.
    /// </summary>
    private static void DrawHalfSymbol(DrawingContext dc, string glyph, Brush brush, ImageSource? image, Rect rect)
    {
        if (image is not null)
        {
            var size = Math.Max(0, AnnotationHalfSize * 1.6);
            dc.DrawImage(image, new Rect(rect.Left + (rect.Width - size) * 0.5, rect.Top + (rect.Height - size) * 0.5, size, size));
            return;
        }

        DrawGlyphText(dc, glyph, rect, brush);
    }

    /// <summary>
    /// Builds left-to-right text in the shared typeface, using the current culture and this
    /// element's DPI so the text measures and renders at the right scale.
    /// </summary>
    private FormattedText CreateText(string text, double size, Brush brush)
    {
        return new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            LabelTypeface,
            size,
            brush,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
    }

    /// <summary>
    /// Builds an immutable pen with flat caps and round joins. Dashed pens divide the dash lengths
    /// by the thickness, because WPF scales dashes by pen width; a 2 px pen gets 1.5 units, which
    /// is 3 px dashes and gaps.
    /// </summary>
    private static Pen FrozenPen(Color color, double thickness, bool dashed = false)
    {
        var pen = new Pen(FrozenBrush(color), thickness)
        {
            StartLineCap = PenLineCap.Flat,
            EndLineCap = PenLineCap.Flat,
            DashCap = PenLineCap.Flat,
            LineJoin = PenLineJoin.Round
        };
        if (dashed)
        {
            pen.DashStyle = new DashStyle([3.0 / thickness, 3.0 / thickness], 0);
        }
        pen.Freeze();
        return pen;
    }

    private static SolidColorBrush FrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Accepts only "#RRGGBB" hex strings, so "#FF8000" gives red 255, green 128, blue 0. Any other
    /// length, a missing '#', or a bad hex pair gives opaque black.
    /// </summary>
    private static Color ParseColor(string value)
    {
        if (value.Length == 7 &&
            value[0] == '#' &&
            byte.TryParse(value[1..3], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var r) &&
            byte.TryParse(value[3..5], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var g) &&
            byte.TryParse(value[5..7], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b))
        {
            return Color.FromRgb(r, g, b);
        }

        return Colors.Black;
    }
}
