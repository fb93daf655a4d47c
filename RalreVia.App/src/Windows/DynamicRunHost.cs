using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Dynamic;

namespace RalreVia.App.Windows;

/// <summary>
/// What the Dynamic and Graphic Ephemeris windows share: a chart picker over the selected charts, and the
/// dynamic run done off the UI thread with its progress shown. A new request while one runs stops it and
/// starts again once it has ended; a change of the selected charts reloads the picker and runs again.
/// </summary>
internal sealed class DynamicRunHost : IDynamicRunProgressUpdateProtocol
{
    private readonly ComboBox _chartCombo;
    private readonly ProgressBar _progress;
    private readonly TextBlock _status;
    private readonly Action _start;
    private List<CalculatedChart> _charts = new();
    /// <summary>
    /// Keeps the combo's SelectionChanged from starting a run while LoadCharts refills it.
    /// </summary>
    private bool _loadingCharts;
    private bool _isRunning;
    private bool _abortRun;
    private bool _restart;

    public DynamicRunHost(Window window, ComboBox chartCombo, ProgressBar progress, TextBlock status, Action start, Action appearanceChanged)
    {
        _chartCombo = chartCombo;
        _progress = progress;
        _status = status;
        _start = start;
        LoadCharts();
        chartCombo.SelectionChanged += (_, _) =>
        {
            if (!_loadingCharts)
            {
                start();
            }
        };
        EventHandler chartsChanged = (_, _) =>
        {
            LoadCharts();
            start();
        };
        EventHandler appearance = (_, _) => appearanceChanged();
        AppController.shared.SelectedChartsInvalidated += chartsChanged;
        AppController.shared.ChartAppearanceInvalidated += appearance;
        window.Loaded += (_, _) => start();
        // On close, a running job is asked to stop and no restart follows. Unsubscribing keeps the
        // shared AppController from calling into the closed window.
        window.Closed += (_, _) =>
        {
            _abortRun = true;
            _restart = false;
            AppController.shared.SelectedChartsInvalidated -= chartsChanged;
            AppController.shared.ChartAppearanceInvalidated -= appearance;
        };
    }

    /// <summary>The chart picked as the radix, if any.</summary>
    public CalculatedChart? radixChart => _chartCombo.SelectedIndex >= 0 ? _charts[_chartCombo.SelectedIndex] : null;

    /// <summary>Lists the selected charts, choosing the innermost natal one.</summary>
    private void LoadCharts()
    {
        AppController ac = AppController.shared;
        ac.calculateSelectedChartsIfNeeded();
        _loadingCharts = true;
        // Null and chart-less entries are dropped, so combo index and _charts index always match.
        _charts = ac.calculatedCharts.Where(c => c?.chart != null).Cast<CalculatedChart>().ToList();
        _chartCombo.ItemsSource = _charts.Select(c => c.chart.StoredChart.NatalDetails.ChartName).ToList();
        CalculatedChart? radix = ac.calculatedCharts.ElementAtOrDefault(ac.getIndexOfSelectedChartForEventSearchRadix());
        // A radix missing from the list gives IndexOf -1, which Max turns into 0. An empty list
        // gives no selection.
        _chartCombo.SelectedIndex = _charts.Count == 0 ? -1 : Math.Max(0, radix is null ? 0 : _charts.IndexOf(radix));
        _loadingCharts = false;
    }

    /// <summary>When a run is going, stops it and starts again once it has ended.</summary>
    public bool RestartIfRunning()
    {
        if (_isRunning)
        {
            _abortRun = true;
            _restart = true;
        }
        return _isRunning;
    }

    /// <summary>Does <paramref name="work"/> in the background; false when it failed or was superseded.</summary>
    public async Task<bool> Run(Action work)
    {
        _isRunning = true;
        // Cleared first, or an abort left over from RestartIfRunning would stop the new run at
        // once.
        _abortRun = false;
        _progress.Value = 0;
        _progress.Visibility = Visibility.Visible;
        try
        {
            await Task.Run(work);
        }
        catch (Exception ex)
        {
            _status.Text = "Dynamic run failed: " + ex.Message;
            return false;
        }
        finally
        {
            _isRunning = false;
            _progress.Visibility = Visibility.Collapsed;
        }

        // A restart asked for during the run starts a fresh one. False tells the caller to drop
        // this run's results.
        if (_restart)
        {
            _restart = false;
            _start();
            return false;
        }
        return true;
    }

    public void dynamicRunProgressUpdate(string methodName, string status, float itemsToDo, float itemsDone)
    {
        // Called from the worker thread, so control updates are posted to the UI thread.
        _progress.Dispatcher.BeginInvoke(() =>
        {
            if (methodName.Length > 0)
            {
                _status.Text = methodName;
            }
            // A zero total leaves the bar as it is. For example, 30 of 120 items gives 25.
            if (itemsToDo > 0)
            {
                _progress.Value = Math.Clamp(itemsDone / itemsToDo * 100.0, 0.0, 100.0);
            }
        });
    }

    public void runFinished()
    {
        _progress.Dispatcher.BeginInvoke(() => _progress.Value = 100);
    }

    public bool abortRun() => _abortRun;
}
