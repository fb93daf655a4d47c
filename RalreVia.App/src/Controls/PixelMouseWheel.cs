/*
 * Turns the mouse wheel into fixed-pixel scrolling for any UIElement that has IsEnabled set to
 * true. The handler acts on the element itself if it is a ScrollViewer, or else on the first
 * ScrollViewer found among its visual descendants. It moves that viewer by PixelsPerWheelNotch
 * pixels per notch. Ctrl+wheel, elements with nothing to scroll, and wheel turns that would not
 * move the offset are left unhandled, so normal wheel processing still takes place.
 */
#nullable enable
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RalreVia.App.Controls;

public static class PixelMouseWheel
{
    public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached(
        "IsEnabled",
        typeof(bool),
        typeof(PixelMouseWheel),
        new PropertyMetadata(false, OnIsEnabledChanged));

    public static readonly DependencyProperty PixelsPerWheelNotchProperty = DependencyProperty.RegisterAttached(
        "PixelsPerWheelNotch",
        typeof(double),
        typeof(PixelMouseWheel),
        new PropertyMetadata(28.0));

    public static bool GetIsEnabled(DependencyObject obj) =>
        (bool)obj.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject obj, bool value) =>
        obj.SetValue(IsEnabledProperty, value);

    public static double GetPixelsPerWheelNotch(DependencyObject obj) =>
        (double)obj.GetValue(PixelsPerWheelNotchProperty);

    public static void SetPixelsPerWheelNotch(DependencyObject obj, double value) =>
        obj.SetValue(PixelsPerWheelNotchProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element)
        {
            return;
        }

        // Removing the handler before adding it keeps at most one handler attached, even when the
        // property is set to true repeatedly.
        element.PreviewMouseWheel -= OnPreviewMouseWheel;
        if (e.NewValue is bool enabled && enabled)
        {
            element.PreviewMouseWheel += OnPreviewMouseWheel;
        }
    }

    private static void OnPreviewMouseWheel(object? sender, MouseWheelEventArgs e)
    {
        if (e.Handled || sender is not DependencyObject dependencyObject)
        {
            return;
        }

        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            return;
        }

        var scroll = dependencyObject as ScrollViewer ?? FindVisualChild<ScrollViewer>(dependencyObject);
        if (scroll == null || scroll.ScrollableHeight <= 0)
        {
            return;
        }

        // A standard wheel notch reports a Delta of 120. For example, Delta = -240 gives -2
        // notches, and at 28 px per notch the target is the offset plus 56, so positive deltas
        // scroll up.
        var notches = e.Delta / 120d;
        // A floor of 1 pixel keeps zero or negative settings scrolling in the direction of the
        // wheel.
        var pixelsPerNotch = Math.Max(1, GetPixelsPerWheelNotch(dependencyObject));
        var target = Math.Clamp(scroll.VerticalOffset - notches * pixelsPerNotch, 0, scroll.ScrollableHeight);
        // At the top or bottom the clamp leaves the offset unchanged, so the event is not marked
        // handled.
        if (Math.Abs(target - scroll.VerticalOffset) < 0.1)
        {
            return;
        }

        scroll.ScrollToVerticalOffset(target);
        e.Handled = true;
    }

    /// <summary>
    /// Searches depth-first in pre-order and returns the first match, or null when no descendant
    /// has type T.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent)
        where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match)
            {
                return match;
            }

            var nested = FindVisualChild<T>(child);
            if (nested != null)
            {
                return nested;
            }
        }

        return null;
    }
}
