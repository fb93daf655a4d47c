/*
 * Builds one checkbox per ephemeris span, ticked and disabled when its files are installed, and
 * downloads the files of the newly ticked spans in a modal batch-progress dialog. After every
 * download attempt the list is rebuilt from what is installed and the caller's callback runs,
 * whatever the dialog returned. A result message follows only when the batch finished without
 * being cancelled.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalreVia.Common.Planets;

namespace RalreVia.App.Windows;

/// <summary>
/// Extends the Swiss Ephemeris range: lists the 600-year spans, marks those whose files are installed, and
/// downloads the planet, moon and main-asteroid files of the ticked ones through
/// <see cref="EphemerisDownloadService"/>. <c>onRangeChanged</c> runs after each download.
/// </summary>
public partial class EphemerisRangeWindow : Window
{
    private readonly Action _onRangeChanged;

    public EphemerisRangeWindow(Action onRangeChanged)
    {
        _onRangeChanged = onRangeChanged;
        InitializeComponent();
        Reload();
    }

    private void Reload()
    {
        // The installed spans are read once and used for each checkbox's label, tick and enabled
        // state.
        var installed = SEEphemerisRange.installedSpanStarts();
        RangeText.Text = "Current range: " + SEEphemerisRange.yearRangeStringCurrent();
        // Tag keeps each span's start, so Download_Click can map a checkbox back to its file
        // names.
        SpansList.ItemsSource = SEEphemerisRange.spanStarts.Select(start => new CheckBox
        {
            Content = SEEphemerisRange.spanString(start) + (installed.Contains(start) ? "  (installed)" : ""),
            IsChecked = installed.Contains(start),
            IsEnabled = !installed.Contains(start),
            Tag = start,
        }).ToList();
    }

    private void Download_Click(object sender, RoutedEventArgs e)
    {
        // Installed spans are ticked but disabled, so the enabled test leaves them out and only
        // new spans are downloaded.
        var files = SpansList.Items.OfType<CheckBox>()
            .Where(check => check.IsEnabled && check.IsChecked == true)
            .SelectMany(check => SEEphemerisRange.fileNamesForSpan((int)check.Tag))
            .ToList();
        if (files.Count == 0) return;

        var progress = new BatchDownloadProgressWindow(
            Title,
            $"Downloading {files.Count} ephemeris files...",
            EphemerisDownloadService.RequestsForFileNames(files),
            EphemerisDownloadService.DefaultOptions())
        {
            Owner = this
        };
        bool? ok = progress.ShowDialog();
        // The list and the callback run after the dialog closes, whether it succeeded, failed or
        // was cancelled.
        Reload();
        _onRangeChanged();
        if (ok == true && progress.Result is { Canceled: false } result)
            EphemerisDownloadService.ShowResultMessage(this, Title, "ephemeris", result);
    }
}
