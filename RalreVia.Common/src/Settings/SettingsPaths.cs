using System;
using System.IO;

namespace RalreVia.Common.Settings;

/// <summary>
/// Where the program keeps its per-user files: a RalreVia folder under the user's application-data folder.
/// </summary>
public static class SettingsPaths
{
    private static string? _root;

    /// <summary>The per-user settings folder (created when first used or set).</summary>
    public static string Root
    {
        get
        {
            if (_root == null)
                Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalreVia");
            return _root!;
        }
        set
        {
            Directory.CreateDirectory(value);
            _root = value;
        }
    }

    private static string Folder(string name)
    {
        string path = Path.Combine(Root, name);
        Directory.CreateDirectory(path);
        return path;
    }

    public static string PreferencesFile => Path.Combine(Root, "preferences.json");
    public static string RegistrationFile => Path.Combine(Root, "registration.json");
    public static string DynamicJobsFile => Path.Combine(Root, "dynamicJobs.json");
    public static string PointSetsFile => Path.Combine(Root, "pointSets.json");
    public static string PlacesFile => Path.Combine(Root, "places.json");
    public static string MruChartFilesFile => Path.Combine(Root, "mruChartFiles.json");
    public static string MruSearchLocationsFile => Path.Combine(Root, "mruSearchLocations.json");
    public static string MruChartsFile => Path.Combine(Root, "mruCharts.json");
    public static string FavChartsFile => Path.Combine(Root, "favCharts.json");
    public static string WrkChartsFile => Path.Combine(Root, "wrkCharts.json");
    public static string ChartSearchesFile => Path.Combine(Root, "chartSearches.json");
    public static string LastChartSearchFile => Path.Combine(Root, "lastChartSearch.json");
    public static string ReportsFile => Path.Combine(Root, "reports.json");
    public static string MruSheetsFile => Path.Combine(Root, "mruSheets.json");
    public static string FavSheetsFile => Path.Combine(Root, "favSheets.json");
    public static string MruInterpretationsFile => Path.Combine(Root, "mruInterpretations.json");
    public static string ZodiacsMruFile => Path.Combine(Root, "mruZodiacs.json");
    public static string HousesMruFile => Path.Combine(Root, "mruHouses.json");
    public static string EphemerisFolder => Folder("Ephemeris");
    public static string WheelDesignsFolder => Folder("WheelDesigns");
    public static string CrashReportsFolder => Folder("CrashReports");

    /// <summary>The folder for the user's own chart files: Documents/RalreVia.</summary>
    public static string DefaultUserFilesFolder()
    {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "RalreVia");
        Directory.CreateDirectory(path);
        return path;
    }
}
