/*
 * Preferences page that copies wheel, dial, aspect and dial-orb settings from the shared
 * AppDefaults into its controls and writes user edits back. Load fills every control while
 * _suppressEvents is set, so change handlers raised during population reach Apply and return
 * without mutating, saving or notifying. After loading, each handler passes a small mutation to
 * Apply, which runs it, calls the debounced save and raises PreferencesChanged. The Stations and
 * Stepping popovers are built on their first click, then reused and reloaded on each later click.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalreVia.Common.Aspects;
using RalreVia.Common.Settings;
using RalreVia.Rendering.Wheels;

namespace RalreVia.App.Windows.Preferences;

/// <summary>
/// Preferences ▸ Wheels — wheel / dial style choosers, the Stations & Stepping
/// popovers, wheel display options, aspect highlighting and dial settings.
///
/// All state lives in `AppDefaults.shared`. Changes are stored through a
/// debounced save, so re-rendering happens without an explicit Save click.
///
/// **PrefsWheelsPage body layout**:
/// 1. `WheelDialStylesGroup` — `WheelUniCombo`/`DialUniCombo`, … (uni /
///    bi / tri / quad × wheel / dial), populated in `Load()`.
/// 2. `StationsSteppingGroup` — `StationsButton` (Above) +
///    `SteppingButton` (Above). Popover hosts are created lazily in
///    `EnsureStationsPopup / EnsureSteppingPopup`.
/// 3. `WheelOptionsGroup` — `ShowAspectLinesCheck`,
///    `ProportionalHousesCheck`, `ShowAspectGlyphsCheck`,
///    `ShadowedGlyphsCheck`, plus the highlighting per-flag inputs:
///    `HighlightThicknessCheck`, `HighlightTransparencyCheck`.
/// 4. `DialMidpointsGroup` — `DialModulusCombo`, `DialMaxOrbBox`.
/// </summary>
public partial class PrefsWheelsPage : UserControl
{
    /// <summary>
    /// Holds the shared instance itself, so every write below lands on the same AppDefaults object
    /// that other code reads through AppDefaults.shared.
    /// </summary>
    private readonly AppDefaults _defaults = AppDefaults.shared;
    /// <summary>
    /// True only while Load runs; the finally block in Load resets it even if populating a combo
    /// throws, so later user edits are not silently dropped.
    /// </summary>
    private bool _suppressEvents;
    /// <summary>
    /// Raised only after an applied change, never for values set during Load.
    /// </summary>
    public event EventHandler? PreferencesChanged;

    public PrefsWheelsPage()
    {
        InitializeComponent();
        // WPF can raise Loaded more than once when the control re-enters the visual tree, and each
        // time Load re-reads the current defaults into the controls.
        Loaded += (_, _) => Load();
    }

    /// <summary>
    /// Rebuilds the wheel/dial chooser combos against the current filesystem
    /// listing. Called after the wheel editor dialog closes so newly-saved
    /// designs appear in the dropdown without restarting RalreVia.
    /// </summary>
    public void RefreshWheelDesigns() => Load();

    private void WheelEditorButton_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        // When the editor closes, only an owner that is a PreferencesWindow gets
        // RefreshWheelDesigns; with any other owner, or none, the cast gives null and nothing is
        // refreshed.
        AppController.shared.showWheelEditorController(owner).Closed += (_, _) => (owner as PreferencesWindow)?.RefreshWheelDesigns();
    }

    private void Load()
    {
        _suppressEvents = true;
        try
        {
            ConfigureWheelCombo(WheelUniCombo, 1, isDial: false);
            ConfigureWheelCombo(WheelBiCombo, 2, isDial: false);
            ConfigureWheelCombo(WheelTriCombo, 3, isDial: false);
            ConfigureWheelCombo(WheelQuadCombo, 4, isDial: false);

            ConfigureWheelCombo(DialUniCombo, 1, isDial: true);
            ConfigureWheelCombo(DialBiCombo, 2, isDial: true);
            ConfigureWheelCombo(DialTriCombo, 3, isDial: true);
            ConfigureWheelCombo(DialQuadCombo, 4, isDial: true);

            ShowAspectLinesCheck.IsChecked = _defaults.defShowAspectLines;
            ProportionalHousesCheck.IsChecked = _defaults.defUseProportionalHouses;
            ShowAspectGlyphsCheck.IsChecked = _defaults.defShowAspectGlyphs;
            ShadowedGlyphsCheck.IsChecked = _defaults.defShadowedGlyphs;

            // Each highlighting flag is its own checkbox.
            AspectHighlightingOptionFlags flags = _defaults.defAspectHighlightingFlags;
            // Masking and comparing to the flag is true only when that bit is set:
            // Thickness|Transparency ticks both boxes, while None ticks neither.
            HighlightThicknessCheck.IsChecked =
                (flags & AspectHighlightingOptionFlags.AspectHighlighting_Thickness) ==
                AspectHighlightingOptionFlags.AspectHighlighting_Thickness;
            HighlightTransparencyCheck.IsChecked =
                (flags & AspectHighlightingOptionFlags.AspectHighlighting_Transparency) ==
                AspectHighlightingOptionFlags.AspectHighlighting_Transparency;
            // The eight modulus choices are matched by Value, so a stored modulus outside this
            // list leaves the combo with no selection.
            DialModulusCombo.ItemsSource = new[]
            {
                new OptionItem<double>("22.5°", 22.5),
                new OptionItem<double>("30°",   30.0),
                new OptionItem<double>("45°",   45.0),
                new OptionItem<double>("60°",   60.0),
                new OptionItem<double>("90°",   90.0),
                new OptionItem<double>("120°", 120.0),
                new OptionItem<double>("180°", 180.0),
                new OptionItem<double>("360°", 360.0),
            };
            DialModulusCombo.DisplayMemberPath = "Label";
            DialModulusCombo.SelectedValuePath = "Value";
            DialModulusCombo.SelectedValue = _defaults.defDialModulus;

            // Invariant "0.###" keeps at most three decimals with a dot separator: 2.5 shows "2.5"
            // and 1.23456 shows "1.235".
            DialMaxOrbBox.Text = _defaults.defDialMaxOrb.ToString("0.###", CultureInfo.InvariantCulture);
        }
        finally { _suppressEvents = false; }
    }

    private void ConfigureWheelCombo(ComboBox combo, int chartCount, bool isDial)
    {
        // Each chart-count combo is populated with the filenames returned
        // by `ChartWheels.wheelFilenamesOfType(...)`. A stored style that is
        // not in the listing is kept as the first entry so it stays selected.
        WheelType type = isDial ? WheelType.WheelType_Dial : WheelType.WheelType_Wheel;
        IEnumerable<string> filenames = ChartWheels.shared.wheelFilenamesOfType(type, chartCount);
        // Label and value are both the bare filename, so the stored style string is exactly what
        // the user sees.
        var items = filenames.Select(name => new OptionItem<string>(name, name)).ToList();

        string current = GetWheelStyle(chartCount, isDial);
        // The stored name is inserted at the top only when no listed name matches it ignoring
        // case; an empty listing therefore still yields one entry holding the stored name.
        if (items.All(i => !string.Equals(i.Value, current, StringComparison.OrdinalIgnoreCase)))
            items.Insert(0, new OptionItem<string>(current, current));

        combo.ItemsSource = items;
        combo.DisplayMemberPath = "Label";
        combo.SelectedValuePath = "Value";
        // Setting SelectedValue raises SelectionChanged, which is harmless only because Load (and
        // RefreshWheelDesigns through it) runs with _suppressEvents set.
        combo.SelectedValue = current;
    }

    // Wrappers around `AppDefaults.shared.defWheelStyleUni/Bi/Tri/Quad` /
    // `defDialStyleUni/Bi/Tri/Quad` for the multi-chart picker rows.

    private string GetWheelStyle(int chartCount, bool isDial) => (chartCount, isDial) switch
    {
        (1, false) => _defaults.defWheelStyleUni,
        (1, true)  => _defaults.defDialStyleUni,
        (2, false) => _defaults.defWheelStyleBi,
        (2, true)  => _defaults.defDialStyleBi,
        (3, false) => _defaults.defWheelStyleTri,
        (3, true)  => _defaults.defDialStyleTri,
        (4, false) => _defaults.defWheelStyleQuad,
        _          => _defaults.defDialStyleQuad
    };

    /// <summary>
    /// Mirrors GetWheelStyle: the default arm covers (4, true) and any unexpected count, so
    /// chartCount 5 would write the quad dial style.
    /// </summary>
    private void SetWheelStyle(int chartCount, bool isDial, string filename)
    {
        switch ((chartCount, isDial))
        {
            case (1, false): _defaults.defWheelStyleUni  = filename; break;
            case (1, true):  _defaults.defDialStyleUni   = filename; break;
            case (2, false): _defaults.defWheelStyleBi   = filename; break;
            case (2, true):  _defaults.defDialStyleBi    = filename; break;
            case (3, false): _defaults.defWheelStyleTri  = filename; break;
            case (3, true):  _defaults.defDialStyleTri   = filename; break;
            case (4, false): _defaults.defWheelStyleQuad = filename; break;
            default:         _defaults.defDialStyleQuad  = filename; break;
        }
    }

    // ---------- Common helpers ----------

    private void Apply(Action mutate)
    {
        // While suppressed nothing is mutated, saved or announced, which keeps programmatic
        // control updates from counting as user edits.
        if (_suppressEvents) return;
        mutate();
        _defaults.SaveDebounced(250);
        PreferencesChanged?.Invoke(this, EventArgs.Empty);
    }

    // ---------- Wheel/Dial chooser events ----------

    private void WheelComboChanged(ComboBox combo, int chartCount, bool isDial)
    {
        // A null SelectedValue, as when ItemsSource is replaced or the selection cleared, fails
        // the pattern, so no empty style is ever written.
        if (combo.SelectedValue is string filename)
            Apply(() => SetWheelStyle(chartCount, isDial, filename));
    }

    private void WheelUniCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) => WheelComboChanged(WheelUniCombo, 1, false);
    private void WheelBiCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) => WheelComboChanged(WheelBiCombo, 2, false);
    private void WheelTriCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) => WheelComboChanged(WheelTriCombo, 3, false);
    private void WheelQuadCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) => WheelComboChanged(WheelQuadCombo, 4, false);
    private void DialUniCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) => WheelComboChanged(DialUniCombo, 1, true);
    private void DialBiCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) => WheelComboChanged(DialBiCombo, 2, true);
    private void DialTriCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) => WheelComboChanged(DialTriCombo, 3, true);
    private void DialQuadCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) => WheelComboChanged(DialQuadCombo, 4, true);

    // ---------- Wheel options ----------

    private void WheelOptionsMatrix_Changed(object sender, RoutedEventArgs e)
    {
        Apply(() =>
        {
            // All four settings are rewritten from the checkboxes on any single toggle, so one
            // handler serves all four boxes; a null IsChecked counts as false.
            _defaults.defShowAspectLines       = ShowAspectLinesCheck.IsChecked == true;
            _defaults.defUseProportionalHouses = ProportionalHousesCheck.IsChecked == true;
            _defaults.defShowAspectGlyphs      = ShowAspectGlyphsCheck.IsChecked == true;
            _defaults.defShadowedGlyphs        = ShadowedGlyphsCheck.IsChecked == true;
        });
    }

    private void HighlightingMatrix_Changed(object sender, RoutedEventArgs e)
    {
        Apply(() =>
        {
            // Flags are rebuilt from None instead of toggling the stored value, so any bits
            // besides Thickness and Transparency are cleared on every change.
            AspectHighlightingOptionFlags flags = AspectHighlightingOptionFlags.AspectHighlighting_None;
            if (HighlightThicknessCheck.IsChecked == true)
                flags |= AspectHighlightingOptionFlags.AspectHighlighting_Thickness;
            if (HighlightTransparencyCheck.IsChecked == true)
                flags |= AspectHighlightingOptionFlags.AspectHighlighting_Transparency;
            _defaults.defAspectHighlightingFlags = flags;
            // Push the change into the shared highlighting state as well so
            // chart wheels pick it up on the next render.
            AspectHighlighting.shared.highlightingOptionFlags = flags;
        });
    }

    // ---------- Stations / Stepping popovers ----------

    private StationOptionsVC?    _stationOptionsVC;
    private System.Windows.Controls.Primitives.Popup? _stationsPopup;
    private SteppingOptionsVC?   _steppingOptionsVC;
    private System.Windows.Controls.Primitives.Popup? _steppingPopup;

    private void StationsButton_Click(object sender, RoutedEventArgs e)
    {
        EnsureStationsPopup();
        // Reload runs on every click, not just after creation, so a reused popover is refreshed
        // before it opens.
        _stationOptionsVC!.Reload();
        // The null-forgiving operators hold because EnsureStationsPopup has just guaranteed both
        // fields are set.
        PopupHosting.OpenDeferred(_stationsPopup!);
    }

    private void SteppingButton_Click(object sender, RoutedEventArgs e)
    {
        EnsureSteppingPopup();
        _steppingOptionsVC!.Reload();
        PopupHosting.OpenDeferred(_steppingPopup!);
    }

    private void EnsureStationsPopup()
    {
        // The popover is built once; later clicks reuse the same popup and view controller.
        if (_stationsPopup is not null) return;
        _stationOptionsVC = new StationOptionsVC();
        _stationsPopup = PopupHosting.CreatePopover(
            StationsButton,
            _stationOptionsVC,
            _stationOptionsVC.Chrome,
            _stationOptionsVC.BodyTarget,
            bodyInsetExtras: new Thickness(22, 18, 22, 18),
            preferred: PopoverPreferredPlacement.Above);
        // The popup is added to RootCanvas so it lives in this page's visual tree.
        RootCanvas.Children.Add(_stationsPopup);
    }

    private void EnsureSteppingPopup()
    {
        if (_steppingPopup is not null) return;
        _steppingOptionsVC = new SteppingOptionsVC();
        _steppingPopup = PopupHosting.CreatePopover(
            SteppingButton,
            _steppingOptionsVC,
            _steppingOptionsVC.Chrome,
            _steppingOptionsVC.BodyTarget,
            bodyInsetExtras: new Thickness(22, 18, 22, 18),
            preferred: PopoverPreferredPlacement.Above);
        RootCanvas.Children.Add(_steppingPopup);
    }

    // ---------- Dial options ----------

    private void DialModulusCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a double Value from the fixed option list, such as 22.5, is stored; a cleared
        // selection writes nothing.
        if (DialModulusCombo.SelectedValue is double d)
            Apply(() => _defaults.defDialModulus = d);
    }

    private void DialMaxOrbBox_LostFocus(object sender, RoutedEventArgs e) => CommitDialMaxOrb();
    private void DialMaxOrbBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter commits; any other key is left unhandled for normal text editing.
        if (e.Key != Key.Enter) return;
        CommitDialMaxOrb();
        Keyboard.ClearFocus();
        // Marking Enter handled stops it from travelling further once the value is committed.
        e.Handled = true;
    }

    private void CommitDialMaxOrb()
    {
        // Negative values fall back to 1°; values above 10° are clamped to 10°.
        double parsed = RalreVia.Common.Aspects.Aspects.orbFromString(DialMaxOrbBox.Text);
        // Worked cases: "-3" becomes 1, "12" becomes 10, "2.5" stays 2.5, and 0 is kept because
        // only strictly negative values are replaced.
        if (parsed < 0) parsed = 1.0;
        if (parsed > 10.0) parsed = 10.0;
        // The box is rewritten with the clamped value, so the user sees what was actually stored.
        DialMaxOrbBox.Text = parsed.ToString("0.###", CultureInfo.InvariantCulture);
        // Routing through Apply means the orb is saved and announced exactly like the other
        // settings.
        Apply(() => _defaults.defDialMaxOrb = parsed);
    }
}
