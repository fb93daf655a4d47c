using System.Windows;
using RalreVia.Common;
using RalreVia.Common.Planets;

namespace RalreVia.App.Windows;

/// <summary>
/// Chooses a method's points: the standard points in a list where each click selects or deselects,
/// and the extra points (midpoints, minor bodies, parts, stars...) in a <see cref="PointsSelectExVC"/>.
/// </summary>
public partial class PointSelectController : Window
{
    private PointSelectController()
    {
        InitializeComponent();
    }

    /// <summary>Edits <paramref name="defns"/> in place; true when the user saved.</summary>
    public static bool ShowDialogFor(Window owner, IList<TChartPointDefinition> defns, string title)
    {
        // One row per selectable base point. The caller's own definition is reused when it already
        // has that point, so the Contains checks below find it.
        List<TChartPointDefinition> basePoints = Enumerable.Range(1, 50)
            .Where(p => PointsSelectExVC.IsSelectableBasePoint((ChartPoint)p, TChartPointSets.excludedSF7RalreViaPoints))
            .Select(p => defns.FirstOrDefault(d => d.pointType == TChartPointType.CP_Point && d.pointID1 == p) ?? TChartPointDefinition.AsPoint(p))
            .ToList();
        var dialog = new PointSelectController { Owner = owner, Title = title };
        dialog.PointsList.ItemsSource = basePoints;
        foreach (TChartPointDefinition point in basePoints.Where(defns.Contains))
        {
            dialog.PointsList.SelectedItems.Add(point);
        }
        // Everything else is edited as extras, on clones, so a cancelled dialog leaves defns
        // untouched.
        dialog.ExtrasVC.extraPointDefinitions = defns.Where(d => !basePoints.Contains(d)).Select(d => d.Clone()).ToList();
        if (dialog.ShowDialog() != true)
        {
            return false;
        }

        // Base points come first in list order, then the extras, and they replace defns entirely.
        List<TChartPointDefinition> chosen = basePoints.Where(dialog.PointsList.SelectedItems.Contains)
            .Concat(dialog.ExtrasVC.extraPointDefinitions).ToList();
        defns.Clear();
        chosen.ForEach(defns.Add);
        return true;
    }

    private void actionSave(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the dialog, and ShowDialog returns true.
        DialogResult = true;
    }
}
