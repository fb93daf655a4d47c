/*
 * Loads every timezone and DST change for one atlas entry and splits each pipe-delimited string
 * into a date, time and zone row for the grid. The constructor fills the grid, then selects and
 * scrolls to the last row. Double-clicking the title writes the same rows to the clipboard as
 * comma-separated lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalreVia.AcsAtlas;

namespace RalreVia.App.Windows;

/// <summary>
/// Shows the full timezone/DST change history for a location.
/// Double-clicking the title copies the list to the clipboard.
/// </summary>
public partial class AtlasZoneChangesWindow : Window
{
    private readonly AtlasEntry _atlasEntry;
    /// <summary>
    /// Filled once in the constructor; the grid and the clipboard text both read this same list.
    /// </summary>
    private readonly List<ZoneChangeRow> _rows;

    public AtlasZoneChangesWindow(AtlasEntry atlasEntry)
    {
        InitializeComponent();
        _atlasEntry = atlasEntry;
        _rows = ACSAtlas.getAllDSTChangesForEntry(_atlasEntry)
            .Select(ZoneChangeRow.FromDelimited)
            .ToList();
        TitleTextBlock.Text = $"Timezone & DST Changes\n{_atlasEntry.place}, {_atlasEntry.country}";
        ChangesGrid.ItemsSource = _rows;
        // An empty list has no last row, so _rows[^1] would throw.
        if (_rows.Count > 0)
        {
            ChangesGrid.SelectedIndex = _rows.Count - 1;
            ChangesGrid.ScrollIntoView(_rows[^1]);
        }
    }

    private void TitleTextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A ClickCount of 2 or more means a double-click; single clicks do nothing.
        if (e.ClickCount >= 2)
            CopyToClipboard();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void CopyToClipboard()
    {
        // "ACS Atlas Timezones" + the tz version string, then the title,
        // then one row per change.
        var lines = new List<string>
        {
            "ACS Atlas Timezones - " + ACSAtlas.shared.versionStringTimezones,
            TitleTextBlock.Text
        };
        lines.AddRange(_rows.Select(row => $"{row.Date}, {row.Time}, {row.Zone}"));
        Clipboard.SetText(string.Join(Environment.NewLine, lines));
    }

    private sealed record ZoneChangeRow(string Date, string Time, string Zone)
    {
        public static ZoneChangeRow FromDelimited(string item)
        {
            // Missing fields become empty strings, so "a|b" gives Date "a", Time "b" and Zone "".
            var part = item.Split('|');
            return new ZoneChangeRow(
                part.Length > 0 ? part[0] : "",
                part.Length > 1 ? part[1] : "",
                part.Length > 2 ? part[2] : "");
        }
    }
}
