/*
 * Runs a WPF window for viewing and editing interpretation texts, each addressed by a key plus up
 * to three item indices. A selection can come from the key combo box, the three item combo boxes
 * or the outline tree. Each path writes the shared fields _interpsKey and _item1Index to
 * _item3Index, refreshes the other controls and then calls showCurrentText, while
 * _updatingControls stops those programmatic changes from re-entering the handlers. Typed text
 * goes straight into the InterpsWithUserEdits store through saveCurrentText. The store is flushed
 * to disk before any switch of key, item or interpretation set, on focus loss and on close. The
 * File menu is rebuilt on each opening and lists the built-in sets, an open-file dialog and a
 * recently used list kept by MRUInterpretations.
 */
using RalreVia.Common.ChartInterps;
using RalreVia.Common.Settings;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using System.Linq;
using System.Collections.Generic;
using Application = System.Windows.Application;
using Window = System.Windows.Window;
using Control = System.Windows.Controls.Control;
using MenuItem = System.Windows.Controls.MenuItem;
using Visibility = System.Windows.Visibility;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

#nullable enable

namespace RalreVia.App.Windows
{
    public partial class InterpsEditorController : Window
    {
        /// <summary>
        /// Node of the outline tree. IndexArray is the path from the key down: [key], [key, i1],
        /// [key, i1, i2] or [key, i1, i2, i3], with the key stored as its enum value.
        /// </summary>
        private sealed class InterpsEditorOutlineItem
        {
            public InterpsEditorOutlineItem(string title, IReadOnlyList<int> indexArray)
            {
                Title = title;
                // ToList makes a new list, so the node does not share the caller's array.
                IndexArray = indexArray.ToList();
            }

            public string Title { get; }
            public List<InterpsEditorOutlineItem> Children { get; } = new();
            public List<int> IndexArray { get; }
        }

        /// <summary>
        /// Entry placed in a combo box so that a selection yields its stored Value rather than only
        /// a position in the list.
        /// </summary>
        private sealed class ComboItem<T>
        {
            public ComboItem(string title, T value)
            {
                Title = title;
                Value = value;
            }

            public string Title { get; }
            public T Value { get; }
        }

        /// <summary>
        /// The menu casts 0 through 8 to InterpsType and also uses them to index InterpsTypeName,
        /// so both must have at least this many entries.
        /// </summary>
        private const int BuiltInInterpsTypeCount = 9;

