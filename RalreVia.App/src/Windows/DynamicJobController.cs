/*
 * Edits a dynamic report job in a modal window, working on a clone so the shared job list changes
 * only on save. Setting job or calling addCopyOfJob fills the working copy, and SetFields redraws
 * the name, time span and method rows once the window has loaded. The method handlers change the
 * working copy's selection list and then call SetFields to rebuild the rows. actionSave stores a
 * clone of the working copy in DynReportJobs, saves the list, raises JobSaved and closes with a
 * true dialog result.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalreVia.Common;
using RalreVia.Common.Aspects;
using RalreVia.Common.Dynamic;
using RalreVia.Common.Planets;

namespace RalreVia.App.Windows;

public partial class DynamicJobController : Window
{
    public const string kNotificationDynamicJobsListChanged = "dynamicJobsListChanged";

    /// <summary>
    /// Editable copy that every handler changes; the original in _job stays untouched until save.
    /// </summary>
    private DynReportJob? _jobWorking;
    /// <summary>
    /// Original job, used to find its slot in the shared list on save; null makes save append a new
    /// job.
    /// </summary>
    private DynReportJob? _job;
    /// <summary>
    /// Set while SetFields fills the controls, so lblName_TextChanged ignores text it did not come
    /// from the user.
    /// </summary>
    private bool _isLoading;

    public event EventHandler? JobSaved;

    public bool runModal { get; set; }

    public DynReportJob? job
    {
        get => _job;
        set
        {
            _job = value;
            // SetFields does nothing before the window is loaded, so the Loaded handler runs it
            // again.
            _jobWorking = value?.Clone();
            SetFields();
        }
    }

    public DynamicJobController()
    {
        InitializeComponent();
        Loaded += DynamicJobController_Loaded;
    }

    public static bool ShowEdit(Window? owner, DynReportJob job)
    {
        var window = new DynamicJobController
        {
            Owner = owner,
            job = job
        };
        // A null dialog result counts as not saved.
        return window.ShowDialog() ?? false;
    }

    public void addCopyOfJob(DynReportJob newJob, string suffix)
    {
        // Clearing the original makes actionSave append the copy instead of replacing an existing
        // job.
        _job = null;
        _jobWorking = newJob.Clone();
        if (!string.IsNullOrEmpty(suffix))
        {
            _jobWorking.name += suffix;
        }
        SetFields();
    }

    private void DynamicJobController_Loaded(object sender, RoutedEventArgs e)
    {
        SetFields();
    }

    private void SetFields()
    {
        if (!IsLoaded || _jobWorking == null) return;
        _isLoading = true;
        try
        {
            lblName.Text = _jobWorking.name;
            var startEvent = _jobWorking.timeSpan.getReportStartEventLocalTZ();
            lblTimeSpan.Text = startEvent.DateTime.dateAsString() + ", " + _jobWorking.timeSpan.getTimeDurationString();
            tableViewMethods.ItemsSource = _jobWorking.dynMethodSelections
                .Select(dms => MethodDescription(dms))
                .ToList();

            if (_jobWorking.dynMethodSelections.Count > 0)
            {
                // Keeps the previous selection in range, e.g. index 3 with two rows becomes 1, and
                // -1 (nothing selected) becomes 0.
                tableViewMethods.SelectedIndex = Math.Clamp(tableViewMethods.SelectedIndex, 0, _jobWorking.dynMethodSelections.Count - 1);
            }
            // Delete is enabled only with two or more methods, matching the guard in
            // actionDeleteMethod, so a job keeps at least one.
            btnDeleteMethod.IsEnabled = _jobWorking.dynMethodSelections.Count > 1;
        }
        finally
        {
            _isLoading = false;
        }
    }

    private static string MethodDescription(DynMethodSelection dms)
    {
        // Counts only aspects switched on; a null aspect set counts as zero.
        int nAspects = dms.aspectSet?.AspectRecsLongitude.Count(defn => defn.IsOn) ?? 0;
        return $"{DynMethodSelection.dynamicMethodSimpleName(dms)}  - From {dms.pointDefinitionsFrom.Count} Pts / {nAspects} Aspects / To {dms.pointDefinitionsTo.Count} Pts";
    }

    private void actionAddMethod(object sender, RoutedEventArgs e)
    {
        if (_jobWorking == null) return;
        var dms = new DynMethodSelection();
        TDynamicType dynamicType = TDynamicType.Dyn_Transits;
        // Tries Transits, then Progs, then Dirns for the first type no method uses, e.g. Transits
        // and Progs taken gives Dirns; if all three are taken it wraps to Transits and stops.
        while (true)
        {
            bool exists = _jobWorking.dynMethodSelections.Any(existing => existing.dynTypeFrom.dynamicType == dynamicType);
            if (!exists) break;
            dynamicType = dynamicType switch
            {
                TDynamicType.Dyn_Transits => TDynamicType.Dyn_Progs,
                TDynamicType.Dyn_Progs => TDynamicType.Dyn_Dirns,
                _ => TDynamicType.Dyn_Transits
            };
            if (dynamicType == TDynamicType.Dyn_Transits) break;
        }
        dms.setDefaultMethodWithDynamicType(dynamicType);
        _jobWorking.dynMethodSelections.Add(dms);
        // Selecting the new row makes the following actionEditMethod open the method just added.
        tableViewMethods.SelectedIndex = _jobWorking.dynMethodSelections.Count - 1;
        SetFields();
        actionEditMethod(sender, e);
    }

    private void actionEditMethod(object sender, RoutedEventArgs e)
    {
        if (_jobWorking == null || _jobWorking.dynMethodSelections.Count == 0) return;
        int index = tableViewMethods.SelectedIndex;
        if (index < 0) index = 0;
        index = Math.Clamp(index, 0, _jobWorking.dynMethodSelections.Count - 1);
        var selection = _jobWorking.dynMethodSelections[index];
        if (DynamicMethodController.ShowDialogFor(this, selection))
        {
            // Stores a clone of the selection after the dialog is confirmed, then keeps the same
            // row selected.
            _jobWorking.dynMethodSelections[index] = selection.Clone();
            tableViewMethods.SelectedIndex = index;
            SetFields();
        }
    }

    private void actionDeleteMethod(object sender, RoutedEventArgs e)
    {
        if (_jobWorking == null || _jobWorking.dynMethodSelections.Count <= 1) return;
        int index = tableViewMethods.SelectedIndex;
        if (index < 0 || index >= _jobWorking.dynMethodSelections.Count) return;
        _jobWorking.dynMethodSelections.RemoveAt(index);
        // Moves the selection to the nearest remaining row, e.g. deleting row 2 of 3 leaves two
        // rows and selects row 1.
        tableViewMethods.SelectedIndex = Math.Clamp(index, 0, _jobWorking.dynMethodSelections.Count - 1);
        SetFields();
    }

    private void actionCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void actionSave(object sender, RoutedEventArgs e)
    {
        if (_jobWorking == null) return;
        // Takes the text box value in case neither text handler has stored it yet.
        _jobWorking.name = lblName.Text;
        var jobs = DynReportJobs.sharedInstance();
        if (_job != null)
        {
            // Looks the original up by reference; if it is no longer in the list, nothing is
            // replaced but the list is still saved.
            var index = jobs.items.IndexOf(_job);
            if (index >= 0)
            {
                // A clone is stored so the list entry does not share objects with this window's
                // working copy.
                jobs.items[index] = _jobWorking.Clone();
                jobs.indexOfSelectedJob = index;
            }
        }
        else
        {
            jobs.items.Add(_jobWorking.Clone());
            jobs.indexOfSelectedJob = jobs.items.Count - 1;
        }
        jobs.save();
        JobSaved?.Invoke(this, EventArgs.Empty);
        DialogResult = true;
        Close();
    }

    private void actionEditTimeSpan(object sender, RoutedEventArgs e)
    {
        if (_jobWorking == null) return;
        // The time span is edited in place on the working copy, so only a redraw is needed after
        // confirming.
        if (DynamicTimespanController.ShowDialogFor(this, _jobWorking.timeSpan))
        {
            SetFields();
        }
    }

    private void lblName_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_jobWorking != null)
        {
            _jobWorking.name = lblName.Text;
        }
    }

    private void lblName_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isLoading || _jobWorking == null) return;
        _jobWorking.name = lblName.Text;
    }

    private void tableViewMethods_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        actionEditMethod(sender, e);
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes the window with a false result, the same as the cancel button.
        if (e.Key == Key.Escape)
        {
            actionCancel(sender, e);
        }
    }
}
