/*
 * Runs a window for editing a chart-wheel design: the rings and circle radii held in a
 * ChartWheelMetaDefinition, with a live ChartWheelView preview. Each edit (ring add, remove or
 * move, circle radius step, property change) changes _metaDefinition, pushes a cloned snapshot
 * onto the undo list, then calls renderChart, which refreshes the preview, button states and
 * title. The two list boxes and the property panel are rebuilt from _metaDefinition.
 * _suppressEvents stops programmatic selection changes from re-entering the selection handlers.
 * Whether there are unsaved changes comes only from the undo index, so saving, loading or
 * switching wheel type resets the history.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalreVia.Rendering;
using RalreVia.Rendering.Wheels;
using RalreVia.Rendering.Wheels.Editing;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Settings;
using Microsoft.Win32;

namespace RalreVia.App.Windows
{
    public partial class WheelEditorController : Window
    {
        // Live preview of the wheel being edited, hosted in PreviewHost.
        private ChartWheelView _cwv;
        /// <summary>
        /// Holds the rings, circle radius units and the wheel definition being edited; every list,
        /// button and preview reads from this one object.
        /// </summary>
        private ChartWheelMetaDefinition _metaDefinition = new ChartWheelMetaDefinition();
        /// <summary>
        /// Number of charts the wheel shows, kept within 1 to 4; it picks the default wheel, the
        /// ".whN" file extension and whether ring captions carry a chart suffix.
        /// </summary>
        private int _wheelChartCount = 1;
        /// <summary>
        /// File name of the open design without extension; empty means no name is known, so Save
        /// falls through to Save As and the title shows no file name.
        /// </summary>
        private string _filenameNoExt = "";

        // Selection / suppression bookkeeping.
        private bool _suppressEvents;

        // Step sizes and bounds for radius and property edits.
        private const int kCircleRadiusStep = 5;
        private const float kFloatStep = 0.01f;
        /// <summary>
        /// Allowed radius range for the selected circle. It lies strictly between its neighbours'
        /// radii and is recomputed each time a circle is selected or stepped.
        /// </summary>
        private int _circleRadiusMin;
        private int _circleRadiusMax = 1000;

        // Undo/redo history.
        private readonly List<WheelDefinition> _undoRedoWheelDefinitions = new List<WheelDefinition>();
        /// <summary>
        /// Points at the current snapshot in the undo list; -1 only before the first undoRedoInit,
        /// and 0 means the design matches what was loaded or saved.
        /// </summary>
        private int _undoRedoIndex = -1;

        /// <summary>
        /// Builds the window shell only; the wheel, lists and history are set up in OnLoaded, after
        /// the XAML controls exist.
        /// </summary>
        public WheelEditorController()
        {
            InitializeComponent();
            // Restores and saves this window's width and height through the two settings fields
            // named in the lambdas.
            WindowSizePersistence.Attach(this,
                d => d.wheelEditorWindowWidth,
                d => d.wheelEditorWindowHeight,
                (d, width, height) => { d.wheelEditorWindowWidth = width; d.wheelEditorWindowHeight = height; });

            // Set up the live preview ChartWheelView.
            _cwv = new ChartWheelView
            {
                ShowChartCaptions = false,
                WheelVerticalAlignment = VerticalAlignment.Center,
                WheelHorizontalAlignment = HorizontalAlignment.Center,
                BorderFraction = 0.025,
            };
            // The preview is made in code and added to the PreviewHost panel, so the XAML only has
            // to supply the host.
            PreviewHost.Children.Add(_cwv);

            // Undo/redo command bindings.
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Undo,
                (_, _) => DoUndo(), (_, e) => e.CanExecute = canUndo()));
            // The CanExecute lambdas follow the undo index, so Ctrl+Z/Ctrl+Y and any bound menu
            // items enable themselves when setUIState calls InvalidateRequerySuggested.
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Redo,
                (_, _) => DoRedo(), (_, e) => e.CanExecute = canRedo()));

            // Initialization waits for Loaded so that the list boxes and menu items exist and
            // MessageBox can use this window as owner.
            Loaded += OnLoaded;
        }

        // Initializes the editor from the selected chart count and its default wheel.
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _wheelChartCount = AppController.shared.numChartsSelected;
            // Clamps the app's selected chart count into 1..4; for example a count of 0 becomes 1
            // and 6 becomes 4.
            if (_wheelChartCount < 1) _wheelChartCount = 1;
            if (_wheelChartCount > 4) _wheelChartCount = 4;
            // Syncs the Uni/Bi/Tri/Quad menu checkmarks with the clamped count before the default
            // wheel for that count is opened.
            UpdateWheelTypeChecks();

            _metaDefinition = new ChartWheelMetaDefinition();
            openDefaultWheel();

            // The history is seeded with the freshly opened wheel as entry 0 before the lists and
            // preview are built, so the first render shows no unsaved changes.
            undoRedoInit();
            RebuildLists();
            renderChart();

            // A non-editable design is still shown; setUIState has already disabled the editing
            // controls, and the alert only explains why.
            if (!_metaDefinition.isEditable)
                showNotEditableAlert();
        }

        // The wheel definition being edited.
        public WheelDefinition wheelDefinition
        {
            // Reads and writes through the meta definition, so assigning a new WheelDefinition (on
            // load or undo) replaces what every list and the preview use.
            get => _metaDefinition.chartWheelDefinition;
            set => _metaDefinition.chartWheelDefinition = value;
        }

        // Re-renders the preview.
        public void invalidateAppearance()
        {
            renderChart();
        }

        private void openDefaultWheel()
        {
            var def = AppDefaults.shared;
            // Picks the user's default wheel file for the current chart count; any count outside
            // 1..4 falls back to the single-chart default.
            var fn = _wheelChartCount switch {
                1 => def.defWheelStyleUni,
                2 => def.defWheelStyleBi,
                3 => def.defWheelStyleTri,
                4 => def.defWheelStyleQuad,
                _ => def.defWheelStyleUni,
            };
            // The display name is taken from the same filename, so the title and the Open menu
            // checkmark match the loaded default.
            wheelDefinition = ChartWheels.shared.wheelDefinitionFromFilename(fn);
            _filenameNoExt = Path.GetFileNameWithoutExtension(fn);
        }

        // Hands the current wheel definition and calculated charts to the preview view.
        private void renderChart()
        {
            // NumCharts comes from the wheel design, which can ask for more charts than the app
            // has calculated.
            int numCharts = _metaDefinition.chartWheelDefinition.wheel.NumCharts;
            var calcs = new List<CalculatedChart>();
            foreach (var c in AppController.shared.calculatedCharts)
                if (c != null) calcs.Add(c);
            // Missing charts are filled with the first calculated chart so the preview can draw
            // every chart slot; for example one calculated chart and a three-chart wheel gives
            // [c0, c0, c0]. With no calculated charts the list stays empty.
            if (calcs.Count > 0)
            {
                while (calcs.Count < numCharts)
                    calcs.Add(calcs[0]);
            }
            // Charts are assigned before the wheel so the view has both when it next draws.
            _cwv.CalculatedCharts = calcs;
            _cwv.Wheel = _metaDefinition.chartWheelDefinition;

            // Highlight: selected circle in CirclesList and/or the ring selection.
            int selCircleIdx = CirclesList.SelectedIndex;
            // The circle list index maps straight to a circle number, because the list is built in
            // circleRadiusUnits order.
            _cwv.HighlightedCircleNums = selCircleIdx < 0 ? null : new[] { selCircleIdx };
            int selRingIdx = RingsList.SelectedIndex;
            if (selRingIdx >= 0 && selRingIdx < _metaDefinition.chartWheelRings.Count)
            {
                // The selected ring's inner and outer circles.
                var ring = _metaDefinition.chartWheelRings[selRingIdx];
                // Ring circles are found by radius value in circleRadiusUnits; a radius missing
                // from the list gives -1 for that slot.
                int outerSlot = _metaDefinition.circleRadiusUnits.IndexOf(ring.circleRadiusOuter);
                int innerSlot = _metaDefinition.circleRadiusUnits.IndexOf(ring.circleRadiusInner);
                _cwv.HighlightedRingCircleNums = new[] { innerSlot, outerSlot };
            }
            else
            {
                _cwv.HighlightedRingCircleNums = null;
            }

            // Every render also refreshes button states and the title, so each edit path only has
            // to call renderChart.
            setUIState();
            _cwv.InvalidateVisual();
        }

        // Rebuilds both list boxes from the live _metaDefinition.chartWheelRings.
        private void RebuildLists()
        {
            // Setting ItemsSource can clear the selection and raise SelectionChanged; the flag
            // makes both handlers return early while the lists are replaced.
            _suppressEvents = true;
            var ringItems = new List<string>();
            foreach (var ring in _metaDefinition.chartWheelRings)
            {
                ringItems.Add(ringTypeCaptionFromRing(ring));
            }
            RingsList.ItemsSource = ringItems;

            var csItems = new List<string>();
            var cru = _metaDefinition.circleRadiusUnits;
            // Captions show position and radius in thousandths; for example radius 800 at index 1
            // gives "2) 0.800".
            for (int i = 0; i < cru.Count; i++)
                csItems.Add($"{i+1}) {(cru[i]/1000.0).ToString("0.000")}");
            CirclesList.ItemsSource = csItems;
            _suppressEvents = false;
        }

        // Clears both list-box selections and the properties panel; suppresses events.
        private void ClearSelections()
        {
            // The suppression keeps the two SelectionChanged handlers from rebuilding the panel or
            // re-rendering for each reset; callers render afterward.
            _suppressEvents = true;
            RingsList.SelectedIndex = -1;
            CirclesList.SelectedIndex = -1;
            _suppressEvents = false;
            PropertyPanel.Children.Clear();
        }

        // Recomputes button enabled states and the window title from current state.
        private void setUIState()
        {
            // A non-editable design turns off every editing control below, whatever is selected.
            bool editable = _metaDefinition.isEditable;

            int ringIdx = RingsList.SelectedIndex;
            bool rinInOk = false, rinOutOk = false;
            if (ringIdx >= 0 && ringIdx < _metaDefinition.chartWheelRings.Count)
            {
                rinInOk  = _metaDefinition.canMoveRingIn(ringIdx);
                rinOutOk = _metaDefinition.canMoveRingOut(ringIdx);
            }
            RingInButton.IsEnabled  = rinInOk  && editable;
            RingOutButton.IsEnabled = rinOutOk && editable;
            AllRingsButton.IsEnabled = ringIdx >= 0 && editable;

            int circIdx = CirclesList.SelectedIndex;
            // Index 0 is the outermost circle, whose radius is fixed, so stepping needs a
            // selection below it; clearing the highlight only needs any selection.
            CircleUpButton.IsEnabled   = circIdx > 0 && editable;
            CircleDownButton.IsEnabled = circIdx > 0 && editable;
            CirclesOffButton.IsEnabled = circIdx >= 0 && editable;

            RingsList.IsEnabled   = editable;
            CirclesList.IsEnabled = editable;
            AddRingButton.IsEnabled = editable;

            // Rings of type Uncreated cannot be removed, matching the check in
            // RemoveRingButton_Click.
            bool canRemove = editable && ringIdx >= 0 && ringIdx < _metaDefinition.chartWheelRings.Count
                             && _metaDefinition.chartWheelRings[ringIdx].ringType != RingType.RingType_Uncreated;
            RemoveRingButton.IsEnabled = canRemove;

            // Save is enabled only when the undo index is past the loaded or saved snapshot.
            SaveMenuItem.IsEnabled = haveUnsavedChanges();
            // Makes WPF re-query the Undo/Redo CanExecute handlers now instead of waiting for the
            // next input event.
            CommandManager.InvalidateRequerySuggested();
            setTitle();
        }

        private void setTitle()
        {
            string title = "Wheel Editor";
            // For example a design named Classic in a two-chart wheel with edits gives "Wheel
            // Editor - Classic.wh2 - Unsaved"; "Not Editable" takes the place of "Unsaved".
            if (_filenameNoExt.Length > 0)
                title += $" - {_filenameNoExt}.wh{_wheelChartCount}";
            if (!_metaDefinition.isEditable)
                title += " - Not Editable";
            else if (haveUnsavedChanges())
                title += " - Unsaved";
            Title = title;
        }

        // Returns the display caption for a ring.
        private string ringTypeCaptionFromRing(ChartWheelRing ring)
        {
            // The caption is looked up by the ring type's numeric value, so ringTypeNames must
            // follow the enum's order.
            string s = ChartWheelRing.ringTypeNames[(int)ring.ringType];
            var rt = ring.ringType;
            // Single-chart ring types get no chart index suffix.
            bool singleChart = rt == RingType.RingType_ZodiacDial || (rt >= RingType.RingType_Aspects && rt <= RingType.RingType_LunarMansions);
            // The zodiac dial and the types from Aspects through LunarMansions in enum order are
            // shared by all charts; other rings in a multi-chart wheel get a 1-based suffix, so
            // chartIndex 1 shows " [Cht 2]".
            if (!singleChart && _wheelChartCount > 1)
                s += $" [Cht {ring.chartIndex + 1}]";
            return s;
        }

        //MARK: - Rings list selection

        private void RingsList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking an already selected ring deselects it; marking the event handled stops the
            // ListBox from selecting it again.
            if (ItemsControl.ContainerFromElement(RingsList, e.OriginalSource as DependencyObject) is ListBoxItem item && item.IsSelected)
            {
                item.IsSelected = false;
                e.Handled = true;
            }
        }

        private void RingsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes that the code itself makes while the suppression flag is
            // set.
            if (_suppressEvents) return;
            _suppressEvents = true;
            // Ring and circle selections exclude each other; the circle list is cleared under
            // suppression so its handler does not also clear the property panel.
            CirclesList.SelectedIndex = -1;
            _suppressEvents = false;

            int idx = RingsList.SelectedIndex;
            if (idx >= 0 && idx < _metaDefinition.chartWheelRings.Count)
            {
                var ring = _metaDefinition.chartWheelRings[idx];
                // The panel's rows come from the ring's editable properties, read in the context
                // of the whole wheel definition.
                BuildPropertyPanel(WheelProperty.propertiesForRing(ring, _metaDefinition.chartWheelDefinition));
            }
            else
            {
                PropertyPanel.Children.Clear();
            }
            renderChart();
        }

        //MARK: - Highlighted circles list

        private void CirclesList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Same click-to-deselect behaviour as the ring list.
            if (ItemsControl.ContainerFromElement(CirclesList, e.OriginalSource as DependencyObject) is ListBoxItem item && item.IsSelected)
            {
                item.IsSelected = false;
                e.Handled = true;
            }
        }

        private void CirclesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Mirrors the ring handler: the ring selection and its property panel are cleared
            // because a circle has no properties here.
            if (_suppressEvents) return;
            _suppressEvents = true;
            RingsList.SelectedIndex = -1;
            _suppressEvents = false;
            PropertyPanel.Children.Clear();

            int idx = CirclesList.SelectedIndex;
            if (idx >= 0)
            {
                var cru = _metaDefinition.circleRadiusUnits;
                int min, max;
                // The outermost circle is pinned at 1000. Any other circle must stay strictly
                // between its neighbours: for radii [1000, 800, 600] and index 1, max is 999 and
                // min is 601; the innermost circle's lower bound is 0.
                if (idx == 0) { min = 1000; max = 1000; }
                else
                {
                    max = cru[idx - 1] - 1;
                    min = 0;
                    if (idx < cru.Count - 1) min = cru[idx + 1] + 1;
                }
                _circleRadiusMin = min;
                _circleRadiusMax = max;
                // The radius is shown in raw units, unlike the thousandths in the list captions.
                CircleRadiusText.Text = cru[idx].ToString(CultureInfo.InvariantCulture);
            }
            else
                CircleRadiusText.Text = "—";

            renderChart();
        }

        //MARK: - Builds the WheelProperty row panel.

        private void BuildPropertyPanel(List<WheelProperty> properties)
        {
            // The panel is emptied first so a newly selected ring never shows rows from the
            // previous one.
            PropertyPanel.Children.Clear();
            foreach (var p in properties)
                PropertyPanel.Children.Add(BuildPropertyRow(p));
        }

        private FrameworkElement BuildPropertyRow(WheelProperty p)
        {
            // Each row is a two-column grid: a fixed 120-unit label column and a value editor
            // taking the rest of the width.
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 6), ToolTip = p.tooltip };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var label = new TextBlock { Text = p.name, VerticalAlignment = VerticalAlignment.Center };
            label.SetResourceReference(TextBlock.ForegroundProperty, "Theme.TextPrimary");
            Grid.SetColumn(label, 0);
            grid.Children.Add(label);

            // Control for the ValueType.
            UIElement control = p.type switch {
                WheelPropertyType.Boolean => BuildBoolControl(p),
                WheelPropertyType.Enum    => BuildEnumControl(p),
                _                         => BuildNumberControl(p),
            };
            // Any editor returned as a FrameworkElement is placed in the second column; the
            // builders here all return such elements.
            if (control is FrameworkElement fe)
                Grid.SetColumn(fe, 1);
            grid.Children.Add(control);

            return grid;
        }

        private UIElement BuildBoolControl(WheelProperty p)
        {
            // The initial state is set before the handlers are attached, so building the row does
            // not commit a change or add an undo entry.
            var cb = new CheckBox { IsChecked = p.boolValue, VerticalAlignment = VerticalAlignment.Center };
            cb.Checked += (_, _) => CommitProperty(p, 1.0);
            cb.Unchecked += (_, _) => CommitProperty(p, 0.0);
            return cb;
        }

        private UIElement BuildEnumControl(WheelProperty p)
        {
            var combo = new ComboBox { Height = 22, VerticalContentAlignment = VerticalAlignment.Center };
            if (p.enumNames != null)
                combo.ItemsSource = p.enumNames;
            // The selection is set before SelectionChanged is attached, so building the combo box
            // does not commit; a cleared selection (-1) is ignored.
            combo.SelectedIndex = p.intValue;
            combo.SelectionChanged += (_, _) => {
                if (combo.SelectedIndex >= 0)
                    CommitProperty(p, combo.SelectedIndex);
            };
            return combo;
        }

        // Number editor: a text box followed by [–] and [+] step buttons.
        private UIElement BuildNumberControl(WheelProperty p)
        {
            // Only Float properties are edited as decimals; every other non-Boolean, non-Enum type
            // is treated as an integer.
            bool isFloat = p.type == WheelPropertyType.Float;
            var row = new DockPanel { LastChildFill = false };
            row.HorizontalAlignment = HorizontalAlignment.Left;

            var box = new TextBox {
                Width = 64, Height = 22,
                VerticalContentAlignment = VerticalAlignment.Center,
                Text = isFloat ? p.floatValue.ToString("0.00", CultureInfo.InvariantCulture)
                               : p.intValue.ToString(CultureInfo.InvariantCulture),
            };
            // Validates the typed text and commits it, run on focus loss or Enter. Text that does
            // not parse or falls outside [minValue, maxValue] turns red and leaves the property
            // unchanged.
            void commit() {
                string raw = box.Text.Trim();
                bool parsed = isFloat
                    ? double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var _)
                    : int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var _);
                double v = 0;
                if (parsed)
                    v = isFloat ? double.Parse(raw, CultureInfo.InvariantCulture) : int.Parse(raw, CultureInfo.InvariantCulture);
                // A rejected value keeps the red text in the box, so the user sees which entry was
                // refused.
                if (!parsed || v < p.minValue || v > p.maxValue) {
                    box.Foreground = System.Windows.Media.Brushes.Red;
                    return;
                }
                box.SetResourceReference(Control.ForegroundProperty, "Theme.TextPrimary");
                CommitProperty(p, v);
                // The box is rewritten from the property after the commit, so it shows the stored
                // value in canonical form; for example "0.5" becomes "0.50".
                box.Text = isFloat ? p.floatValue.ToString("0.00", CultureInfo.InvariantCulture)
                                   : p.intValue.ToString(CultureInfo.InvariantCulture);
            }
            box.LostFocus += (_, _) => commit();
            box.KeyDown += (_, ke) => { if (ke.Key == Key.Enter) { commit(); ke.Handled = true; } };

            // Steps the stored value by one unit (integers) or 0.01 (floats), clamped to the
            // property range, then commits; for example 0.995 stepped up with max 1.0 becomes 1.0.
            void stepby(int dir) {
                double cur = isFloat ? p.floatValue : p.intValue;
                double stepSize = isFloat ? kFloatStep : 1f;
                double v = cur + (dir * stepSize);
                // Clamping instead of rejecting means pressing a button at a limit re-commits the
                // limit value.
                if (v < p.minValue) v = p.minValue;
                if (v > p.maxValue) v = p.maxValue;
                box.SetResourceReference(Control.ForegroundProperty, "Theme.TextPrimary");
                CommitProperty(p, v);
                box.Text = isFloat ? p.floatValue.ToString("0.00", CultureInfo.InvariantCulture)
                                   : p.intValue.ToString(CultureInfo.InvariantCulture);
            }

            var minus = new Button { Content = "–", Width = 24, Height = 22, MinWidth = 0, Padding = new Thickness(0), Margin = new Thickness(4,0,0,0) };
            minus.Click += (_, _) => stepby(-1);

            var plus = new Button { Content = "+", Width = 24, Height = 22, MinWidth = 0, Padding = new Thickness(0), Margin = new Thickness(2,0,0,0) };
            plus.Click += (_, _) => stepby(+1);

            // All three children dock left in insertion order, giving text box, minus, plus from
            // left to right; LastChildFill is off so the plus button keeps its 24-unit width.
            DockPanel.SetDock(box, Dock.Left);
            DockPanel.SetDock(minus, Dock.Left);
            DockPanel.SetDock(plus, Dock.Left);
            row.Children.Add(box);
            row.Children.Add(minus);
            row.Children.Add(plus);
            return row;
        }

        // Commits a property value change back into the ring, regenerates
        // rings if needed, and records undo state.
        private void CommitProperty(WheelProperty p, double newValue)
        {
            p.value = newValue;
            // Some properties change ring geometry; regenerating before the snapshot makes the
            // undo entry hold the regenerated layout.
            if (p.needsRingRegeneration)
                _metaDefinition.generateFromRings();
            // Every committed value, including a step that clamps to the same value, adds a
            // history entry and drops any redo entries.
            undoRedoAddCurrentState();
            renderChart();
        }

        //MARK: - Add Ring

        private void AddRingButton_Click(object sender, RoutedEventArgs e)
        {
            // The menu is rebuilt on every click so it reflects the rings present now; each item
            // captures its own type and chart index.
            var menu = new ContextMenu();
            foreach (var item in AddableRingTypes())
            {
                var mi = new MenuItem { Header = item.caption };
                var rt = item.ringType;
                var ci = item.chartIndex;
                mi.Click += (_, _) => addRingType(rt, ci);
                menu.Items.Add(mi);
            }
            // A disabled placeholder keeps the popup from opening empty.
            if (menu.Items.Count == 0)
                menu.Items.Add(new MenuItem { Header = "None available", IsEnabled = false });

            menu.PlacementTarget = AddRingButton;
            menu.IsOpen = true;
        }

        // Returns the list of (ring type, chart index, caption) for addable rings.
        private List<(RingType ringType, int chartIndex, string caption)> AddableRingTypes()
        {
            var result = new List<(RingType, int, string)>();
            // A non-editable design offers nothing to add.
            if (!_metaDefinition.isEditable) return result;

            int rCount = 0;
            foreach (var r in _metaDefinition.chartWheelRings)
                if (r.ringType == RingType.RingType_ZodiacDial || (r.ringType >= RingType.RingType_Aspects && r.ringType <= RingType.RingType_LunarMansions)) rCount++;
            // Counts rings shared by all charts (zodiac dial, Aspects through LunarMansions); once
            // there are four or more, no ring of any type is offered.
            bool atChartLimit = rCount >= 4;

            // Tries ring types 0 through 11 by numeric value; shared types are tried once, as
            // chart 0, and others once per chart.
            for (int t = 0; t < 12; t++)
            {
                var rt = (RingType)t;
                int numChartCount = _wheelChartCount;
                if (rt == RingType.RingType_ZodiacDial || (rt >= RingType.RingType_Aspects && rt <= RingType.RingType_LunarMansions)) numChartCount = 1;
                for (int numChart = 0; numChart < numChartCount; numChart++)
                {
                    bool canAdd = !atChartLimit;
                    if (canAdd)
                    {
                        int zr = 0;
                        foreach (var r in _metaDefinition.chartWheelRings)
                        {
                            // Zodiac dials follow their own rule: none may be added if an existing
                            // dial shows both tropical and sidereal, one more may be added beside
                            // a single dial, and two existing dials block further ones. The
                            // continue skips the same-type check for the first dial found.
                            if (r.ringType == RingType.RingType_ZodiacDial && rt == RingType.RingType_ZodiacDial)
                            {
                                if (((ChartWheelRingZodiac)r).zodiacRingOptions.DefaultTropicalSidereal == TZodiacRingType.zrTropicalAndSidereal)
                                {
                                    canAdd = false;
                                    break;
                                }
                                zr++;
                                if (zr < 2) continue;
                                canAdd = false;
                                break;
                            }
                            // Any other type is blocked once a ring of that type exists for the
                            // same chart index.
                            if (r.ringType == rt && r.chartIndex == numChart)
                            {
                                canAdd = false;
                                break;
                            }
                        }
                    }
                    if (canAdd)
                    {
                        // A throwaway ring is built only to reuse the caption logic, so the menu
                        // text matches the ring list.
                        var tmp = new ChartWheelRing { ringType = rt, chartIndex = numChart };
                        result.Add((rt, numChart, ringTypeCaptionFromRing(tmp)));
                    }
                }
            }
            return result;
        }

        private void addRingType(RingType ringType, int chartIndex)
        {
            // Each type picks its ring class and placement: house cusp lines use the min/max
            // house-line circles, cusp annotations and the default zodiac-style rings go
            // outermost, house numbers go innermost, and aspects use the aspectarian placement.
            switch (ringType)
            {
                case RingType.RingType_HouseCuspLines:
                {
                    var ring = new ChartWheelRing { ringType = ringType, chartIndex = chartIndex };
                    _metaDefinition.addRingWithMinMaxHouseLinesCircles(ring);
                    break;
                }
                case RingType.RingType_HouseCuspAnnotation:
                {
                    var ring = new ChartWheelRing { ringType = ringType, chartIndex = chartIndex };
                    if (!_metaDefinition.addRingAsOutermost(ring)) ShowNoSpaceMessage();
                    break;
                }
                case RingType.RingType_HouseNumbers:
                {
                    var ring = new ChartWheelRingHouseNums { chartIndex = chartIndex };
                    if (!_metaDefinition.addRingAsInnermost(ring)) ShowNoSpaceMessage();
                    break;
                }
                case RingType.RingType_Aspects:
                {
                    var ring = new ChartWheelRing { ringType = ringType, chartIndex = chartIndex };
                    _metaDefinition.addRingAspectarian(ring);
                    break;
                }
                case RingType.RingType_Uncreated:
                    break;
                default:
                {
                    var ring = new ChartWheelRingZodiac { ringType = ringType, chartIndex = chartIndex };
                    if (!_metaDefinition.addRingAsOutermost(ring)) ShowNoSpaceMessage();
                    break;
                }
            }
            // All cases share this refresh: selections are cleared because list indices shift
            // after an insert, then the lists, history and preview are rebuilt.
            ClearSelections();
            RebuildLists();
            undoRedoAddCurrentState();
            renderChart();
        }

        private void ShowNoSpaceMessage()
        {
            MessageBox.Show(this,
                "There is not enough space inside the innermost circle of this wheel design to add this ring.\n\nYou can try again after making more space available.",
                "Unable To Add Ring", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void RemoveRingButton_Click(object sender, RoutedEventArgs e)
        {
            int idx = RingsList.SelectedIndex;
            if (idx < 0 || idx >= _metaDefinition.chartWheelRings.Count) return;
            // Uncreated rings cannot be removed; this repeats the guard that disables the button.
            if (_metaDefinition.chartWheelRings[idx].ringType == RingType.RingType_Uncreated) return;
            // Selections are cleared after removal because the ring and circle indices may now
            // point at different entries.
            _metaDefinition.removeRingAtIndex(idx);
            ClearSelections();
            RebuildLists();
            undoRedoAddCurrentState();
            renderChart();
        }

        //MARK: - Ring move in/out

        private void RingInButton_Click(object sender, RoutedEventArgs e) => MoveRing(true);
        private void RingOutButton_Click(object sender, RoutedEventArgs e) => MoveRing(false);

        private void MoveRing(bool inward)
        {
            int idx = RingsList.SelectedIndex;
            if (idx < 0 || idx >= _metaDefinition.chartWheelRings.Count) return;
            var ring = _metaDefinition.chartWheelRings[idx];
            // The move methods return false when the ring cannot move that way, and then nothing
            // is recorded or redrawn.
            bool moved = inward ? _metaDefinition.moveRingIn(idx) : _metaDefinition.moveRingOut(idx);
            if (!moved) return;
            undoRedoAddCurrentState();
            // The snapshot comes first, then the lists are rebuilt to show the new order.
            RebuildLists();
            // Re-select the moved ring by searching.
            int newIdx = _metaDefinition.chartWheelRings.IndexOf(ring);
            // If the same ring object is no longer in the list, the first ring with the same type
            // and chart index is selected instead; if none matches, newIdx stays -1 and nothing is
            // selected.
            if (newIdx < 0)
            {
                for (int i = 0; i < _metaDefinition.chartWheelRings.Count; i++)
                {
                    var r = _metaDefinition.chartWheelRings[i];
                    if (r.ringType == ring.ringType && r.chartIndex == ring.chartIndex)
                    { newIdx = i; break; }
                }
            }
            // Selection is set under suppression so the property panel built for this ring is kept
            // and not rebuilt.
            _suppressEvents = true;
            RingsList.SelectedIndex = newIdx;
            _suppressEvents = false;
            renderChart();
        }

        //MARK: - Circle step up/down

        private void CircleUpButton_Click(object sender, RoutedEventArgs e) => StepCircleRadius(kCircleRadiusStep);
        private void CircleDownButton_Click(object sender, RoutedEventArgs e) => StepCircleRadius(-kCircleRadiusStep);

        private void StepCircleRadius(int delta)
        {
            int idx = CirclesList.SelectedIndex;
            // Index 0 is the fixed outer circle and -1 is no selection; neither can be stepped.
            if (idx <= 0) return;
            // Steps by 5 units and clamps to the bounds saved at selection; for radii [1000, 800,
            // 600] at index 1, up gives 805 and repeated steps stop at 999.
            int r = _metaDefinition.circleRadiusUnits[idx] + delta;
            if (r < _circleRadiusMin) r = _circleRadiusMin;
            if (r > _circleRadiusMax) r = _circleRadiusMax;

            // The circle is updated, the radius units are written into the wheel definition, then
            // rings are regenerated, in that order, before the snapshot is taken.
            _metaDefinition.updateCircle(idx, r);
            _metaDefinition.applyCircleRadiusUnitsToWheelDefinition();
            _metaDefinition.generateFromRings();

            undoRedoAddCurrentState();
            RebuildLists();
            // Reselecting under suppression skips CirclesList_SelectionChanged, which is why the
            // bounds and radius text are recomputed by hand below.
            _suppressEvents = true;
            CirclesList.SelectedIndex = idx;
            _suppressEvents = false;

            // Same neighbour rule as at selection time, using the radii after the step.
            _circleRadiusMax = idx > 0 ? _metaDefinition.circleRadiusUnits[idx - 1] - 1 : 1000;
            _circleRadiusMin = idx < _metaDefinition.circleRadiusUnits.Count - 1 ? _metaDefinition.circleRadiusUnits[idx + 1] + 1 : 0;
            CircleRadiusText.Text = _metaDefinition.circleRadiusUnits[idx].ToString(CultureInfo.InvariantCulture);
            renderChart();
        }

        private void CirclesOffButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the circle highlight is cleared; the ring selection and property panel are left
            // as they are.
            _suppressEvents = true;
            CirclesList.SelectedIndex = -1;
            _suppressEvents = false;
            CircleRadiusText.Text = "—";
            renderChart();
        }

        private void AllRingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears the ring selection and its properties panel.
            _suppressEvents = true;
            // Deselecting the ring removes its highlight, so the preview shows the whole wheel
            // without emphasis.
            RingsList.SelectedIndex = -1;
            _suppressEvents = false;
            PropertyPanel.Children.Clear();
            renderChart();
        }

        //MARK: - Menus: Open/Save/Wheel Type

        private void OpenMenu_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // The submenu is rebuilt each time it opens, listing only wheel files for the current
            // chart count.
            OpenMenu.Items.Clear();
            var filenames = ChartWheels.shared.wheelFilenamesOfType(WheelType.WheelType_Wheel, _wheelChartCount);
            if (filenames.Count == 0)
            {
                OpenMenu.Items.Add(new MenuItem { Header = "(none)", IsEnabled = false });
                return;
            }
            foreach (var fn in filenames)
            {
                string f = fn;
                var mi = new MenuItem { Header = f, IsCheckable = true };
                // The open design is checked by name without extension, ignoring case.
                mi.IsChecked = string.Equals(Path.GetFileNameWithoutExtension(f), _filenameNoExt, StringComparison.OrdinalIgnoreCase);
                mi.Click += (_, _) => LoadWheel(f);
                OpenMenu.Items.Add(mi);
            }
        }

        private void LoadWheel(string filename)
        {
            // Cancel or a failed save during the prompt leaves the current design open.
            if (!PromptToSaveProceed()) return;
            wheelDefinition = ChartWheels.shared.wheelDefinitionFromFilename(filename);
            _filenameNoExt = Path.GetFileNameWithoutExtension(filename);
            // A loaded file starts a new history, so it opens with no unsaved changes.
            undoRedoInit();
            ClearSelections();
            RebuildLists();
            renderChart();

            if (!_metaDefinition.isEditable)
                showNotEditableAlert();
        }

        private void WheelTypeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The menu item's Tag holds the chart count as text; a missing or non-numeric Tag
            // changes nothing. Every early exit re-syncs the checkmarks with _wheelChartCount.
            if (sender is not MenuItem mi || mi.Tag is not string str || !int.TryParse(str, out int newCount))
            { UpdateWheelTypeChecks(); return; }

            // Choosing the current type keeps the open design and its history.
            if (newCount == _wheelChartCount) { UpdateWheelTypeChecks(); return; }

            if (!PromptToSaveProceed()) { UpdateWheelTypeChecks(); return; }

            _wheelChartCount = newCount;
            // Switching type opens that count's default wheel and resets the history, discarding
            // the previous design unless it was saved in the prompt.
            openDefaultWheel();
            undoRedoInit();
            ClearSelections();
            RebuildLists();
            UpdateWheelTypeChecks();
            renderChart();
        }

        private void UpdateWheelTypeChecks()
        {
            WheelTypeUni.IsChecked = (_wheelChartCount == 1);
            WheelTypeBi.IsChecked = (_wheelChartCount == 2);
            WheelTypeTri.IsChecked = (_wheelChartCount == 3);
            WheelTypeQuad.IsChecked = (_wheelChartCount == 4);
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Without a file name there is nowhere to save, so the Save As dialog is used.
            if (_filenameNoExt.Length == 0)
            {
                SaveAsButton_Click(sender, e);
                return;
            }
            // The extension comes from the current chart count, so a design always saves as .wh1
            // to .wh4 in the designs folder.
            string outFile = $"{_filenameNoExt}.wh{_wheelChartCount}";
            string outPath = Path.Combine(SettingsPaths.WheelDesignsFolder, outFile);

            // After writing, the shared wheel list is reloaded so menus and other views see the
            // file.
            _metaDefinition.chartWheelDefinition.WriteToFile(outPath);
            ChartWheels.shared.reloadChartWheels(true);
            // Resetting the history makes the saved state entry 0, which clears the Unsaved title
            // and disables Save.
            undoRedoInit();
            setUIState();
        }

        private void SaveAsButton_Click(object sender, RoutedEventArgs e)
        {
            string fileExt = $"wh{_wheelChartCount}";
            var dlg = new SaveFileDialog
            {
                Title = "File to Save As",
                InitialDirectory = SettingsPaths.WheelDesignsFolder,
                FileName = _filenameNoExt + "." + fileExt,
                Filter = "RalreVia wheel (*." + fileExt + ")|*." + fileExt,
                DefaultExt = fileExt,
                AddExtension = true
            };
            // Closing the dialog without choosing leaves the design and its history untouched, so
            // unsaved changes remain.
            if (dlg.ShowDialog(this) != true) return;

            string folder = Path.GetDirectoryName(dlg.FileName) ?? "";
            // The chosen directory must equal the designs folder, ignoring case and a trailing
            // separator; any other folder is refused and nothing is written.
            if (!string.Equals(folder, SettingsPaths.WheelDesignsFolder.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "Wheel files can only be saved into the app's Wheel Designs folder.", "Unable to Save", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The chosen name becomes the design's name for later Save calls and the title.
            _metaDefinition.chartWheelDefinition.WriteToFile(dlg.FileName);
            _filenameNoExt = Path.GetFileNameWithoutExtension(dlg.FileName);
            ChartWheels.shared.reloadChartWheels(true);
            undoRedoInit();
            setUIState();
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // Any wheel type can be picked for deletion, not only the current chart count.
            var dlg = new OpenFileDialog
            {
                Title = "File to Delete",
                InitialDirectory = SettingsPaths.WheelDesignsFolder,
                Filter = "RalreVia wheel (*.wh1;*.wh2;*.wh3;*.wh4)|*.wh1;*.wh2;*.wh3;*.wh4",
                CheckFileExists = true,
            };
            if (dlg.ShowDialog(this) != true) return;

            string path = dlg.FileName;
            string filename = Path.GetFileName(path);
            string folder = Path.GetDirectoryName(path) ?? "";
            // Same folder rule as Save As: only files directly in the designs folder can be
            // deleted.
            if (!string.Equals(folder, SettingsPaths.WheelDesignsFolder.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "Wheel files can only be deleted from the app's Wheel Designs folder.", "Unable to Delete", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Files still selected as a default wheel style are refused so the defaults keep
            // resolving.
            if (!ChartWheels.shared.fileMayBeDeletedFromUserFolder(filename))
            {
                MessageBox.Show(this,
                    "This wheel style is in use as a default style.\n\nTo delete it you must first ensure that it is no longer selected as a default wheel style.",
                    "Unable to Delete", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Errors from File.Delete are shown to the user; the open design and its history are
            // left as they are.
            try
            {
                File.Delete(path);
                ChartWheels.shared.reloadChartWheels(true);
                setUIState();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Unable to Delete", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        //MARK: - Undo/Redo

        private void undoRedoInit()
        {
            // Starting at -1 makes the snapshot added next land at index 0, the baseline that
            // counts as saved.
            _undoRedoIndex = -1;
            _undoRedoWheelDefinitions.Clear();
            undoRedoAddCurrentState();
            setUIState();
        }

        private void undoRedoAddCurrentState()
        {
            // Drops any redo entries beyond the new position before appending; for example with
            // [A, B, C] at index 1, a new edit D leaves [A, B, D] at index 2.
            _undoRedoIndex++;
            while (_undoRedoWheelDefinitions.Count > _undoRedoIndex)
                _undoRedoWheelDefinitions.RemoveAt(_undoRedoWheelDefinitions.Count - 1);
            // A clone is stored so later edits to the live definition do not change this entry.
            _undoRedoWheelDefinitions.Add(_metaDefinition.chartWheelDefinition.Clone());
            _undoRedoIndex = _undoRedoWheelDefinitions.Count - 1;
        }

        private bool canUndo() => _undoRedoIndex > 0;
        private bool canRedo() => _undoRedoIndex < _undoRedoWheelDefinitions.Count - 1;
        /// <summary>
        /// Unsaved means past the baseline, so undoing back to index 0 also counts as saved.
        /// </summary>
        private bool haveUnsavedChanges() => _undoRedoIndex > 0;

        private void DoUndo()
        {
            if (!canUndo()) return;
            ClearSelections();
            // Selections are cleared first because the restored design may have different rings
            // and circles.
            _undoRedoIndex--;
            // The stored snapshot itself becomes the live definition, then the lists and preview
            // are rebuilt from it.
            wheelDefinition = _undoRedoWheelDefinitions[_undoRedoIndex];
            RebuildLists();
            renderChart();
        }

        private void DoRedo()
        {
            if (!canRedo()) return;
            ClearSelections();
            _undoRedoIndex++;
            wheelDefinition = _undoRedoWheelDefinitions[_undoRedoIndex];
            RebuildLists();
            renderChart();
        }

        /// <summary>
        /// Shown after loading a design whose meta definition reports it cannot be edited.
        /// </summary>
        private void showNotEditableAlert()
        {
            MessageBox.Show(this,
                "This wheel design was created externally, and has a layout which is too complex to be edited here.\n\nIt may be previewed here, but the editing options are disabled.\n\nTo make your own design changes, please open a different wheel design file to use as your starting point.",
                "Wheel Design Not Editable", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Only asks when the history is past the baseline; otherwise the window closes at
            // once.
            if (!haveUnsavedChanges()) return;
            var result = MessageBox.Show(this,
                "There are unsaved changes to this wheel design.\n\nDo you want to save them?",
                "Save Changes?", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            // Yes cancels this close and opens Save As, so the user closes again after saving; No
            // resets the history so the close goes ahead; Cancel keeps the window open.
            if (result == MessageBoxResult.Yes) { e.Cancel = true; SaveAsButton_Click(this, new RoutedEventArgs()); }
            else if (result == MessageBoxResult.Cancel) { e.Cancel = true; }
            else undoRedoInit();
        }

        private bool PromptToSaveProceed()
        {
            // Returns whether the caller may replace the current design; with no unsaved changes
            // it proceeds without asking.
            if (!haveUnsavedChanges()) return true;
            var result = MessageBox.Show(this,
                "There are unsaved changes to this wheel design.\n\nDo you want to save them?",
                "Save Changes?", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            // After Yes, proceeds only if Save As went through and reset the history; a cancelled
            // dialog or a refused folder leaves changes unsaved and returns false.
            if (result == MessageBoxResult.Yes) { SaveAsButton_Click(this, new RoutedEventArgs()); return !haveUnsavedChanges(); }
            if (result == MessageBoxResult.No) return true;
            return false;
        }
    }
}
