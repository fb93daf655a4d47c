/*
 * Runs a return search on a background task while showing its progress, and fills a selectable
 * list with the found events as they arrive. Loading the window resets the dialog state and starts
 * the run's listing on a thread-pool task. The run reports back through the progress protocol,
 * whose callbacks switch to the UI thread to move the bar and rebuild the rows. Cancel, Select and
 * closing all share one abort path: it sets a flag that abortRun returns to the run, awaits the
 * task, and detaches this window as the run's delegate.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalreVia.Common.Dynamic;
using RalreVia.Common.Planets;

namespace RalreVia.App.Windows;

/// <summary>
/// Progress dialog and result list for running a return search.
/// </summary>
public partial class ReturnSelectController : Window, IDynamicRunProgressUpdateProtocol
{
    /// <summary>
    /// Swapping runs detaches this window from the old run before attaching it to the new one, so
    /// only the current run reports here. Assigning the same instance does nothing.
    /// </summary>
    public DynamicRun? dynamicRun
    {
        get => _dynamicRun;
        set
        {
            if (ReferenceEquals(_dynamicRun, value)) return;
            if (_dynamicRun is not null) _dynamicRun.@delegate = null;
            _dynamicRun = value;
            if (_dynamicRun is not null) _dynamicRun.@delegate = this;
        }
    }

    public TChartPoint? returnChartPoint
    {
        get => _returnChartPoint;
        set
        {
            _returnChartPoint = value;
            // Before the window has loaded, Window_Loaded sets the title, so only later changes
            // update it here.
            if (IsLoaded) SetWindowTitle();
        }
    }

    public ObservableCollection<ReturnSelectRow> returnRows { get; } = new();

    /// <summary>
    /// Selected list row (0-based), or -1 if nothing was selected.
    /// </summary>
    public int selectedIndex { get; private set; } = -1;

    public TDynamicEvent? selectedDynamicEvent { get; private set; }

    readonly TEventListColumns eventListColumns = new TEventListColumns();

    public ReturnSelectController()
    {
        InitializeComponent();
        DataContext = this;
        eventListColumns.setDefaultColumnsFoundReturns();
    }

    void Window_Loaded(object sender, RoutedEventArgs e)
    {
        SetWindowTitle();
        returnSearchWillStart();
        // With no run there is nothing to search, so the dialog goes straight to the finished
        // state with an empty list.
        if (dynamicRun is null)
        {
            returnSearchDidFinish();
            return;
        }
        // The listing runs off the UI thread, and its progress callbacks come back through
        // Dispatcher.Invoke.
        runTask = Task.Run(() => dynamicRun.runListing());
    }

    void SetWindowTitle()
    {
        Title = returnChartPoint is null
            ? "Found Returns"
            : $"{returnChartPoint.getNoTheNameFull()} Returns";
    }

    async void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (closeAfterAbort)
            return;
        if (runTask is null || runTask.IsCompleted)
            return;
        // A close while the run is still active is cancelled, the run is aborted and awaited, and
        // then Close is called again. Setting closeAfterAbort first lets that second close go
        // through without aborting again.
        e.Cancel = true;
        await abortDynamicRunAndWaitUntilFinished().ConfigureAwait(true);
        closeAfterAbort = true;
        Close();
    }

    async void ActionCancel(object sender, RoutedEventArgs e)
    {
        await abortDynamicRunAndWaitUntilFinished().ConfigureAwait(true);
        DialogResult = false;
        Close();
    }

    async void ActionSelect(object sender, RoutedEventArgs e)
    {
        if (TableView.SelectedItem is ReturnSelectRow row)
        {
            selectedIndex = row.Index;
            selectedDynamicEvent = row.DynamicEvent;
            await abortDynamicRunAndWaitUntilFinished().ConfigureAwait(true);
            DialogResult = true;
            Close();
        }
    }

    void TableView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Reuses the select action, which does nothing unless a row is selected.
        ActionSelect(sender, e);
    }

    void TableView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        SelectButton.IsEnabled = TableView.SelectedItem is ReturnSelectRow;
    }

    void returnSearchWillStart()
    {
        ProgressIndicator.Value = 0;
        ProgressIndicator.Visibility = Visibility.Visible;
        abortRunFlag = false;
        returnRows.Clear();
        selectedIndex = -1;
        selectedDynamicEvent = null;
        SelectButton.IsEnabled = false;
    }

    void returnSearchDidFinish()
    {
        ProgressIndicator.Value = 100;
        ProgressIndicator.Visibility = Visibility.Collapsed;
        abortRunFlag = false;
        ReloadRows();
    }

    void ReloadRows()
    {
        if (dynamicRun?.dynReportEvents is null || dynamicRun.dynReportRun is null)
        {
            returnRows.Clear();
            return;
        }

        // The selection is saved because clearing and refilling the rows resets it. For example,
        // if row 3 was selected and there are 5 rows after the reload, row 3 stays selected; with
        // only 2 rows, the selection falls back to row 0.
        int previousIndex = TableView.SelectedIndex;
        returnRows.Clear();
        for (int i = 0; i < dynamicRun.dynReportEvents.dynamicEvents.Count; i++)
        {
            TDynamicEvent dynEvent = dynamicRun.dynReportEvents.dynamicEvents[i];
            returnRows.Add(ReturnSelectRow.FromDynamicEvent(i, dynEvent, dynamicRun.dynReportRun, eventListColumns));
        }
        if (returnRows.Count > 0)
        {
            TableView.SelectedIndex = previousIndex >= 0 && previousIndex < returnRows.Count
                ? previousIndex
                : 0;
            TableView.ScrollIntoView(TableView.SelectedItem);
        }
    }

    async Task abortDynamicRunAndWaitUntilFinished()
    {
        abortRunFlag = true;
        if (runTask is not null)
        {
            // Any exception from the run is swallowed, so cancelling, selecting or closing still
            // goes ahead.
            try { await runTask.ConfigureAwait(true); }
            catch { /* run thread already aborted or failed */ }
        }
        // Detaching the delegate means the run no longer calls back into this window.
        if (dynamicRun is not null)
            dynamicRun.@delegate = null;
    }

    #region IDynamicRunProgressUpdateProtocol

    public void dynamicRunProgressUpdate(string methodName, string status, float itemsToDo, float itemsDone)
    {
        Dispatcher.Invoke(() =>
        {
            // The bar shows a percentage: 30 done of 120 to do gives 25. A zero total leaves the
            // bar unchanged, and the result is clamped to the range 0 to 100.
            if (itemsToDo > 0f && !ProgressIndicator.IsIndeterminate)
                ProgressIndicator.Value = Math.Clamp(itemsDone / itemsToDo * 100f, 0f, 100f);
            // Rows are rebuilt only when the event count differs from the number of rows shown, so
            // progress ticks that bring no new events skip the reload.
            if (dynamicRun?.dynReportEvents is not null &&
                dynamicRun.dynReportEvents.dynamicEvents.Count != returnRows.Count)
                ReloadRows();
        });
    }

    public void runFinished()
    {
        Dispatcher.Invoke(returnSearchDidFinish);
    }

    /// <summary>
    /// The run reads this to learn whether an abort was requested.
    /// </summary>
    public bool abortRun() => abortRunFlag;

    #endregion

    bool abortRunFlag;
    bool closeAfterAbort;
    Task? runTask;
    DynamicRun? _dynamicRun;
    TChartPoint? _returnChartPoint;
}
