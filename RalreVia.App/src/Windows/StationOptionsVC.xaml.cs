/*
 * Edits the default stationary-point options in a popover with its own callout chrome. Reload
 * fills a check box, a method combo and an orb box whose unit label follows the chosen method. The
 * orb is stored in hours, degrees or a fraction but shown in hours, arc-seconds or percent. Every
 * change goes through Apply, which stores an edited copy of the options, asks for a save,
 * invalidates the selected charts and reloads. Because of that reload, changing the method also
 * swaps the orb's unit and value.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalreVia.App.Theme;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;

namespace RalreVia.App.Windows;

/// <summary>
/// The Wheels page's Stations popover: whether points are marked stationary, and by which test
/// (<see cref="TStationMethod"/>) with its orb, kept in <see cref="AppDefaults.defStationCalcOptions"/>.
/// </summary>
public partial class StationOptionsVC : UserControl
{
    /// <summary>
    /// Converts between the stored degrees and the arc-seconds shown, in OrbValue and CommitOrb.
    /// </summary>
    private const double ArcSecondsPerDegree = 3600;
    private bool _suppressEvents;

    public CalloutChrome Chrome { get; } = PopupHosting.CreateStandardChrome();
    public FrameworkElement BodyTarget => BodyPanel;

    public StationOptionsVC()
    {
        InitializeComponent();
        // Inserted at index 0 so the chrome sits beneath the grid's other children.
        RootGrid.Children.Insert(0, Chrome);
        Preferences.PrefsHelpers.SetOptions(MethodCombo, new[]
        {
            new OptionItem<TStationMethod>("near a station in time", TStationMethod.station_time),
            new OptionItem<TStationMethod>("near a station in longitude", TStationMethod.station_distance),
            new OptionItem<TStationMethod>("daily motion is below", TStationMethod.station_speed_abs),
            new OptionItem<TStationMethod>("speed is below its mean by", TStationMethod.station_speed_ratio),
        });
    }

    /// <summary>Shows the stored options; called each time the popover opens.</summary>
    public void Reload()
    {
        _suppressEvents = true;
        try
        {
            TStationCalcOptions o = AppDefaults.shared.defStationCalcOptions;
            EnabledCheck.IsChecked = o.stationsEnabled;
            MethodCombo.SelectedValue = o.stationMethod;
            // The label must match the conversion OrbValue applies for the same method.
            OrbUnitText.Text = o.stationMethod switch
            {
                TStationMethod.station_time => "hours",
                TStationMethod.station_distance => "arc-seconds",
                TStationMethod.station_speed_abs => "arc-seconds a day",
                _ => "% of mean speed",
            };
            // Up to three decimals with a dot, whatever the culture: a stored 0.0125° under the
            // longitude test shows as 45.
            OrbBox.Text = OrbValue(o).ToString("0.###", CultureInfo.InvariantCulture);
        }
        finally { _suppressEvents = false; }
    }

    /// <summary>The orb of the chosen test, in the unit shown beside it.</summary>
    private static double OrbValue(TStationCalcOptions o) => o.stationMethod switch
    {
        TStationMethod.station_time => o.timeOrbHours,
        TStationMethod.station_distance => o.angleOrbDegs * ArcSecondsPerDegree,
        TStationMethod.station_speed_abs => o.minAbsDailyRate * ArcSecondsPerDegree,
        _ => o.proportionOfAvgSpeed * 100,
    };

    /// <summary>
    /// mutate receives the stored options, and whatever it returns replaces them.
    /// </summary>
    private void Apply(Func<TStationCalcOptions, TStationCalcOptions> mutate)
    {
        if (_suppressEvents) return;
        AppDefaults.shared.defStationCalcOptions = mutate(AppDefaults.shared.defStationCalcOptions);
        AppDefaults.shared.SaveDebounced(250);
        AppController.shared.invalidateSelectedCharts();
        // Reloading shows the value as stored, such as rounded hours, along with the unit of a
        // newly chosen method.
        Reload();
    }

    private void EnabledCheck_Changed(object sender, RoutedEventArgs e) =>
        Apply(o => { o.stationsEnabled = EnabledCheck.IsChecked == true; return o; });

    private void MethodCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (MethodCombo.SelectedValue is TStationMethod method)
            Apply(o => { o.stationMethod = method; return o; });
    }

    private void OrbBox_LostFocus(object sender, RoutedEventArgs e) => CommitOrb();

    private void OrbBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        CommitOrb();
        e.Handled = true;
    }

    private void CommitOrb()
    {
        // Text that doesn't parse, or a value of zero or less, is discarded by reloading the
        // stored value.
        if (!double.TryParse(OrbBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || value <= 0)
        {
            Reload();
            return;
        }
        Apply(o =>
        {
            switch (o.stationMethod)
            {
                // Hours are whole and at least 1: 2.6 rounds to 3, while 0.3 rounds to 0 and is
                // raised to 1.
                case TStationMethod.station_time: o.timeOrbHours = Math.Max(1, (int)Math.Round(value)); break;
                // Arc-seconds back to degrees: 90 becomes 0.025°.
                case TStationMethod.station_distance: o.angleOrbDegs = value / ArcSecondsPerDegree; break;
                case TStationMethod.station_speed_abs: o.minAbsDailyRate = value / ArcSecondsPerDegree; break;
                // Percent back to a fraction: 25 becomes 0.25 of the mean speed.
                default: o.proportionOfAvgSpeed = value / 100; break;
            }
            return o;
        });
    }
}
