/*
 * Edits two traditional defaults through combo boxes: the rulership scheme, stored through
 * Rulerships, and the firdaria sequence, stored in AppDefaults. The owner calls Reload to fill the
 * combos. User selections then pass through Apply, which stores the value, asks for a debounced
 * save and has the app controller invalidate chart appearance.
 */
using System;
using System.Windows.Controls;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Dignities;
using RalreVia.Common.Settings;

namespace RalreVia.App.Windows.Preferences;

/// <summary>
/// The Calcs page's Dignities popover: the default rulership scheme (<see cref="Rulerships.defaultRulershipType"/>)
/// and the firdaria sequence, kept in <see cref="AppDefaults.shared"/>.
/// </summary>
public partial class PrefsTraditionalVC : UserControl
{
    private readonly AppDefaults _defaults = AppDefaults.shared;
    /// <summary>
    /// Set while Reload assigns SelectedValue, so the SelectionChanged handlers fired then store
    /// nothing.
    /// </summary>
    private bool _suppressEvents;

    public PrefsTraditionalVC()
    {
        InitializeComponent();
        PrefsHelpers.SetOptions(RulershipCombo, new[]
        {
            new OptionItem<RulershipType>("Modern", RulershipType.RulershipType_Modern),
            new OptionItem<RulershipType>("Traditional", RulershipType.RulershipType_Traditional),
            new OptionItem<RulershipType>("Esoteric", RulershipType.RulershipType_Esoteric),
            new OptionItem<RulershipType>("Hierarchical", RulershipType.RulershipType_Hierachical),
        });
        PrefsHelpers.SetOptions(FirdariaCombo, new[]
        {
            new OptionItem<FirdariaType>("Normal sequence", FirdariaType.FirdariaType_Normal),
            new OptionItem<FirdariaType>("Nodal variation", FirdariaType.FirdariaType_NodalVariation),
        });
    }

    /// <summary>Shows the stored choices; called each time the popover opens.</summary>
    public void Reload()
    {
        _suppressEvents = true;
        try
        {
            // Read from Rulerships rather than _defaults, matching where
            // RulershipCombo_SelectionChanged writes it.
            RulershipCombo.SelectedValue = Rulerships.defaultRulershipType();
            FirdariaCombo.SelectedValue = _defaults.firdariaType;
        }
        finally { _suppressEvents = false; }
    }

    /// <summary>
    /// Raises no event of its own; the app controller is told of the change instead.
    /// </summary>
    private void Apply(Action mutate)
    {
        if (_suppressEvents) return;
        mutate();
        _defaults.SaveDebounced(250);
        AppController.shared.invalidateChartAppearance();
    }

    private void RulershipCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The type test skips a change event that leaves no RulershipType selected.
        if (RulershipCombo.SelectedValue is RulershipType type)
            Apply(() => Rulerships.setDefaultRulershipType(type));
    }

    private void FirdariaCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (FirdariaCombo.SelectedValue is FirdariaType type)
            Apply(() => _defaults.firdariaType = type);
    }
}
