/*
 * Fills the job, modulus and display-option controls from the stored defaults, then hands the
 * chart picker, progress bar and RunEphemeris to a DynamicRunHost, which starts runs when the
 * window loads and when the selected charts change. Each run clones the selected job and computes
 * the graphic ephemeris and the new and full moons over the run's span off the UI thread. Only
 * when the host reports success does it refill the method list and feed the view. The _isLoading
 * flag stops selection events, raised while the code itself sets combo boxes, from starting a run
 * or changing the view's method.
 */
using System.Windows;
using System.Windows.Controls;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Dynamic;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;

namespace RalreVia.App.Windows;

/// <summary>
/// The Graphic Ephemeris window: runs a dynamic job's graphic ephemeris for one of the selected charts
/// and draws it in a <see cref="Controls.GEphemView"/>, one method at a time, within a chosen modulus.
/// </summary>
public partial class GEphemController : Window
{
    /// <summary>
    /// Moduli offered, in degrees; the view's current modulus is selected only if it equals one of
    /// these values exactly.
    /// </summary>
    private static readonly double[] Moduli = { 360, 180, 90, 45, 30, 22.5 };

    private readonly DynamicRunHost _runner;
    private bool _isLoading;

    public GEphemController()
    {
        InitializeComponent();
        WindowSizePersistence.Attach(
            this,
            d => d.gEphemWindowWidth,
            d => d.gEphemWindowHeight,
            (d, width, height) =>
            {
                d.gEphemWindowWidth = width;
                d.gEphemWindowHeight = height;
            });

        _isLoading = true;
        DynReportJobs jobs = DynReportJobs.sharedInstance();
        JobCombo.ItemsSource = jobs.items;
        // The saved job index is clamped into range, e.g. 7 with three jobs selects index 2, and
        // no jobs gives no selection.
        JobCombo.SelectedIndex = jobs.items.Count == 0 ? -1 : Math.Clamp(jobs.indexOfSelectedJob, 0, jobs.items.Count - 1);
        ModulusCombo.ItemsSource = Moduli;
        ModulusCombo.SelectedItem = EphemView.modulusDegrees;
        AppDefaults defaults = AppDefaults.shared;
        RadixPositionsCheck.IsChecked = defaults.defEphemShowRadixPositions;
        RadixAspectsCheck.IsChecked = defaults.defEphemShowRadixAspects;
        LunationsCheck.IsChecked = defaults.defEphemShowLunations;
        _isLoading = false;
        ApplySettings();
        // ApplySettings is also the host's callback when the chart appearance changes.
        _runner = new DynamicRunHost(this, ChartCombo, ProgressIndicator, StatusText, RunEphemeris, ApplySettings);
    }

    /// <summary>Runs the chosen job's graphic ephemeris, and the lunations over its span, in the background.</summary>
    private async void RunEphemeris()
    {
        // A running run is told to stop, and the host calls this method again once it ends, so the
        // newest choices are what finally run.
        if (_runner.RestartIfRunning())
        {
            return;
        }

        if (_runner.radixChart is not { } radix || JobCombo.SelectedItem is not DynReportJob job)
        {
            StatusText.Text = "Select a chart and a dynamic job.";
            return;
        }

        // The run works on a clone of the job, not on the listed object itself.
        var run = new DynamicRun(_runner);
        run.setupWithJob(job.Clone(), radix, AppDefaults.shared.defPlaceHome);
        List<GEphemLunationPoint> lunations = new();
        // The lambda sets lunations on the background thread, and the list is read only after the
        // await, once the work has ended.
        if (!await _runner.Run(() =>
            {
                run.runGraphicEphemeris();
                lunations = LunationsBetween(run.dynReportEvents.jdut1, run.dynReportEvents.jdut2);
            }))
        {
            // False means the run failed, with its message already in the status line, or it was
            // superseded and the host restarts it.
            return;
        }

        StatusText.Text = run.lastRunMessage;
        _isLoading = true;
        MethodCombo.ItemsSource = job.dynMethodSelections.Select(DynMethodSelection.dynamicMethodSimpleName).ToList();
        MethodCombo.SelectedIndex = 0;
        _isLoading = false;
        // The method index goes back to the first, to match the refilled method list.
        EphemView.dynamicMethodID = 0;
        EphemView.calculatedChart = radix;
        EphemView.gEphemLunationPoints = lunations;
        EphemView.dynamicRun = run;
    }

    /// <summary>New and full moons from <paramref name="jdStart"/> to <paramref name="jdEnd"/> (UT).</summary>
    private static List<GEphemLunationPoint> LunationsBetween(double jdStart, double jdEnd)
    {
        var lunations = new List<GEphemLunationPoint>();
        double jd = jdStart;
        while (true)
        {
            // A phase of -1 asks for whichever of new and full moon comes first.
            TPointCalcResult lunation = TChartPoints.calcNextLunationFromJDUT(jd, -1.0, false);
            // Stops past jdEnd, or when the search does not move forward, which keeps the loop
            // from running forever.
            if (lunation.JDUT > jdEnd || lunation.JDUT <= jd)
            {
                return lunations;
            }
            lunations.Add(new GEphemLunationPoint(lunation));
            // The next search starts one day after the found lunation, so the same one is not
            // found again.
            jd = lunation.JDUT + 1.0;
        }
    }

    private void ApplySettings()
    {
        EphemView.reverseVideo = AppDefaults.shared.defReverseVideo;
        EphemView.ephemSettings = new GEphemSettings
        {
            showRadixPositions = RadixPositionsCheck.IsChecked == true,
            showRadixAspects = RadixAspectsCheck.IsChecked == true,
            showLunations = LunationsCheck.IsChecked == true,
        };
    }

    private void Run_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_isLoading)
        {
            RunEphemeris();
        }
    }

    private void MethodCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_isLoading && MethodCombo.SelectedIndex >= 0)
        {
            EphemView.dynamicMethodID = MethodCombo.SelectedIndex;
        }
    }

    private void ModulusCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedItem is a boxed double from Moduli; anything else is ignored.
        if (ModulusCombo.SelectedItem is double modulus)
        {
            EphemView.modulusDegrees = modulus;
        }
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        AppDefaults defaults = AppDefaults.shared;
        defaults.defEphemShowRadixPositions = RadixPositionsCheck.IsChecked == true;
        defaults.defEphemShowRadixAspects = RadixAspectsCheck.IsChecked == true;
        defaults.defEphemShowLunations = LunationsCheck.IsChecked == true;
        // Saving is debounced, while ApplySettings updates the view at once.
        defaults.SaveDebounced();
        ApplySettings();
    }

    private void EphemView_CursorTextChanged(object? sender, string text)
    {
        // An empty cursor text falls back to the last run's message, or to empty when there is no
        // run.
        StatusText.Text = text.Length > 0 ? text : EphemView.dynamicRun?.lastRunMessage ?? "";
    }
}
