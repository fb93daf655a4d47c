#nullable enable

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;
using CommonAngle = RalreVia.Common.AngleMath;
using AngleFormatter = RalreVia.Common.AngleFormatter;

namespace RalreVia.App.Windows.Preferences;

/// <summary>
/// The Calculations pane: zodiac, house system, lunar node, Part of Fortune,
/// parallax, Black Moon, progression and composite options, plus the
/// ephemeris range and the dignities popover, bound directly to
/// <see cref="AppDefaults.shared"/>.
///
/// Each change is pushed straight into the shared defaults (debounced save)
/// and the selected charts are invalidated. Apply Now writes the default
/// zodiac and house system into the selected charts.
/// </summary>
public partial class PrefsCalcsPage : UserControl
{
    /// <summary>
    /// Page state reads and writes the shared defaults object directly; there is no local copy to
    /// sync back.
    /// </summary>
    private readonly AppDefaults _defaults = AppDefaults.shared;

    /// <summary>
    /// Raised whenever a change is committed to the shared defaults or the
    /// ephemeris range changes.
    /// </summary>
    public event EventHandler? PreferencesChanged;

    /// <summary>Suppresses change-handlers while the page is binding values.</summary>
    private bool _suppressEvents;

    /// <summary>Set once the MRU picker menus have been attached.</summary>
    private bool _pickerMenusAttached;

    public PrefsCalcsPage()
    {
        InitializeComponent();
        // Load runs on every Loaded, so the page re-reads the shared defaults each time it is
        // shown again; Loaded can fire more than once, hence the guard in AttachPickerMenus.
        Loaded += (_, __) => Load();
    }

    // MARK: - Loading

    private void Load()
    {
        // BindCombo setting ItemsSource and SelectedValue raises SelectionChanged; with the flag
        // set, Apply and the zodiac/house handlers return before writing the values being bound
        // back into the defaults.
        _suppressEvents = true;
        try
        {
            TPlanetOptions o = _defaults.defPlanetOptions;

            BindCombo(ZodiacCombo, PrefsHelpers.ZodiacItems(), o.Zodiac);
            BindCombo(HousesCombo, PrefsHelpers.HouseItems(), o.HSystem);
            // Attached only after the zodiac and house combos have their items.
            AttachPickerMenus();

            BindCombo(LunarNodeCombo, new[]
            {
                new OptionItem<bool>("Mean", false),
                new OptionItem<bool>("True", true),
            }, o.UseTrueNode);
            BindCombo(PoFCombo, new[]
            {
                new OptionItem<bool>("Diff Day/Night", false),
                new OptionItem<bool>("Fixed", true),
            }, o.OldPartFortune);
            BindCombo(ParallaxCombo, new[]
            {
                new OptionItem<bool>("Off", false),
                new OptionItem<bool>("On", true),
            }, o.parallaxMoon);
            BindCombo(BlackMoonCombo, new[]
            {
                new OptionItem<bool>("Mean", false),
                new OptionItem<bool>("True", true),
            }, o.UseTrueBlackMoon);

            // Names are taken by position 0–4 of ProgAngTypeName, so each index must stay paired
            // with its enum value here.
            BindCombo(ProgAnglesCombo, new[]
            {
                new OptionItem<ProgAngType>(PointTables.ProgAngTypeName[0], ProgAngType.ProgAng_SALong),
                new OptionItem<ProgAngType>(PointTables.ProgAngTypeName[1], ProgAngType.ProgAng_SARA),
                new OptionItem<ProgAngType>(PointTables.ProgAngTypeName[2], ProgAngType.ProgAng_NaibodLong),
                new OptionItem<ProgAngType>(PointTables.ProgAngTypeName[3], ProgAngType.ProgAng_NaibodRA),
                new OptionItem<ProgAngType>(PointTables.ProgAngTypeName[4], ProgAngType.ProgAng_MeanQuotidian),
            }, o.progAnglesType);
            BindCombo(ProgDayCombo, new[]
            {
                new OptionItem<ProgDayType>("Q2 (Tropical)", ProgDayType.ProgDay_Q2),
                new OptionItem<ProgDayType>("Q1 (Bija)", ProgDayType.ProgDay_Q1),
            }, o.progDayType);
            BindCombo(CompositeHousesCombo, new[]
            {
                new OptionItem<CompositeHousesAnchorType>("Auto anchor", CompositeHousesAnchorType.CompositeHousesAnchor_Auto),
                new OptionItem<CompositeHousesAnchorType>("Anchor 1st house", CompositeHousesAnchorType.CompositeHousesAnchor_1stHouse),
                new OptionItem<CompositeHousesAnchorType>("Anchor 10th house", CompositeHousesAnchorType.CompositeHousesAnchor_10thHouse),
            }, o.compositeAnchorType);

            ApplyZodiacCheck.IsChecked = o.applyDefaultZodiacOnOpen;
            ApplyHousesCheck.IsChecked = o.applyDefaultHousesOnOpen;

            EphemRangeText.Text = SEEphemerisRange.yearRangeStringCurrent();
        }
        finally { _suppressEvents = false; }
    }

