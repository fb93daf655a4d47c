namespace RalreVia.Common.Versioning;

/// <summary>Metadata for a published release.</summary>
public sealed class AppUpdateInfo
{
    public required string Version { get; init; }
    public int? Build { get; init; }
    public string? DownloadUrl { get; init; }
    public string? ReleaseNotesUrl { get; init; }

    /// <summary>Version, plus build when set.</summary>
    public string DisplayVersion => Build is { } b ? $"{Version} build {b}" : Version;
}

/// <summary>Result of an update check.</summary>
public sealed class AppUpdateCheckResult
{
    public required AppUpdateStatus Status { get; init; }

    /// <summary>
    /// Required yet nullable: every initializer must set it explicitly, and null is an allowed
    /// value.
    /// </summary>
    public required AppUpdateInfo? Latest { get; init; }
}
