using System.Windows;
using RalreVia.Common.Aspects;

namespace RalreVia.App.Windows;

/// <summary>Turns the aspects of an aspect set on or off: each click in the list selects or deselects one.</summary>
public partial class AspectSelectController : Window
{
    /// <summary>
    /// Private constructor: open the dialog through ShowDialogFor.
    /// </summary>
    private AspectSelectController()
    {
        InitializeComponent();
    }

    /// <summary>Sets which of <paramref name="set"/>'s aspects are on; true when the user saved.</summary>
    public static bool ShowDialogFor(Window owner, TAspectSet set, string title)
    {
        var dialog = new AspectSelectController { Owner = owner, Title = title };
        dialog.AspectsList.ItemsSource = set.AspectRecsLongitude;
        // The selection is seeded from the aspects that are on, so saving without changes keeps
        // them as they were.
        foreach (TAspectDefn defn in set.AspectRecsLongitude.Where(defn => defn.IsOn))
        {
            dialog.AspectsList.SelectedItems.Add(defn);
        }
        // Cancelling or closing the dialog leaves every aspect untouched.
        if (dialog.ShowDialog() != true)
        {
            return false;
        }

        // Every aspect is written, so a deselected aspect is turned off, not merely left alone.
        foreach (TAspectDefn defn in set.AspectRecsLongitude)
        {
            defn.setIsOn(dialog.AspectsList.SelectedItems.Contains(defn));
        }
        return true;
    }

    private void actionSave(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
