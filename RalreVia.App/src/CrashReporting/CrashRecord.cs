namespace RalreVia.App.CrashReporting;

using System;

/// <summary>
/// Compile-time and runtime metadata bundled into every crash record.
/// All string fields are optional so the structure can be populated
/// progressively as more fields become available.
/// </summary>
public sealed class CrashMetadata
{
    public DateTimeOffset OccurredUtc { get; set; } = DateTimeOffset.UtcNow;
    public string AppVersion { get; set; } = "";
    public string BuildCommit { get; set; } = "";
    public string WindowsVersion { get; set; } = "";
    public string FrameworkDescription { get; set; } = "";
    public string ProcessArchitecture { get; set; } = "";
    public string OSArchitecture { get; set; } = "";
    public string ActiveWindow { get; set; } = "";
    public string ActiveController { get; set; } = "";
    public string CurrentAstroSheetPageType { get; set; } = "";
    public string SelectedMainPanel { get; set; } = "";
    public string SelectedMainViewMode { get; set; } = "";
    public string ExceptionSource { get; set; } = "";
}

/// <summary>
/// One crash occurrence: the exception plus its metadata.
/// Serialised as JSON to the crash-reports folder.
/// </summary>
public sealed class CrashRecord
{
    /// <summary>
    /// "N" format gives hex digits without hyphens, so the id can go straight into a file name. The
    /// store appends it so that two crashes in the same millisecond still get distinct files.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ExceptionType { get; set; } = "";
    public string ExceptionMessage { get; set; } = "";
    public string ExceptionStackTrace { get; set; } = "";
    public bool IsTerminating { get; set; }
    public string LocalFileName { get; set; } = "";
    public CrashMetadata Metadata { get; set; } = new();

    /// <summary>
    /// FullName can be null, hence the fallback to Name. ToString() keeps the exception type,
    /// message, inner exceptions and stack trace together, where StackTrace alone would drop them.
    /// </summary>
    public static CrashRecord FromException(Exception exception, CrashMetadata metadata, bool isTerminating) => new()
    {
        IsTerminating = isTerminating,
        ExceptionType = exception.GetType().FullName ?? exception.GetType().Name,
        ExceptionMessage = exception.Message,
        ExceptionStackTrace = exception.ToString(),
        Metadata = metadata
    };
}
