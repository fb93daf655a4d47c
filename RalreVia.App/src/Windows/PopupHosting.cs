/*
 * Builds callout-style popovers and places them beside a target element on screen. CreatePopover
 * makes a closed Popup and stores a PlacementContext in its Tag, and OpenDeferred,
 * ReapplyPlacement, UpdateTarget and ApplyPlacement all read and update that context. OpenDeferred
 * turns off hit testing on the target, then on a later dispatcher turn runs ApplyPlacement and
 * opens the popup. ApplyPlacement measures the content, picks above or below, flips the chrome
 * arrow, adjusts the body margin, measures again, clamps the result to the work area and points
 * the arrow at the target's center. Hit testing on the target comes back when the popup closes,
 * when placement fails, or when UpdateTarget swaps to a different target.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using RalreVia.App.Controls;

namespace RalreVia.App.Windows;

public static class PopupHosting
{
    /// <summary>
    /// Gap in DIPs between the target's edge and the popup, used both in the fit checks and in the
    /// final vertical position.
    /// </summary>
    public const double TargetGap = 8;
    /// <summary>
    /// Minimum distance in DIPs kept from every work-area edge, used in the fit checks and in both
    /// clamps.
    /// </summary>
    public const double ScreenMargin = 8;

    /// <summary>
    /// Each call returns a new chrome whose arrow sits on the bottom, which suits placement above.
    /// ApplyPlacement later changes ArrowEdge and ArrowOffset to match where the popup lands.
    /// </summary>
    public static CalloutChrome CreateStandardChrome()
    {
        var chrome = new CalloutChrome
        {
            StrokeThickness = 1,
            CornerRadius = 14,
            ArrowEdge = CalloutArrowEdge.Bottom,
            ArrowHeight = 12,
            ArrowWidth = 24,
            Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.22 },
        };

        // Resource references keep fill and stroke tied to the theme keys, so they follow later
        // changes to those resources instead of a one-time lookup.
        chrome.SetResourceReference(CalloutChrome.FillProperty, "Theme.WindowBackground");
        chrome.SetResourceReference(CalloutChrome.StrokeProperty, "Theme.Border");

        return chrome;
    }

    /// <summary>
    /// The popup is returned closed. Absolute placement means HorizontalOffset and VerticalOffset
    /// are screen coordinates, which ApplyPlacement sets, so callers open it through OpenDeferred
    /// rather than setting IsOpen themselves.
    /// </summary>
    public static Popup CreatePopover(
        FrameworkElement target,
        FrameworkElement content,
        CalloutChrome chrome,
        FrameworkElement? bodyTarget = null,
        Thickness? bodyInsetExtras = null,
        PopoverPreferredPlacement preferred = PopoverPreferredPlacement.Above)
    {
        var popup = new Popup
        {
            PlacementTarget = target,
            Placement = PlacementMode.Absolute,
            StaysOpen = false,
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.Fade,
            Child = content,
        };

        // The Tag holds the per-popup state that the static methods share. If Tag is replaced with
        // anything else, the methods skip custom placement.
        popup.Tag = new PlacementContext(target, content, chrome, bodyTarget, bodyInsetExtras, preferred);
        // This reads the context at close time, so after UpdateTarget it re-enables the current
        // target rather than the original one.
        popup.Closed += (_, _) =>
        {
            if (popup.Tag is PlacementContext context)
            {
                context.Target.IsHitTestVisible = true;
            }
        };

        return popup;
    }

    public static void OpenDeferred(Popup popup)
    {
        // Without a context, the popup's own PlacementTarget is the element whose hit testing is
        // turned off.
        FrameworkElement? outsideTarget = popup.Tag is PlacementContext c
            ? c.Target
            : popup.PlacementTarget as FrameworkElement;

        if (outsideTarget is not null)
        {
            outsideTarget.IsHitTestVisible = false;
        }

        // Queuing at Input priority lets the current event handler return first. Pending work at
        // higher priorities, such as layout and render, runs before placement reads sizes.
        popup.Dispatcher.BeginInvoke(new Action(() =>
        {
            // With a context, a failed placement leaves the popup closed and restores the target.
            // Without a context, the popup opens at whatever offsets it already has.
            if (popup.Tag is PlacementContext && !ApplyPlacement(popup))
            {
                if (popup.Tag is PlacementContext context)
                {
                    context.Target.IsHitTestVisible = true;
                }

                return;
            }

            popup.IsOpen = true;
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Returns false when there is no context or the target has no PresentationSource, for example
    /// when it is not in a shown window. Otherwise it sets the popup offsets and ArrowOffset and
    /// returns true.
    /// </summary>
    private static bool ApplyPlacement(Popup popup)
    {
        if (popup.Tag is not PlacementContext context)
        {
            return false;
        }

        if (PresentationSource.FromVisual(context.Target) is null)
        {
            return false;
        }

        // PointToScreen gives device pixels. Converting them to DIPs makes them comparable with
        // SystemParameters.WorkArea, ActualWidth and the content sizes.
        var topLeft = DeviceToDips(context.Target, context.Target.PointToScreen(new Point(0, 0)));
        var bottomLeft = DeviceToDips(context.Target, context.Target.PointToScreen(new Point(0, context.Target.ActualHeight)));
        var targetCenterX = topLeft.X + (context.Target.ActualWidth / 2);
        var workArea = SystemParameters.WorkArea;

        // Measuring with unbounded space gives the content's natural size.
        context.Content.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var width = ResolveSize(context.Content.Width, context.Content.DesiredSize.Width);
        var height = ResolveSize(context.Content.Height, context.Content.DesiredSize.Height);
        var fitsAbove = topLeft.Y - height - TargetGap >= workArea.Top + ScreenMargin;
        var fitsBelow = bottomLeft.Y + TargetGap + height <= workArea.Bottom - ScreenMargin;
        // With Above preferred, the popup goes above if it fits there or if it fits on neither
        // side. With Below preferred, it goes above only when below fails and above fits. Example:
        // target top 100, height 150, gap 8, work-area top 0, margin 8: 100 - 150 - 8 = -58, which
        // is less than 8, so above fails and below wins if it fits.
        var showAbove = context.Preferred == PopoverPreferredPlacement.Above
            ? fitsAbove || !fitsBelow
            : !fitsBelow && fitsAbove;

        // When the popup is above the target, its arrow sits on the bottom edge, facing the
        // target.
        context.Chrome.ArrowEdge = showAbove ? CalloutArrowEdge.Bottom : CalloutArrowEdge.Top;
        // The body margin depends on the arrow edge and can change the content's height, so the
        // fit checks are repeated with the new size.
        ApplyBodyInset(context.BodyTarget, context.Chrome, context.BodyInsetExtras);
        context.Content.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        width = ResolveSize(context.Content.Width, context.Content.DesiredSize.Width);
        height = ResolveSize(context.Content.Height, context.Content.DesiredSize.Height);

        fitsAbove = topLeft.Y - height - TargetGap >= workArea.Top + ScreenMargin;
        fitsBelow = bottomLeft.Y + TargetGap + height <= workArea.Bottom - ScreenMargin;
        var finalShowAbove = context.Preferred == PopoverPreferredPlacement.Above
            ? fitsAbove || !fitsBelow
            : !fitsBelow && fitsAbove;
        // A flip re-applies the inset and measures a third time. The choice is not re-checked
        // after that, so the third measurement's size is used as is.
        if (finalShowAbove != showAbove)
        {
            showAbove = finalShowAbove;
            context.Chrome.ArrowEdge = showAbove ? CalloutArrowEdge.Bottom : CalloutArrowEdge.Top;
            ApplyBodyInset(context.BodyTarget, context.Chrome, context.BodyInsetExtras);
            context.Content.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            width = ResolveSize(context.Content.Width, context.Content.DesiredSize.Width);
            height = ResolveSize(context.Content.Height, context.Content.DesiredSize.Height);
        }

        // Centers the popup horizontally on the target before clamping.
        var x = targetCenterX - (width / 2);
        var y = showAbove
            ? topLeft.Y - height - TargetGap
            : bottomLeft.Y + TargetGap;

        x = Math.Clamp(x, workArea.Left + ScreenMargin, workArea.Right - width - ScreenMargin);
        // When neither side fits, this clamp can move the popup over the target.
        y = Math.Clamp(y, workArea.Top + ScreenMargin, workArea.Bottom - height - ScreenMargin);

        popup.HorizontalOffset = x;
        popup.VerticalOffset = y;

        // ArrowOffset is measured from the chrome's left margin. Example with the standard chrome:
        // target center 500, x 400, left margin 10 gives an inset of 90. The allowed range starts
        // at 14 + 24/2 = 26 and, for width 300 with margins 10 and 10, ends at 280 - 26 = 254,
        // which keeps the arrow off the rounded corners.
        var marginLeft = context.Chrome.Margin.Left;
        var marginRight = context.Chrome.Margin.Right;
        var usableWidth = width - marginLeft - marginRight;
        var desiredInset = targetCenterX - x - marginLeft;
        context.Chrome.ArrowOffset = Math.Clamp(
            desiredInset,
            context.Chrome.CornerRadius + (context.Chrome.ArrowWidth / 2),
            usableWidth - context.Chrome.CornerRadius - (context.Chrome.ArrowWidth / 2));
        return true;
    }

    /// <summary>
    /// Recomputes the position of an open popup on a later dispatcher turn at Render priority.
    /// IsOpen is checked again inside the callback because the popup may have closed by then, and a
    /// failed placement closes it.
    /// </summary>
    public static void ReapplyPlacement(Popup popup)
    {
        if (!popup.IsOpen)
        {
            return;
        }

        popup.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!popup.IsOpen)
            {
                return;
            }

            if (!ApplyPlacement(popup))
            {
                popup.IsOpen = false;
            }
        }), System.Windows.Threading.DispatcherPriority.Render);
    }

    /// <summary>
    /// Only the old target gets hit testing back. The new target's hit testing is left as it is,
    /// and the position does not change until ReapplyPlacement or a new open.
    /// </summary>
    public static void UpdateTarget(Popup popup, FrameworkElement newTarget)
    {
        if (popup.Tag is PlacementContext context)
        {
            if (!ReferenceEquals(context.Target, newTarget))
            {
                context.Target.IsHitTestVisible = true;
            }

            context.Target = newTarget;
        }

        popup.PlacementTarget = newTarget;
    }

    private static double ResolveSize(double explicitValue, double desired)
    {
        // An unset Width or Height is NaN, so the measured size is used. Zero or negative values
        // count as unset too. Example: Width NaN with desired 240 gives 240, and Width 320 gives
        // 320.
        return double.IsNaN(explicitValue) || explicitValue <= 0 ? desired : explicitValue;
    }

    /// <summary>
    /// Replaces the body's whole margin each time, so any margin set elsewhere is lost. Example:
    /// extras of 4 on every side with a 12-high bottom arrow gives a bottom margin of 16; with the
    /// arrow on top, the bottom is 4 and the top is 4 plus chrome.BodyTop.
    /// </summary>
    private static void ApplyBodyInset(FrameworkElement? bodyTarget, CalloutChrome chrome, Thickness? extras)
    {
        if (bodyTarget is null)
        {
            return;
        }

        var baseInset = extras ?? new Thickness(0);
        var bottomArrowReservation = chrome.ArrowEdge == CalloutArrowEdge.Bottom ? chrome.ArrowHeight : 0;
        bodyTarget.Margin = new Thickness(
            baseInset.Left,
            baseInset.Top + chrome.BodyTop,
            baseInset.Right,
            baseInset.Bottom + bottomArrowReservation);
    }

    /// <summary>
    /// TransformFromDevice maps device pixels to DIPs. At 150% scaling, a device x of 300 becomes
    /// 200. Without a composition target, the point comes back unchanged.
    /// </summary>
    private static Point DeviceToDips(Visual visual, Point point)
    {
        var source = PresentationSource.FromVisual(visual);
        if (source?.CompositionTarget is null)
        {
            return point;
        }

        return source.CompositionTarget.TransformFromDevice.Transform(point);
    }

    /// <summary>
    /// Per-popup state kept in Popup.Tag. Only Target can change, through UpdateTarget.
    /// </summary>
    private sealed class PlacementContext
    {
        public PlacementContext(
            FrameworkElement target,
            FrameworkElement content,
            CalloutChrome chrome,
            FrameworkElement? bodyTarget,
            Thickness? bodyInsetExtras,
            PopoverPreferredPlacement preferred)
        {
            Target = target;
            Content = content;
            Chrome = chrome;
            BodyTarget = bodyTarget;
            BodyInsetExtras = bodyInsetExtras;
            Preferred = preferred;
        }

        public FrameworkElement Target { get; set; }
        public FrameworkElement Content { get; }
        public CalloutChrome Chrome { get; }
        public FrameworkElement? BodyTarget { get; }
        public Thickness? BodyInsetExtras { get; }
        public PopoverPreferredPlacement Preferred { get; }
    }
}