        /// <summary>
        /// The brush is frozen once and held in a static field, so every window instance reuses the
        /// same unmodifiable brush.
        /// </summary>
        private static System.Windows.Media.Brush CreateUserEditBrush()
        {
            var brush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x0A, 0x84, 0xFF));
            brush.Freeze();
            return brush;
        }

        private static readonly System.Windows.Media.Brush _userEditBrush = CreateUserEditBrush();

        /// <summary>
        /// Holds both the original and the user-edited texts for the current interpretation set;
        /// every load, display and save goes through it.
        /// </summary>
        private readonly InterpsWithUserEdits _interpsWithEdits;
        private readonly MRUInterpretations _mruExternalInterps;

        /// <summary>
        /// Current selection. The item indices are zero-based popup positions and are converted to
        /// one-based ordinals by SelectionOrdinal before they reach the store.
        /// </summary>
        private TInterpKey300 _interpsKey;
        private int _item1Index;
        private int _item2Index;
        private int _item3Index;

        /// <summary>
        /// The root is never shown; its Children become the top-level tree items, one per key that
        /// has text.
        /// </summary>
        private InterpsEditorOutlineItem _outlineData = new("root", Array.Empty<int>());
        /// <summary>
        /// Maps each outline node to the tree item built for it. CreateTreeViewItem fills it and
        /// reloadOutline clears it; it lets a popup selection find the matching tree item.
        /// </summary>
        private readonly Dictionary<InterpsEditorOutlineItem, System.Windows.Controls.TreeViewItem> _outlineItems = new();
        private System.Windows.Controls.TreeViewItem? _selectedOutlineTreeItem;

        /// <summary>
        /// Set by the toggle menu item and reset to false whenever the selection changes.
        /// </summary>
        private bool _displayingOriginalText;
        /// <summary>
        /// True while code changes combo or tree selections, so the selection handlers ignore the
        /// events this raises.
        /// </summary>
        private bool _updatingControls;
        /// <summary>
        /// True while code writes TextInterps.Text, so ControlTextDidChange does not store that
        /// text as a user edit.
        /// </summary>
        private bool _showingText;

        /// <summary>
        /// Passing null makes the main constructor build a store with the default built-in and user
        /// directories.
        /// </summary>
        public InterpsEditorController() : this((InterpsWithUserEdits)null) { }

        public InterpsEditorController(InterpsType interpsType) : this(CreateInterpsWithUserEdits(interpsType))
        {
        }

        /// <summary>
        /// The window size is read from and written back to the interpsEditor width and height
        /// settings. Filling the controls waits for the Loaded handler.
        /// </summary>
        public InterpsEditorController(InterpsWithUserEdits? interps)
        {
            InitializeComponent();
            WindowSizePersistence.Attach(
                this,
                d => d.interpsEditorWindowWidth,
                d => d.interpsEditorWindowHeight,
                (d, width, height) =>
                {
                    d.interpsEditorWindowWidth = width;
                    d.interpsEditorWindowHeight = height;
                });
            if (interps is not null)
            {
                _interpsWithEdits = interps;
            }
            else
            {
                // User edits live in an "Interpretations" folder under the settings root; built-in
                // files are read from the application base directory.
                var userDir = Path.Combine(
                    SettingsPaths.Root,
                    "Interpretations");
                _interpsWithEdits = new InterpsWithUserEdits(AppContext.BaseDirectory, userDir);
            }

            _mruExternalInterps = new MRUInterpretations();

            Loaded += InterpsEditorController_Loaded;
            Closing += InterpsEditorController_Closing;
        }

        /// <summary>
        /// Uses the same directories as the constructor but sets the interpretation type before the
        /// window uses the store.
        /// </summary>
        private static InterpsWithUserEdits CreateInterpsWithUserEdits(InterpsType interpsType)
        {
            var userDir = Path.Combine(
                SettingsPaths.Root,
                "Interpretations");
            var interps = new InterpsWithUserEdits(AppContext.BaseDirectory, userDir);
            interps.interpsType = interpsType;
            return interps;
        }

        /// <summary>
        /// The order matters. The key combo must be filled before FirstAvailableInterpsKey reads
        /// it, and the outline data must exist before reloadOutline builds tree items. Selecting
        /// the first tree item afterwards runs ApplyOutlineSelection, which descends to the first
        /// leaf and replaces the selection that setInterpsKey made.
        /// </summary>
        private void InterpsEditorController_Loaded(object sender, RoutedEventArgs e)
        {
            setupInterpsKeyItems();
            _interpsKey = FirstAvailableInterpsKey();
            setupOutlineData();
            reloadOutline();
            setInterpsKey(_interpsKey);

            if (OutlineView.Items.Count > 0 && OutlineView.Items[0] is System.Windows.Controls.TreeViewItem firstItem)
            {
                SelectTreeViewItem(firstItem);
            }

            setTitle();
            BuildSettingsMenu(MenuFile);
        }

        /// <summary>
        /// Flushes any pending edits; closing is never cancelled.
        /// </summary>
        private void InterpsEditorController_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_interpsWithEdits.userEditsNotSavedToFile)
            {
                _interpsWithEdits.saveUserEditsToFileIfNecessary();
            }
        }

        /// <summary>
        /// External sets show their file name. Built-in sets index InterpsTypeName by the enum
        /// value and append " Interpretations".
        /// </summary>
        private void setTitle()
        {
            if (_interpsWithEdits.interpsType == InterpsType.InterpsType_External)
            {
                Title = _interpsWithEdits.fileName;
            }
            else
            {
                Title = Interps.InterpsTypeName[(int)_interpsWithEdits.interpsType] + " Interpretations";
            }
        }

        /// <summary>
        /// Lists only the keys that have text in the current set. The flag keeps the Clear and Add
        /// calls from firing applyInterpsKeyPopupSelection.
        /// </summary>
        private void setupInterpsKeyItems()
        {
            _updatingControls = true;
            try
            {
                PopupInterpsKey.Items.Clear();
                for (int i = (int)TInterpKey300.TInterpKey_First; i <= (int)TInterpKey300.TInterpKey_Last; i++)
                {
                    var key = (TInterpKey300)i;
                    if (_interpsWithEdits.hasInterpsTextOfType(key))
                    {
                        PopupInterpsKey.Items.Add(new ComboItem<TInterpKey300>(
                            Interps.InterpsKeyName[i],
                            key));
                    }
                }
            }
            finally
            {
                _updatingControls = false;
            }
        }

        /// <summary>
        /// Returns TInterpKey_First when no key has text, for example with an empty external file.
        /// </summary>
        private TInterpKey300 FirstAvailableInterpsKey()
        {
            if (PopupInterpsKey.Items.Count > 0 &&
                PopupInterpsKey.Items[0] is ComboItem<TInterpKey300> combo)
            {
                return combo.Value;
            }

            return TInterpKey300.TInterpKey_First;
        }

        /// <summary>
        /// Builds the tree for the current set. A key whose count1 is 1 or less stays a leaf.
        /// Otherwise the counts only decide whether a deeper level exists, and the number of
        /// children comes from the name lists. Each level's names depend only on the key and level,
        /// so every item1 node gets the same level-two children. For example, key 5 with three
        /// level-one names and two level-two names yields nodes [5,0] through [5,2], each with
        /// [5,i1,0] and [5,i1,1]: ten nodes in all.
        /// </summary>
        private void setupOutlineData()
        {
            _outlineData = new InterpsEditorOutlineItem("root", Array.Empty<int>());
            for (int i = (int)TInterpKey300.TInterpKey_First; i <= (int)TInterpKey300.TInterpKey_Last; i++)
            {
                var key = (TInterpKey300)i;
                if (!_interpsWithEdits.hasInterpsTextOfType(key))
                {
                    continue;
                }

                var keyItem = new InterpsEditorOutlineItem(
                    Interps.InterpsKeyName[i],
                    new[] { i });
                _outlineData.Children.Add(keyItem);

                _interpsWithEdits.getCountsForKey(key, out int count1, out int count2, out int count3);

                if (count1 <= 1)
                {
                    continue;
                }

                var names1 = ChartInterps.interpItemNamesForKey(key, 0, _interpsWithEdits);
                for (int i1 = 0; i1 < names1.Count; i1++)
                {
                    var item1 = new InterpsEditorOutlineItem(names1[i1], new[] { i, i1 });
                    keyItem.Children.Add(item1);

                    if (count2 <= 0)
                    {
                        continue;
                    }

                    var names2 = ChartInterps.interpItemNamesForKey(key, 1, _interpsWithEdits);
                    for (int i2 = 0; i2 < names2.Count; i2++)
                    {
                        var item2 = new InterpsEditorOutlineItem(names2[i2], new[] { i, i1, i2 });
                        item1.Children.Add(item2);

                        if (count3 <= 0)
                        {
                            continue;
                        }

                        var names3 = ChartInterps.interpItemNamesForKey(key, 2, _interpsWithEdits);
                        for (int i3 = 0; i3 < names3.Count; i3++)
                        {
                            item2.Children.Add(new InterpsEditorOutlineItem(
                                names3[i3],
                                new[] { i, i1, i2, i3 }));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The old tree items are discarded, so the map and the remembered selection are cleared
        /// with them.
        /// </summary>
        private void reloadOutline()
        {
            OutlineView.Items.Clear();
            _outlineItems.Clear();
            _selectedOutlineTreeItem = null;

            foreach (var root in _outlineData.Children)
            {
                OutlineView.Items.Add(CreateTreeViewItem(root));
            }
        }

        /// <summary>
        /// Builds the tree recursively and registers each node in _outlineItems before its
        /// children.
        /// </summary>
        private System.Windows.Controls.TreeViewItem CreateTreeViewItem(InterpsEditorOutlineItem item)
        {
            var treeItem = new System.Windows.Controls.TreeViewItem
            {
                Header = item.Title,
                Tag = item
            };
            _outlineItems[item] = treeItem;

            foreach (var child in item.Children)
            {
                treeItem.Items.Add(CreateTreeViewItem(child));
            }

            return treeItem;
        }

        /// <summary>
        /// Resets all item indices to 0, and refreshPopupsFromSelection then clamps them to the
        /// popups. The tree is not touched here; callers select a tree item afterwards.
        /// </summary>
        private void setInterpsKey(TInterpKey300 key)
        {
            _displayingOriginalText = false;
            _interpsKey = key;
            _item1Index = 0;
            _item2Index = 0;
            _item3Index = 0;
            refreshPopupsFromSelection();
            showCurrentText();
        }

        /// <summary>
        /// itemIndex is the level, 0 to 2. An empty popup is hidden but keeps its layout space. The
        /// requested index is clamped to the list, so 4 with three names becomes 2, and an empty
        /// list gets -1. Setting SelectedIndex can raise SelectionChanged, so callers hold
        /// _updatingControls.
        /// </summary>
        private void setupItemPopup(System.Windows.Controls.ComboBox popup, int itemIndex, int selectedIndex)
        {
            popup.Items.Clear();
            var names = ChartInterps.interpItemNamesForKey(_interpsKey, itemIndex, _interpsWithEdits);
            for (int i = 0; i < names.Count; i++)
            {
                popup.Items.Add(new ComboItem<int>(names[i], i));
            }

            popup.Visibility = names.Count < 1 ? Visibility.Hidden : Visibility.Visible;
            popup.SelectedIndex = names.Count > 0 ? Math.Clamp(selectedIndex, 0, names.Count - 1) : -1;
        }

        private void ActionInterpsKey(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            applyInterpsKeyPopupSelection();
        }

        /// <summary>
        /// Pending edits are flushed before anything else, even when the selection turns out to be
        /// unchanged. A change of key resets the item levels, then updates the popups, the tree and
        /// the text, in that order.
        /// </summary>
        private void applyInterpsKeyPopupSelection()
        {
            if (_updatingControls)
            {
                return;
            }

            _interpsWithEdits.saveUserEditsToFileIfNecessary();

            var selectedKey = SelectedValue<TInterpKey300>(PopupInterpsKey);
            if (!selectedKey.HasValue)
            {
                return;
            }

            var newKey = selectedKey.Value;
            if (newKey == _interpsKey)
            {
                return;
            }

            _displayingOriginalText = false;
            _interpsKey = newKey;
            _item1Index = 0;
            _item2Index = 0;
            _item3Index = 0;
            refreshPopupsFromSelection();
            refreshOutlineFromSelection();
            showCurrentText();
        }

        private void ActionItemAny(object sender, RoutedEventArgs e)
        {
            applyItemPopupSelection(sender, e);
        }

        /// <summary>
        /// Only the level of the popup that fired is replaced in a copy of the current triple; if
        /// the triple is unchanged nothing happens. The popups are not rebuilt, because their name
        /// lists depend only on the key.
        /// </summary>
        private void applyItemPopupSelection(object sender, RoutedEventArgs eventArgs)
        {
            if (_updatingControls || sender is not System.Windows.Controls.ComboBox popup)
            {
                return;
            }

            _interpsWithEdits.saveUserEditsToFileIfNecessary();

            // Reads the newly added item from the event when there is one, and otherwise the
            // popup's current SelectedItem.
            int i = SelectedItemTagFromEvent(popup, eventArgs);
            var i1 = _item1Index;
            var i2 = _item2Index;
            var i3 = _item3Index;

            if (ReferenceEquals(popup, PopupItem1))
            {
                i1 = i;
            }
            else if (ReferenceEquals(popup, PopupItem2))
            {
                i2 = i;
            }
            else if (ReferenceEquals(popup, PopupItem3))
            {
                i3 = i;
            }
            else
            {
                return;
            }

            if (i1 == _item1Index && i2 == _item2Index && i3 == _item3Index)
            {
                return;
            }

            _displayingOriginalText = false;
            _item1Index = i1;
            _item2Index = i2;
            _item3Index = i3;
            refreshOutlineFromSelection();
            showCurrentText();
        }


        /// <summary>
        /// Writes the fields into the popups, then reads the clamped choices back into the fields,
        /// so an index never points past its popup. An empty popup reads back as 0.
        /// </summary>
        private void refreshPopupsFromSelection()
        {
            _updatingControls = true;
            try
            {
                SelectComboValue(PopupInterpsKey, _interpsKey);
                setupItemPopup(PopupItem1, 0, _item1Index);
                setupItemPopup(PopupItem2, 1, _item2Index);
                setupItemPopup(PopupItem3, 2, _item3Index);
                _item1Index = SelectedItemTag(PopupItem1);
                _item2Index = SelectedItemTag(PopupItem2);
                _item3Index = SelectedItemTag(PopupItem3);
            }
            finally
            {
                _updatingControls = false;
            }
        }

        /// <summary>
        /// Moves the tree selection to match the popups without calling ApplyOutlineSelection, so
        /// the popup choice is not replaced by the first-leaf descent.
        /// </summary>
        private void refreshOutlineFromSelection()
        {
            var item = FindItemForCurrentSelectors();
            if (item is null ||
                !_outlineItems.TryGetValue(item, out var treeItem))
            {
                return;
            }

            ExpandAncestors(treeItem);
            SelectTreeViewItemFromPopup(treeItem);
            treeItem.BringIntoView();
        }

        /// <summary>
        /// Starts at the key's node and follows up to three indices, each clamped to the child
        /// count, stopping at a leaf. For example, indices (2, 5, 0) under a key whose children are
        /// leaves stop at child 2. A key with no children returns the key node itself.
        /// </summary>
        private InterpsEditorOutlineItem? FindItemForCurrentSelectors()
        {
            var current = _outlineData.Children.FirstOrDefault(child =>
                child.IndexArray.Count > 0 && child.IndexArray[0] == (int)_interpsKey);

            if (current is null)
            {
                return null;
            }

            var targetIndices = new[] { _item1Index, _item2Index, _item3Index };
            foreach (var targetIndex in targetIndices)
            {
                if (current.Children.Count == 0)
                {
                    break;
                }

                int itemIndex = Math.Clamp(targetIndex, 0, current.Children.Count - 1);
                current = current.Children[itemIndex];
            }

            return current;
        }

        /// <summary>
        /// The store fills both buffers for the current ordinals. When originalText is non-empty
        /// and the toggle is off, the box shows originalText with the user-edit brush; otherwise it
        /// shows editedText in the theme color. _showingText keeps these writes from being saved
        /// back.
        /// </summary>
        private void showCurrentText()
        {
            var editedText = new System.Text.StringBuilder();
            var originalText = new System.Text.StringBuilder();
            var interpIndex1 = SelectionOrdinal(PopupItem1, _item1Index);
            var interpIndex2 = SelectionOrdinal(PopupItem2, _item2Index);
            var interpIndex3 = SelectionOrdinal(PopupItem3, _item3Index);

            _interpsWithEdits.getInterpTextBoth(
                _interpsKey,
                interpIndex1,
                interpIndex2,
                interpIndex3,
                editedText,
                originalText);

            _showingText = true;
            try
            {
                if (originalText.Length > 0 && !_displayingOriginalText)
                {
                    TextInterps.Text = originalText.ToString();
                    TextInterps.Foreground = _userEditBrush;
                }
                else
                {
                    TextInterps.Text = editedText.ToString();
                    // A resource reference keeps the color following later changes to the
                    // Theme.TextPrimary resource.
                    TextInterps.SetResourceReference(
                        Control.ForegroundProperty,
                        "Theme.TextPrimary");
                }
            }
            finally
            {
                _showingText = false;
            }
        }

        /// <summary>
        /// Stores the whole box text for the current key and ordinals; it runs on every text
        /// change.
        /// </summary>
        private void saveCurrentText()
        {
            var interpIndex1 = SelectionOrdinal(PopupItem1, _item1Index);
            var interpIndex2 = SelectionOrdinal(PopupItem2, _item2Index);
            var interpIndex3 = SelectionOrdinal(PopupItem3, _item3Index);
            _interpsWithEdits.setInterpText(
                _interpsKey,
                interpIndex1,
                interpIndex2,
                interpIndex3,
                TextInterps.Text);
        }

        /// <summary>
        /// Lets ApplyOutlineSelection walk down the leftmost path to a leaf.
        /// </summary>
        private static InterpsEditorOutlineItem? firstChildOfItem(InterpsEditorOutlineItem item)
        {
            return item.Children.Count > 0 ? item.Children[0] : null;
        }

        #region Build Menu

        /// <summary>
        /// Rebuilt on each opening so the check marks, the recent list and the toggle header match
        /// the current state.
        /// </summary>
        private void MenuFile_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            BuildSettingsMenu(MenuFile);
        }

        /// <summary>
        /// Disabled items act as section labels. Built-in entries carry their InterpsType as Tag,
        /// "Open file..." carries -1 so ActionFileOpenExternal shows a dialog, and recent entries
        /// carry their list position. The edit items appear only when the store's last lookup found
        /// user text.
        /// </summary>
        private void BuildSettingsMenu(System.Windows.Controls.ItemsControl menuSettings)
        {
            menuSettings.Items.Clear();

            MenuItem mi;

            mi = new MenuItem { Header = "Built-in Interpretations" };
            mi.IsEnabled = false;
            menuSettings.Items.Add(mi);

            for (int index = 0; index < BuiltInInterpsTypeCount; index++)
            {
                var interpsType = (InterpsType)index;
                mi = new MenuItem { Header = Interps.InterpsTypeName[index], Tag = interpsType };
                mi.IsCheckable = true;
                mi.IsChecked = interpsType == _interpsWithEdits.interpsType;
                mi.Click += ActionFileOpen;
                menuSettings.Items.Add(mi);
            }
            {
                menuSettings.Items.Add(new System.Windows.Controls.Separator());

                mi = new MenuItem { Header = "External Interpretations" };
                mi.IsEnabled = false;
                menuSettings.Items.Add(mi);

                mi = new MenuItem { Header = "Open file...", Tag = -1 };
                mi.Click += ActionFileOpenExternal;
                menuSettings.Items.Add(mi);

                if (_mruExternalInterps.Count > 0)
                {
                    var menu = new MenuItem { Header = "Recently Used" };
                    mi = menu;
                    var menuParent = mi;
                    for (int i = 0; i < _mruExternalInterps.Count; i++)
                    {
                        int i1 = i;
                        string filename = _mruExternalInterps.ObjectAtIndex(i1);
                        var miSub = new MenuItem { Header = MenuText.Escape(filename), Tag = i1 };
                        var miSubCopy = miSub;
                        miSubCopy.Click += ActionFileOpenExternal;
                        menuParent.Items.Add(miSubCopy);
                    }
                    menuSettings.Items.Add(mi);
                }
            }
            // The toggle header names the state the click switches to.
            if (_interpsWithEdits.lastLookupHasInterpsUser)
            {
                menuSettings.Items.Add(new System.Windows.Controls.Separator());

                mi = new MenuItem
                {
                    Header = _displayingOriginalText
                        ? "Show edited interpretation"
                        : "Show original interpretation"
                };
                mi.Click += ActionItemToggleOriginal;
                menuSettings.Items.Add(mi);

                mi = new MenuItem { Header = "Revert to original interpretation" };
                mi.Click += ActionItemRevert;
                menuSettings.Items.Add(mi);
            }
        }

        /// <summary>
        /// Only items tagged with an InterpsType act. The set is switched after flushing edits,
        /// then the key list, outline, selection and title are rebuilt in the same order as at
        /// load.
        /// </summary>
        private void ActionFileOpen(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem mi || mi.Tag is not InterpsType interpsType)
            {
                return;
            }

            _interpsWithEdits.saveUserEditsToFileIfNecessary();
            _interpsWithEdits.interpsType = interpsType;
            setupInterpsKeyItems();
            setupOutlineData();
            reloadOutline();
            setInterpsKey(FirstAvailableInterpsKey());

            if (OutlineView.Items.Count > 0 && OutlineView.Items[0] is System.Windows.Controls.TreeViewItem firstItem)
            {
                SelectTreeViewItem(firstItem);
            }

            setTitle();
        }

        /// <summary>
        /// A non-negative int tag opens that recent entry; the -1 tag falls through to the dialog.
        /// </summary>
        private void ActionFileOpenExternal(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem mi)
            {
                return;
            }

            if (mi.Tag is int index &&
                index >= 0)
            {
                // ObjectAtIndex returns an empty string for an out-of-range index, which
                // openFileWithName ignores.
                string fileAtIndex = _mruExternalInterps.ObjectAtIndex(index);
                openFileWithName(fileAtIndex);
                return;
            }

            var openDialog = new OpenFileDialog
            {
                Title = "Open Interpretations File",
                Filter = "Interpretations files (*.int)|*.int|All files (*.*)|*.*",
                Multiselect = false,
                CheckFileExists = true
            };

            // ShowDialog returns a nullable bool; only an explicit true opens the file.
            if (openDialog.ShowDialog(this) == true)
            {
                openFileWithName(openDialog.FileName);
            }
        }

        /// <summary>
        /// Edits of the current set are flushed before the store switches to the external file. The
        /// recent list is updated last and becomes the newest entry.
        /// </summary>
        private void openFileWithName(string? filenameWithPath)
        {
            if (string.IsNullOrEmpty(filenameWithPath))
            {
                return;
            }

            _interpsWithEdits.saveUserEditsToFileIfNecessary();
            _interpsWithEdits.interpsType = InterpsType.InterpsType_External;
            _interpsWithEdits.setFileName(filenameWithPath);
            setupInterpsKeyItems();
            setupOutlineData();
            reloadOutline();
            setInterpsKey(FirstAvailableInterpsKey());

            if (OutlineView.Items.Count > 0 && OutlineView.Items[0] is System.Windows.Controls.TreeViewItem firstItem)
            {
                SelectTreeViewItem(firstItem);
            }

            setTitle();
            _mruExternalInterps.SetAsLatestUsed(filenameWithPath);
        }

        /// <summary>
        /// Only the display changes; the menu header follows at the next opening of the menu.
        /// </summary>
        private void ActionItemToggleOriginal(object sender, RoutedEventArgs e)
        {
            _displayingOriginalText = !_displayingOriginalText;
            showCurrentText();
        }

        /// <summary>
        /// Clears the box under _showingText so the change handler does not fire a save. The empty
        /// text is then stored for the current entry and the display is reloaded from the store.
        /// </summary>
        private void ActionItemRevert(object sender, RoutedEventArgs e)
        {
            _showingText = true;
            try
            {
                TextInterps.Text = "";
            }
            finally
            {
                _showingText = false;
            }
            saveCurrentText();
            showCurrentText();
        }

        #endregion

        /// <summary>
        /// Programmatic selections are ignored. NewValue can be null, for example when the tree is
        /// cleared.
        /// </summary>
        private void OutlineViewSelectionDidChange(object sender, RoutedPropertyChangedEventArgs<object?> e)
        {
            if (_updatingControls)
            {
                return;
            }

            if (e.NewValue is not System.Windows.Controls.TreeViewItem treeItem)
            {
                return;
            }

            ApplyOutlineSelection(treeItem);
        }

        /// <summary>
        /// A branch node is expanded and the walk goes down to its first leaf; SelectTreeViewItem
        /// then re-enters this method with that leaf. A leaf copies its IndexArray into the fields,
        /// with missing levels set to 0: [5, 1] gives key 5 and items (1, 0, 0). The root's empty
        /// IndexArray stops here.
        /// </summary>
        private void ApplyOutlineSelection(System.Windows.Controls.TreeViewItem treeItem)
        {
            if (treeItem.Tag is not InterpsEditorOutlineItem outlineItem)
            {
                return;
            }

            _selectedOutlineTreeItem = treeItem;
            _displayingOriginalText = false;

            // Setting IsSelected raises the tree's selection event, and the flag keeps it from
            // re-entering.
            if (!treeItem.IsSelected)
            {
                _updatingControls = true;
                try
                {
                    treeItem.IsSelected = true;
                }
                finally
                {
                    _updatingControls = false;
                }
            }

            if (outlineItem.Children.Count > 0)
            {
                treeItem.IsExpanded = true;
                // Expands each node on the way down the leftmost path before moving to its first
                // child.
                while (firstChildOfItem(outlineItem) is { } firstChild)
                {
                    if (_outlineItems.TryGetValue(outlineItem, out var parentTreeItem))
                    {
                        parentTreeItem.IsExpanded = true;
                    }
                    outlineItem = firstChild;
                }

                if (_outlineItems.TryGetValue(outlineItem, out var firstChildTreeItem))
                {
                    firstChildTreeItem.IsExpanded = true;
                    SelectTreeViewItem(firstChildTreeItem);
                    firstChildTreeItem.BringIntoView();
                }

                return;
            }

            if (outlineItem.IndexArray.Count == 0)
            {
                return;
            }

            _interpsKey = (TInterpKey300)outlineItem.IndexArray[0];
            _item1Index = outlineItem.IndexArray.Count > 1 ? outlineItem.IndexArray[1] : 0;
            _item2Index = outlineItem.IndexArray.Count > 2 ? outlineItem.IndexArray[2] : 0;
            _item3Index = outlineItem.IndexArray.Count > 3 ? outlineItem.IndexArray[3] : 0;
            refreshPopupsFromSelection();
            showCurrentText();
        }

        /// <summary>
        /// Each keystroke is stored in memory and recolors the text; writing to disk waits for
        /// focus loss or a selection change.
        /// </summary>
        private void ControlTextDidChange(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_showingText)
            {
                return;
            }

            saveCurrentText();
            TextInterps.Foreground = _userEditBrush;
        }

        /// <summary>
        /// Runs when the text box loses keyboard focus and flushes pending edits to file.
        /// </summary>
        private void ControlTextDidEndEditing(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            if (_interpsWithEdits.userEditsNotSavedToFile)
            {
                _interpsWithEdits.saveUserEditsToFileIfNecessary();
            }
        }

        /// <summary>
        /// Collapses every top-level item and all its descendants.
        /// </summary>
        private void CollapseOutline()
        {
            foreach (var item in OutlineView.Items)
            {
                if (item is System.Windows.Controls.TreeViewItem treeItem)
                {
                    CollapseTreeViewItem(treeItem);
                }
            }
        }

        private static void CollapseTreeViewItem(System.Windows.Controls.TreeViewItem item)
        {
            item.IsExpanded = false;
            foreach (var child in item.Items)
            {
                if (child is System.Windows.Controls.TreeViewItem childItem)
                {
                    CollapseTreeViewItem(childItem);
                }
            }
        }

        /// <summary>
        /// Walks up through the container parents and stops at the TreeView itself, which is not a
        /// TreeViewItem.
        /// </summary>
        private static void ExpandAncestors(System.Windows.Controls.TreeViewItem item)
        {
            var parent = System.Windows.Controls.ItemsControl.ItemsControlFromItemContainer(item);
            while (parent is System.Windows.Controls.TreeViewItem parentItem)
            {
                parentItem.IsExpanded = true;
                parent = System.Windows.Controls.ItemsControl.ItemsControlFromItemContainer(parentItem);
            }
        }

        /// <summary>
        /// Selects the item and then applies it; a branch is then turned into its first leaf.
        /// </summary>
        private void SelectTreeViewItem(System.Windows.Controls.TreeViewItem item)
        {
            _updatingControls = true;
            try
            {
                item.IsSelected = true;
                _selectedOutlineTreeItem = item;
            }
            finally
            {
                _updatingControls = false;
            }

            ApplyOutlineSelection(item);
        }

        /// <summary>
        /// Selects the item only, leaving the current selector fields as they are.
        /// </summary>
        private void SelectTreeViewItemFromPopup(System.Windows.Controls.TreeViewItem item)
        {
            _updatingControls = true;
            try
            {
                item.IsSelected = true;
                _selectedOutlineTreeItem = item;
            }
            finally
            {
                _updatingControls = false;
            }
        }

        /// <summary>
        /// Returns 0 when nothing is selected.
        /// </summary>
        private static int SelectedItemTag(System.Windows.Controls.ComboBox popup)
        {
            return popup.SelectedItem is ComboItem<int> combo ? combo.Value : 0;
        }

        private static int SelectedItemTagFromEvent(System.Windows.Controls.ComboBox popup, RoutedEventArgs eventArgs)
        {
            if (eventArgs is System.Windows.Controls.SelectionChangedEventArgs sel &&
                sel.AddedItems.Count > 0 &&
                eventArgs is System.Windows.Controls.SelectionChangedEventArgs selChange &&
                selChange.AddedItems[0] is ComboItem<int> addedCombo)
            {
                return addedCombo.Value;
            }

            return SelectedItemTag(popup);
        }

        /// <summary>
        /// Gives a one-based ordinal when the popup has entries and 0 when it is empty. For
        /// example, index 2 gives 3 and an empty popup gives 0.
        /// </summary>
        private static int SelectionOrdinal(System.Windows.Controls.ComboBox popup, int selectedIndex)
        {
            return popup.Items.Count > 0 ? selectedIndex + 1 : 0;
        }

        /// <summary>
        /// Returns null when nothing is selected or the selected item holds another value type.
        /// </summary>
        private static T? SelectedValue<T>(System.Windows.Controls.ComboBox popup) where T : struct
        {
            return popup.SelectedItem is ComboItem<T> combo ? combo.Value : (T?)null;
        }

        /// <summary>
        /// Falls back to the first item, or to -1 when the popup is empty.
        /// </summary>
        private static void SelectComboValue<T>(System.Windows.Controls.ComboBox popup, T value)
        {
            for (int i = 0; i < popup.Items.Count; i++)
            {
                if (popup.Items[i] is ComboItem<T> combo && EqualityComparer<T>.Default.Equals(combo.Value, value))
                {
                    popup.SelectedIndex = i;
                    return;
                }
            }

            popup.SelectedIndex = popup.Items.Count > 0 ? 0 : -1;
        }

        /// <summary>
        /// Recently used file list, newest first and capped at ten entries. It is loaded from
        /// settings on construction and saved after each change.
        /// </summary>
        private sealed class MRUInterpretations
        {
            private const int MaxItems = 10;
            private readonly List<string> _objects = new();

            public MRUInterpretations()
            {
                Refresh();
            }

            public int Count => _objects.Count;

            public void SetAsLatestUsed(string? file)
            {
                if (string.IsNullOrEmpty(file))
                {
                    return;
                }

                // The match ignores case, so using "B" on [a, b, c] removes b and gives [B, a, c].
                int existingIdx = _objects.FindIndex(existing =>
                    string.Equals(existing, file, StringComparison.OrdinalIgnoreCase));

                if (existingIdx >= 0)
                {
                    _objects.RemoveAt(existingIdx);
                }

                _objects.Insert(0, file);

                // Trims from the end, dropping the oldest entries.
                while (_objects.Count > MaxItems)
                {
                    _objects.RemoveAt(_objects.Count - 1);
                }

                Save();
            }

            public string ObjectAtIndex(int index)
            {
                return index >= 0 && index < _objects.Count ? _objects[index] : "";
            }

            /// <summary>
            /// Empty entries are skipped and the list is trimmed to MaxItems.
            /// </summary>
            public void Refresh()
            {
                var store = AppSettings.LoadOrDefault<MRUInterpretationsStore>(SettingsPaths.MruInterpretationsFile);
                _objects.Clear();
                foreach (var s in store.Items)
                {
                    if (!string.IsNullOrEmpty(s))
                    {
                        _objects.Add(s);
                    }
                }

                while (_objects.Count > MaxItems)
                {
                    _objects.RemoveAt(_objects.Count - 1);
                }
            }

            private void Save()
            {
                // Saves a copy of the list so the stored object does not share _objects.
                AppSettings.Save(
                    SettingsPaths.MruInterpretationsFile,
                    new MRUInterpretationsStore { Version = 1, Items = new List<string>(_objects) });
            }
        }

        /// <summary>
        /// Shape stored in the settings file for the recent list.
        /// </summary>
        private sealed class MRUInterpretationsStore
        {
            public int Version { get; set; } = 1;

            public List<string> Items { get; set; } = new();
        }
    }
}
