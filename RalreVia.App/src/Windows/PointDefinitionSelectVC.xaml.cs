/*
 * A WPF control for building a list of extra chart points: the left list offers candidates from
 * one category at a time (midpoints, minor bodies, parts, stars, a typed fixed position, or
 * nodes/apsides), and Add and Delete edit extraPointDefinitions. Choosing a category runs
 * SetExtrasType, which resets the sub-selector controls and refills the candidates, while a
 * sub-selector change only refills the candidates. The right list is filled only by
 * ReloadSelected, which mirrors extraPointDefinitions in order, so list indexes match definition
 * indexes. pointDefinitionsUpdatedBlock tells the host after each add, delete or aspect toggle.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RalreVia.Common;
using RalreVia.Common.Planets;
using RalreVia.Rendering;

namespace RalreVia.App.Windows
{
    public partial class PointsSelectExVC : UserControl
    {
        /// <summary>
        /// Member order must match _extrasTypeNames, because the category popup's SelectedIndex is
        /// cast straight to this enum.
        /// </summary>
        private enum ExtrasType
        {
            Extras_Midpoints,
            Extras_Asteroids,
            Extras_Parts,
            Extras_Stars,
            Extras_FixedPos,
            Extras_NodesApsides
        }

        private readonly ObservableCollection<PointDefinitionRow> _selectedRows = new ObservableCollection<PointDefinitionRow>();
        private readonly ObservableCollection<PointDefinitionRow> _availableRows = new ObservableCollection<PointDefinitionRow>();
        /// <summary>
        /// Display names indexed by ExtrasType, in the same order as the enum.
        /// </summary>
        private readonly string[] _extrasTypeNames = { "Midpoints", "Minor Bodies", "Lots/Parts", "Stars", "Fixed Position", "Nodes/Apsides" };
        /// <summary>
        /// Holds the file names behind the sub popup's entries for parts and stars, so popup index
        /// i loads _subFiles[i].
        /// </summary>
        private List<string> _subFiles = new List<string>();
        /// <summary>
        /// True only while Loaded fills the category popup, so that programmatic selection does not
        /// trigger a second SetExtrasType.
        /// </summary>
        private bool _isLoading;
        private ExtrasType _extrasType = ExtrasType.Extras_Midpoints;

        /// <summary>
        /// The host's list, edited in place by Add and Delete; if it is replaced after load,
        /// ReloadSelected must be called to refresh the right list.
        /// </summary>
        public List<TChartPointDefinition> extraPointDefinitions { get; set; } = new List<TChartPointDefinition>();
        /// <summary>
        /// Defaults to a no-op delegate, so the control can call it before the host assigns one.
        /// </summary>
        public Action pointDefinitionsUpdatedBlock { get; set; } = () => { };

        public PointsSelectExVC()
        {
            InitializeComponent();
            selectedItemsTV.ItemsSource = _selectedRows;
            availableItemsTV.ItemsSource = _availableRows;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Setting ItemsSource and SelectedIndex raises SelectionChanged, which the flag
            // suppresses; SetExtrasType then runs exactly once, below.
            _isLoading = true;
            popupExtrasType.ItemsSource = _extrasTypeNames;
            popupExtrasType.SelectedIndex = (int)_extrasType;
            _isLoading = false;

            ReloadSelected();
            SetExtrasType(_extrasType);
        }

        public void ReloadSelected()
        {
            _selectedRows.Clear();
            foreach (TChartPointDefinition definition in extraPointDefinitions)
            {
                // Each row calls back when its aspect checkbox changes, so the host hears about
                // toggles without a rebuild.
                _selectedRows.Add(new PointDefinitionRow(definition, () => OnAspectedChanged()));
            }

            SetButtonStates();
        }

        private void SetButtonStates()
        {
            // A fixed position comes from the typed angle, so Add needs no candidate selection in
            // that category.
            btnAdd.IsEnabled = _extrasType == ExtrasType.Extras_FixedPos ||
                               availableItemsTV.SelectedItem is PointDefinitionRow;
            btnDelete.IsEnabled = selectedItemsTV.SelectedItem is PointDefinitionRow;
        }

        private void SetExtrasType(ExtrasType extrasType)
        {
            _extrasType = extrasType;
            // Clears state left by the previous category; each case below reveals only the
            // controls it uses.
            _availableRows.Clear();
            _subFiles.Clear();
            popupExtrasTypeSub.Visibility = Visibility.Collapsed;
            comboExtrasTypeSub.Visibility = Visibility.Collapsed;
            availableItemsTV.Visibility = Visibility.Visible;

            switch (_extrasType)
            {
                case ExtrasType.Extras_Midpoints:
                    LoadMidpoints();
                    break;
                case ExtrasType.Extras_Asteroids:
                    LoadMinorBodies();
                    break;
                case ExtrasType.Extras_Parts:
                    LoadSubFileOptions("aglots_", TArabicPartsSet.titleFromFilename);
                    break;
                case ExtrasType.Extras_Stars:
                    LoadSubFileOptions("sefstars_", TFixedStarSet.titleFromFilename);
                    break;
                case ExtrasType.Extras_FixedPos:
                    availableItemsTV.Visibility = Visibility.Collapsed;
                    comboExtrasTypeSub.Visibility = Visibility.Visible;
                    // Starts the editable box at 0° longitude in the standard text format.
                    comboExtrasTypeSub.Text = AngleFormatter.angleAsText(0.0, AngleType.Angle_Longitude, false, false, false);
                    break;
                case ExtrasType.Extras_NodesApsides:
                    popupExtrasTypeSub.Visibility = Visibility.Visible;
                    // The sub-selection handler casts this index straight to TNodeApsideType, so
                    // this order must follow that enum.
                    popupExtrasTypeSub.ItemsSource = new[] { "Ascending Node", "Descending Node", "Perihelion", "Aphelion" };
                    popupExtrasTypeSub.SelectedIndex = 0;
                    // LoadNodesApsides clears first, so this call and any load raised by the
                    // selection change above cannot duplicate rows.
                    LoadNodesApsides(TNodeApsideType.NodeAsc);
                    break;
            }

            // The sub-type row shows only when either sub control is visible.
            UpdateSubTypeRowVisibility();
            SetButtonStates();
        }

        private void UpdateSubTypeRowVisibility()
        {
            SubTypeRow.Visibility = popupExtrasTypeSub.Visibility == Visibility.Visible || comboExtrasTypeSub.Visibility == Visibility.Visible
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        // ===== Midpoints

        private void LoadMidpoints()
        {
            ChartPoint[] excluded = TChartPointSets.excludedSF7RalreViaPoints;
            // Pairs come from points 1–50 with q > p, so each unordered pair appears once: up to
            // 1225 pairs before filtering, e.g. (1,2) but never (2,1).
            for (var p = 1; p <= 50; p++)
            {
                var firstPoint = (ChartPoint)p;
                if (!IsSelectableBasePoint(firstPoint, excluded))
                    continue;
                for (var q = p + 1; q <= 50; q++)
                {
                    var secondPoint = (ChartPoint)q;
                    if (!IsSelectableBasePoint(secondPoint, excluded))
                        continue;
                    _availableRows.Add(new PointDefinitionRow(TChartPointDefinition.AsMidpoint((int)firstPoint, (int)secondPoint), () => OnAspectedChanged()));
                }
            }
        }

        /// <summary>
        /// A base point is usable when its index is in 1–50, it is not helio-only and it is not in
        /// the excluded set; the range test runs first, so PointHelioOnly is only indexed within
        /// 1–50.
        /// </summary>
        internal static bool IsSelectableBasePoint(ChartPoint point, ChartPoint[] excluded)
        {
            int index = (int)point;
            return index >= 1 && index <= 50 &&
                   !PointTables.PointHelioOnly[index] &&
                   Array.IndexOf(excluded, point) < 0;
        }

        // ===== Minor bodies

        private void LoadMinorBodies()
        {
            foreach (string item in SEExtraBodies.Available)
            {
                int body = SEExtraBodies.bodyNumberFromListItem(item);
                // A body number of 0 means the list item gave no usable body, so it is skipped.
                if (body == 0)
                    continue;
                _availableRows.Add(new PointDefinitionRow(TChartPointDefinition.AsSwissEphBody(body), () => OnAspectedChanged()));
            }
        }

        // ===== Lots/Parts and Stars (file-driven)

        private void LoadSubFileOptions(string prefix, Func<string, string> titleFromFilename)
        {
            popupExtrasTypeSub.Visibility = Visibility.Visible;

            // Collects files in the application base directory whose names start with the prefix,
            // ignoring case, sorted by display title; a missing directory gives an empty list.
            List<string> files = Directory.Exists(AppContext.BaseDirectory)
                ? Directory.EnumerateFiles(AppContext.BaseDirectory)
                    .Select(Path.GetFileName)
                    .Where(file => file != null && file.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    .Cast<string>()
                    .OrderBy(titleFromFilename)
                    .ToList()
                : new List<string>();

            // The popup items and _subFiles come from the same ordered list, which keeps their
            // indexes aligned.
            _subFiles = files;
            popupExtrasTypeSub.ItemsSource = files.Select(titleFromFilename).ToList();

            // With no matching files the popup stays empty and the candidate list stays cleared.
            if (files.Count > 0)
            {
                popupExtrasTypeSub.SelectedIndex = 0;
                LoadSubFileAtIndex(0);
            }
        }

        private void LoadSubFileAtIndex(int index)
        {
            // Guards against -1 when the selection is cleared, and against indexes beyond the file
            // list.
            if (index < 0 || index >= _subFiles.Count)
                return;

            _availableRows.Clear();
            // Holds only the file name, since Path.GetFileName removed the directory.
            string subFile = _subFiles[index];

            if (_extrasType == ExtrasType.Extras_Parts)
            {
                foreach (TArabicPartDefinition part in TArabicPartsSet.FromTextFile(subFile).parts)
                    _availableRows.Add(new PointDefinitionRow(TChartPointDefinition.AsArabicPart(part), () => OnAspectedChanged()));
            }
            else if (_extrasType == ExtrasType.Extras_Stars)
            {
                foreach (TFixedStarDefinition star in TFixedStarSet.createWithFilename(subFile).starDefinitions)
                    _availableRows.Add(new PointDefinitionRow(TChartPointDefinition.AsFixedStar(star), () => OnAspectedChanged()));
            }

            // Sorts by Name, case-insensitive in the current culture, so sort order matches what
            // the user reads.
            SortAvailableAlphabetic();
        }

        // ===== Nodes/Apsides

        private void LoadNodesApsides(TNodeApsideType type)
        {
            _availableRows.Clear();
            // Walks points from Sun up to index 50, keeping those whose plain definition reports a
            // node or apside.
            for (var p = ChartPoint.Sun; (int)p <= 50; p = (ChartPoint)((int)p + 1))
            {
                if (!TChartPointDefinition.AsPoint((int)p).hasNodeApside)
                    continue;
                _availableRows.Add(new PointDefinitionRow(TChartPointDefinition.AsNodeApside((int)p, type), () => OnAspectedChanged()));
            }
        }

        private void SortAvailableAlphabetic()
        {
            // The sort builds a new list and then re-adds every row one by one, raising one change
            // notification per row.
            List<PointDefinitionRow> sorted = _availableRows.OrderBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            _availableRows.Clear();
            foreach (PointDefinitionRow row in sorted)
                _availableRows.Add(row);
        }

        // ===== UI events

        private void popupExtrasType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores changes during load and the -1 index raised when the selection is cleared.
            if (_isLoading || popupExtrasType.SelectedIndex < 0)
                return;

            SetExtrasType((ExtrasType)popupExtrasType.SelectedIndex);
        }

        private void popupExtrasTypeSub_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoading || popupExtrasTypeSub.SelectedIndex < 0)
                return;

            // The sub popup serves two roles: node/apside type, or the parts/stars file.
            if (_extrasType == ExtrasType.Extras_NodesApsides)
                LoadNodesApsides((TNodeApsideType)popupExtrasTypeSub.SelectedIndex);
            else
                LoadSubFileAtIndex(popupExtrasTypeSub.SelectedIndex);

            SetButtonStates();
        }

        private void comboExtrasTypeSub_LostFocus(object sender, RoutedEventArgs e)
        {
            // Parses and reformats the typed angle, so the box always shows the canonical
            // longitude text.
            double angle = AngleFormatter.angleFromText(comboExtrasTypeSub.Text);
            comboExtrasTypeSub.Text = AngleFormatter.angleAsText(angle, AngleType.Angle_Longitude, false, false, false);
        }

        private void actionAdd(object sender, RoutedEventArgs e)
        {
            TChartPointDefinition? definitionToAdd;
            if (_extrasType == ExtrasType.Extras_FixedPos)
            {
                // Parses the text again here, so Add works even if LostFocus has not run yet.
                double angle = AngleFormatter.angleFromText(comboExtrasTypeSub.Text);
                definitionToAdd = TChartPointDefinition.AsFixedPos(angle);
            }
            else
            {
                definitionToAdd = (availableItemsTV.SelectedItem as PointDefinitionRow)?.Definition;
            }

            if (definitionToAdd == null)
                return;

            // Duplicates by isSamePoint are ignored silently: nothing changes and the host is not
            // notified.
            if (!extraPointDefinitions.Any(definition => definition.isSamePoint(definitionToAdd)))
            {
                extraPointDefinitions.Add(definitionToAdd.Clone());
                ReloadSelected();
                // The new definition was appended, and ReloadSelected keeps order, so the last
                // index selects it.
                selectedItemsTV.SelectedIndex = extraPointDefinitions.Count - 1;
                pointDefinitionsUpdatedBlock();
            }

            SetButtonStates();
        }

        private void actionDelete(object sender, RoutedEventArgs e)
        {
            // This index also addresses extraPointDefinitions, because the rows mirror that list
            // in order.
            int index = selectedItemsTV.SelectedIndex;
            if (index < 0 || index >= extraPointDefinitions.Count)
                return;

            extraPointDefinitions.RemoveAt(index);
            ReloadSelected();
            // Keeps the selection at the same position, or the new last item: deleting index 4 of
            // 5 leaves 4 items and selects index 3.
            if (_selectedRows.Count > 0) selectedItemsTV.SelectedIndex = Math.Min(index, _selectedRows.Count - 1);
            pointDefinitionsUpdatedBlock();
            SetButtonStates();
        }

        private void availableItemsTV_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Reuses Add, so its null and duplicate checks apply to double-clicks too.
            actionAdd(sender, e);
        }

        private void availableItemsTV_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetButtonStates();
        }

        private void selectedItemsTV_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetButtonStates();
        }

        private void OnAspectedChanged()
        {
            // An aspect toggle edits the definition in place, so the host is notified without
            // reloading the lists.
            pointDefinitionsUpdatedBlock();
            SetButtonStates();
        }
    }

    // =========================================================
    // Row view-model (lazy, cached image)
    // =========================================================

    public sealed class PointDefinitionRow
    {
        /// <summary>
        /// Called only when IsAspected actually changes value.
        /// </summary>
        private readonly Action _changed;
        private ImageSource? _image;
        /// <summary>
        /// A separate flag caches a null image too, so a missing image is looked up only once.
        /// </summary>
        private bool _imageLoaded;

        public TChartPointDefinition Definition { get; }

        public PointDefinitionRow(TChartPointDefinition definition, Action changed)
        {
            Definition = definition;
            _changed = changed;
        }

        public ImageSource? Image
        {
            get
            {
                if (!_imageLoaded)
                {
                    _image = TChartPointDefinitionImages.imageSquareForCurrentAppearance(Definition);
                    _imageLoaded = true;
                }
                return _image;
            }
        }

        /// <summary>
        /// Image and glyph are mutually exclusive: the text glyph shows only when no image exists.
        /// </summary>
        public Visibility ImageVisibility => Image != null ? Visibility.Visible : Visibility.Collapsed;
        public Visibility GlyphVisibility => Image != null ? Visibility.Collapsed : Visibility.Visible;

        public string Name
        {
            get
            {
                // Uses nameFullNoThe unless it is blank or whitespace, then falls back to
                // nameFull; this name is also the sort key for candidates.
                if (!string.IsNullOrWhiteSpace(Definition.nameFullNoThe))
                    return Definition.nameFullNoThe;
                return Definition.nameFull;
            }
        }

        public string Glyph => Definition.getGlyphFull();

        public Brush Brush
        {
            get
            {
                // Each read builds a new frozen brush in the current appearance's color; freezing
                // makes it read-only.
                var brush = new SolidColorBrush(TChartPointDefinitionImages.colorForCurrentAppearance(Definition));
                brush.Freeze();
                return brush;
            }
        }

        public bool IsAspected
        {
            get => Definition.isAspectedExtraPoint;
            set
            {
                // Skips equal values, so the change callback and host notification fire only on a
                // real change.
                if (Definition.isAspectedExtraPoint == value)
                    return;
                Definition.isAspectedExtraPoint = value;
                _changed();
            }
        }
    }
}
