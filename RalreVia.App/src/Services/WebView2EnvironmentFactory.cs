using System.IO;
using Microsoft.Web.WebView2.Core;
using RalreVia.Common.Settings;

namespace RalreVia.App.Services;

/// <summary>
/// The one WebView2 environment the program's browsers share, with its user-data folder under the settings root
/// (not beside the program, which may be read-only).
/// </summary>
public static class WebView2EnvironmentFactory
{
    private static Task<CoreWebView2Environment>? _environment;

    public static Task<CoreWebView2Environment> EnvironmentAsync()
    {
        if (_environment is null || _environment.IsFaulted || _environment.IsCanceled)
            _environment = CoreWebView2Environment.CreateAsync(null, Path.Combine(SettingsPaths.Root, "WebView2"));
        return _environment;
    }
}
