/*
 * Hosts the chart search view and opens a results window for each search the view requests. A
 * search closes any visible results window, then shows a new ChartsFoundController and starts the
 * search in it. Picking a found chart opens a chart window at that chart's index in its file.
 * Content resizes make the window re-fit itself after layout.
 */
using RalreVia.Common.ChartFiles;
using RalreVia.Common;
using RalreVia.Common.ChartSearch;
using System;
using System.Windows;

namespace RalreVia.App.Windows;

public partial class ChartSearchController : Window
{
    /// <summary>
    /// Null while no results window is open; its own Closed handler and this window's close reset
    /// it.
    /// </summary>
    private ChartsFoundController? _chartsFoundController;

    public ChartSearchController()
    {
        InitializeComponent();
        Loaded += ChartSearchController_Loaded;
        Closed += ChartSearchController_Closed;
    }

    private void ChartSearchController_Loaded(object sender, RoutedEventArgs e)
    {
        // Wired on Loaded; the resize subscription is removed again in the Closed handler.
        ChartSearchView.searchHandler = chartSearchForCriterionGroup;
        ChartSearchView.ContentResized += ChartSearchView_ContentResized;
    }

    private void ChartSearchController_Closed(object? sender, EventArgs e)
    {
        ChartSearchView.ContentResized -= ChartSearchView_ContentResized;

        // A hidden results window is not closed here, only released.
        if (_chartsFoundController?.IsVisible == true)
        {
            _chartsFoundController.Close();
        }
        _chartsFoundController = null;
    }

    private void ChartSearchView_ContentResized(object? sender, EventArgs e)
    {
        // Defer resize until layout has fully completed
        this.SizeToContent = SizeToContent.Manual;
        ChartSearchView.InvalidateMeasure();
        ChartSearchView.InvalidateArrange();
        ChartSearchView.InvalidateVisual();
        this.InvalidateMeasure();
        this.InvalidateArrange();
        this.UpdateLayout();

        // Use dispatcher to defer SizeToContent change
        this.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Render,
            new Action(() =>
            {
                // Runs at Render priority after the pending layout pass, so the window fits itself
                // to the content's updated size, not the stale one.
                this.SizeToContent = SizeToContent.WidthAndHeight;
                ChartSearchView.UpdateLayout();
                ChartSearchView.InvalidateVisual();
                this.UpdateLayout();
            }));
    }

    public void invalidateAppearance()
    {
        ChartSearchView.invalidateAppearance();
    }

    private void chartSearchForCriterionGroup(ChartSearchCriteriaGroup searchCriteriaGroup, SearchLocations searchLocations)
    {
        if (_chartsFoundController?.IsVisible == true)
        {
            // Close raises the old window's Closed handler, which also clears the field before the
            // new window is assigned.
            _chartsFoundController.Close();
            _chartsFoundController = null;
        }

        _chartsFoundController = new ChartsFoundController();
        _chartsFoundController.foundChartWasSelected += chartFoundControllerDidSelectFoundChart;
        _chartsFoundController.Closed += (_, _) => {
            _chartsFoundController = null;
        };
        _chartsFoundController.Show();
        _chartsFoundController.searchForCriterionGroup(searchCriteriaGroup, searchLocations);
    }

    private void chartFoundControllerDidSelectFoundChart(FoundChart foundChart)
    {
        if (foundChart == null)
        {
            return;
        }

        // The chart window is opened through the app controller with this window passed in, then
        // restored and brought to front.
        ChartOpenWindow chartOpenWindow = AppController.shared.showChartOpenWindowGeneric(this);
        chartOpenWindow.SetChartFile(foundChart.fileWithPath!, foundChart.indexOfChartInFile);
        WindowActivation.RestoreAndActivate(chartOpenWindow);
    }
}
