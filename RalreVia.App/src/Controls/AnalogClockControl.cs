/*
 * Draws a square analog clock for the TimeSpan in the Time dependency property and lets the user
 * set the minute by dragging on the face. Every size is scaled from a 220-unit design. A left
 * press captures the mouse, and each pointer position is turned into a minute and written back to
 * Time, which re-renders the control and raises TimeChanged through the property's change
 * callback.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace RalreVia.App.Controls
{
    public class AnalogClockControl : FrameworkElement
    {
        /// <summary>
        /// AffectsRender makes each new Time value invalidate the drawing, and OnTimeChanged
        /// forwards the change to the TimeChanged event.
        /// </summary>
        public static readonly DependencyProperty TimeProperty =
            DependencyProperty.Register(
                nameof(Time),
                typeof(TimeSpan),
                typeof(AnalogClockControl),
                new FrameworkPropertyMetadata(TimeSpan.Zero, FrameworkPropertyMetadataOptions.AffectsRender, OnTimeChanged));

        private bool _draggingMinuteHand;

        public event EventHandler TimeChanged;

        public TimeSpan Time
        {
            get => (TimeSpan)GetValue(TimeProperty);
            set => SetValue(TimeProperty, value);
        }

        /// <summary>
        /// If the constraint is unbounded in either direction, the clock asks for 220 by 220, its
        /// design size; otherwise it takes the largest square that fits, so 300 by 180 gives 180 by
        /// 180.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            var side = double.IsInfinity(availableSize.Width) || double.IsInfinity(availableSize.Height)
                ? 220
                : Math.Min(availableSize.Width, availableSize.Height);
            return new Size(side, side);
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            var side = Math.Min(ActualWidth, ActualHeight);
            if (side <= 0)
            {
                return;
            }

            var center = new Point(ActualWidth / 2, ActualHeight / 2);
            // With side 220, scale is 1 and radius is 110 - 8 = 102, the reference radius that
            // numeral and hand sizes are divided by.
            var scale = side / 220.0;
            var radius = side / 2 - 8 * scale;
            if (radius <= 0)
            {
                return;
            }

            var reverseVideo = RalreVia.Common.Settings.AppDefaults.shared.defReverseVideo;
            var face = reverseVideo
                ? new SolidColorBrush(Color.FromRgb(42, 42, 44))
                : Brushes.White;
            var ink = reverseVideo ? Brushes.White : Brushes.Black;
            var border = new Pen(new SolidColorBrush(Color.FromRgb(140, 145, 145)), 9 * scale);
            dc.DrawEllipse(face, border, center, radius, radius);
            DrawNumbers(dc, center, radius, ink);
            DrawHands(dc, center, radius, ink);
            dc.DrawEllipse(Brushes.Red, new Pen(ink, 1), center, 4 * scale, 4 * scale);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            Focus();
            // Capturing the mouse keeps move and release events arriving while the pointer is
            // outside the control during a drag.
            CaptureMouse();
            _draggingMinuteHand = true;
            SetMinuteFromPoint(e.GetPosition(this));
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!_draggingMinuteHand || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            SetMinuteFromPoint(e.GetPosition(this));
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (!_draggingMinuteHand)
            {
                return;
            }
            _draggingMinuteHand = false;
            ReleaseMouseCapture();
            e.Handled = true;
        }

        private void DrawNumbers(DrawingContext dc, Point center, double radius, Brush ink)
        {
            var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var typeface = new Typeface("Segoe UI");
            for (var hour = 1; hour <= 12; hour++)
            {
                // Subtracting 90 degrees puts 12 at the top because screen Y grows downward: hour
                // 3 gives 0 degrees, to the right of centre, and hour 6 gives 90 degrees, straight
                // down.
                var angle = (hour / 12.0 * 360 - 90) * Math.PI / 180.0;
                var numberRadius = radius * 0.74;
                // Font size is 22 at the reference radius of 102 and shrinks in proportion, but
                // the factor never drops below 0.45, so the smallest size is 9.9.
                var text = new FormattedText(
                    hour.ToString(CultureInfo.InvariantCulture),
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    22 * Math.Max(0.45, radius / 102),
                    ink,
                    dpi);
                // Half the text width and height are subtracted so each numeral is centred on its
                // point rather than hung from its top-left corner.
                var point = new Point(
                    center.X + Math.Cos(angle) * numberRadius - text.Width / 2,
                    center.Y + Math.Sin(angle) * numberRadius - text.Height / 2);
                dc.DrawText(text, point);
            }
        }

        private void DrawHands(DrawingContext dc, Point center, double radius, Brush ink)
        {
            // The hour hand uses the fractional TotalHours, so 3:30 gives 3.5 / 12 * 360 - 90 = 15
            // degrees, halfway between 3 and 4. The minute and second hands use whole components
            // and move in 6-degree steps.
            var hourAngle = ((Time.TotalHours % 12) / 12.0 * 360 - 90) * Math.PI / 180.0;
            var minuteAngle = (Time.Minutes / 60.0 * 360 - 90) * Math.PI / 180.0;
            var secondAngle = (Time.Seconds / 60.0 * 360 - 90) * Math.PI / 180.0;
            var scale = Math.Max(0.45, radius / 102);

            DrawHand(dc, center, hourAngle, radius * 0.48, ink, 5 * scale);
            DrawHand(dc, center, minuteAngle, radius * 0.70, ink, 4 * scale);
            DrawHand(dc, center, secondAngle, radius * 0.76, Brushes.Red, 2 * scale);
        }

        private static void DrawHand(DrawingContext dc, Point center, double angle, double length, Brush brush, double thickness)
        {
            var end = new Point(center.X + Math.Cos(angle) * length, center.Y + Math.Sin(angle) * length);
            dc.DrawLine(
                new Pen(brush, thickness)
                {
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round
                },
                center,
                end);
        }

        private void SetMinuteFromPoint(Point point)
        {
            var center = new Point(ActualWidth / 2, ActualHeight / 2);
            // Atan2 measures the pointer angle from the positive X axis, and adding 90 moves 0 to
            // 12 o'clock. A point straight above the centre gives -90 + 90 = 0, which is minute 0.
            // A point straight to the right gives 90, which is minute 15.
            var angle = Math.Atan2(point.Y - center.Y, point.X - center.X) * 180 / Math.PI + 90;
            var normalized = (angle + 360) % 360;
            // Each minute spans 6 degrees and the nearest one is taken; 357 degrees rounds to 60,
            // which the modulo wraps back to 0.
            var minute = (int)Math.Round(normalized / 6) % 60;
            // Hours and seconds are kept, so a drag changes only the minute; Time.Hours is the
            // hours component, so any whole days are dropped.
            Time = new TimeSpan(Time.Hours, minute, Time.Seconds);
        }

        private static void OnTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is AnalogClockControl clock)
            {
                clock.TimeChanged?.Invoke(clock, EventArgs.Empty);
            }
        }
    }
}
