/*
 * A WPF user control that shows the shared dynamic report jobs in tableView and lets the user
 * reorder, delete, copy, edit and create them. Each action changes the shared DynReportJobs list
 * first. ReloadJobs then rebuilds the bound Jobs collection from that list and restores the
 * selection from indexOfSelectedJob. NotifyJobsChanged saves the store and raises JobsChanged. The
 * _isLoading flag stops selection events fired during a reload from being written back.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalreVia.Common.Dynamic;

namespace RalreVia.App.Windows
{
    /// <summary>
    /// Dynamic report job manager with job ordering.
    /// </summary>
    public partial class DynamicJobsVC : UserControl
    {
        /// <summary>
        /// The items list of this shared store is the source of truth; Jobs is only a display copy
        /// rebuilt after each change.
        /// </summary>
        private readonly DynReportJobs _jobs = DynReportJobs.sharedInstance();
        private bool _isLoading;

        /// <summary>
        /// Bound to tableView; adding to or removing from it directly neither changes _jobs nor
        /// gets saved.
        /// </summary>
        public ObservableCollection<DynReportJob> Jobs { get; } = new();
        public event EventHandler? JobsChanged;

        public DynamicJobsVC()
        {
            InitializeComponent();
            DataContext = this;
            tableView.ItemsSource = Jobs;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            ReloadJobs();
        }

        private void ReloadJobs()
        {
            // Clearing and refilling Jobs fires SelectionChanged; the flag makes that handler
            // ignore those events so the stored index is not overwritten or saved mid-reload.
            _isLoading = true;
            try
            {
                Jobs.Clear();
                foreach (DynReportJob job in _jobs.items)
                {
                    Jobs.Add(job);
                }

                if (Jobs.Count > 0)
                {
                    // The stored index may be out of range, e.g. 5 with 3 jobs selects index 2;
                    // the Count check keeps the upper bound of Clamp at 0 or more.
                    tableView.SelectedIndex = Math.Clamp(_jobs.indexOfSelectedJob, 0, Jobs.Count - 1);
                    tableView.ScrollIntoView(tableView.SelectedItem);
                }
            }
            finally
            {
                _isLoading = false;
            }
        }

        private void NotifyJobsChanged()
        {
            // Saves before raising the event, so the store is written before any JobsChanged
            // handler runs.
            _jobs.save();
            JobsChanged?.Invoke(this, EventArgs.Empty);
        }

        private void actionUp(object sender, RoutedEventArgs e)
        {
            int selectedIndex = tableView.SelectedIndex;
            // Index 0 cannot move up, and -1 means nothing is selected.
            if (selectedIndex <= 0)
            {
                return;
            }

            (_jobs.items[selectedIndex - 1], _jobs.items[selectedIndex]) =
                (_jobs.items[selectedIndex], _jobs.items[selectedIndex - 1]);
            // The selection follows the moved job, e.g. moving index 2 up stores 1, which
            // ReloadJobs then reselects.
            _jobs.indexOfSelectedJob = selectedIndex - 1;
            ReloadJobs();
            NotifyJobsChanged();
        }

        private void actionDown(object sender, RoutedEventArgs e)
        {
            int selectedIndex = tableView.SelectedIndex;
            // The last row, Count - 1, cannot move down.
            if (selectedIndex < 0 || selectedIndex >= _jobs.items.Count - 1)
            {
                return;
            }

            (_jobs.items[selectedIndex + 1], _jobs.items[selectedIndex]) =
                (_jobs.items[selectedIndex], _jobs.items[selectedIndex + 1]);
            _jobs.indexOfSelectedJob = selectedIndex + 1;
            ReloadJobs();
            NotifyJobsChanged();
        }

        private void actionDelete(object sender, RoutedEventArgs e)
        {
            int selectedIndex = tableView.SelectedIndex;
            if (selectedIndex < 0 || selectedIndex >= _jobs.items.Count)
            {
                return;
            }

            // Deletion is refused when only one job is left.
            if (_jobs.items.Count <= 1)
            {
                MessageBox.Show(Window.GetWindow(this), "At least one dynamic job must remain.", "Dynamic Jobs", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (MessageBox.Show(Window.GetWindow(this), "Are you sure you want to delete this dynamic job?", "Delete Dynamic Job", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            _jobs.items.RemoveAt(selectedIndex);
            // Selects the job above the removed one; deleting index 0 of 3 gives Clamp(-1, 0, 1) =
            // 0, the new first job.
            _jobs.indexOfSelectedJob = Math.Clamp(selectedIndex - 1, 0, _jobs.items.Count - 1);
            ReloadJobs();
            NotifyJobsChanged();
        }

        private void actionAdd(object sender, RoutedEventArgs e)
        {
            int selectedIndex = tableView.SelectedIndex;
            if (selectedIndex < 0 || selectedIndex >= _jobs.items.Count)
            {
                return;
            }

            var controller = new DynamicJobController
            {
                Owner = Window.GetWindow(this)
            };
            // The dialog is given the selected job and the text " (Copy)"; the list is reloaded
            // and saved only when ShowDialog returns true.
            controller.addCopyOfJob(_jobs.items[selectedIndex], " (Copy)");
            if (controller.ShowDialog() == true)
            {
                ReloadJobs();
                NotifyJobsChanged();
            }
        }

        private void actionEdit(object sender, RoutedEventArgs e)
        {
            int selectedIndex = tableView.SelectedIndex;
            if (selectedIndex < 0 || selectedIndex >= _jobs.items.Count)
            {
                return;
            }

            // Reloads and saves only when ShowEdit returns true.
            if (DynamicJobController.ShowEdit(Window.GetWindow(this), _jobs.items[selectedIndex]))
            {
                ReloadJobs();
                NotifyJobsChanged();
            }
        }

        private void actionCreate(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu
            {
                PlacementTarget = btnCreate,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
            };

            // Walks the enum by integer value from PRJ_TransitsOuters1Yr up to PRJ_PrLunarPhases;
            // the + 1 makes the upper bound inclusive.
            for (TPredefinedReportJobType type = TPredefinedReportJobType.PRJ_TransitsOuters1Yr; (int)type < (int)TPredefinedReportJobType.PRJ_PrLunarPhases + 1; type++)
            {
                // A per-iteration copy for the lambda, since a for loop variable is shared by all
                // iterations and would hold its final value when clicked.
                TPredefinedReportJobType localType = type;
                // This job is built only to read its name for the menu header; the click handler
                // builds a new one.
                DynReportJob job = DynReportJob.createJobWithPreDefinedType(localType);
                var item = new MenuItem { Header = job.name };
                item.Click += (_, _) => CreateMenuItemClicked(localType);
                menu.Items.Add(item);
            }

            menu.IsOpen = true;
        }

        private void CreateMenuItemClicked(TPredefinedReportJobType type)
        {
            DynReportJob newJob = DynReportJob.createJobWithPreDefinedType(type);
            _jobs.items.Add(newJob);
            // The new job is appended and becomes the selection.
            _jobs.indexOfSelectedJob = _jobs.items.Count - 1;
            ReloadJobs();
            NotifyJobsChanged();
        }

        private void tableView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips reload-driven changes and the -1 that means no selection.
            if (_isLoading || tableView.SelectedIndex < 0)
            {
                return;
            }

            _jobs.indexOfSelectedJob = tableView.SelectedIndex;
            // Every selection the user makes is saved at once.
            NotifyJobsChanged();
        }

        private void tableView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click acts like the Edit button.
            actionEdit(sender, e);
        }
    }
}
