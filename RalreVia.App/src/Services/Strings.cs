namespace RalreVia.App.Services;

/// <summary>User-visible texts shared by several windows.</summary>
public static class Strings
{
    public const string demoModeLimitationTitle = "Demo Mode";
    public const string demoModeLimitationPrefix = "This is a limitation of the demo mode.";
    public const string demoModeLimitationSuffix = "Register RalreVia (Help > Register) to remove the demo limitations.";
}