    private static void BindCombo<T>(ComboBox combo, System.Collections.Generic.IEnumerable<OptionItem<T>> items, T selectedValue)
    {
        combo.ItemsSource = items;
        combo.DisplayMemberPath = "Label";
        combo.SelectedValuePath = "Value";
        // The combo matches this against each item's Value; a value with no matching item leaves
        // the combo with no selection.
        combo.SelectedValue = selectedValue;
    }

    /// <summary>
    /// Zodiac and house-system pickers get the recently-used picker menu;
    /// a pick from the menu takes the same path as a combo selection.
    /// </summary>
    private void AttachPickerMenus()
    {
        // Repeated Loaded events must not attach a second menu to the same combo.
        if (_pickerMenusAttached) return;
        _pickerMenusAttached = true;

        MRUPickerMenu.Attach(
            ZodiacCombo,
            () => PrefsHelpers.ZodiacItems()
                .Select(it => ((int)it.Value, it.Label))
                .ToList(),
            MRUPickerList.Zodiacs,
            () => (int)_defaults.defPlanetOptions.Zodiac,
            idx => OnZodiacPicked((TZodiacType)idx));

        MRUPickerMenu.Attach(
            HousesCombo,
            () => PrefsHelpers.HouseItems()
                .Select(it => ((int)it.Value, it.Label))
                .ToList(),
            MRUPickerList.Houses,
            () => (int)_defaults.defPlanetOptions.HSystem,
            idx => OnHousesPicked((THouseSystem)idx));
    }

    /// <summary>
    /// Zodiac pick from the menu — sets the combo's SelectedValue while
    /// <see cref="_suppressEvents"/> is set so the selection handler stays out,
    /// then commits the change, records the MRU use and prompts for the SVP
    /// when needed.
    /// </summary>
    private void OnZodiacPicked(TZodiacType v)
    {
        // Saved and restored rather than cleared, so an outer suppressed span stays suppressed;
        // setting SelectedValue unsuppressed would run ZodiacCombo_SelectionChanged and commit,
        // record and prompt a second time.
        bool saved = _suppressEvents;
        _suppressEvents = true;
        try { ZodiacCombo.SelectedValue = v; }
        finally { _suppressEvents = saved; }
        // Committed after the flag is restored, so Apply sees the caller's state.
        Mutate(o => o.Zodiac = v);
        MRUPickerList.Zodiacs.SetAsLatestUsed((int)v);
        PromptForUserSVPIfNeeded(v);
    }

    private void OnHousesPicked(THouseSystem v)
    {
        bool saved = _suppressEvents;
        _suppressEvents = true;
        try { HousesCombo.SelectedValue = v; }
        finally { _suppressEvents = saved; }
        Mutate(o => o.HSystem = v);
        MRUPickerList.Houses.SetAsLatestUsed((int)v);
    }

    // MARK: - Immediate mutators

