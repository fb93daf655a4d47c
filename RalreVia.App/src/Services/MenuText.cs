namespace RalreVia.App.Services;

public static class MenuText
{
    /// <summary>Doubles each underscore so that a menu header shows it instead of taking it as an access key.</summary>
    public static string Escape(string text) => (text ?? "").Replace("_", "__");
}
