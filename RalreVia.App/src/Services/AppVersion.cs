using System.Reflection;

namespace RalreVia.App.Services;

/// <summary>Version facts of this build, read from the RalreVia assembly's attributes.</summary>
public static class AppVersion
{
    private static readonly Assembly Assembly = typeof(AppVersion).Assembly;
    private static readonly Version Version = Assembly.GetName().Version ?? new Version(1, 0, 0, 0);
    private static readonly string InformationalVersion =
        Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";

    /// <summary>Major.minor.patch.</summary>
    public static string FullVersion => Version.ToString(3);
    public static int BuildNumber => Math.Max(0, Version.Revision);
    public static string VersionWithBuild => $"{FullVersion}.{BuildNumber}";
    public static string AboutVersionString => $"{FullVersion} (Build {BuildNumber})";

    /// <summary>The source commit the SDK appends to the informational version ("1.0.0+sha"), or "".</summary>
    public static string BuildCommit
    {
        get
        {
            int plus = InformationalVersion.IndexOf('+');
            return plus < 0 ? "" : InformationalVersion[(plus + 1)..];
        }
    }

    public static string Copyright => Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";

    /// <summary>This build is not a beta: no beta period unlocks the program, the licence check stays in force.</summary>
    public static bool IsBeta => false;

    /// <summary>End of the beta period; a build that is not a beta has none, so it has already passed.</summary>
    public static DateTime BetaExpiryDate => DateTime.MinValue;

    public static string BetaDaysRemainingText
    {
        get
        {
            int days = Math.Max(0, (BetaExpiryDate - DateTime.Today).Days);
            return days == 1 ? "1 day" : $"{days} days";
        }
    }
}