    private void Apply(Action mutate)
    {
        // While binding, nothing is written, saved, invalidated or announced.
        if (_suppressEvents) return;
        mutate();
        _defaults.SaveDebounced(250);
        AppController.shared.invalidateSelectedCharts();
        PreferencesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Commits a field change through the shared mutator and fans it out to
    /// the open charts.
    /// </summary>
    private void Mutate(Action<PlanetOptionsMutator> mutate) =>
        Apply(() => PrefsHelpers.MutatePlanetOptions(_defaults, mutate));

    private void ZodiacCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressEvents) return;
        // Also skips a null selection, as left by a value with no matching item.
        if (ZodiacCombo.SelectedValue is not TZodiacType v) return;
        Mutate(o => o.Zodiac = v);
        MRUPickerList.Zodiacs.SetAsLatestUsed((int)v);
        PromptForUserSVPIfNeeded(v);
    }

    private void HousesCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressEvents) return;
        if (HousesCombo.SelectedValue is not THouseSystem v) return;
        Mutate(o => o.HSystem = v);
        MRUPickerList.Houses.SetAsLatestUsed((int)v);
    }

    /// <summary>
    /// When the user picks the user-defined zodiac type, prompt for the
    /// Sidereal Vernal Point longitude at 1st Jan 1900.
    /// </summary>
    private void PromptForUserSVPIfNeeded(TZodiacType zodiac)
    {
        if (zodiac != TZodiacType.zodUserDefined) return;
        string initial = AngleFormatter.angleAsString(_defaults.defPlanetOptions.UserSVP1900);
        string? result = InputDialog.Prompt(Window.GetWindow(this),
            "User Defined Zodiac",
            "Set or edit the longitude of the Sidereal Vernal Point (SVP) at 1st Jan 1900 to use as a user-defined sidereal zodiac.",
            initial);
        // A null or blank answer leaves the stored SVP unchanged.
        if (string.IsNullOrWhiteSpace(result)) return;
        // The parsed angle is wrapped to one turn before storing, e.g. 370 is stored as 10.
        Mutate(o => o.UserSVP1900 = CommonAngle.mod360(AngleFormatter.angleFromText(result)));
        // Re-bind the zodiac items so the value just entered shows up immediately.
        bool saved = _suppressEvents;
        _suppressEvents = true;
        // The user-defined label carries the SVP value, so the list is rebuilt; suppression keeps
        // the rebind from committing again and from reaching this prompt again through the
        // selection handler.
        try { BindCombo(ZodiacCombo, PrefsHelpers.ZodiacItems(), _defaults.defPlanetOptions.Zodiac); }
        finally { _suppressEvents = saved; }
    }

    private void LunarNodeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // No flag check here: Apply does it inside Mutate.
        if (LunarNodeCombo.SelectedValue is bool useTrueNode)
            Mutate(o => o.UseTrueNode = useTrueNode);
    }

    private void PoFCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PoFCombo.SelectedValue is bool oldPoF)
            Mutate(o => o.OldPartFortune = oldPoF);
    }

    private void ParallaxCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ParallaxCombo.SelectedValue is bool parallaxMoon)
            Mutate(o => o.parallaxMoon = parallaxMoon);
    }

    private void BlackMoonCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (BlackMoonCombo.SelectedValue is bool useTrueBlackMoon)
            Mutate(o => o.UseTrueBlackMoon = useTrueBlackMoon);
    }

    private void ProgAnglesCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ProgAnglesCombo.SelectedValue is ProgAngType v)
            Mutate(o => o.progAnglesType = v);
    }

    private void ProgDayCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ProgDayCombo.SelectedValue is ProgDayType v)
            Mutate(o => o.progDayType = v);
    }

    private void CompositeHousesCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CompositeHousesCombo.SelectedValue is CompositeHousesAnchorType v)
            Mutate(o => o.compositeAnchorType = v);
    }

    /// <summary>
    /// Only an explicit tick counts; unchecked and indeterminate both store false.
    /// </summary>
    private void ApplyZodiacCheck_Changed(object sender, RoutedEventArgs e) =>
        Mutate(o => o.applyDefaultZodiacOnOpen = ApplyZodiacCheck.IsChecked == true);

    private void ApplyHousesCheck_Changed(object sender, RoutedEventArgs e) =>
        Mutate(o => o.applyDefaultHousesOnOpen = ApplyHousesCheck.IsChecked == true);

    /// <summary>
    /// Applies the default zodiac and house system to the selected charts
    /// and redraws them.
    /// </summary>
    private void ApplyNowButton_Click(object sender, RoutedEventArgs e)
    {
        int count = 0;
        var buf = new System.Text.StringBuilder();
        for (int i = 0; i < AppController.shared.numChartsSelected; i++)
        {
            SelectedChart sel = AppController.shared.selectedCharts[i];
            if (sel.chart == null) continue;

            // Zodiac and SVP are written only when the chart accepts the change; refused charts
            // are listed for the message below.
            if (sel.chart.StoredChart.canAllowZodiacChangeTo((byte)_defaults.defPlanetOptions.Zodiac))
            {
                sel.chart.StoredChart.Zodiac = (byte)_defaults.defPlanetOptions.Zodiac;
                // The SVP travels with the zodiac so a user-defined zodiac keeps its value; it is
                // narrowed to float for the stored chart.
                sel.chart.StoredChart.UserSVP = (float)_defaults.defPlanetOptions.UserSVP1900;
            }
            else
            {
                // Newline separates one chart's zodiac caption from the next.
                if (buf.Length > 1) buf.Append('\n');
                buf.Append(sel.chart.StoredChart.captionStringForItem(ChartCaptionItemType.ccZodiac));
                count += 1;
            }

            // The house system is applied to every chart, including one whose zodiac change was
            // refused.
            sel.chart.StoredChart.HouseSystem = (byte)_defaults.defPlanetOptions.HSystem;
            sel.saveToTempFile();
        }
        // One invalidation after all charts are updated, not one per chart.
        AppController.shared.invalidateSelectedCharts();

        if (count > 0)
        {
            MessageBox.Show(Window.GetWindow(this),
                $"The following charts could not have a zodiac type change applied, because their calculated times were fixed based on their original zodiac type.\n\n{buf}",
                "Zodiac Type",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    // MARK: - Ephemeris range

    /// <summary>
    /// Opens the Ephemeris Range window modally. Its callback fires after
    /// every range change so <see cref="EphemRangeText"/> tracks the live
    /// range and the host can refresh charts mid-edit.
    /// </summary>
    private void ExtendEphemerisButton_Click(object sender, RoutedEventArgs e)
    {
        // The callback may fire many times while the window is open, once per range change.
        var rangeWindow = new EphemerisRangeWindow(() =>
        {
            EphemRangeText.Text = SEEphemerisRange.yearRangeStringCurrent();
            PreferencesChanged?.Invoke(this, EventArgs.Empty);
        })
        {
            Owner = Window.GetWindow(this)
        };
        // Modal: the following line runs only after the window closes.
        rangeWindow.ShowDialog();
        // Sync the row with the live range once the window has closed.
        EphemRangeText.Text = SEEphemerisRange.yearRangeStringCurrent();
    }

    // MARK: - Dignities options popover

    private void DignityOptionsButton_Click(object sender, RoutedEventArgs e)
    {
        // The reload is passed in so the content shows current settings before the popup opens.
        OpenPopover(DignityOptionsPopup, DignityOptionsButton, TraditionalContent.Reload);
    }

    private void DignityOptionsPopup_Opened(object sender, EventArgs e)
    {
        // Keep the button from re-opening the popover while it is showing.
        DignityOptionsButton.IsHitTestVisible = false;
    }

    private void DignityOptionsPopup_Closed(object sender, EventArgs e)
    {
        DignityOptionsButton.IsHitTestVisible = true;
    }

    /// <summary>
    /// Centres the popup horizontally on its target, reloads its content and
    /// opens it.
    /// </summary>
    private static void OpenPopover(Popup popup, FrameworkElement target, Action reload)
    {
        double targetWidth = target.ActualWidth;
        double popoverWidth = 0d;
        if (popup.Child is FrameworkElement child)
        {
            // An explicit Width is preferred; NaN (auto) or a non-positive value falls back to
            // ActualWidth, which is 0 before the child's first layout.
            popoverWidth = child.Width;
            if (double.IsNaN(popoverWidth) || popoverWidth <= 0d)
                popoverWidth = child.ActualWidth;
        }
        // Example: target 100 wide, popup 300 wide gives -100, so the popup overhangs 100 on each
        // side.
        popup.HorizontalOffset = (targetWidth - popoverWidth) / 2d;
        reload();
        PopupHosting.OpenDeferred(popup);
    }
}
