using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace RalreVia.App.Windows;

/// <summary>
/// Downloads a batch of files with <see cref="HttpClient"/>, a few at a time, showing the progress; the batch
/// can be cancelled. <see cref="Result"/> tells how it ended once the window has closed.
/// </summary>
public partial class BatchDownloadProgressWindow : Window
{
    /// <summary>
    /// One client shared by every batch and window.
    /// </summary>
    private static readonly HttpClient Http = new();

    private readonly IReadOnlyList<BatchDownloadRequest> _requests;
    private readonly BatchDownloadOptions _options;
    private readonly CancellationTokenSource _cancel = new();
    private int _finishedCount;

    public BatchDownloadResult? Result { get; private set; }

    public BatchDownloadProgressWindow(string title, string message, IReadOnlyList<BatchDownloadRequest> requests, BatchDownloadOptions options)
    {
        InitializeComponent();
        Title = title;
        MessageText.Text = message;
        _requests = requests;
        _options = options;
        Progress.Maximum = Math.Max(1, requests.Count);
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        var errors = new List<string>();
        // Allows at most MaxConcurrentDownloads transfers at once.
        using var slots = new SemaphoreSlim(Math.Max(1, _options.MaxConcurrentDownloads));
        Directory.CreateDirectory(_options.DestinationDirectory);
        await Task.WhenAll(_requests.Select(async request =>
        {
            // The awaits here resume on the UI thread, so errors, _finishedCount and the controls
            // are touched from one thread. A download stopped by Cancel isn't counted; any other
            // failure counts as finished, with an error.
            try
            {
                await slots.WaitAsync(_cancel.Token);
                try { await DownloadAsync(request, _cancel.Token); }
                finally { slots.Release(); }
            }
            catch (OperationCanceledException) when (_cancel.IsCancellationRequested) { return; }
            catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or OperationCanceledException)
            {
                errors.Add($"{request.DisplayName}: {ex.Message}");
            }
            _finishedCount++;
            Progress.Value = _finishedCount;
            StatusText.Text = $"{_finishedCount} of {_requests.Count}: {request.DisplayName}";
        }));
        // Result must be set before DialogResult: Window_Closing refuses to close while it is
        // null.
        Result = new BatchDownloadResult(_cancel.IsCancellationRequested, _finishedCount, errors.Count, errors);
        DialogResult = !_cancel.IsCancellationRequested;
    }

    /// <summary>
    /// Fetches one file into a ".part" file beside its destination, then moves it into place. An existing file is
    /// kept unless the options allow overwriting it, and one larger than the download only when they allow deleting it.
    /// </summary>
    private async Task DownloadAsync(BatchDownloadRequest request, CancellationToken token)
    {
        string destination = request.DestinationPath, part = destination + ".part";
        // An existing file is kept without any request being made.
        if (File.Exists(destination) && !_options.OverwriteExisting) return;
        try
        {
            using (HttpResponseMessage response = await Http.GetAsync(request.Source, HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                // Written to ".part" first, so a failed or cancelled download never leaves a
                // partial file at the destination.
                await using FileStream file = File.Create(part);
                await response.Content.CopyToAsync(file, token);
            }
            bool keepLarger = File.Exists(destination) && !_options.DeleteFilesLargerThanDestination
                && new FileInfo(destination).Length > new FileInfo(part).Length;
            if (!keepLarger) File.Move(part, destination, overwrite: true);
        }
        finally
        {
            // Runs whether the move happened, the larger file was kept, or the download failed, so
            // no ".part" file is left behind.
            if (File.Exists(part)) File.Delete(part);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        CancelButton.IsEnabled = false;
        _cancel.Cancel();
    }

    /// <summary>Closing while the batch runs cancels it; the window closes once the downloads have stopped.</summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (Result is not null) return;
        // Closing is refused until the downloads stop; Window_Loaded then closes the window by
        // setting DialogResult.
        e.Cancel = true;
        CancelButton.IsEnabled = false;
        _cancel.Cancel();
    }
}
