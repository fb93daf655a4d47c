/*
 * Runs the dynamic report job selected in the shared job list for the chart picked in the chart
 * combo, then shows the resulting events as a listing grid or a time map. DynamicRunHost owns the
 * chart combo, progress indicator and status text, and calls back RunSelectedJob to start a run
 * and ShowEvents to redraw. A completed run is kept in _dynamicRun, and the views, sorting,
 * interpretation popups, calendar export and printing all read from it. Sorting reorders the run's
 * own event list, so SortEvents has to come before ShowEvents. Display mode, date display and sort
 * order are stored in AppDefaults with debounced saves.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RalreVia.Common.Colors;
using RalreVia.Common.Dynamic;
using RalreVia.Common.Settings;
using RalreVia.Rendering.Wheels;

namespace RalreVia.App.Windows;

/// <summary>
/// The Dynamic window: runs the job selected in <see cref="DynamicJobsVC"/> for one of the selected
/// charts and shows its events as a listing or a time map, to print, save as PDF or send to a calendar file.
/// </summary>
public partial class DynamicController : Window
{
    /// <summary>
    /// Column layout for the listing; slot 0 of its eventListLocations is replaced with each
    /// completed run's location list before rows are built.
    /// </summary>
    private readonly TEventListColumns _eventListColumns = new();
    private readonly DynamicRunHost _runner;
    /// <summary>
    /// The rows last put in the grid, reused by printing so the printed listing matches what is
    /// shown.
    /// </summary>
    private List<DynamicListingRow> _rows = new();
    /// <summary>
    /// Null until a run completes; a later run that fails or stops early leaves the previous
    /// complete run here.
    /// </summary>
    private DynamicRun? _dynamicRun;
    private DynamicTimeMapHeaderDivisions _divisions = new();
    /// <summary>
    /// Set while the saved mode is restored, so ModeCombo_SelectionChanged does not write back the
    /// value being read.
    /// </summary>
    private bool _isLoading;

    public DynamicController()
    {
        InitializeComponent();
        WindowSizePersistence.Attach(
            this,
            d => d.dynamicWindowWidth,
            d => d.dynamicWindowHeight,
            (d, width, height) =>
            {
                d.dynamicWindowWidth = width;
                d.dynamicWindowHeight = height;
            });
        _eventListColumns.setDefaultReportColumnsDynamicListing();
        // The right margin equals a vertical scroll bar's width, so the header lines up with the
        // scrolling rows below it.
        TimeMapHeader.Margin = new Thickness(0, 0, SystemParameters.VerticalScrollBarWidth, 0);
        _isLoading = true;
        // Clamping makes any stored value select listing or time map; a stored 5 gives 1.
        ModeCombo.SelectedIndex = Math.Clamp(AppDefaults.shared.dynamicListingMode, 0, 1);
        ShowDatesCheck.IsChecked = AppDefaults.shared.dynamicTimemapShowDates;
        _isLoading = false;
        // Built after the controls are set up, because the runner calls back into RunSelectedJob
        // and ShowEvents.
        _runner = new DynamicRunHost(this, ChartCombo, ProgressIndicator, StatusText, RunSelectedJob, ShowEvents);
    }

    /// <summary>Runs the selected job for the chosen chart in the background, then shows its events.</summary>
    private async void RunSelectedJob()
    {
        // When the runner reports true, it has dealt with a run already in progress and this call
        // does nothing more.
        if (_runner.RestartIfRunning())
        {
            return;
        }

        DynReportJobs jobs = DynReportJobs.sharedInstance();
        if (_runner.radixChart is not { } radix || jobs.items.Count == 0)
        {
            StatusText.Text = "Select a chart and a dynamic job.";
            return;
        }

        // The stored selection is clamped into the list; index 7 with 3 jobs runs job 2.
        DynReportJob job = jobs.items[Math.Clamp(jobs.indexOfSelectedJob, 0, jobs.items.Count - 1)].Clone();
        var run = new DynamicRun(_runner);
        run.setupWithJob(job, radix, AppDefaults.shared.defPlaceHome);
        // A false result ends here without touching the status text or the events shown.
        if (!await _runner.Run(run.runListing))
        {
            return;
        }

        StatusText.Text = run.lastRunMessage;
        // An incomplete run updates only the status message; the previous results stay on screen.
        if (run.runStatus != DynamicRunStatus.DynamicRun_Complete)
        {
            return;
        }

        _dynamicRun = run;
        // The location list is set before sorting, since the sort is given these columns.
        _eventListColumns.eventListLocations[0] = run.createEventListForLocation(run.reportLocation, false);
        SortEvents();
        ShowEvents();
    }

    private void SortEvents()
    {
        DynamicReportEvents events = _dynamicRun!.dynReportEvents;
        // Descending order is made by reversing the ascending sort.
        events.setSortOrder(AppDefaults.shared.dynamicSortOrder, _eventListColumns);
        if (AppDefaults.shared.dynamicSortDescending)
        {
            events.reverseSortOrder();
        }
    }

    /// <summary>Fills the listing and the time map from the last completed run.</summary>
    private void ShowEvents()
    {
        if (_dynamicRun?.dynReportEvents is not { } events)
        {
            return;
        }

        DynReportRun reportRun = _dynamicRun.dynReportRun;
        // Null entries in the event list become blank section-break rows.
        _rows = events.dynamicEventsEx.Select(dynEvent => ListingRow(dynEvent, reportRun)).ToList();
        ListingGrid.ItemsSource = _rows;

        _divisions = new DynamicTimeMapHeaderDivisions();
        // The job's time zone in hours becomes seconds for the divisions; -5 hours gives -18000.
        _divisions.setDivisionsForJdUTStart(events.jdut1, events.jdut2, reportRun.dynReportJob.timeSpan.timezoneHours * 3600);
        TimeMapHeader.reverseVideo = TimeMapRows.reverseVideo = AppDefaults.shared.defReverseVideo;
        TimeMapHeader.SetReport(_dynamicRun, _divisions);
        TimeMapRows.SetReport(_dynamicRun, events.exlGroupsEx, _divisions, true, ShowDatesCheck.IsChecked == true, AppDefaults.shared.dateOrderMonthFirst);
        CalendarButton.IsEnabled = PrintButton.IsEnabled = true;
    }

    /// <summary>One listing line from the dynamic listing columns; a section break (null event) gives a blank line.</summary>
    private DynamicListingRow ListingRow(TDynamicEvent? dynEvent, DynReportRun reportRun)
    {
        if (dynEvent is not { } ev)
        {
            return new DynamicListingRow();
        }

        // One cell per listing column, indexes 0 to 13, copied into the row fields below in the
        // same order.
        TEventListColumnData[] cells = new TEventListColumnData[14];
        for (int i = 0; i < cells.Length; i++)
        {
            cells[i] = new TEventListColumnData();
            _eventListColumns.getEventListColumnDataForColumnIndex(i, ev, reportRun, cells[i]);
        }

        Brush CellBrush(int i)
        {
            // The cell's ARGB colour is turned into the long-int form so reverse video and
            // monochrome can be applied, then turned back into a WPF colour.
            int longInt = ColorAppearance.colorFromForeLongInt(TColorsGenericSet.ArgbToLongInt(cells[i].color),
                AppDefaults.shared.defReverseVideo, AppDefaults.shared.monochromeOverrideIsOn);
            var brush = new SolidColorBrush(WheelColor.FromLongInt(longInt));
            // Frozen brushes cannot change, which lets WPF render them more cheaply.
            brush.Freeze();
            return brush;
        }

        return new DynamicListingRow
        {
            Event = ev,
            H1 = cells[0].text,
            P1 = cells[1].text,
            Asp = cells[2].text,
            P2 = cells[3].text,
            H2 = cells[4].text,
            Evt = cells[5].text,
            Meth = cells[6].text,
            Date = cells[7].text,
            Time = cells[8].text,
            Age = cells[9].text,
            Pos1 = cells[10].text,
            R1 = cells[11].text,
            Pos2 = cells[12].text,
            R2 = cells[13].text,
            P1Brush = CellBrush(1),
            AspBrush = CellBrush(2),
            P2Brush = CellBrush(3),
            MethBrush = CellBrush(6),
            Pos2Brush = CellBrush(12),
            R2Brush = CellBrush(13),
        };
    }

    private void JobsVC_JobsChanged(object? sender, EventArgs e)
    {
        RunSelectedJob();
    }

    private void ModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        bool timeMap = (DynamicListingMode)ModeCombo.SelectedIndex == DynamicListingMode.TimeMap;
        ListingGrid.Visibility = timeMap ? Visibility.Collapsed : Visibility.Visible;
        TimeMapPanel.Visibility = ShowDatesCheck.Visibility = timeMap ? Visibility.Visible : Visibility.Collapsed;
        // Not saved while the constructor is restoring the stored mode.
        if (!_isLoading)
        {
            AppDefaults.shared.dynamicListingMode = ModeCombo.SelectedIndex;
            AppDefaults.shared.SaveDebounced();
        }
    }

    private void ShowDatesCheck_Click(object sender, RoutedEventArgs e)
    {
        AppDefaults.shared.dynamicTimemapShowDates = ShowDatesCheck.IsChecked == true;
        AppDefaults.shared.SaveDebounced();
        ShowEvents();
    }

    /// <summary>Column headers name their sort order; a second click on the same column reverses it.</summary>
    private void ListingGrid_Sorting(object sender, DataGridSortingEventArgs e)
    {
        // Marking it handled stops the DataGrid's own sort; a column whose SortMemberPath is not a
        // TSortOrder name does nothing.
        e.Handled = true;
        if (_dynamicRun == null || !Enum.TryParse(e.Column.SortMemberPath, out TSortOrder order))
        {
            return;
        }

        AppDefaults defaults = AppDefaults.shared;
        // Descending only when the same column is clicked while ascending: click Date gives
        // ascending, Date again descending, Date again ascending, then Time ascending.
        defaults.dynamicSortDescending = defaults.dynamicSortOrder == order && !defaults.dynamicSortDescending;
        defaults.dynamicSortOrder = order;
        defaults.SaveDebounced();
        SortEvents();
        ShowEvents();
    }

    private void TimeMapHeader_SortRequested(object? sender, TSortOrder order)
    {
        // The time map's sort is set on the events directly and, unlike the listing sort, is not
        // saved to the defaults.
        _dynamicRun?.dynReportEvents?.setSortOrderTimeMap(order);
        ShowEvents();
    }

    private void ListingGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_dynamicRun != null && ListingGrid.SelectedItem is DynamicListingRow { Event: { } dynEvent })
        {
            InterpsPopupController.ShowDynInterpsForEvent(this, dynEvent, _dynamicRun, _eventListColumns);
        }
    }

    private void TimeMapRows_GroupDoubleClicked(object? sender, int row)
    {
        if (_dynamicRun != null)
        {
            InterpsPopupController.ShowDynInterpsForGroup(this, row, _dynamicRun, _eventListColumns);
        }
    }

    private void TimeMapRows_CursorTextChanged(object? sender, string? text)
    {
        // When the cursor text is cleared, the status falls back to the last run's message.
        StatusText.Text = text ?? _dynamicRun?.lastRunMessage ?? "";
    }

    private void CalendarButton_Click(object sender, RoutedEventArgs e)
    {
        if (_dynamicRun == null)
        {
            return;
        }

        var exportVC = new CalendarExportVC(_dynamicRun);
        var chrome = PopupHosting.CreateStandardChrome();
        var popoverHost = new Grid();
        // The chrome is added first so it lies under the export view in the popover grid.
        popoverHost.Children.Add(chrome);
        popoverHost.Children.Add(exportVC);
        PopupHosting.OpenDeferred(PopupHosting.CreatePopover(
            CalendarButton, popoverHost, chrome, exportVC.BodyTarget,
            new Thickness(14, 10, 14, 20),
            PopoverPreferredPlacement.Below));
    }

    private void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        if (_dynamicRun?.dynReportEvents is not { } events)
        {
            return;
        }

        // The current results are copied to locals, so the preview factory, called once per paper
        // kind, still builds from this run after a rerun replaces the fields.
        DynamicRun run = _dynamicRun;
        List<DynamicListingRow> rows = _rows;
        DynamicTimeMapHeaderDivisions divisions = _divisions;
        // The format follows whichever view is visible now.
        bool timeMap = TimeMapPanel.Visibility == Visibility.Visible;
        bool showDates = ShowDatesCheck.IsChecked == true;
        string jobName = run.dynReportRun.dynReportJob.name;
        string fileName = ChartCombo.SelectedItem + " - " + jobName;
        string folder = Path.Combine(ExportShareService.DefaultRalreViaDocumentsFolder(), "Dynamic Listings");
        ExportPrintPreviewWindow.ShowForPaginated(this, paperKind => timeMap
            ? DynamicListingExportFactory.CreateTimeMap(run, events.exlGroupsEx, divisions, showDates, jobName, fileName, folder, paperKind)
            : DynamicListingExportFactory.CreateLineItems(run, rows, jobName, fileName, folder, paperKind));
    }
}
