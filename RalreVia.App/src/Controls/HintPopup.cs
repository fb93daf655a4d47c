/*
 * Builds a WPF info popup with a bold title over centered, wrapping lines, placed either at the
 * mouse point or below a given rectangle with a triangular pointer. Show constructs the instance,
 * opens it, then queues pointer alignment, and UpdateContent repeats the width-based offset and
 * alignment after replacing the text. In the anchored mode the horizontal offset is first
 * estimated from a measured size, then corrected after layout in at most two dispatcher passes
 * before the pointer is pinned to the rectangle's center. The Closed handler unhooks the
 * owner-window click handler and then runs the caller's callback.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace RalreVia.App.Controls;

// Info popup: warm near-white panel, hairline border, rounded corners, soft shadow.
// Shown next to the mouse pointer, or below a rect with a pointer aimed at the rect's
// center. Dismissed on any outside click (the owner window's PreviewMouseDown) and on
// owner deactivation (StaysOpen=false). Fresh instance per popup, so it can be anchored
// to whichever element the caller holds.
internal sealed class HintPopup
{
    /// <summary>
    /// Minimum gap between the pointer and either side of the popup child; it is the lower clamp
    /// bound in AlignPointerToAnchor.
    /// </summary>
    private const double PointerEdgePadding = 8;

    private readonly Popup _popup;
    private readonly TextBlock _titleBlock;
    private readonly StackPanel _linesPanel;
    private readonly FrameworkElement _popupChild;
    private readonly FrameworkElement _placementTarget;
    private readonly double _maxWidth;
    /// <summary>
    /// Non-null selects the anchored mode; as the popup's PlacementRectangle it is in the placement
    /// target's coordinates.
    /// </summary>
    private readonly Rect? _belowTargetRect;
    private readonly Action? _onClosed;
    /// <summary>
    /// Null in mouse-point mode, which turns both alignment methods into no-ops.
    /// </summary>
    private Polygon? _pointer;
    private Window? _owner;
    /// <summary>
    /// Counts corrective offset passes for the current alignment run; capped at two.
    /// </summary>
    private int _alignAttempts;

    public bool IsOpen => _popup.IsOpen;

    public static HintPopup Show(
        FrameworkElement placementTarget,
        string title,
        IReadOnlyList<Line> lines,
        double maxWidth = 340,
        Rect? belowTargetRect = null,
        Action? onClosed = null)
    {
        var hint = new HintPopup(placementTarget, title, lines, maxWidth, belowTargetRect, onClosed);
        // Opened before queuing alignment, because AlignPointerToAnchor returns early unless the
        // popup is open.
        hint._popup.IsOpen = true;
        hint.QueuePointerAlignment();
        return hint;
    }

    public void Dismiss() => _popup.IsOpen = false;

    public void UpdateContent(string title, IReadOnlyList<Line> lines)
    {
        _titleBlock.Text = title;
        PopulateLines(lines);
        // New text can change the width, so the estimated offset is recomputed before the
        // post-layout correction runs.
        ApplyAnchoredHorizontalOffset();
        QueuePointerAlignment();
    }

    private HintPopup(
        FrameworkElement placementTarget,
        string title,
        IReadOnlyList<Line> lines,
        double maxWidth,
        Rect? belowTargetRect,
        Action? onClosed)
    {
        _placementTarget = placementTarget;
        _maxWidth = maxWidth;
        _belowTargetRect = belowTargetRect;
        _onClosed = onClosed;

        _titleBlock = new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.Bold,
            FontSize = 14,
            Foreground = Brushes.Black,
            Margin = new Thickness(0, 0, 0, 4),
            TextAlignment = TextAlignment.Center
        };

        _linesPanel = new StackPanel();
        PopulateLines(lines);

        var content = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Children = { _titleBlock, _linesPanel }
        };

        var background = new SolidColorBrush(Color.FromArgb(0xF6, 0xF4, 0xF6, 0xEB));
        var borderBrush = new SolidColorBrush(Color.FromArgb(0x69, 0xB0, 0xB0, 0xA2));
        var boxed = new Border
        {
            Background = background,
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(17),
            Effect = new DropShadowEffect
            {
                BlurRadius = 6,
                Direction = 270,
                Opacity = 0.06,
                ShadowDepth = 1
            },
            Padding = new Thickness(12, 8, 12, 9),
            Child = content
        };
        // Clicks inside the panel also close it; outside clicks are handled through the owner
        // window and StaysOpen.
        boxed.PreviewMouseDown += (_, _) => Dismiss();
        _popupChild = boxed;

        if (belowTargetRect is { } targetRect)
        {
            // Apex at (13,0) is the top center and the base runs along the bottom, so the triangle
            // points up at the rectangle.
            var pointer = new Polygon
            {
                Width = 26,
                Height = 16,
                Fill = background,
                Stroke = borderBrush,
                StrokeThickness = 1,
                Points =
                {
                    new Point(13, 0),
                    new Point(26, 16),
                    new Point(0, 16)
                },
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var anchoredContent = new Grid();
            anchoredContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            anchoredContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(pointer, 0);
            Grid.SetRow(boxed, 1);
            // The box overlaps the pointer row by 3px and is added after the pointer, so it draws
            // over the triangle's base stroke.
            boxed.Margin = new Thickness(0, -3, 0, 0);
            anchoredContent.Children.Add(pointer);
            anchoredContent.Children.Add(boxed);

            _pointer = pointer;
            _popupChild = anchoredContent;
        }

        // AllowsTransparency lets the rounded corners and drop shadow show against what is behind
        // the popup.
        _popup = new Popup
        {
            AllowsTransparency = true,
            Child = _popupChild,
            PlacementTarget = placementTarget,
            PopupAnimation = PopupAnimation.Fade,
            StaysOpen = false
        };
        if (belowTargetRect is { } belowRect)
        {
            // Below the rect, centered under it with an 8px gap; the pointer is aligned
            // to the rect's center once the popup has been laid out.
            _popup.Placement = PlacementMode.Bottom;
            _popup.PlacementRectangle = belowRect;
            // Centers the popup under the rect: with a 100px-wide rect and a 180px popup, the
            // offset is (100-180)/2 = -40.
            ApplyAnchoredHorizontalOffset();
            _popup.VerticalOffset = 8;
        }
        else
        {
            // Next to the mouse pointer, offset 12px right and down.
            _popup.HorizontalOffset = 12;
            _popup.Placement = PlacementMode.MousePoint;
            _popup.VerticalOffset = 12;
        }
        // Closed fires whichever way the popup closes, so owner cleanup lives here rather than in
        // Dismiss.
        _popup.Closed += (_, _) =>
        {
            DetachOwner();
            _onClosed?.Invoke();
        };

        // Dismiss on any click in the owning window, in addition to StaysOpen=false.
        _owner = Window.GetWindow(placementTarget);
        // GetWindow can return null when the target is not in a window; then only StaysOpen and
        // inside clicks close the popup.
        if (_owner is not null)
        {
            _owner.PreviewMouseDown += OnOwnerPreviewMouseDown;
        }
    }

    private void PopulateLines(IReadOnlyList<Line> lines)
    {
        // Cleared first so UpdateContent replaces the lines instead of appending.
        _linesPanel.Children.Clear();
        foreach (var line in lines)
        {
            // Each line wraps at _maxWidth; the title has no width limit of its own.
            _linesPanel.Children.Add(new TextBlock
            {
                Text = line.Text,
                FontSize = 13,
                Foreground = Brushes.Black,
                LineHeight = 17,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = _maxWidth,
                TextAlignment = TextAlignment.Center,
                FontWeight = line.IsBold ? FontWeights.SemiBold : FontWeights.Normal
            });
        }
    }

    private void ApplyAnchoredHorizontalOffset()
    {
        if (_belowTargetRect is not { } targetRect)
        {
            return;
        }

        // Measuring with unbounded space yields the natural width before the popup has been laid
        // out.
        _popupChild.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        _popup.HorizontalOffset = (targetRect.Width - _popupChild.DesiredSize.Width) / 2;
    }

    private void QueuePointerAlignment()
    {
        if (_pointer is null)
        {
            return;
        }

        // Each queued run gets a fresh budget of two corrections.
        _alignAttempts = 0;
        // Loaded priority runs after the pending layout pass, so ActualWidth and screen positions
        // reflect the current offset.
        _popup.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(AlignPointerToAnchor));
    }

    private void AlignPointerToAnchor()
    {
        // A zero ActualWidth means no layout yet; this returns without rescheduling.
        if (_pointer is null
            || _belowTargetRect is not { } targetRect
            || !_popup.IsOpen
            || _popupChild.ActualWidth <= 0)
        {
            return;
        }

        try
        {
            // The rect's horizontal center in target coordinates is taken through screen space
            // into the popup child's coordinates; only X is used.
            var anchorScreen = _placementTarget.PointToScreen(
                new Point(targetRect.X + (targetRect.Width / 2), 0));
            var anchorInPopup = _popupChild.PointFromScreen(anchorScreen).X;
            var popupCenter = _popupChild.ActualWidth / 2;
            var centerError = anchorInPopup - popupCenter;

            // Example: anchor at 95 in a 180px popup (center 90) gives an error of 5, so the
            // offset moves 5px right and the check reruns after the next layout.
            if (Math.Abs(centerError) > 0.75 && _alignAttempts < 2)
            {
                _alignAttempts++;
                _popup.HorizontalOffset += centerError;
                _popup.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Loaded,
                    new Action(AlignPointerToAnchor));
                return;
            }

            // Example: anchor 90 with a 26px pointer gives left 77, clamped to [8, 180-26-8 =
            // 146]; Math.Max keeps the upper bound at least 8 on narrow popups, since Math.Clamp
            // throws when min exceeds max.
            var left = Math.Clamp(
                anchorInPopup - (_pointer.Width / 2),
                PointerEdgePadding,
                Math.Max(PointerEdgePadding, _popupChild.ActualWidth - _pointer.Width - PointerEdgePadding));
            // Switching from Center to Left makes the margin the pointer's absolute position
            // within the grid.
            _pointer.HorizontalAlignment = HorizontalAlignment.Left;
            _pointer.Margin = new Thickness(left, 0, 0, 0);
        }
        catch (InvalidOperationException)
        {
            // The target may have been detached while the hint was still opening.
        }
    }

    private void OnOwnerPreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => Dismiss();

    private void DetachOwner()
    {
        if (_owner is not null)
        {
            // Nulling the field after unsubscribing makes a later call do nothing.
            _owner.PreviewMouseDown -= OnOwnerPreviewMouseDown;
            _owner = null;
        }
    }

    /// <summary>
    /// IsBold renders the line SemiBold, not Bold like the title.
    /// </summary>
    public sealed record Line(string Text, bool IsBold);
}
