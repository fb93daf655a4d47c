using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using RalreVia.Common.Settings;

namespace RalreVia.App.Windows;

public partial class StepSelectorVC : UserControl
{
    /// <summary>
    /// Invoked after each change of step number or unit is committed.
    /// </summary>
    public Action? stepWasChanged;

    // Suppress TextChanged / Checked while we sync from the model in
    // ``RefreshFields`` — without this, programmatic ``Text = ...`` and
    // ``IsChecked = true`` writes would re-trigger handlers and ping the
    // AppController.
    private bool _suppressEvents;

    public StepSelectorVC()
    {
        InitializeComponent();
        // Sync from ``AppDefaults.shared`` after the XAML controls
        // exist. Live updates to defaults route through ``Reload()``.
        Loaded += (_, _) => RefreshFields();
    }

    /// <summary>Live-sync entry point for the parent dialog.</summary>
    public void Reload()
    {
        RefreshFields();
    }

    private void RefreshFields()
    {
        _suppressEvents = true;
        try
        {
            var defaults = AppDefaults.shared;
            NumberBox.Text = defaults.defStepNumber.ToString(CultureInfo.InvariantCulture);
            ((RadioButton) RadioForUnit(defaults.defStepUnit)).IsChecked = true;
        }
        finally
        {
            _suppressEvents = false;
        }
    }

    private RadioButton RadioForUnit(StepUnit unit)
    {
        return unit switch
        {
            StepUnit.StepUnit_Second => SecondsRadio,
            StepUnit.StepUnit_Minute => MinutesRadio,
            StepUnit.StepUnit_Hour => HoursRadio,
            StepUnit.StepUnit_Day => DaysRadio,
            StepUnit.StepUnit_Week => WeeksRadio,
            StepUnit.StepUnit_Month => MonthsRadio,
            StepUnit.StepUnit_Year => YearsRadio,
            _ => DaysRadio,
        };
    }

    private void StepUp_Click(object sender, RoutedEventArgs e)
    {
        NudgeStep(+1);
    }

    private void StepDown_Click(object sender, RoutedEventArgs e)
    {
        NudgeStep(-1);
    }

    private void NudgeStep(int delta)
    {
        // Starts from the stored number, not the box text, and stays within 1 to 100: at 100, +1
        // stays 100.
        var candidate = ClampStep(AppDefaults.shared.defStepNumber + delta);
        // Suppressed so that TextChanged does not commit as well; the number is committed once
        // below.
        _suppressEvents = true;
        NumberBox.Text = candidate.ToString(CultureInfo.InvariantCulture);
        _suppressEvents = false;
        CommitStepNumber(candidate);
    }

    private void NumberBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressEvents) return;

        // Empty / non-digit input mid-edit shouldn't blow up or commit
        // a bogus value. We just leave the field as the user typed and
        // wait until ``LostFocus`` to reconcile if it doesn't parse.
        if (int.TryParse(NumberBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
        {
            // Each keystroke that parses commits at once: typing "250" commits 2, then 25, then
            // 100 after clamping, while the box still shows "250" until focus leaves.
            CommitStepNumber(ClampStep(n));
        }
    }

    private void NumberBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Reconcile partial / invalid input back to the current model
        // value (so the field doesn't dangle on something we never
        // committed).
        _suppressEvents = true;
        NumberBox.Text = AppDefaults.shared.defStepNumber.ToString(CultureInfo.InvariantCulture);
        _suppressEvents = false;
    }

    private static int ClampStep(int n)
    {
        // The step number is always kept between 1 and 100.
        if (n < 1) return 1;
        if (n > 100) return 100;
        return n;
    }

    private void CommitStepNumber(int n)
    {
        AppController.shared.setStepNumber(n);
        stepWasChanged?.Invoke();
    }

    private void IntervalRadio_Checked(object sender, RoutedEventArgs e)
    {
        if (_suppressEvents) return;
        // A sender that is not one of the unit buttons falls back to Days.
        var unit = sender == SecondsRadio ? StepUnit.StepUnit_Second
                 : sender == MinutesRadio ? StepUnit.StepUnit_Minute
                 : sender == HoursRadio   ? StepUnit.StepUnit_Hour
                 : sender == DaysRadio    ? StepUnit.StepUnit_Day
                 : sender == WeeksRadio   ? StepUnit.StepUnit_Week
                 : sender == MonthsRadio  ? StepUnit.StepUnit_Month
                 : sender == YearsRadio   ? StepUnit.StepUnit_Year
                 : StepUnit.StepUnit_Day;
        AppController.shared.setStepUnit(unit);
        stepWasChanged?.Invoke();
    }
}
