using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace RalreVia.App.Windows;

/// <summary>
/// Replaces a ComboBox's default dropdown with a ContextMenu that lists all
/// items of the picker (Zodiac/House), with the current one checked. The
/// current item carries a submenu of recently used entries. Picking an entry
/// reports its array index through the supplied callback. Wiring uses
/// PreviewMouseLeftButtonDown + PreviewKeyDown plus DropDownOpened so the
/// combo never actually drops the native popup.
/// </summary>
internal static class MRUPickerMenu
{
    /// <param name="combo">ComboBox wired up by this class.</param>
    /// <param name="itemsFactory">Fresh list of (arrayIndex, label) for the picker.</param>
    /// <param name="mru">Shared MRU list (Zodiacs or Houses).</param>
    /// <param name="currentIndex">Currently selected array index.</param>
    /// <param name="onSelected">Invoked once the user has picked an entry;
    /// receives its array index.</param>
    public static void Attach(
        ComboBox combo,
        Func<IReadOnlyList<(int Index, string Label)>> itemsFactory,
        MRUPickerList mru,
        Func<int> currentIndex,
        Action<int> onSelected)
    {
        combo.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Marking the click handled keeps the ComboBox from dropping its own popup, so the
            // ContextMenu takes its place.
            e.Handled = true;
            Open();
        };
        combo.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F4 || (e.Key == Key.Down
                && Keyboard.Modifiers == ModifierKeys.Alt))
            {
                e.Handled = true;
                Open();
            }
        };
        combo.DropDownOpened += (_, __) =>
        {
            // Catches any other way the native dropdown opens and closes it at once.
            combo.IsDropDownOpen = false;
            Open();
        };

        void Open()
        {
            // Items and the current index are read fresh on every open, so the menu reflects the
            // latest state.
            IReadOnlyList<(int Index, string Label)> items = itemsFactory();
            int cur = currentIndex();

            var menu = new ContextMenu
            {
                PlacementTarget = combo,
                Placement = PlacementMode.Bottom,
                MaxHeight = System.Math.Max(200, SystemParameters.WorkArea.Height - 60)
            };

            // The current index and any stored index not among the items are left out.
            var mruValid = mru.Items
                .Where(i => i != cur && items.Any(it => it.Index == i))
                .ToList();

            foreach (var (idx, label) in items)
            {
                var item = new MenuItem
                {
                    Header = MenuText.Escape(label),
                    IsChecked = idx == cur
                };
                int chosen = idx;
                // The current entry with recent items gets a submenu and no Click handler, so it
                // only opens the submenu.
                if (idx == cur && mruValid.Count > 0)
                {
                    item.Items.Add(new MenuItem
                    {
                        Header = "Recently Used",
                        IsEnabled = false
                    });
                    foreach (int ridx in mruValid)
                    {
                        // First cannot miss here, since mruValid holds only indices present in
                        // items.
                        string rlabel = items.First(it => it.Index == ridx).Label;
                        var ri = new MenuItem { Header = MenuText.Escape(rlabel) };
                        int rchosen = ridx;
                        ri.Click += (_, _) => onSelected(rchosen);
                        item.Items.Add(ri);
                    }
                }
                else
                {
                    item.Click += (_, _) => onSelected(chosen);
                }
                menu.Items.Add(item);
            }

            menu.IsOpen = true;
        }
    }
}
