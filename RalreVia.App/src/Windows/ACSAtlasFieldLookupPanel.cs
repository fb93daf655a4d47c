/*
 * Shows a list of text suggestions in a popup under a text box and reports the row the user picks.
 * The caller passes each new result list to showResults, which fills the list, selects the first
 * row, sizes the popup and opens it under the text box. Keyboard navigation arrives through
 * moveSelectionBy and acceptSelection, and a mouse click or Return in the list selects directly.
 * Picking a row hides the popup and passes that row's full raw string to the handler given at
 * construction. The popup also hides when its owning window is deactivated or closed, and only one
 * owning window is tracked at a time.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace RalreVia.App.Windows;

public sealed class ACSAtlasFieldLookupPanel
{
    /// <summary>
    /// Caps the rows shown at once; longer result lists are cut to this many, not scrolled.
    /// </summary>
    private const int kACSAtlasCityLookupPanelDefaultMaxRows = 15;
    private const int kACSAtlasCityLookupPanelDefaultMinLookupChars = 3;
    /// <summary>
    /// Fixed row height shared by the item style and by the popup height sum in showResults, so
    /// that the popup fits its rows exactly.
    /// </summary>
    private const double kACSAtlasCityLookupPanelRowHeight = 22;
    private const double kACSAtlasCityLookupPanelMinWidth = 360;

    private readonly System.Action<string> selectionHandler;
    private readonly Popup panel;
    private readonly ListBox tableView;
    /// <summary>
    /// The window whose Deactivated and Closed events are hooked; it is replaced on a call with a
    /// different window and cleared when that window closes.
    /// </summary>
    private Window? parentWindow;

    public int maxVisibleRows { get; set; } = kACSAtlasCityLookupPanelDefaultMaxRows;
    public int minLookupChars { get; set; } = kACSAtlasCityLookupPanelDefaultMinLookupChars;

    public ACSAtlasFieldLookupPanel(System.Action<string> selectionHandler) {
        this.selectionHandler = selectionHandler;

        // The list cannot take focus, so keyboard focus stays in the text field and row changes
        // come from the caller through moveSelectionBy.
        tableView = new ListBox {
            BorderThickness = new Thickness(0),
            Focusable = false,
            FontSize = 12,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(0),
        };
        // Pixel scrolling rather than item scrolling, matching the fixed row height.
        ScrollViewer.SetCanContentScroll(tableView, false);
        // Resource references rather than fixed brushes, so a theme change restyles the open list.
        tableView.SetResourceReference(Control.BackgroundProperty, "Theme.Surface");
        tableView.SetResourceReference(Control.ForegroundProperty, "Theme.TextPrimary");
        // Preview handlers run before the ListBox's own handling, so a click can be taken as a
        // selection before the list processes it.
        tableView.PreviewMouseLeftButtonDown += TableClicked;
        tableView.PreviewKeyDown += TableKeyDown;

        var itemStyle = new Style(typeof(ListBoxItem));
        itemStyle.Setters.Add(new Setter(FrameworkElement.HeightProperty, kACSAtlasCityLookupPanelRowHeight));
        itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 0, 6, 0)));
        itemStyle.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        itemStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        tableView.ItemContainerStyle = itemStyle;

        var scrollViewer = new ScrollViewer {
            Content = tableView,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            CanContentScroll = false,
        };

        var border = new Border {
            Child = scrollViewer,
            BorderThickness = new Thickness(1),
            SnapsToDevicePixels = true,
        };
        border.SetResourceReference(Border.BackgroundProperty, "Theme.Surface");
        border.SetResourceReference(Border.BorderBrushProperty, "Theme.Border");

        // StaysOpen false lets WPF close the popup when the user clicks outside it; the popup sits
        // 2 pixels below its target.
        panel = new Popup {
            Child = border,
            AllowsTransparency = true,
            Focusable = false,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            VerticalOffset = 2,
        };
    }

    public void showResults(IReadOnlyList<string> results, TextBox textField, Window parentWindow) {
        // An empty list, or a missing field or window, closes any open popup instead of showing an
        // empty one.
        if (results.Count == 0 || textField == null || parentWindow == null) {
            hide();
            return;
        }

        AttachToParentWindow(parentWindow);
        // At least one row is always taken, even if maxVisibleRows is zero or negative.
        var displayedResults = results.Take(System.Math.Max(1, maxVisibleRows))
            .Select(result => new LookupResult(result)).ToList();
        int visibleRowCount = displayedResults.Count;
        tableView.ItemsSource = displayedResults;
        tableView.SelectedIndex = 0;

        double width = System.Math.Max(textField.ActualWidth, kACSAtlasCityLookupPanelMinWidth);
        // Rows times 22 plus 2 for the 1-pixel border at top and bottom; 15 rows give 332.
        double height = visibleRowCount * kACSAtlasCityLookupPanelRowHeight + 2;
        if (panel.Child is FrameworkElement child) {
            child.Width = width;
            child.Height = height;
        }

        panel.PlacementTarget = textField;
        panel.IsOpen = true;
    }

    public bool isVisible() => panel.IsOpen;
    public bool isKeyboardFocusWithin() => panel.IsKeyboardFocusWithin || tableView.IsKeyboardFocusWithin;

    public void moveSelectionBy(int delta) {
        int rowCountAvailable = tableView.Items.Count;
        if (rowCountAvailable == 0)
            return;
        int row = tableView.SelectedIndex;
        if (row < 0)
            row = 0;
        // With 5 rows, row 3 and delta +4 clamps 7 to row 4. No selection counts as row 0, so a
        // first +1 lands on row 1.
        row = System.Math.Clamp(row + delta, 0, rowCountAvailable - 1);
        tableView.SelectedIndex = row;
        tableView.ScrollIntoView(tableView.SelectedItem);
    }

    public void acceptSelection() {
        if (tableView.SelectedItem is LookupResult result)
            selectRow(result);
    }

    public void hide() {
        panel.IsOpen = false;
    }

    private void AttachToParentWindow(Window window) {
        // Skipping the same window avoids subscribing twice to its events.
        if (ReferenceEquals(parentWindow, window))
            return;

        // Unhooks the previous window before switching, so its events no longer hide this popup.
        if (parentWindow != null) {
            parentWindow.Deactivated -= ParentWindow_Deactivated;
            parentWindow.Closed -= ParentWindow_Closed;
        }

        parentWindow = window;
        parentWindow.Deactivated += ParentWindow_Deactivated;
        parentWindow.Closed += ParentWindow_Closed;
    }

    private void ParentWindow_Deactivated(object? sender, System.EventArgs e) {
        hide();
    }

    private void ParentWindow_Closed(object? sender, System.EventArgs e) {
        hide();
        // Drops the closed window and its handlers so this panel no longer refers to it.
        if (parentWindow != null) {
            parentWindow.Deactivated -= ParentWindow_Deactivated;
            parentWindow.Closed -= ParentWindow_Closed;
            parentWindow = null;
        }
    }

    private void TableClicked(object sender, MouseButtonEventArgs e) {
        var result = ItemFromSource(e.OriginalSource);
        if (result != null) {
            tableView.SelectedItem = result;
            selectRow(result);
            // Marks the click handled only when it landed on a row; clicks on the scrollbar or on
            // empty space fall through.
            e.Handled = true;
        }
    }

    private void TableKeyDown(object sender, KeyEventArgs e) {
        if (e.Key == Key.Return) {
            acceptSelection();
            e.Handled = true;
        }
    }

    private void selectRow(LookupResult result) {
        // The popup is already closed when the handler runs.
        hide();
        selectionHandler(result.Raw);
    }

    private LookupResult? ItemFromSource(object? source) {
        // Walks up the visual tree from the clicked element, such as the text inside a row, to the
        // ListBoxItem that contains it.
        for (var current = source as DependencyObject; current != null; current = VisualTreeHelper.GetParent(current)) {
            if (current is ListBoxItem item)
                return item.Content as LookupResult;
        }
        return null;
    }

    private sealed class LookupResult
    {
        public LookupResult(string raw) {
            Raw = raw;
            // For "abc|xyz" the list shows "abc", but selection reports the whole "abc|xyz"; a
            // string without '|' is shown as it is.
            var pipeIndex = raw.IndexOf('|', System.StringComparison.Ordinal);
            Display = pipeIndex >= 0 ? raw.Substring(0, pipeIndex) : raw;
        }

        public string Raw { get; }
        public string Display { get; }

        public override string ToString() => Display;
    }
}
