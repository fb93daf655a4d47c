namespace RalreVia.App.CrashReporting;

using System.IO;
using System.Text.Json;
using RalreVia.Common.Settings;

/// <summary>
/// Serialises a <see cref="CrashRecord"/> to JSON and writes it to the
/// crash-reports folder (<c>SettingsPaths.CrashReportsFolder</c>).
/// Returns the file path of the written record.
/// </summary>
public sealed class CrashRecordStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Persists the record and returns its full path, or <c>null</c> if the
    /// write failed (e.g. disk full). Never throws.
    /// </summary>
    public string? Write(CrashRecord record)
    {
        try
        {
            // Fields are fixed-width and most significant first, so file names sort
            // chronologically.
            string timestamp = record.Metadata.OccurredUtc.ToString("yyyyMMdd_HHmmss_fff");
            string filename = $"crash_{timestamp}_{record.Id}.json";
            string fullPath = Path.Combine(SettingsPaths.CrashReportsFolder, filename);
            // This is set before serialising so the JSON names its own file. It stays set even
            // when the write fails.
            record.LocalFileName = filename;
            File.WriteAllText(fullPath, JsonSerializer.Serialize(record, JsonOptions));
            return fullPath;
        }
        catch
        {
            // Any failure, including serialisation, ends here as null rather than an exception.
            return null;
        }
    }
}
