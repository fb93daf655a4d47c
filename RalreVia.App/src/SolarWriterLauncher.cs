/*
 * Finds an external report writer's installation through the current user's registry, lists its
 * report definition files as WPF menu items grouped by how many charts each needs, and launches a
 * chosen report with the charts currently selected in the app. SolarWriterInstallation.Load reads
 * the system folder from the registry and builds a SolarWriterReport for each .swp file there,
 * reading captions and chart count through the INI reader. Every public menu method goes through
 * TryLoadInstallation first, which shows an install prompt on any failure. Clicking an item writes
 * the charts to Start.cht, records the report and chart entries under the Start registry key, and
 * then starts writer.exe with DoStart.
 */
namespace RalreVia.App;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RalreVia.Common.ChartFiles;

public sealed class SolarWriterLauncher
{
    /// <summary>
    /// Snapshot of one installation: the resolved system folder, the writer executable path inside
    /// it, the registry view where the settings were found, and the reports sorted by display name.
    /// </summary>
    public sealed record SolarWriterInstallation(
        string SystemPath,
        string WriterExe,
        RegistryView RegistryView,
        IReadOnlyList<SolarWriterReport> Reports)
    {
        /// <summary>
        /// Tries each registry view in turn and returns the first one that has the System key. A
        /// view whose key exists but whose path is empty or missing throws out of here at once, so
        /// later views are not tried.
        /// </summary>
        public static SolarWriterInstallation Load()
        {
            // A 32-bit OS has no 64-bit view, so only Default and Registry32 are tried there.
            var views = Environment.Is64BitOperatingSystem
                ? new[] { RegistryView.Default, RegistryView.Registry32, RegistryView.Registry64 }
                : new[] { RegistryView.Default, RegistryView.Registry32 };

            foreach (var view in views.Distinct())
            {
                if (TryLoadFromView(view) is { } loaded)
                {
                    return loaded;
                }
            }

            throw new InvalidOperationException(
                @"Registry key not found: HKCU\Software\Esoteric Technologies\Solar Writer\System");
        }

        /// <summary>
        /// Returns null only when the System key is absent in this view; a present but unusable key
        /// throws instead.
        /// </summary>
        private static SolarWriterInstallation? TryLoadFromView(RegistryView view)
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);
            using var key = baseKey.OpenSubKey(SystemSubKey);
            if (key is null)
            {
                return null;
            }

            var rawPath = key.GetValue(SystemPathValueName) as string;
            // Surrounding whitespace and quote marks are stripped, so a stored value of "C:\Path"
            // in quotes is read as C:\Path.
            var systemPath = rawPath?.Trim().Trim('"') ?? "";
            if (string.IsNullOrWhiteSpace(systemPath))
            {
                throw new InvalidOperationException(
                    @"Registry value is missing or empty: HKCU\Software\Esoteric Technologies\Solar Writer\System\SystemPath");
            }

