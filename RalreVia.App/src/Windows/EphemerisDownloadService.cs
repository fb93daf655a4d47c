/*
 * Drives the download of extra asteroid ephemeris files. ShowAsteroidDownloadDialog asks
 * SEExtraBodies which files are needed and gets the user's confirmation. It then passes the
 * requests from RequestsForFileNames and the settings from DefaultOptions to a modal
 * BatchDownloadProgressWindow, and reports the outcome through ShowResultMessage. Remote files are
 * fetched from a base address that an environment variable can override, and local copies go into
 * the ephemeris folder.
 */
using System.IO;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;

namespace RalreVia.App.Windows;

public static class EphemerisDownloadService
{
    /// <summary>
    /// Read once when the type is initialised. File names are appended directly, so the value must
    /// end with a slash.
    /// </summary>
    private static readonly string DownloadBaseUrl = Environment.GetEnvironmentVariable("RALREVIA_EPHEMERIS_URL") ?? "https://downloads.example/ephe/";

    public static string CacheDirectory => Path.Combine(SettingsPaths.Root, "cache");

    public static IReadOnlyList<BatchDownloadRequest> RequestsForFileNames(IEnumerable<string> fileNames)
    {
        // Blank names are dropped, and names that differ only in case collapse into the first one,
        // e.g. "a.se1" and "A.SE1" give one request.
        return fileNames
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(name => new BatchDownloadRequest(
                new Uri(DownloadBaseUrl + Uri.EscapeDataString(name)),
                Path.Combine(SettingsPaths.EphemerisFolder, name),
                name))
            .ToList()
            .AsReadOnly();
    }

    public static bool ShowAsteroidDownloadDialog(System.Windows.Window owner)
    {
        IReadOnlyList<string> requiredFiles = SEExtraBodies.requiredFileDownloadNames(true);
        if (requiredFiles.Count == 0)
        {
            System.Windows.MessageBox.Show(
                owner,
                "All additional asteroid ephemeris files are already available.",
                "Download Additional Asteroids",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return false;
        }

        string action = SEExtraBodies.downloadsAreOutOfDate() ? "update outdated" : "download additional";
        // The size estimate is 0.4 MB per file, e.g. 3 files are shown as "1.2 MB".
        var confirm = System.Windows.MessageBox.Show(
            owner,
            $"RalreVia will {action} asteroid ephemeris files.\n\nFiles to download: {requiredFiles.Count}\nApproximate size: {requiredFiles.Count * 0.4:0.0} MB",
            "Download Additional Asteroids",
            System.Windows.MessageBoxButton.OKCancel,
            System.Windows.MessageBoxImage.Information);

        if (confirm != System.Windows.MessageBoxResult.OK)
            return false;

        var progress = new BatchDownloadProgressWindow(
            "Download Additional Asteroids",
            $"Downloading {requiredFiles.Count} asteroid ephemeris file{(requiredFiles.Count == 1 ? "" : "s")}...",
            RequestsForFileNames(requiredFiles),
            DefaultOptions())
        {
            Owner = owner
        };

        bool? ok = progress.ShowDialog();
        var result = progress.Result;
        // Called whatever the outcome, including a cancel, so availability is checked again after
        // any partial download.
        SEExtraBodies.resetAvailableFlags();

        if (ok != true || result is null || result.Canceled)
            return false;

        ShowResultMessage(owner, "Download Additional Asteroids", "asteroid ephemeris", result);
        // Returns true only if every finished file succeeded.
        return result.ErrorCount == 0;
    }

    public static BatchDownloadOptions DefaultOptions()
    {
        // Up to five files download at once, and existing files are overwritten.
        return new BatchDownloadOptions(
            destinationDirectory: SettingsPaths.EphemerisFolder,
            maxConcurrentDownloads: 5,
            overwriteExisting: true,
            deleteFilesLargerThanDestination: true);
    }

    public static void ShowResultMessage(System.Windows.Window owner, string title, string fileDescription, BatchDownloadResult result)
    {
        // Successes are FinishedCount minus ErrorCount, e.g. 10 finished with 2 errors reports 8
        // files, then 2 failures and at most five error messages.
        string message = $"{result.FinishedCount - result.ErrorCount} {fileDescription} file{(result.FinishedCount - result.ErrorCount == 1 ? "" : "s")} successfully downloaded.";
        if (result.ErrorCount > 0)
        {
            message += $"\n\n{result.ErrorCount} file{(result.ErrorCount == 1 ? "" : "s")} failed to download.";
            if (result.ErrorMessages.Count > 0)
                message += "\n\n" + string.Join("\n", result.ErrorMessages.Take(5));
        }

        System.Windows.MessageBox.Show(
            owner,
            message,
            title,
            System.Windows.MessageBoxButton.OK,
            result.ErrorCount == 0 ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning);
    }
}
