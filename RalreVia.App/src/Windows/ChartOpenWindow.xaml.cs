/*
 * Lets the user put a chart into one of the chart slots, either by picking an existing chart or by
 * creating a new one. On the open tab the grid lists the charts of the file chosen in the file
 * combo, or of one of the recent, favourite or working chart lists. Open hands the chosen row's
 * index, with that file or list, to AppController. On the create tab the embedded place picker
 * reports to this window as its delegate, and the typed date and time become an event whose zone
 * the atlas supplies. Create appends that chart to the shown file, saves the file and loads the
 * chart; the _updating flag stops combo changes made in code from reloading the list partway
 * through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Settings;

namespace RalreVia.App.Windows;

/// <summary>
/// "Choose a Chart": lists the charts of a chart file, or of the recent, favourite and working charts
/// lists, and puts the chosen one in a chart slot; or makes a new chart from name, date, time and an
/// atlas place, saves it in the chart file shown and puts it in the slot.
/// </summary>
public partial class ChartOpenWindow : Window, IAtlasSelectLocationProtocol
{
    /// <summary>
    /// Order matters: ListCombo's index picks the source in SelectedList, where 0 ("Chart File")
    /// means the chart file rather than a list.
    /// </summary>
    private static readonly string[] ListNames = ["Chart File", "Recent Charts", "Favorite Charts", "Working Charts"];

    private string _file = "";
    /// <summary>
    /// Place for a new chart; it starts as the home place and changes only through DidSelectPlace.
    /// </summary>
    private ETPlace _newPlace = AppDefaults.shared.defPlaceHome;
    /// <summary>
    /// True while SetChartFile rebuilds the combos, so their SelectionChanged handlers don't reload
    /// the charts partway through the update.
    /// </summary>
    private bool _updating;

    public ChartOpenWindow(int slotIndex, bool genericOpen)
    {
        InitializeComponent();
        // Items "Chart 1" to "Chart N"; the selected index is the zero-based slot passed to
        // AppController.
        SlotCombo.ItemsSource = Enumerable.Range(1, AppController.kMaxCharts).Select(i => $"Chart {i}").ToList();
        ListCombo.ItemsSource = ListNames;
        // Places picked in the embedded picker come back to DidSelectPlace here instead of
        // becoming the home place.
        PlaceVC.@delegate = this;
        var now = new ETDateTime();
        DateBox.Text = now.dateAsString();
        TimeBox.Text = now.timeAsString(false, false);
        var mru = AppController.shared.mruChartFiles;
        // Starts on the most recently used chart file, or on the default file name in the default
        // chart folder when the recent list is empty.
        SetChartFile(mru.count > 0 ? mru.fullPathAtIndex(0) : Path.Combine(AppDefaults.shared.defChartFilePath, AppDefaults.shared.defChartFileName), 0);
        if (genericOpen)
            SetForGenericChartOpen();
        else
            SetWithChartSelectionId(slotIndex);
    }

    /// <summary>No slot chosen by the caller: the user picks it (first slot by default).</summary>
    public void SetForGenericChartOpen()
    {
        SlotCombo.IsEnabled = true;
        SlotCombo.SelectedIndex = 0;
    }

    public void SetWithChartSelectionId(int slotIndex)
    {
        // Clamped so an out-of-range slot still selects a real item; the combo is then locked to
        // that slot.
        SlotCombo.SelectedIndex = Math.Clamp(slotIndex, 0, AppController.kMaxCharts - 1);
        SlotCombo.IsEnabled = false;
    }

    public void SetWithChartFile(string fileName) => SetChartFile(fileName, 0);

    /// <summary>Shows the charts of <paramref name="fileName"/> with the one at <paramref name="chartIndex"/> selected.</summary>
    public void SetChartFile(string fileName, int chartIndex)
    {
        _file = fileName;
        // Switches to the open tab and to the "Chart File" source before listing, with the
        // handlers held off by _updating.
        _updating = true;
        Tabs.SelectedIndex = 0;
        ListCombo.SelectedIndex = 0;
        string folder = AppDefaults.shared.defChartFilePath;
        var mru = AppController.shared.mruChartFiles;
        // The current file comes first, then the recent files, then the chart files in the default
        // folder. Empty paths are dropped, and a path seen twice in any letter case keeps only its
        // first place.
        FileCombo.ItemsSource = new[] { _file }
            .Concat(Enumerable.Range(0, mru.count).Select(mru.fullPathAtIndex))
            .Concat(Directory.Exists(folder) ? Directory.GetFiles(folder, "*." + TSF6ChartCollection.kSolarFireChartsExt) : [])
            .Where(path => path.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(path => new ChartFileItem(path, Path.GetFileNameWithoutExtension(path)))
            .ToList();
        // The selected value is the path string, the same value FileCombo_SelectionChanged reads
        // back.
        FileCombo.SelectedValue = _file;
        _updating = false;
        ShowCharts(chartIndex);
    }

    /// <summary>
    /// Null for index 0 (the chart file) and for no selection; otherwise the list matching
    /// ListNames.
    /// </summary>
    private SelectedChartsList? SelectedList => ListCombo.SelectedIndex switch
    {
        1 => AppController.shared.mruSelCharts,
        2 => AppController.shared.favSelCharts,
        3 => AppController.shared.wrkSelCharts,
        _ => null
    };

    private void ShowCharts(int selectIndex)
    {
        var list = SelectedList;
        // The file combo and Browse apply only to the chart-file source.
        FileCombo.Visibility = BrowseButton.Visibility = list == null ? Visibility.Visible : Visibility.Collapsed;
        // List entries with no chart give null records, which are kept so that row positions still
        // match list indices; a missing file lists nothing.
        IEnumerable<SF5ChartRecord?> records = list != null
            ? Enumerable.Range(0, list.count).Select(i => list.selChartAtIndex(i)?.chart?.StoredChart)
            : File.Exists(_file) ? TSF6ChartCollection.FromFile(_file)!.SF6Charts.Select(chart => (SF5ChartRecord?)chart.StoredChart) : [];
        // Select passes each record with its position, so ChartRow.Index is the index handed back
        // to the list or file on Open.
        var rows = records.Select(ChartRow.From).ToList();
        ChartsGrid.ItemsSource = rows;
        // With no rows this is Math.Min(n, -1) = -1, which clears the selection; a request past
        // the end selects the last row, e.g. 5 with 3 rows selects index 2.
        ChartsGrid.SelectedIndex = Math.Min(selectIndex, rows.Count - 1);
        if (ChartsGrid.SelectedItem != null)
            ChartsGrid.ScrollIntoView(ChartsGrid.SelectedItem);
        SaveInText.Text = $"The new chart is saved in {_file}.";
    }

    private void ListCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_updating)
            ShowCharts(0);
    }

    private void FileCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A path picked from the combo reloads everything for that file, starting at its first
        // chart.
        if (!_updating && FileCombo.SelectedValue is string path)
            SetChartFile(path, 0);
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = $"Chart files (*.{TSF6ChartCollection.kSolarFireChartsExt})|*.{TSF6ChartCollection.kSolarFireChartsExt}",
            InitialDirectory = Path.GetDirectoryName(_file) ?? ""
        };
        if (dialog.ShowDialog(this) == true)
            SetChartFile(dialog.FileName, 0);
    }

    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from the combos and the grid inside the tabs; only the tab
        // control's own change switches the button.
        if (e.OriginalSource != Tabs)
            return;
        OpenButton.Content = Tabs.SelectedIndex == 1 ? "Create" : "Open";
        // Refreshes the zone text for the place, date and time as they now stand.
        if (Tabs.SelectedIndex == 1)
            ShowZone();
    }

    private void OpenButton_Click(object sender, RoutedEventArgs e)
    {
        if (Tabs.SelectedIndex == 1)
        {
            CreateChart();
            return;
        }
        if (ChartsGrid.SelectedItem is not ChartRow row)
            return;
        var ac = AppController.shared;
        int slot = SlotCombo.SelectedIndex;
        if (SelectedList is { } list)
        {
            // slot is zero-based, so slot 2 needs at least 3 selected charts.
            ac.increaseSelectedChartCountIfNecessary(slot + 1);
            ac.setChartInSlotFromList(slot, list, row.Index);
        }
        else
        {
            // The file moves to the top of the recent files before its chart is loaded.
            ac.mruChartFiles.setAsLatestUsedFileWithPath(_file);
            ac.setChartInSlotFromFile(slot, _file, row.Index);
        }
        Close();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    public void DidSelectPlace(ETPlace place)
    {
        _newPlace = place;
        // The picked place also becomes the latest recent place.
        AppController.shared.mruPlaces.setAsLatestUsedPlace(place.Clone());
        ShowZone();
    }

    private void PlacesButton_Click(object sender, RoutedEventArgs e) => PlaceVC.ShowPlacesMenu(PlacesButton, _newPlace);

    private void DateTimeBox_LostFocus(object sender, RoutedEventArgs e) => ShowZone();

    /// <summary>
    /// The template holds the typed name, the chosen place, a placeholder date and the computer's
    /// zone. EventAtLocalTime replaces its date and time and looks up the zone for that date.
    /// </summary>
    private ETEventDetails? NewChartEvent(out bool zoneFound) => AtlasSelectLocationVC.EventAtLocalTime(
        new ETEventDetails(NameBox.Text.Trim(), _newPlace, new ETDateTime(), ETTimeZone.CreateLocalZone(), 0),
        DateBox.Text, TimeBox.Text, out zoneFound);

    private void ShowZone()
    {
        var ev = NewChartEvent(out bool zoneFound);
        ZoneText.Text = ev == null ? "The date or time can't be read."
            : zoneFound ? $"Time zone: {ev.TimeZone.zoneAsString()}"
            : "This place is not in the atlas: choose it from the atlas.";
    }

    private void CreateChart()
    {
        var ac = AppController.shared;
        var ev = NewChartEvent(out bool zoneFound);
        // The checks run in order, so only the first problem is reported: a missing name, then an
        // unreadable date or time, then a place the atlas lacks.
        string? problem = NameBox.Text.Trim().Length == 0 ? "Enter a name for the new chart."
            : ev == null ? "The date or time can't be read."
            : !zoneFound ? $"{_newPlace.longName()} is not in the atlas: choose the place from the atlas."
            : null;
        // ev is null only when problem is set; testing it as well lets the code below treat ev as
        // non-null.
        if (problem != null || ev == null)
        {
            MessageBox.Show(this, problem, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Demo years are limited to an inclusive range at both ends.
        if (ac.isDemo && (ev.DateTime.Year < AppController.kDemoNewChartFirstYear || ev.DateTime.Year > AppController.kDemoNewChartLastYear))
        {
            ac.showDemoLimitationMessage($"New charts may only be dated from {AppController.kDemoNewChartFirstYear} to {AppController.kDemoNewChartLastYear}.", this);
            return;
        }

        // The new chart takes its house system, zodiac, SVP and coordinates from the planet
        // preferences.
        var options = AppDefaults.shared.defPlanetOptions;
        var chart = new TSF6Chart(new SF5ChartRecord
        {
            EventDetails = ev,
            HouseSystem = (byte)options.HSystem,
            Zodiac = (byte)options.Zodiac,
            UserSVP = (float)options.UserSVP1900,
            Coords = (byte)options.Coords,
        });
        // An existing file is read and extended; otherwise the new collection becomes the file
        // when it is written.
        var collection = File.Exists(_file) ? TSF6ChartCollection.FromFile(_file)! : new TSF6ChartCollection();
        collection.SF6Charts.Add(chart);
        if (!collection.writeToFile(_file))
        {
            MessageBox.Show(this, $"The chart could not be saved in {_file}.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        ac.mruChartFiles.setAsLatestUsedFileWithPath(_file);
        // The new chart is last in the collection, so its index is Count - 1; e.g. a file that
        // held 4 charts gives index 4.
        ac.setChartInSlotFromFile(SlotCombo.SelectedIndex, _file, collection.SF6Charts.Count - 1);
        Close();
    }

    private sealed record ChartFileItem(string Path, string Name);

    private sealed record ChartRow(int Index, string Name, string Date, string Place, string Type)
    {
        /// <summary>
        /// A null record still gives an empty row, so the indices of the rows after it stay
        /// aligned.
        /// </summary>
        public static ChartRow From(SF5ChartRecord? record, int index) => record == null
            ? new ChartRow(index, "", "", "", "")
            : new ChartRow(index, record.captionStringForItem(ChartCaptionItemType.ccName),
                record.captionStringForItem(ChartCaptionItemType.ccDate),
                record.captionStringForItem(ChartCaptionItemType.ccPlace), record.chartTypeTitle);
    }
}
