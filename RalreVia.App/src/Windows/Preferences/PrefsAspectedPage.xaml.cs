using System;
using System.Windows.Controls;
using RalreVia.Common.Planets;

namespace RalreVia.App.Windows.Preferences;

/// <summary>
/// Preferences ▸ Aspected — which basic points take part in aspects by default
/// (<see cref="TChartPointSets.pointsDefaultAspected"/>, saved by the point sets themselves).
/// </summary>
public partial class PrefsAspectedPage : UserControl
{
    private bool _suppressEvents;

    public event EventHandler? PreferencesChanged;

    public PrefsAspectedPage()
    {
        InitializeComponent();
        Loaded += (_, _) => Load();
    }

    private void Load()
    {
        // Stops checks ticked while filling from calling Commit and saving a half-filled panel. It
        // is reset in finally even if filling throws.
        _suppressEvents = true;
        try { PrefsHelpers.FillPointChecks(PointsPanel, TChartPointSets.shared.pointsDefaultAspected, true, Commit); }
        finally { _suppressEvents = false; }
    }

    private void Commit()
    {
        if (_suppressEvents) return;
        TChartPointSets.shared.pointsDefaultAspected = PrefsHelpers.CheckedPoints(PointsPanel);
        // The selected charts are recalculated with the new aspected points.
        AppController.shared.invalidateSelectedCharts();
        PreferencesChanged?.Invoke(this, EventArgs.Empty);
    }
}
