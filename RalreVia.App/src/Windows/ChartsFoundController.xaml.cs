/*
 * Runs a chart search on a background task, lists the matches in a sortable grid with a wheel
 * preview of the selected chart, and lets the user save all matches to a chart file or pick one.
 * searchForCriterionGroup resets shared state and starts the task. The task fills _foundCharts and
 * calls SearchProgress, which posts counter updates to the UI thread. SearchComplete then rebuilds
 * the rows from _foundCharts.foundCharts. The _searching flag gates the grid and buttons, and the
 * abort flag on _foundCharts is set by Stop or by closing. The choice is reported through
 * foundChartWasSelected.
 */
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.ChartSearch;
using RalreVia.Common.Settings;
using RalreVia.Rendering.Wheels;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RalreVia.App.Windows
{
    public partial class ChartsFoundController : Window
    {
        /// <summary>
        /// Shared between the search task and the UI thread: the task fills its list and counters,
        /// while the UI reads the counters and sets abort, sortOrder and reverseOrder.
        /// </summary>
        private readonly FoundCharts _foundCharts = new FoundCharts();
        /// <summary>
        /// Bound grid rows; rebuilt from _foundCharts.foundCharts after the search and after every
        /// sort, so their order mirrors that list.
        /// </summary>
        private readonly ObservableCollection<FoundChartRow> _foundRows = new ObservableCollection<FoundChartRow>();
        private ChartSearchCriteriaGroup? _searchCriteriaGroup;
        private SearchLocations? _searchLocations;
        /// <summary>
        /// True from search start until SearchComplete; decides whether the Cancel button stops the
        /// search or closes the window, and makes late progress updates do nothing.
        /// </summary>
        private bool _searching;
        /// <summary>
        /// Set while RefreshRows rebuilds, so the transient selection changes caused by clearing
        /// the rows do not redraw the preview.
        /// </summary>
        private bool _loadingRows;

        /// <summary>
        /// Raised with the chosen chart by Select or a double click, and with null by Cancel once
        /// no search is running, each just before Close.
        /// </summary>
        public event Action<FoundChart?>? foundChartWasSelected;

        public ObservableCollection<FoundChartRow> FoundRows => _foundRows;

        /// <summary>
        /// Caption texts are computed once when the row is built, so a change to the reverse-names
        /// setting shows only after the rows are rebuilt.
        /// </summary>
        public sealed class FoundChartRow
        {
            public FoundChartRow(FoundChart foundChart)
            {
                FoundChart = foundChart;
                var chart = foundChart.SF6Chart;
                var reverseNames = AppDefaults.shared.chartOpenReverseNames;
                NameText = chart.StoredChart.captionStringForItem(reverseNames ? ChartCaptionItemType.ccNameReversed : ChartCaptionItemType.ccName);
                DateText = chart.StoredChart.captionStringForItem(ChartCaptionItemType.ccDate);
                TypeText = chart.StoredChart.captionStringForItem(ChartCaptionItemType.ccChartType);
                // Drops folder and extension, e.g. "Charts\Family.SFcht" gives "Family".
                FileText = Path.GetFileNameWithoutExtension(foundChart.fileWithPath);
            }

            public FoundChart FoundChart { get; }
            public string NameText { get; }
            public string DateText { get; }
            public string TypeText { get; }
            public string FileText { get; }
        }

        public ChartsFoundController()
        {
            InitializeComponent();
            // Lets the XAML bind to FoundRows on this window.
            DataContext = this;

            WindowSizePersistence.Attach(this,
                d => d.chartsFoundWindowWidth,
                d => d.chartsFoundWindowHeight,
                (d, w, h) =>
                {
                    d.chartsFoundWindowWidth = w;
                    d.chartsFoundWindowHeight = h;
                });

            Closed += ChartsFoundController_Closed;
            // No rows yet, so Save and Select start disabled.
            UpdateButtons();
        }

        public void searchForCriterionGroup(ChartSearchCriteriaGroup searchCriteriaGroup, SearchLocations searchLocations)
        {
            // The running search and the location description work on these Copy/Clone results
            // held in fields rather than on the caller's objects.
            _searchCriteriaGroup = searchCriteriaGroup.Copy();
            _searchLocations = searchLocations.Clone();

            // A previous Stop or close leaves abort true, which must be cleared before a new
            // search.
            _foundCharts.abort = false;
            _foundCharts.foundCharts.Clear();
            _foundRows.Clear();
            ClearPreview();

            SearchDescriptionText.Text = SearchDescriptionFor(searchCriteriaGroup, _searchLocations);
            // Shows 0 of 1 until the first progress callback supplies the expected count.
            SearchProgressBar.Maximum = 1;
            SearchProgressBar.Value = 0;
            SearchProgressText.Text = "";
            SetSearching(true);

            Task.Run(() =>
            {
                try
                {
                    // Returns early with nothing searched; finally still calls SearchComplete, so
                    // the window leaves the searching state.
                    if (_searchLocations.paths.Count == 0)
                        return;

                    // Only the first path of the locations is handed to the search, and progress
                    // comes back through SearchProgress.
                    _foundCharts.findChartsWithSearchCriteriaGroup(
                        _searchCriteriaGroup,
                        _searchLocations.paths[0],
                        SearchProgress,
                        null);

                    // Sorted on the background thread by the current sortOrder and reverseOrder,
                    // so a column order chosen in an earlier search carries over.
                    _foundCharts.sort();
                }
                catch (Exception ex)
                {
                    // MessageBox must run on the UI thread, hence the Invoke with this window as
                    // owner.
                    Dispatcher.Invoke(() =>
                        MessageBox.Show(this, "Unable to complete chart search:\n\n" + ex.Message, "Chart Search", MessageBoxButton.OK, MessageBoxImage.Error));
                }
                finally
                {
                    // Invoke waits, so the task ends only after the UI has been rebuilt.
                    Dispatcher.Invoke(SearchComplete);
                }
            });
        }

        /// <summary>
        /// Called from the search thread; BeginInvoke queues the update without blocking the
        /// search.
        /// </summary>
        private void SearchProgress()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Queued updates that run after SearchComplete are dropped, so they cannot
                // overwrite the final results text.
                if (!_searching) return;

                // Math.Max keeps Maximum at least 1 when the expected count is 0, and Math.Min
                // clamps the value: expected 0 and searched 5 give a full bar of 1 and 0.0%.
                var max = Math.Max(1, _foundCharts.numChartsExpected);
                SearchProgressBar.Maximum = max;
                SearchProgressBar.Value = Math.Min(max, _foundCharts.numChartsSearched);

                // Searched against expected, e.g. 50 of 200 gives "25.0% Done".
                var percentage = _foundCharts.numChartsExpected > 0
                    ? 100.0 * _foundCharts.numChartsSearched / _foundCharts.numChartsExpected
                    : 0;
                SearchProgressText.Text = $"{percentage:0.0}% Done - Found {_foundCharts.numChartsFound} from {_foundCharts.numChartsSearched}";
            }));
        }

        private void SearchComplete()
        {
            // Re-enables the grid before the rows are rebuilt; RefreshRows then updates the
            // buttons.
            SetSearching(false);
            RefreshRows();

            SearchProgressBar.Maximum = 1;
            SearchProgressBar.Value = 0;
            SearchProgressText.Text = ResultsText();

            if (_foundRows.Count > 0)
            {
                // Runs after _loadingRows is cleared, so SelectionChanged draws the preview of the
                // first match.
                FoundChartsGrid.SelectedIndex = 0;
                FoundChartsGrid.ScrollIntoView(_foundRows[0]);
            }
        }

        private void RefreshRows()
        {
            _loadingRows = true;
            _foundRows.Clear();
            foreach (var foundChart in _foundCharts.foundCharts)
                _foundRows.Add(new FoundChartRow(foundChart));
            _loadingRows = false;
            // Rebuilding drops the grid's sort arrows, so they are set again from _foundCharts.
            SetColumnSortDirections();
            UpdateButtons();
        }

        private void SetSearching(bool searching)
        {
            _searching = searching;
            CancelButton.Content = searching ? "Stop" : "Cancel";
            SearchProgressBar.Visibility = searching ? Visibility.Visible : Visibility.Collapsed;
            FoundChartsGrid.IsEnabled = !searching;
            // Same rule as UpdateButtons, repeated so the state is right as soon as searching
            // changes.
            SaveButton.IsEnabled = !searching && _foundRows.Count > 0;
            SelectButton.IsEnabled = !searching && FoundChartsGrid.SelectedItem is FoundChartRow;
        }

        private static string SearchDescriptionFor(ChartSearchCriteriaGroup searchCriteriaGroup, SearchLocations? searchLocations)
        {
            var combinedTitle = searchLocations?.combinedTitle ?? "";
            // "In file" only for the file location type; otherwise, including null locations, "In
            // folder".
            var prefix = searchLocations?.type == SearchLocationType.SearchLocation_Files ? "In file" : "In folder";
            // Without a title the criteria text stands alone; otherwise a second line is added,
            // e.g. "In folder Charts".
            return string.IsNullOrWhiteSpace(combinedTitle)
                ? searchCriteriaGroup.criteriaAsText
                : $"{searchCriteriaGroup.criteriaAsText}{Environment.NewLine}{prefix} {combinedTitle}";
        }

        private string ResultsText()
        {
            // Found against searched, unlike the progress text: 3 found from 12 gives "Found 3
            // from 12 (25.0%)".
            var percentage = _foundCharts.numChartsSearched > 0
                ? 100.0 * _foundCharts.numChartsFound / _foundCharts.numChartsSearched
                : 0;
            return $"Found {_foundCharts.numChartsFound} from {_foundCharts.numChartsSearched} ({percentage:0.0}%)";
        }

        private void UpdateButtons()
        {
            SaveButton.IsEnabled = !_searching && _foundRows.Count > 0;
            SelectButton.IsEnabled = !_searching && FoundChartsGrid.SelectedItem is FoundChartRow;
        }

        private void SetColumnSortDirections()
        {
            foreach (var column in FoundChartsGrid.Columns)
                column.SortDirection = null;

            // Sort orders outside these four leave every column without an arrow.
            var sortPath = _foundCharts.sortOrder switch
            {
                FoundChartsSortOrder.SortOrder_Alphabetical => "Name",
                FoundChartsSortOrder.SortOrder_Date => "Date",
                FoundChartsSortOrder.SortOrder_Type => "Type",
                FoundChartsSortOrder.SortOrder_Filename => "File",
                _ => ""
            };
            if (sortPath.Length == 0) return;

            // Requires the columns' SortMemberPath to equal these strings; with no match, no arrow
            // is shown.
            var col = FoundChartsGrid.Columns.FirstOrDefault(c => string.Equals(c.SortMemberPath, sortPath, StringComparison.Ordinal));
            if (col != null)
                col.SortDirection = _foundCharts.reverseOrder ? ListSortDirection.Descending : ListSortDirection.Ascending;
        }

        private void FoundChartsGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Stops the DataGrid sorting its own view; order comes only from FoundCharts.sort and
            // the rebuilt rows.
            e.Handled = true;
            // Any other path, "Name" included, maps to alphabetical.
            var sortOrder = e.Column.SortMemberPath switch
            {
                "Date" => FoundChartsSortOrder.SortOrder_Date,
                "Type" => FoundChartsSortOrder.SortOrder_Type,
                "File" => FoundChartsSortOrder.SortOrder_Filename,
                _ => FoundChartsSortOrder.SortOrder_Alphabetical
            };

            // Clicking the current column flips direction; a new column starts ascending.
            if (_foundCharts.sortOrder == sortOrder)
                _foundCharts.reverseOrder = !_foundCharts.reverseOrder;
            else
            {
                _foundCharts.sortOrder = sortOrder;
                _foundCharts.reverseOrder = false;
            }

            // Kept before the rebuild, because RefreshRows replaces every row object.
            var selected = (FoundChartsGrid.SelectedItem as FoundChartRow)?.FoundChart;
            _foundCharts.sort();
            RefreshRows();

            var selectedRow = selected == null
                ? _foundRows.FirstOrDefault()
                : _foundRows.FirstOrDefault(r => r.FoundChart == selected || (r.FoundChart.fileWithPath == selected.fileWithPath && r.FoundChart.indexOfChartInFile == selected.indexOfChartInFile));
            if (selectedRow != null)
            {
                // Setting SelectedItem fires SelectionChanged, which redraws the preview.
                FoundChartsGrid.SelectedItem = selectedRow;
                FoundChartsGrid.ScrollIntoView(selectedRow);
            }
        }

        private void FoundChartsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loadingRows) return;
            if (FoundChartsGrid.SelectedItem is FoundChartRow row)
                DisplayRow(row);
            else
                ClearPreview();
            UpdateButtons();
        }

        private void FoundChartsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double click with no selected row does nothing.
            if (FoundChartsGrid.SelectedItem is FoundChartRow)
                SelectButton_Click(sender, e);
        }

        private void DisplayRow(FoundChartRow row)
        {
            // Any failure while calculating leaves a message in place of the wheel.
            try
            {
                var calculated = CalculatePreviewChart(row.FoundChart.SF6Chart);
                PreviewWheel.CalculatedCharts = new List<CalculatedChart> { calculated };
                PreviewWheel.Wheel = WheelDefinition.PickForChartCount(1);
                PreviewWheel.Visibility = Visibility.Visible;
                PreviewPlaceholder.Visibility = Visibility.Collapsed;
            }
            catch
            {
                ClearPreview();
                // Replaces the "No chart selected" text set by ClearPreview.
                PreviewPlaceholder.Text = "Unable to calculate preview";
                PreviewPlaceholder.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Starts from the default planet options; coordinates always come from the stored chart,
        /// while houses and zodiac come from it unless the settings apply defaults on open.
        /// </summary>
        private static CalculatedChart CalculatePreviewChart(TSF6Chart chart)
        {
            var storedChart = chart.StoredChart;
            var planetOptions = AppDefaults.shared.defPlanetOptions;
            planetOptions.Coords = (Common.Planets.ChartCoords)storedChart.Coords;
            if (!planetOptions.applyDefaultHousesOnOpen)
                planetOptions.HSystem = (Common.Planets.THouseSystem)storedChart.HouseSystem;
            if (!planetOptions.applyDefaultZodiacOnOpen)
            {
                planetOptions.Zodiac = (Common.Planets.TZodiacType)storedChart.Zodiac;
                planetOptions.UserSVP1900 = storedChart.UserSVP;
            }

            var chartPoints = new Common.Planets.TChartPoints();
            chartPoints.addTypicalDisplayPoints();
            // Falls back to a newly constructed aspect set when there is no default.
            var aspectSet = Common.Aspects.Aspects.shared.defaultAspectSet ?? new Common.Aspects.TAspectSet();
            var calculatedChart = new CalculatedChart();
            calculatedChart.calculateChart(chart, planetOptions, chartPoints, aspectSet);
            return calculatedChart;
        }

        private void ClearPreview()
        {
            PreviewWheel.CalculatedCharts = null;
            PreviewWheel.Visibility = Visibility.Collapsed;
            PreviewPlaceholder.Text = "No chart selected";
            PreviewPlaceholder.Visibility = Visibility.Visible;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (_foundRows.Count == 0) return;

            // Found charts are appended to an existing file or written to a new one.
            var dialog = new SaveFileDialog
            {
                Title = "Save Found Charts",
                Filter = "Solar Fire Chart Files (*.SFcht)|*.SFcht|All files (*.*)|*.*",
                InitialDirectory = Directory.Exists(AppDefaults.shared.defChartFilePath) ? AppDefaults.shared.defChartFilePath : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                FileName = string.IsNullOrWhiteSpace(AppDefaults.shared.defSaveFilename) ? "Found Charts.SFcht" : Path.GetFileName(AppDefaults.shared.defSaveFilename),
                AddExtension = true,
                DefaultExt = ".SFcht",
                OverwritePrompt = false
            };
            if (dialog.ShowDialog(this) != true)
                return;

            // Appends the extension when missing, e.g. "Found" becomes "Found.SFcht".
            var fileName = EnsureChartExtension(dialog.FileName);
            try
            {
                TSF6ChartCollection chartCollection;
                if (!File.Exists(fileName))
                {
                    chartCollection = new TSF6ChartCollection();
                    chartCollection.OriginalFileName = fileName;
                    // Only a new file gets a header description with its creation time.
                    chartCollection.Header.Description = $"Created {DateTime.Now:g}";
                }
                else
                {
                    chartCollection = TSF6ChartCollection.FromFile(fileName);
                }

                foreach (var row in _foundRows)
                    chartCollection.SF6Charts.Add(row.FoundChart.SF6Chart.Clone());

                chartCollection.writeToFile(fileName);
                // Remembered as the default name for the next save; only its file name part is
                // offered then.
                AppDefaults.shared.defSaveFilename = fileName;
                AppDefaults.shared.SaveDebounced();
                MessageBox.Show(this, $"Saved {_foundRows.Count} chart{(_foundRows.Count == 1 ? "" : "s")} to file:\n\n{Path.GetFileName(fileName)}", "Charts Found", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // The full path is shown so the user can see which file failed.
                MessageBox.Show(this, "Unable to save found charts:\n\n" + fileName + "\n\n" + ex.Message, "Charts Found", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // While searching this button is Stop: it only requests an abort and the window stays
            // open until SearchComplete runs.
            if (_searching)
            {
                _foundCharts.abort = true;
                return;
            }

            // Null tells the listener that no chart was chosen.
            foundChartWasSelected?.Invoke(null);
            Close();
        }

        private void SelectButton_Click(object sender, RoutedEventArgs e)
        {
            if (FoundChartsGrid.SelectedItem is not FoundChartRow row)
                return;

            foundChartWasSelected?.Invoke(row.FoundChart);
            Close();
        }

        private void ChartsFoundController_Closed(object? sender, EventArgs e)
        {
            // Closing by any route, including the title bar, asks the background search to stop;
            // no selection event is raised here.
            _foundCharts.abort = true;
        }

        private static string EnsureChartExtension(string filename)
        {
            // Case-insensitive check; another extension is kept and the chart extension appended,
            // e.g. "x.txt" becomes "x.txt.SFcht".
            return !string.Equals(Path.GetExtension(filename), ".SFcht", StringComparison.OrdinalIgnoreCase)
                ? filename + ".SFcht"
                : filename;
        }
    }
}
