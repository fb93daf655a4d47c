namespace RalreVia.App.Windows;

/// <summary>One file to download: from <see cref="Source"/> to <see cref="DestinationPath"/>, shown as <see cref="DisplayName"/>.</summary>
public sealed record BatchDownloadRequest(Uri Source, string DestinationPath, string DisplayName);

/// <summary>
/// A MaxConcurrentDownloads below 1 runs one download at a time. DeleteFilesLargerThanDestination
/// lets a download replace an existing file larger than itself.
/// </summary>
public sealed class BatchDownloadOptions(string destinationDirectory, int maxConcurrentDownloads, bool overwriteExisting, bool deleteFilesLargerThanDestination)
{
    public string DestinationDirectory { get; } = destinationDirectory;
    public int MaxConcurrentDownloads { get; } = maxConcurrentDownloads;
    public bool OverwriteExisting { get; } = overwriteExisting;
    public bool DeleteFilesLargerThanDestination { get; } = deleteFilesLargerThanDestination;
}

/// <summary>How a batch ended: <see cref="FinishedCount"/> files were tried, <see cref="ErrorCount"/> of them failed.</summary>
public sealed record BatchDownloadResult(bool Canceled, int FinishedCount, int ErrorCount, IReadOnlyList<string> ErrorMessages);
