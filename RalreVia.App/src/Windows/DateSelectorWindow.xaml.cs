using System;
using System.Windows;
using System.Windows.Controls;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Settings;

namespace RalreVia.App.Windows;

/// <summary>Told the moment, in UT, that the user set in a <see cref="DateSelectorWindow"/>.</summary>
public interface IDateSelectorDelegate
{
    void DateTimeDidChangeTo(DateTime dateUtc);
}

/// <summary>
/// Small window by the animator's calendar button: a date and time, local to the place of the stepped
/// chart, sent in UT to its delegate; or the birth moment of the natal chart.
/// </summary>
public partial class DateSelectorWindow : Window
{
    private readonly ETEventDetails _event;
    private readonly ETEventDetails? _natal;
    private readonly IDateSelectorDelegate _delegate;
    private readonly ETDateTime _clockTime = new();
    /// <summary>
    /// Lets CloseFromOwner skip Close once the window has already closed, whether through its own
    /// buttons or otherwise.
    /// </summary>
    private bool _closed;

    private DateSelectorWindow(ETEventDetails ev, ETEventDetails? natal, IDateSelectorDelegate dateDelegate)
    {
        InitializeComponent();
        _event = ev;
        _natal = natal;
        _delegate = dateDelegate;
        DateBox.Text = ev.DateTime.dateAsString();
        TimeBox.Text = ev.DateTime.timeAsString(true, false);
        PlaceText.Text = $"{ev.Place.shortName(40)}, {ev.TimeZone.zoneAsString()}";
        BirthButton.IsEnabled = natal != null;
        Closed += (_, _) => _closed = true;
    }

    /// <summary>Opens the window above <paramref name="target"/>, showing the date of <paramref name="ev"/> (else now at the home place).</summary>
    public static DateSelectorWindow ShowForTarget(Window owner, Button target, ETEventDetails? ev, ETEventDetails? natal, IDateSelectorDelegate dateDelegate)
    {
        var window = new DateSelectorWindow(ev ?? ETEventDetails.CreateTransitsForPlaceWithDefaultTZ(AppDefaults.shared.defPlaceHome), natal, dateDelegate)
        {
            Owner = owner
        };
        // PointToScreen returns device pixels. TransformFromDevice turns them into the
        // device-independent units that Left and Top use.
        Point topLeft = target.PointToScreen(new Point(0, 0));
        if (PresentationSource.FromVisual(target)?.CompositionTarget is { } compositionTarget)
            topLeft = compositionTarget.TransformFromDevice.Transform(topLeft);
        window.Left = topLeft.X;
        window.Top = topLeft.Y;
        window.Show();
        // ActualHeight is known only after Show, so the window is moved up by its own height to
        // sit above the button, but never above 0.
        window.Top = Math.Max(0, topLeft.Y - window.ActualHeight);
        return window;
    }

    public void CloseFromOwner()
    {
        if (!_closed)
            Close();
    }

    private void SetButton_Click(object sender, RoutedEventArgs e)
    {
        // The text is read as local time at the event's place. Null means the date or time
        // couldn't be parsed.
        var ev = AtlasSelectLocationVC.EventAtLocalTime(_event, DateBox.Text, TimeBox.Text, out _);
        if (ev == null)
        {
            MessageBox.Show(this, "The date or time can't be read.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Close();
        _delegate.DateTimeDidChangeTo(ev.dateUtc);
    }

    /// <summary>A typed time moves the clock's hands.</summary>
    private void TimeBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Only a readable time moves the hands. While a time is half typed, the clock keeps its
        // last valid time.
        if (_clockTime.setFromTimeString(TimeBox.Text))
            Clock.Time = new TimeSpan(_clockTime.Hour, _clockTime.Minute, _clockTime.Second);
    }

    /// <summary>Dragging the clock's minute hand writes its time into the time box.</summary>
    private void Clock_TimeChanged(object sender, EventArgs e)
    {
        // Reacts only while the user drags the hand. Otherwise the Clock.Time set in
        // TimeBox_TextChanged would write the time back and replace the text being typed.
        if (!Clock.IsMouseCaptured)
            return;
        _clockTime.Hour = (byte)Clock.Time.Hours;
        _clockTime.Minute = (byte)Clock.Time.Minutes;
        _clockTime.Second = (byte)Clock.Time.Seconds;
        TimeBox.Text = _clockTime.timeAsString(true, false);
    }

    private void BirthButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
        if (_natal != null)
            _delegate.DateTimeDidChangeTo(_natal.dateUtc);
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => Close();
}
