using System;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace RalreVia.App.Theming;

/// <summary>
/// Swaps the WPF resource dictionaries that back every <see cref="ColorThemeUtility"/>
/// token from the light set to the dark set (and back).
///
/// Theme membership:
/// <list type="bullet">
/// <item><c>pack://application:,,,/RalreVia;component/Styles/Themes/Light.xaml</c></item>
/// <item><c>pack://application:,,,/RalreVia;component/Styles/Themes/Dark.xaml</c></item>
/// </list>
/// </summary>
public static class ThemeManager
{
    private static readonly Uri LightUri = new("pack://application:,,,/RalreVia;component/Styles/Themes/Light.xaml", UriKind.Absolute);
    private static readonly Uri DarkUri  = new("pack://application:,,,/RalreVia;component/Styles/Themes/Dark.xaml",  UriKind.Absolute);

    private static ResourceDictionary? _current;

    public static bool IsDark { get; private set; }

    /// <summary>
    /// Switches the application's color tokens to either light or dark.
    /// Safe to call repeatedly; the new dictionary is added before the
    /// previous one is removed.
    /// </summary>
    public static void Apply(bool dark)
    {
        // IsDark records the requested theme even when there is no Application and nothing is
        // applied.
        IsDark = dark;
        Application app = Application.Current;
        if (app is null) return;

        ResourceDictionary next = new() { Source = dark ? DarkUri : LightUri };
        Collection<ResourceDictionary> merged = app.Resources.MergedDictionaries;

        // The new dictionary is added before the old one is removed, so every token stays defined
        // throughout the swap. Removing first would briefly leave resource lookups with no value.
        merged.Add(next);
        // Only the dictionary this class added last is removed, and other merged dictionaries
        // stay. On the first call there is none to remove.
        if (_current is not null) merged.Remove(_current);
        _current = next;
    }
}

internal static class WindowTitleBar
{
    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int pvAttribute, int cbAttribute);

    // Windows 10 20H1 and later, Windows 11
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    // Windows 10 builds before 20H1
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE_PRE_20H1 = 19;

    public static void Apply(System.Windows.Window? window, bool dark)
    {
        if (window is null) return;

        try
        {
            IntPtr hwnd = new WindowInteropHelper(window).Handle;
            // The handle is zero until the window's source has been created, and in that case
            // nothing is set.
            if (hwnd == IntPtr.Zero) return;

            // DWM takes a BOOL by reference with its byte size: 1 for dark, 0 for light.
            int value = dark ? 1 : 0;
            int result = DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, sizeof(int));
            // A nonzero HRESULT means this build does not know attribute 20, so the older
            // attribute 19 is tried.
            if (result != 0)
            {
                DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_PRE_20H1, ref value, sizeof(int));
            }
        }
        catch
        {
            // Non-Windows or DWM unavailable; silently ignore
        }
    }

    public static void ApplyToAllWindows(bool dark)
    {
        if (Application.Current is null) return;
        foreach (System.Windows.Window window in Application.Current.Windows)
        {
            Apply(window, dark);
        }
    }
}
