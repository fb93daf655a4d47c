using System.Windows;
using System.Windows.Controls;
using RalreVia.App.Theme;
using RalreVia.Common.Settings;

namespace RalreVia.App.Windows;

/// <summary>
/// The Wheels page's Stepping popover: the step interval (<see cref="StepSelectorVC"/>) and whether stepping
/// a single natal chart moves it or adds a transits chart (<see cref="AppDefaults.stepSingleNatal"/>).
/// </summary>
public partial class SteppingOptionsVC : UserControl
{
    private bool _suppressEvents;

    public CalloutChrome Chrome { get; } = PopupHosting.CreateStandardChrome();
    public FrameworkElement BodyTarget => BodyPanel;

    public SteppingOptionsVC()
    {
        InitializeComponent();
        RootGrid.Children.Insert(0, Chrome);
    }

    /// <summary>Shows the stored options; called each time the popover opens.</summary>
    public void Reload()
    {
        // The step selector refreshes itself and suppresses its own events.
        StepSelector.Reload();
        _suppressEvents = true;
        try
        {
            // Any value other than Allow shows as adding a transits chart.
            bool allow = AppDefaults.shared.stepSingleNatal == StepSingleNatal.StepSingleNatal_Allow;
            StepNatalRadio.IsChecked = allow;
            AddTransitsRadio.IsChecked = !allow;
        }
        finally { _suppressEvents = false; }
    }

    private void SingleNatalRadio_Checked(object sender, RoutedEventArgs e)
    {
        if (_suppressEvents) return;
        // Reads StepNatalRadio rather than the sender, so the Checked event of either radio button
        // stores the same result.
        AppDefaults.shared.stepSingleNatal = StepNatalRadio.IsChecked == true
            ? StepSingleNatal.StepSingleNatal_Allow
            : StepSingleNatal.StepSingleNatal_Deny;
        AppDefaults.shared.SaveDebounced(250);
    }
}
