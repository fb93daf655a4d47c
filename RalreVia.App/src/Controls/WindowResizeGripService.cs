/*
 * Adds a draggable resize grip to the bottom-right corner of a WPF window by placing an adorner
 * over its content. Attach marks the window so that repeat calls do nothing, then waits until
 * Loaded priority to act. Unless PreserveContentRoot is set, it moves the content into a Grid
 * inside a new AdornerDecorator so an adorner layer exists, then adds the adorner after a second
 * deferral. The adorner places a transparent Thumb in the corner, draws three diagonal lines, and
 * changes the window's Width and Height on drag. CanWindowResize is shared by the service and the
 * adorner, and is checked again at render and drag time.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace RalreVia.App.Controls;

public static class WindowResizeGripService
{
    /// <summary>
    /// Set before the deferred work runs, so a second Attach made before layout still returns
    /// early; it is never cleared, so a window gets only one attempt.
    /// </summary>
    private static readonly DependencyProperty HasResizeGripAdornerProperty =
        DependencyProperty.RegisterAttached(
            "HasResizeGripAdorner",
            typeof(bool),
            typeof(WindowResizeGripService),
            new PropertyMetadata(false));

    public static readonly DependencyProperty PreserveContentRootProperty =
        DependencyProperty.RegisterAttached(
            "PreserveContentRoot",
            typeof(bool),
            typeof(WindowResizeGripService),
            new PropertyMetadata(false));

    public static void SetPreserveContentRoot(DependencyObject element, bool value)
    {
        element.SetValue(PreserveContentRootProperty, value);
    }

    public static bool GetPreserveContentRoot(DependencyObject element)
    {
        return (bool)element.GetValue(PreserveContentRootProperty);
    }

    public static void Attach(Window window)
    {
        if ((bool)window.GetValue(HasResizeGripAdornerProperty))
            return;

        window.SetValue(HasResizeGripAdornerProperty, true);
        // Waits until Loaded priority so the window's content and layout exist before it is
        // inspected.
        window.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => AttachWhenLayoutReady(window)));
    }

    private static void AttachWhenLayoutReady(Window window)
    {
        // Skips windows that cannot resize and content that is not a UIElement, such as a plain
        // string.
        if (!CanWindowResize(window) || window.Content is not UIElement content)
            return;

        // With the flag set, the content is left in place and the grip goes into its existing
        // adorner layer; if no layer is found, no grip is added.
        if (GetPreserveContentRoot(window))
        {
            AdornerLayer.GetAdornerLayer(content)?.Add(new WindowResizeGripAdorner(content, window));
            return;
        }

        // A UIElement can have only one logical parent, so the content must be detached from the
        // window before the Grid can take it.
        window.Content = null;
        var host = new Grid
        {
            ClipToBounds = false
        };
        host.Children.Add(content);
        window.Content = new AdornerDecorator { Child = host };
        // Deferred again so the new AdornerDecorator is in the tree and its adorner layer can be
        // found for host.
        window.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            AdornerLayer.GetAdornerLayer(host)?.Add(new WindowResizeGripAdorner(host, window));
        }));
    }

    /// <summary>
    /// True only for CanResize or CanResizeWithGrip windows where at least one axis is free; for
    /// example, MinWidth 400 with MaxWidth 400.3 fixes the width, but the height can still make
    /// this true.
    /// </summary>
    internal static bool CanWindowResize(Window window)
    {
        if (window.ResizeMode is not ResizeMode.CanResize and not ResizeMode.CanResizeWithGrip)
            return false;

        var widthIsFixed = AreEffectivelyEqual(window.MinWidth, window.MaxWidth);
        var heightIsFixed = AreEffectivelyEqual(window.MinHeight, window.MaxHeight);
        return !widthIsFixed || !heightIsFixed;
    }

    /// <summary>
    /// An infinite bound never counts as fixed; the default MaxWidth of positive infinity therefore
    /// leaves that axis resizable.
    /// </summary>
    private static bool AreEffectivelyEqual(double a, double b)
    {
        return !double.IsInfinity(a) && !double.IsInfinity(b) && Math.Abs(a - b) < 0.5;
    }
}

public sealed class WindowResizeGripAdorner : Adorner
{
    /// <summary>
    /// The 46 by 30 hit area is much larger than the drawn lines, making the corner easier to grab.
    /// </summary>
    private const double HitWidth = 46;
    private const double HitHeight = 30;
    private const double VisibleSize = 15;
    private const double VisibleRightInset = 3;
    private const double VisibleBottomInset = 3;

    private readonly VisualCollection _visuals;
    private readonly Thumb _thumb;
    private readonly Window _window;

    public WindowResizeGripAdorner(UIElement adornedElement, Window window)
        : base(adornedElement)
    {
        _window = window;
        IsHitTestVisible = true;

        _thumb = new Thumb
        {
            Cursor = Cursors.SizeNWSE,
            Background = Brushes.Transparent,
            Template = TransparentThumbTemplate()
        };
        _thumb.DragDelta += ResizeThumb_DragDelta;

        // The thumb is the only visual child; the two overrides below expose it so WPF renders it
        // and hit-tests it.
        _visuals = new VisualCollection(this) { _thumb };
    }

    protected override int VisualChildrenCount => _visuals.Count;

    protected override Visual GetVisualChild(int index)
    {
        return _visuals[index];
    }

    /// <summary>
    /// Pins the thumb to the bottom-right corner; for a 300 by 200 element it lands at (254, 170),
    /// and Math.Max keeps it at the origin when the element is smaller than the hit area.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        _thumb.Arrange(new Rect(
            Math.Max(0, finalSize.Width - HitWidth),
            Math.Max(0, finalSize.Height - HitHeight),
            HitWidth,
            HitHeight));
        return finalSize;
    }

    /// <summary>
    /// Draws nothing when the window cannot resize. Otherwise it draws three 45-degree lines ending
    /// at the corner minus a 3-pixel inset, with offsets 4, 8 and 12.
    /// </summary>
    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        if (!WindowResizeGripService.CanWindowResize(_window))
            return;

        var pen = new Pen(new SolidColorBrush(Color.FromRgb(145, 145, 145)), 1);
        // A frozen pen cannot change, which lets WPF skip change tracking for it.
        pen.Freeze();

        double right = ActualWidth - VisibleRightInset;
        double bottom = ActualHeight - VisibleBottomInset;
        for (int i = 0; i < 3; i++)
        {
            double offset = 4 + (i * 4);
            drawingContext.DrawLine(pen, new Point(right - offset, bottom), new Point(right, bottom - offset));
        }
    }

    /// <summary>
    /// Ignored when the window is maximized or minimized. Width is NaN when unset, so ActualWidth
    /// is used instead; for example, 800 wide with a drag of +25 and MinWidth 400 becomes 825.
    /// Fixed axes are left alone.
    /// </summary>
    private void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        if (_window.WindowState != WindowState.Normal || !WindowResizeGripService.CanWindowResize(_window))
            return;

        double currentWidth = double.IsNaN(_window.Width) ? _window.ActualWidth : _window.Width;
        double currentHeight = double.IsNaN(_window.Height) ? _window.ActualHeight : _window.Height;

        if (!AreEffectivelyFixed(_window.MinWidth, _window.MaxWidth))
        {
            _window.Width = Math.Clamp(
                currentWidth + e.HorizontalChange,
                _window.MinWidth,
                _window.MaxWidth);
        }

        if (!AreEffectivelyFixed(_window.MinHeight, _window.MaxHeight))
        {
            _window.Height = Math.Clamp(
                currentHeight + e.VerticalChange,
                _window.MinHeight,
                _window.MaxHeight);
        }
    }

    /// <summary>
    /// Uses the same half-pixel test as the service, so the grip and the service agree on which
    /// axes are fixed.
    /// </summary>
    private static bool AreEffectivelyFixed(double min, double max)
    {
        return !double.IsInfinity(min) && !double.IsInfinity(max) && Math.Abs(min - max) < 0.5;
    }

    /// <summary>
    /// A transparent Border, unlike a null background, still receives mouse hits, so the thumb is
    /// invisible but draggable.
    /// </summary>
    private static ControlTemplate TransparentThumbTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        return new ControlTemplate(typeof(Thumb)) { VisualTree = border };
    }
}
