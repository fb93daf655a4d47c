using System;
using System.Windows;
using RalreVia.AcsAtlas;
using RalreVia.App.CrashReporting;
using RalreVia.Common.Settings;
using RalreVia.Licensing;

namespace RalreVia.App;

/// <summary>The program's entry point: crash reporting, the atlas, the app controller, the theme and the main window.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Set up first, so every later startup step runs with crash reporting active.
        CrashReportingService.shared.Initialize(this);
        // acsatlas64.dll and its data files are in the program's folder.
        ACSAtlas.Initialize(AppContext.BaseDirectory);
        // Created after the atlas is initialized, because Initialize wires timezone lookups to
        // ACSAtlas.shared. It also comes before the URL is applied, so the stored license has
        // already been verified.
        _ = AppController.shared;   // its constructor runs Initialize()
        // Only the first argument that starts with the license scheme (in any case) is used.
        if (e.Args.FirstOrDefault(arg => arg.StartsWith(LicenseManager.UrlScheme + "://", StringComparison.OrdinalIgnoreCase)) is { } licenseUrl)
            AppController.shared.applyRegistrationFromUrl(licenseUrl);
        MainWindow = new MainWindow();
        MainWindow.Show();
        // After Show, so the main window's title bar follows the theme too.
        AppearanceManager.shared.Apply();
        AppController.shared.restoreAllSavedSheetWindows(MainWindow);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        CrashReportingService.shared.Shutdown();
        // Settings are written as the last step before base shutdown.
        AppDefaults.shared.Save();
        base.OnExit(e);
    }
}