            // Environment variables such as %APPDATA% are expanded before the path is made
            // absolute.
            systemPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(systemPath));
            if (!Directory.Exists(systemPath))
            {
                throw new DirectoryNotFoundException($"Solar Writer SystemPath does not exist: {systemPath}");
            }

            // Only the top level of the folder is searched; a folder with no .swp files gives an
            // empty report list rather than an error.
            var reports = Directory.EnumerateFiles(systemPath, "*.swp")
                .Select(SolarWriterReport.FromFile)
                .OrderBy(report => report.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            return new SolarWriterInstallation(
                systemPath,
                Path.Combine(systemPath, "writer.exe"),
                view,
                reports);
        }
    }

    /// <summary>
    /// One report definition file: its bare file name, the caption shown in the menu, and whether
    /// it needs one or two charts.
    /// </summary>
    public sealed record SolarWriterReport(
        string SwpFile,
        string DisplayName,
        int NumCharts)
    {
        public static SolarWriterReport FromFile(string path)
        {
            var fileName = Path.GetFileName(path);
            var description = IniFile.ReadString(
                path,
                "Report",
                "SelectCaption",
                "");

            // SelectCaption is preferred; when it is blank, Caption is used, and "-" when that is
            // also missing.
            if (string.IsNullOrWhiteSpace(description))
            {
                description = IniFile.ReadString(
                    path,
                    "Report",
                    "Caption",
                    "-");
            }

            var synastry = IniFile.ReadString(path, "Report", "Synastry", "");

            // Only a Synastry value that parses to exactly 1 gives two charts; "1" gives 2, while
            // "2", "yes", blank or a missing key all give 1.
            var numCharts = int.TryParse(
                synastry,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var synastryValue) && synastryValue == 1
                    ? 2
                    : 1;

            var displayName = description.Trim();
            return new SolarWriterReport(fileName, displayName, numCharts);
        }
    }

    private static class IniFile
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetPrivateProfileString(
            string lpAppName,
            string lpKeyName,
            string lpDefault,
            StringBuilder lpReturnedString,
            int nSize,
            string lpFileName);

        /// <summary>
        /// Reads one INI value through the Win32 profile API, growing the buffer until the value
        /// fits.
        /// </summary>
        public static string ReadString(string path, string section, string key, string defaultValue)
        {
            var buffer = new StringBuilder(512);
            while (true)
            {
                var count = GetPrivateProfileString(section, key, defaultValue, buffer, buffer.Capacity, path);
                // The API truncates a value that is too long and then returns capacity minus one,
                // so that count means the result may be cut off. With 512 chars and a 600-char
                // value, the first call returns 511, the buffer grows to 1024, and the second call
                // returns 600.
                if (count < buffer.Capacity - 1)
                {
                    return buffer.ToString(0, count);
                }
                buffer.EnsureCapacity(buffer.Capacity * 2);
            }
        }
    }

    private const string ProductPageUrl = "https://report-writer-vendor.example/products/report-writers/";
    private const string BaseRegistryKey = @"Software\Esoteric Technologies\Solar Writer";
    private const string SystemSubKey = BaseRegistryKey + @"\System";
    private const string StartSubKey = BaseRegistryKey + @"\Start";
    private const string SystemPathValueName = "SystemPath";
    /// <summary>
    /// Size the chart file header is zero-padded to before the chart records begin.
    /// </summary>
    private const int Sf5HeaderSize = 292;

    /// <summary>
    /// Source of the chart selection that decides which items are enabled and which charts are
    /// written.
    /// </summary>
    private readonly AppController _appController;

    public SolarWriterLauncher(AppController appController)
    {
        _appController = appController;
    }

    /// <summary>
    /// Loads the installation and opens a freshly built menu just below the target; nothing opens
    /// when loading fails, after the prompt has been shown.
    /// </summary>
    public void ShowReportsMenu(FrameworkElement placementTarget, Window owner)
    {
        if (!TryLoadInstallation(owner, out var installation))
        {
            return;
        }

        var menu = BuildReportsMenu(owner, installation);
        menu.PlacementTarget = placementTarget;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        // Any context menu the target already had is replaced by this one.
        placementTarget.ContextMenu = menu;
        menu.IsOpen = true;
    }

    public ContextMenu BuildReportsMenu(Window owner, SolarWriterInstallation installation)
    {
        var menu = new ContextMenu();
        PopulateReportMenuItems(menu.Items, owner, installation);
        return menu;
    }

    /// <summary>
    /// Clears the collection first, so calling it again rebuilds the items rather than appending to
    /// them.
    /// </summary>
    public void PopulateReportMenuItems(ItemCollection items, Window owner, SolarWriterInstallation installation)
    {
        items.Clear();
        items.Add(HeaderItem("Solar Writer Reports"));

        // FromFile only ever gives 1 or 2, so every report falls into one of the two groups, still
        // in name order.
        var oneChartReports = installation.Reports.Where(report => report.NumCharts == 1).ToList();
        var twoChartReports = installation.Reports.Where(report => report.NumCharts == 2).ToList();

        items.Add(new Separator());
        items.Add(HeaderItem("1 Chart Reports"));
        AddReportItems(items, owner, installation, oneChartReports, 1);

        items.Add(new Separator());
        items.Add(HeaderItem("2 Chart Reports"));
        AddReportItems(items, owner, installation, twoChartReports, 2);
    }

    public void PopulateReportsSubmenu(MenuItem parentItem, Window owner)
    {
        parentItem.Items.Clear();

        // A failed load has already shown the install prompt; the disabled item then keeps the
        // submenu from being empty.
        if (!TryLoadInstallation(owner, out var installation))
        {
            parentItem.Items.Add(
                new MenuItem { Header = "Solar Writer is not installed", IsEnabled = false });
            return;
        }

        PopulateReportMenuItems(parentItem.Items, owner, installation);
    }

    /// <summary>
    /// Any failure here, whether a non-Windows OS, a registry or folder exception, or a missing
    /// writer.exe, shows the install prompt and returns false with a null installation.
    /// </summary>
    public bool TryLoadInstallation(Window owner, [NotNullWhen(true)] out SolarWriterInstallation? installation)
    {
        if (!OperatingSystem.IsWindows())
        {
            installation = null;
            ShowSolarWriterMissingAlert(owner);
            return false;
        }

        try
        {
            installation = SolarWriterInstallation.Load();
            if (!File.Exists(installation.WriterExe))
            {
                ShowSolarWriterMissingAlert(owner);
                installation = null;
                return false;
            }
            return true;
        }
        catch
        {
            // Every exception from Load is handled the same way as a missing installation.
            installation = null;
            ShowSolarWriterMissingAlert(owner);
            return false;
        }
    }

    private void AddReportItems(
        ItemCollection items,
        Window owner,
        SolarWriterInstallation installation,
        IReadOnlyList<SolarWriterReport> reports,
        int chartCount)
    {
        // An empty group still gets a disabled placeholder so its header is never left with
        // nothing below it.
        if (reports.Count == 0)
        {
            items.Add(new MenuItem { Header = "No reports found", IsEnabled = false });
            return;
        }

        // Enabled state reflects the selection when the menu is built; LaunchReport checks the
        // selection again at click time.
        var canOpen = HaveSelectedCharts(chartCount);

        foreach (var report in reports)
        {
            var item = new MenuItem
            {
                Header = report.DisplayName,
                IsEnabled = canOpen
            };
            // Each handler captures its own report, so clicking launches the report whose caption
            // was shown.
            item.Click += (_, _) => LaunchReport(owner, installation, report);
            items.Add(item);
        }
    }

    /// <summary>
    /// True when at least chartCount charts are selected and each of the first chartCount entries
    /// holds a chart.
    /// </summary>
    private bool HaveSelectedCharts(int chartCount)
    {
        if (_appController.numChartsSelected < chartCount)
        {
            return false;
        }

        for (var index = 0; index < chartCount; index++)
        {
            if (_appController.selectedCharts[index].chart == null)
            {
                return false;
            }
        }

        return true;
    }

    private void LaunchReport(Window owner, SolarWriterInstallation installation, SolarWriterReport report)
    {
        if (!HaveSelectedCharts(report.NumCharts))
        {
            System.Windows.MessageBox.Show(
                owner,
                report.NumCharts == 1
                    ? "Select a chart before opening a Solar Writer report."
                    : "Select two charts before opening this Solar Writer report.",
                "Solar Writer Reports",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        try
        {
            // Only the first NumCharts selected charts are used, in selection order, which becomes
            // their order in the file.
            var charts = _appController.selectedCharts
                .Take(report.NumCharts)
                .Select(selected => selected.chart.StoredChart)
                .ToList();

            // The chart file always goes to the same name in the system folder, overwriting the
            // one from the previous launch.
            var startupChartPath = Path.Combine(installation.SystemPath, "Start.cht");
            WriteSolarFireV5ChartFile(startupChartPath, charts);
            // The chart file and the registry entries are both written before the process starts;
            // a failure in either step skips the launch.
            WriteStartRegistry(installation, report, startupChartPath, charts.Count);

            Process.Start(new ProcessStartInfo
            {
                FileName = installation.WriterExe,
                Arguments = "DoStart",
                WorkingDirectory = installation.SystemPath,
                UseShellExecute = false
            });
        }
        catch (Exception ex)
        {
            // Errors from writing the file, writing the registry or starting the process all end
            // here with the exception's message.
            System.Windows.MessageBox.Show(
                owner,
                "Solar Writer could not be launched.\n\n" + ex.Message,
                "Solar Writer Reports",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Writes the header, pads it with zeros to Sf5HeaderSize, then appends each chart's record
    /// back to back.
    /// </summary>
    private static void WriteSolarFireV5ChartFile(string path, IReadOnlyList<SF5ChartRecord> charts)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");

        // File.Create truncates an existing file, so no records from an earlier launch remain.
        using var stream = File.Create(path);
        var header = new SF5ChartHeader
        {
            Version = SFChartFileType.SF_v5,
            Description = "SF5 Charts"
        }.toData();

        stream.Write(header, 0, header.Length);
        stream.Write(new byte[Sf5HeaderSize - header.Length]);

        foreach (var chart in charts)
        {
            var data = chart.toSolarWriterData();
            stream.Write(data, 0, data.Length);
        }
    }

    /// <summary>
    /// Uses the same registry view the installation was loaded from, so the Start key sits beside
    /// the System key that was read.
    /// </summary>
    private static void WriteStartRegistry(
        SolarWriterInstallation installation,
        SolarWriterReport report,
        string chartFilePath,
        int chartCount)
    {
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, installation.RegistryView);
        using var startKey = baseKey.CreateSubKey(StartSubKey, true)
            ?? throw new InvalidOperationException(@"Unable to create HKCU\Software\Esoteric Technologies\Solar Writer\Start.");

        // Only the bare .swp file name is stored, not its full path.
        startKey.SetValue("Report", report.SwpFile, RegistryValueKind.String);
        startKey.SetValue("Done", "0", RegistryValueKind.String);

        // The first chart uses unsuffixed names and later ones are numbered: with two charts this
        // writes ChartFile and ChartIndex as "1", then ChartFile2 and ChartIndex2 as "2", both
        // files pointing to the same path.
        for (var index = 0; index < chartCount; index++)
        {
            var suffix = index == 0 ? "" : (index + 1).ToString(CultureInfo.InvariantCulture);
            startKey.SetValue("ChartFile" + suffix, chartFilePath, RegistryValueKind.String);
            startKey.SetValue(
                "ChartIndex" + suffix,
                (index + 1).ToString(CultureInfo.InvariantCulture),
                RegistryValueKind.String);
        }

        // Removes numbered entries above chartCount up to 4 without failing if they are absent, so
        // a one-chart launch clears ChartFile2 through ChartFile4 left by earlier launches.
        for (var index = chartCount + 1; index <= 4; index++)
        {
            var suffix = index.ToString(CultureInfo.InvariantCulture);
            startKey.DeleteValue("ChartFile" + suffix, false);
            startKey.DeleteValue("ChartIndex" + suffix, false);
        }
    }

    /// <summary>
    /// Disabled grey italic item used as a section label rather than an action.
    /// </summary>
    private static MenuItem HeaderItem(string text)
    {
        return new MenuItem
        {
            Header = text,
            IsEnabled = false,
            FontStyle = FontStyles.Italic,
            Foreground = System.Windows.Media.Brushes.Gray
        };
    }

    /// <summary>
    /// Offers to open the product page; answering No just closes the dialog.
    /// </summary>
    private static void ShowSolarWriterMissingAlert(Window owner)
    {
        var result = System.Windows.MessageBox.Show(
            owner,
            "Solar Writer is not installed on this computer.\n\n" +
            "Solar Writer is a separate professional report writer app available from FentaTro.\n\n" +
            ProductPageUrl +
            "\n\nOpen the Solar Writer product page now?",
            "Solar Writer Reports",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // Shell execute hands the URL to the system's default handler, since it is not an
            // executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = ProductPageUrl,
                UseShellExecute = true
            });
        }
        catch
        {
            // Ignore browser launch failures here; the app can continue.
        }
    }
}
