using System.Windows;
using System.Windows.Media;
using RalreVia.App.Controls;

namespace RalreVia.App.Theme;

/// <summary>
/// The background of a popover: a rounded panel with an arrow on its top or bottom edge that points at
/// the popover's target. <see cref="ArrowOffset"/> is the arrow's centre, measured from the left edge.
/// </summary>
public class CalloutChrome : FrameworkElement
{
    private static DependencyProperty Register<T>(string name, T defaultValue) =>
        DependencyProperty.Register(name, typeof(T), typeof(CalloutChrome),
            new FrameworkPropertyMetadata(defaultValue, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FillProperty = Register<Brush?>(nameof(Fill), null);
    public static readonly DependencyProperty StrokeProperty = Register<Brush?>(nameof(Stroke), null);
    public static readonly DependencyProperty StrokeThicknessProperty = Register(nameof(StrokeThickness), 1.0);
    public static readonly DependencyProperty CornerRadiusProperty = Register(nameof(CornerRadius), 0.0);
    public static readonly DependencyProperty ArrowEdgeProperty = Register(nameof(ArrowEdge), CalloutArrowEdge.Bottom);
    public static readonly DependencyProperty ArrowHeightProperty = Register(nameof(ArrowHeight), 0.0);
    public static readonly DependencyProperty ArrowWidthProperty = Register(nameof(ArrowWidth), 0.0);
    public static readonly DependencyProperty ArrowOffsetProperty = Register(nameof(ArrowOffset), 0.0);

    public Brush? Fill { get => (Brush?)GetValue(FillProperty); set => SetValue(FillProperty, value); }
    public Brush? Stroke { get => (Brush?)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public double StrokeThickness { get => (double)GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }
    public double CornerRadius { get => (double)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
    public CalloutArrowEdge ArrowEdge { get => (CalloutArrowEdge)GetValue(ArrowEdgeProperty); set => SetValue(ArrowEdgeProperty, value); }
    public double ArrowHeight { get => (double)GetValue(ArrowHeightProperty); set => SetValue(ArrowHeightProperty, value); }
    public double ArrowWidth { get => (double)GetValue(ArrowWidthProperty); set => SetValue(ArrowWidthProperty, value); }
    public double ArrowOffset { get => (double)GetValue(ArrowOffsetProperty); set => SetValue(ArrowOffsetProperty, value); }

    /// <summary>Where the panel's body starts: below the arrow when it is on the top edge.</summary>
    public double BodyTop => ArrowEdge == CalloutArrowEdge.Top ? ArrowHeight : 0;

    protected override void OnRender(DrawingContext dc)
    {
        double inset = StrokeThickness / 2, arrowHalf = ArrowWidth / 2, arrowHeight = ArrowHeight;
        bool arrowOnTop = ArrowEdge == CalloutArrowEdge.Top;
        var body = new Rect(inset, inset + BodyTop,
            Math.Max(0, ActualWidth - 2 * inset), Math.Max(0, ActualHeight - 2 * inset - arrowHeight));
        double radius = Math.Min(CornerRadius, Math.Min(body.Width, body.Height) / 2);
        double minX = body.Left + radius + arrowHalf, maxX = body.Right - radius - arrowHalf;
        double arrowX = minX > maxX ? body.Left + body.Width / 2 : Math.Clamp(ArrowOffset, minX, maxX);
        var corner = new Size(radius, radius);

        var geometry = new StreamGeometry();
        using (StreamGeometryContext g = geometry.Open())
        {
            void Line(double x, double y) => g.LineTo(new Point(x, y), true, true);
            void Arc(double x, double y) => g.ArcTo(new Point(x, y), corner, 0, false, SweepDirection.Clockwise, true, true);

            g.BeginFigure(new Point(body.Left + radius, body.Top), true, true);
            if (arrowOnTop)
            {
                Line(arrowX - arrowHalf, body.Top);
                Line(arrowX, body.Top - arrowHeight);
                Line(arrowX + arrowHalf, body.Top);
            }
            Line(body.Right - radius, body.Top);
            Arc(body.Right, body.Top + radius);
            Line(body.Right, body.Bottom - radius);
            Arc(body.Right - radius, body.Bottom);
            if (!arrowOnTop)
            {
                Line(arrowX + arrowHalf, body.Bottom);
                Line(arrowX, body.Bottom + arrowHeight);
                Line(arrowX - arrowHalf, body.Bottom);
            }
            Line(body.Left + radius, body.Bottom);
            Arc(body.Left, body.Bottom - radius);
            Line(body.Left, body.Top + radius);
            Arc(body.Left + radius, body.Top);
        }
        geometry.Freeze();
        dc.DrawGeometry(Fill, Stroke is null || StrokeThickness <= 0 ? null : new Pen(Stroke, StrokeThickness), geometry);
    }
}
