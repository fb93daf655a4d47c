/*
 * Keeps, for each of the two wheel types and for chart counts 1 to 4, the list of available wheel
 * design filenames, their loaded definitions and the default design. The shared instance is
 * created on first access, and its constructor fills these tables through reloadChartWheels. That
 * method scans the user designs folder and the bundled set by extension (wh1..wh4 and di1..di4),
 * then calls reloadDefaultSettings. reloadDefaultSettings reads the defaults from AppDefaults and
 * replaces any default that no longer exists, saving the settings if it changed one. Public
 * lookups clamp the chart count into 1..4, so any integer is accepted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalreVia.Common.Settings;

namespace RalreVia.Rendering.Wheels
{
    public class ChartWheels
    {
        static ChartWheels? _shared;
        public static ChartWheels shared
        {
            // The constructor loads every table with sendNotification false, so creating the
            // instance does not raise WheelFilesWereReloaded.
            get => _shared ?? (_shared = new ChartWheels());
        }

        /// <summary>
        /// Raised with a null sender, and only when reloadChartWheels is called with true.
        /// </summary>
        public static event EventHandler? WheelFilesWereReloaded;

        /// <summary>
        /// The first index is 0 for wheels (".wh" files) and 1 for dials (".di" files). The second
        /// index is the chart count minus one.
        /// </summary>
        readonly List<string>[,] _wheelDialFilenames = new List<string>[2, 4];        //[WheelType, chartCount][dialFilenames]

        readonly List<WheelDefinition>[,] _wheelDialDefinitions = new List<WheelDefinition>[2, 4];        //[WheelType, chartCount][dialDefinitions]

        readonly string[,] _defaultWheelDialFilename = new string[2, 4];        //[WheelType, chartCount][defaultFilenames]

        readonly WheelDefinition[,] _defaultWheelDialDefinition = new WheelDefinition[2, 4];        //[WheelType, chartCount][defaultDefinitions]

        private ChartWheels()
        {
            reloadChartWheels(false);
        }

        /// <summary>
        /// Turns any chart count into a table index, for example 0 gives 0, 2 gives 1 and 7 gives
        /// 3.
        /// </summary>
        static int ClampChartCountIndex(int chartCount)
        {
            if (chartCount < 1)
                chartCount = 1;
            if (chartCount > 4)
                chartCount = 4;
            return chartCount - 1;
        }

        public List<string> wheelFilenamesOfType(WheelType wheelType, int chartCount)
        {
            // Returns the stored list itself rather than a copy, so a caller that changes it
            // changes the table until the next reload.
            return _wheelDialFilenames[(int)wheelType, ClampChartCountIndex(chartCount)]
                   ?? new List<string>();
        }

        public List<WheelDefinition> wheelDefinitionsOfType(WheelType wheelType, int chartCount)
        {
            return _wheelDialDefinitions[(int)wheelType, ClampChartCountIndex(chartCount)]
                   ?? new List<WheelDefinition>();
        }

        public string defaultWheelFilenameOfType(WheelType wheelType, int chartCount)
        {
            return _defaultWheelDialFilename[(int)wheelType, ClampChartCountIndex(chartCount)]
                   ?? "";
        }

        public WheelDefinition defaultWheelDefinitionOfType(WheelType wheelType, int chartCount)
        {
            // Resolves the stored default filename on each call through the user-folder, built-in
            // and fallback chain of wheelDefinitionFromFilename.
            return wheelDefinitionFromFilename(defaultWheelFilenameOfType(wheelType, chartCount));
        }

        public void reloadChartWheels(bool sendNotification)
        {
            for (WheelType type = WheelType.WheelType_Wheel; (int)type < 2; ++type)
            {
                // The chart count is appended to the extension, so dials for three charts are
                // matched as "*.di3".
                string extension = type == WheelType.WheelType_Wheel ? "wh" : "di";
                for (int chartCount = 1; chartCount <= 4; ++chartCount)
                {
                    var filenames = filenamesForExtension($"{extension}{chartCount}");
                    _wheelDialFilenames[(int)type, chartCount - 1] = filenames;
                    _wheelDialDefinitions[(int)type, chartCount - 1] =
                        filenames.Select(wheelDefinitionFromFilename).ToList();
                }
            }
            // Must run after both filename tables are filled, because a missing default falls back
            // to the first filename listed for its slot.
            reloadDefaultSettings();
            if (sendNotification)
                WheelFilesWereReloaded?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// User-folder files are listed first, then bundled names not already seen, compared
        /// without regard to case. A user file therefore takes the place of a bundled one with the
        /// same name.
        /// </summary>
        static List<string> filenamesForExtension(string extension)
        {
            List<string> names = new();
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

            try
            {
                foreach (string file in Directory.GetFiles(SettingsPaths.WheelDesignsFolder, $"*.{extension}"))
                {
                    string name = Path.GetFileName(file);
                    if (seen.Add(name))
                        names.Add(name);
                }
            }
            catch (IOException)
            {
            }

            foreach (string bundled in WheelDefinition.AvailableBundled)
            {
                if (!bundled.EndsWith($".{extension}", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (seen.Add(bundled))
                    names.Add(bundled);
            }

            return names;
        }

        public void reloadDefaultSettings()
        {
            var defaults = AppDefaults.shared;

            _defaultWheelDialFilename[0, 0] = defaults.defWheelStyleUni;
            _defaultWheelDialFilename[0, 1] = defaults.defWheelStyleBi;
            _defaultWheelDialFilename[0, 2] = defaults.defWheelStyleTri;
            _defaultWheelDialFilename[0, 3] = defaults.defWheelStyleQuad;

            _defaultWheelDialFilename[1, 0] = defaults.defDialStyleUni;
            _defaultWheelDialFilename[1, 1] = defaults.defDialStyleBi;
            _defaultWheelDialFilename[1, 2] = defaults.defDialStyleTri;
            _defaultWheelDialFilename[1, 3] = defaults.defDialStyleQuad;

            // Tracks whether any setting was rewritten, so AppDefaults is saved at most once after
            // all eight slots are checked.
            bool defaultsChanged = false;

            for (int type = 0; type <= 1; type++)
            {
                for (int chartCount = 1; chartCount <= 4; chartCount++)
                {
                    string filename = _defaultWheelDialFilename[type, chartCount - 1];
                    if (!defaultDesignExists(filename))
                    {
                        var candidates = _wheelDialFilenames[type, chartCount - 1];
                        // With no designs listed for a slot, a built-in name is used instead, for
                        // example "RalreVia.wh2" for wheels with two charts.
                        string fallback = candidates is { Count: > 0 }
                            ? candidates[0]
                            : type == 0
                                ? $"RalreVia.wh{chartCount}"
                                : $"RalreVia.di{chartCount}";

                        // When the fallback equals the missing name, nothing is written or saved.
                        // The name is kept and left to the fallbacks in
                        // wheelDefinitionFromFilename.
                        if (!string.Equals(fallback, filename, StringComparison.OrdinalIgnoreCase))
                        {
                            filename = fallback;
                            _defaultWheelDialFilename[type, chartCount - 1] = filename;
                            writeDefaultDesignToAppDefaults((WheelType)type, chartCount, filename);
                            defaultsChanged = true;
                        }
                    }

                    _defaultWheelDialDefinition[type, chartCount - 1] = wheelDefinitionFromFilename(filename);
                }
            }

            if (defaultsChanged)
                defaults.Save();
        }

        /// <summary>
        /// A null or empty name counts as missing. Otherwise the user folder is checked first, an
        /// IOException there is treated as not found, and then the bundled names are compared
        /// without regard to case.
        /// </summary>
        static bool defaultDesignExists(string filename)
        {
            if (string.IsNullOrEmpty(filename))
                return false;

            try
            {
                string path = Path.Combine(SettingsPaths.WheelDesignsFolder, filename);
                if (File.Exists(path))
                    return true;
            }
            catch (IOException)
            {
            }

            return WheelDefinition.AvailableBundled.Any(n =>
                string.Equals(n, filename, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Any chart count other than 1, 2 or 3 writes the four-chart setting.
        /// </summary>
        static void writeDefaultDesignToAppDefaults(WheelType type, int chartCount, string filename)
        {
            var defaults = AppDefaults.shared;
            if (type == WheelType.WheelType_Wheel)
            {
                switch (chartCount)
                {
                    case 1:
                        defaults.defWheelStyleUni = filename;
                        break;
                    case 2:
                        defaults.defWheelStyleBi = filename;
                        break;
                    case 3:
                        defaults.defWheelStyleTri = filename;
                        break;
                    default:
                        defaults.defWheelStyleQuad = filename;
                        break;
                }
            }
            else
            {
                switch (chartCount)
                {
                    case 1:
                        defaults.defDialStyleUni = filename;
                        break;
                    case 2:
                        defaults.defDialStyleBi = filename;
                        break;
                    case 3:
                        defaults.defDialStyleTri = filename;
                        break;
                    default:
                        defaults.defDialStyleQuad = filename;
                        break;
                }
            }
        }

        public bool fileMayBeDeletedFromUserFolder(string fileNoPath)
        {
            // Bundled names return true at once, without the default check below.
            if (WheelDefinition.AvailableBundled.Any(n =>
                    string.Equals(n, fileNoPath, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            // Treat a file as non-deletable when it is the default design for the chart count
            // given by its extension.
            string extension = Path.GetExtension(fileNoPath).TrimStart('.');
            // Reads the chart count from the digits after the two-letter prefix, for example
            // "My.di3" gives extension "di3", chart count 3 and type index 1. A count that is
            // missing, not a number or outside 1..4 becomes 1.
            int chartCount = 1;
            if (extension.Length > 2 && int.TryParse(extension.AsSpan(2), out int parsedCount))
                chartCount = parsedCount;
            if (chartCount < 1 || chartCount > 4)
                chartCount = 1;

            // Every extension that does not start with "di" is treated as a wheel.
            int typeIndex = extension.StartsWith("di", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            string defaultFilename = _defaultWheelDialFilename[typeIndex, chartCount - 1];
            // A file is deletable only when it differs, ignoring case, from the default stored for
            // its slot.
            return !string.Equals(fileNoPath, defaultFilename, StringComparison.OrdinalIgnoreCase);
        }

        public WheelDefinition wheelDefinitionFromFilename(string filename)
        {
            if (!string.IsNullOrEmpty(filename))
            {
                // The user folder takes precedence over a built-in design with the same name.
                // Exceptions from FromFile are not caught.
                string userPath = Path.Combine(SettingsPaths.WheelDesignsFolder, filename);
                if (File.Exists(userPath))
                    return WheelDefinition.FromFile(userPath);

                try
                {
                    return WheelDefinition.FromBuiltin(filename);
                }
                catch (FileNotFoundException)
                {
                }
            }

            // The second fallback uses the built-in design for the same extension, for example
            // "Missing.di4" becomes "RalreVia.di4". A name without an extension skips straight to
            // an empty definition.
            string extension = Path.GetExtension(filename ?? "").TrimStart('.');
            if (!string.IsNullOrEmpty(extension))
            {
                try
                {
                    return WheelDefinition.FromBuiltin($"RalreVia.{extension}");
                }
                catch (FileNotFoundException)
                {
                }
            }

            return new WheelDefinition();
        }
    }
}
