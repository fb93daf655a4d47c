/*
 * Edits four dynamic-report defaults held in the shared AppDefaults, using a sort-order combo and
 * three check boxes. Load copies the stored values into the controls each time the page is loaded.
 * It raises _suppressEvents while doing so, so those assignments are not written back. Each user
 * change goes through Apply, which stores the value, asks for a save and raises
 * PreferencesChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RalreVia.Common.Dynamic;
using RalreVia.Common.Settings;

namespace RalreVia.App.Windows.Preferences;

/// <summary>
/// Preferences ▸ Dynamic — the defaults of the dynamic reports: listing sort order and direction, automatic
/// section breaks, and dates on the time map, bound directly to <see cref="AppDefaults.shared"/>.
/// </summary>
public partial class PrefsDynamicPage : UserControl
{
    private readonly AppDefaults _defaults = AppDefaults.shared;
    /// <summary>
    /// True only while Load fills the controls; Apply ignores any change event raised during that
    /// time.
    /// </summary>
    private bool _suppressEvents;

    /// <summary>
    /// Raised after every stored change, never for the control updates made by Load.
    /// </summary>
    public event EventHandler? PreferencesChanged;

    public PrefsDynamicPage()
    {
        InitializeComponent();
        PrefsHelpers.SetOptions(SortOrderCombo, new[]
        {
            new OptionItem<TSortOrder>("Date", TSortOrder.Sort_Date),
            new OptionItem<TSortOrder>("Event group", TSortOrder.Sort_EXLGroup),
            new OptionItem<TSortOrder>("Point 1", TSortOrder.Sort_P1),
            new OptionItem<TSortOrder>("Point 2", TSortOrder.Sort_P2),
            new OptionItem<TSortOrder>("Aspect", TSortOrder.Sort_Aspect),
            new OptionItem<TSortOrder>("Method", TSortOrder.Sort_Method),
            new OptionItem<TSortOrder>("Orb", TSortOrder.Sort_Orb),
        });
        // Refills the controls on every Loaded event, so the page shows the stored values each
        // time it is shown again.
        Loaded += (_, _) => Load();
    }

    private void Load()
    {
        _suppressEvents = true;
        try
        {
            SortOrderCombo.SelectedValue = _defaults.dynamicSortOrder;
            DescendingCheck.IsChecked = _defaults.dynamicSortDescending;
            SectionBreaksCheck.IsChecked = _defaults.dynamicIncludeSectionBreaks;
            TimeMapDatesCheck.IsChecked = _defaults.dynamicTimemapShowDates;
        }
        finally { _suppressEvents = false; }
    }

    private void Apply(Action mutate)
    {
        if (_suppressEvents) return;
        mutate();
        // Asks for a debounced save with a delay of 250, so a quick run of changes need not each
        // write the store.
        _defaults.SaveDebounced(250);
        PreferencesChanged?.Invoke(this, EventArgs.Empty);
    }

    private void SortOrderCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The type test skips the event raised when nothing is selected.
        if (SortOrderCombo.SelectedValue is TSortOrder order)
            Apply(() => _defaults.dynamicSortOrder = order);
    }

    /// <summary>
    /// The three check boxes share this handler: whichever one changed, all three values are copied
    /// back together.
    /// </summary>
    private void Options_Changed(object sender, RoutedEventArgs e) => Apply(() =>
    {
        _defaults.dynamicSortDescending = DescendingCheck.IsChecked == true;
        _defaults.dynamicIncludeSectionBreaks = SectionBreaksCheck.IsChecked == true;
        _defaults.dynamicTimemapShowDates = TimeMapDatesCheck.IsChecked == true;
    });
}
