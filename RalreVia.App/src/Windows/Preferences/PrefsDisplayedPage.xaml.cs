/*
 * Load reads the chosen method's default point list from the shared point sets. The whole list
 * goes to the check boxes, and every entry that is not a CP_Point is cloned into the extras
 * editor. Commit joins the ticked points and the extras, assigns the list to the method's property
 * and invalidates the selected charts. When a non-natal method follows natal, both parts are shown
 * but not editable. _suppressEvents keeps Load's own filling from triggering Commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalreVia.Common.Planets;

namespace RalreVia.App.Windows.Preferences;

/// <summary>
/// Preferences ▸ Displayed — the default points of natal charts and, each either the same as natal or its own,
/// of transits, progressions and directions: the basic points as check boxes, the extra points (midpoints,
/// minor bodies, lots, stars, …) through <see cref="PointsSelectExVC"/>. Each change is stored in
/// <see cref="TChartPointSets.shared"/> (which saves itself) and the selected charts are recalculated.
/// </summary>
public partial class PrefsDisplayedPage : UserControl
{
    private readonly TChartPointSets _sets = TChartPointSets.shared;
    private bool _suppressEvents;

    public event EventHandler? PreferencesChanged;

    public PrefsDisplayedPage()
    {
        InitializeComponent();
        PrefsHelpers.SetOptions(MethodCombo, new[]
        {
            new OptionItem<ChartTypeMethod>("Natal", ChartTypeMethod.ChartTypeMethod_Static),
            new OptionItem<ChartTypeMethod>("Transits", ChartTypeMethod.ChartTypeMethod_Transits),
            new OptionItem<ChartTypeMethod>("Progressions", ChartTypeMethod.ChartTypeMethod_Progressions),
            new OptionItem<ChartTypeMethod>("Directions", ChartTypeMethod.ChartTypeMethod_Directions),
        });
        // Natal is preselected. The resulting SelectionChanged is ignored until the page has
        // loaded.
        MethodCombo.SelectedIndex = 0;
        // Edits in the extras editor commit the same way as check box changes.
        ExtrasVC.pointDefinitionsUpdatedBlock = Commit;
        Loaded += (_, _) => Load();
    }

    /// <summary>
    /// When nothing is selected, the natal method is used.
    /// </summary>
    private ChartTypeMethod Method => MethodCombo.SelectedValue is ChartTypeMethod m ? m : ChartTypeMethod.ChartTypeMethod_Static;

    /// <summary>
    /// Natal has no follow setting, so it always counts as not following and stays editable.
    /// </summary>
    private bool FollowsNatal => Method switch
    {
        ChartTypeMethod.ChartTypeMethod_Transits => _sets.pointsTransitingFollowDefault,
        ChartTypeMethod.ChartTypeMethod_Progressions => _sets.pointsProgressingFollowDefault,
        ChartTypeMethod.ChartTypeMethod_Directions => _sets.pointsDirectingFollowDefault,
        _ => false,
    };

    private void Load()
    {
        _suppressEvents = true;
        try
        {
            bool editable = !FollowsNatal;
            List<TChartPointDefinition> points = _sets.pointsDefaultForChartMethod(Method);
            // The follow check box is hidden for natal and checked when the method follows natal.
            FollowNatalCheck.Visibility = Method == ChartTypeMethod.ChartTypeMethod_Static ? Visibility.Collapsed : Visibility.Visible;
            FollowNatalCheck.IsChecked = !editable;
            PrefsHelpers.FillPointChecks(PointsPanel, points, editable, Commit);
            // The extras editor works on clones, so the stored list is replaced only through
            // Commit.
            ExtrasVC.extraPointDefinitions = points.Where(p => p.pointType != TChartPointType.CP_Point).Select(p => p.Clone()).ToList();
            ExtrasVC.ReloadSelected();
            ExtrasVC.IsEnabled = editable;
        }
        finally { _suppressEvents = false; }
    }

    /// <summary>Stores the ticked basic points and the extra points as the chosen chart method's default points.</summary>
    private void Commit()
    {
        if (_suppressEvents) return;
        // Basic points come first, followed by the extras in their editor's order.
        var points = PrefsHelpers.CheckedPoints(PointsPanel).Concat(ExtrasVC.extraPointDefinitions).ToList();
        switch (Method)
        {
            case ChartTypeMethod.ChartTypeMethod_Transits: _sets.pointsDefaultTransiting = points; break;
            case ChartTypeMethod.ChartTypeMethod_Progressions: _sets.pointsDefaultProgressing = points; break;
            case ChartTypeMethod.ChartTypeMethod_Directions: _sets.pointsDefaultDirecting = points; break;
            // The default branch covers natal.
            default: _sets.pointsDefaultDisplayed = points; break;
        }
        Changed();
    }

    private void Changed()
    {
        AppController.shared.invalidateSelectedCharts();
        PreferencesChanged?.Invoke(this, EventArgs.Empty);
    }

    private void MethodCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The IsLoaded guard skips the event raised by the constructor's SelectedIndex.
        if (IsLoaded) Load();
    }

    private void FollowNatalCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressEvents) return;
        // An indeterminate check box counts as not following.
        bool follow = FollowNatalCheck.IsChecked == true;
        // Natal has no case here because its check box is hidden.
        switch (Method)
        {
            case ChartTypeMethod.ChartTypeMethod_Transits: _sets.pointsTransitingFollowDefault = follow; break;
            case ChartTypeMethod.ChartTypeMethod_Progressions: _sets.pointsProgressingFollowDefault = follow; break;
            case ChartTypeMethod.ChartTypeMethod_Directions: _sets.pointsDirectingFollowDefault = follow; break;
        }
        // Load runs again, so the editors reflect the new follow state, and then the charts are
        // invalidated.
        Load();
        Changed();
    }
}
