/*
 * Keeps a most-recently-used list of chart file paths, newest at index 0 and capped at a maximum
 * count taken from the app defaults. Adding, deleting and clearing each rewrite the whole list
 * through AppSettings. Lookups compare paths by full-path, upper-cased form, so two spellings of
 * the same file count as one entry, and the stored string is whichever spelling was passed in
 * last. A set of static helpers shortens a full path for display by finding a known
 * cloud-container token or the Documents folder and replacing the prefix with a label.
 * chartFileAtIndex links the two parts by shortening only the directory of a stored entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;

using RalreVia.Common.Settings;

namespace RalreVia.Common.ChartFiles
{
    /// <summary>
    /// MRU list of recently opened chart files.
    ///
    /// Persisted through AppSettings at SettingsPaths.MruChartFilesFile.
    /// Empty entries are dropped when the list is loaded.
    /// </summary>
    public class MRUChartFiles
    {
        /// <summary>
        /// Shape of the JSON written for the list; saveMRUList always writes Version as 1.
        /// </summary>
        private class MRUChartFilesStore
        {
            public int Version { get; set; } = 1;
            public List<string> Items { get; set; } = new();
        }

        /// <summary>
        /// Fallback cap, used when the stored preference is zero or negative.
        /// </summary>
        public const int MaxMRUChartFilesDefault = 10;
        /// <summary>
        /// Holds entries newest first, each kept exactly as the caller passed it.
        /// </summary>
        private readonly List<string> _mruFilesWithPath = new();
        public int maxMRUChartFiles { get; private set; }

        public MRUChartFiles()
        {
            int preferred = AppDefaults.shared.mruChartFilesMaxCount;
            this.maxMRUChartFiles = preferred > 0 ? preferred : MaxMRUChartFilesDefault;
            // Loading runs after the cap is set, so a stored list longer than the cap is cut to
            // size.
            loadFromDisk();
        }

        public int count => _mruFilesWithPath.Count;

        public void setMaxMRUChartFiles(int newMax)
        {
            // Only lowering the cap trims anything, and it drops the oldest entries from the end;
            // raising it just changes the limit.
            if (newMax < maxMRUChartFiles)
            {
                while (_mruFilesWithPath.Count > newMax)
                    _mruFilesWithPath.RemoveAt(_mruFilesWithPath.Count - 1);
            }
            maxMRUChartFiles = newMax;
            // Storing the cap in the app defaults lets the next instance start with it.
            AppDefaults.shared.mruChartFilesMaxCount = newMax;
            AppDefaults.shared.Save();
        }

        public void setAsLatestUsedFileWithPath(string file)
        {
            // Null or empty input is ignored and nothing is saved.
            if (string.IsNullOrEmpty(file)) return;

            string target = NormaliseForCompare(file);
            int foundIndex = -1;
            for (int i = 0; i < _mruFilesWithPath.Count; i++)
            {
                if (NormaliseForCompare(_mruFilesWithPath[i]) == target)
                {
                    foundIndex = i;
                    break;
                }
            }

            // An existing entry is moved to the front with the new spelling. The count does not
            // change, so no trim is needed: [A,B,C] with B becomes [B,A,C].
            if (foundIndex >= 0)
            {
                _mruFilesWithPath.RemoveAt(foundIndex);
                _mruFilesWithPath.Insert(0, file);
            }
            else
            {
                // A new entry goes in front and the oldest falls off: with a cap of 3, [A,B,C]
                // plus D becomes [D,A,B].
                _mruFilesWithPath.Insert(0, file);
                while (_mruFilesWithPath.Count > maxMRUChartFiles)
                    _mruFilesWithPath.RemoveAt(_mruFilesWithPath.Count - 1);
            }
            saveMRUList();
        }

        public string chartFileAtIndex(int index, string defDir)
        {
            // An out-of-range index yields an empty string rather than throwing.
            if (index < 0 || index >= _mruFilesWithPath.Count)
                return "";

            string fileWithPath = _mruFilesWithPath[index];
            // Any non-empty defDir selects the brief form.
            if (defDir.Length > 0)
            {
                // Caller wants a brief path: replace the leading directory with
                // the brief form for display.
                string parentDir = Path.GetDirectoryName(fileWithPath) ?? "";
                string fileName = Path.GetFileName(fileWithPath);
                // For example, with the Documents folder at /Users/x/Documents, the entry
                // /Users/x/Documents/Charts/a.SFcht is shown as Documents/Charts/a.SFcht.
                return CombineDisplayPath(briefDisplayPath(parentDir), fileName);
            }
            return fileWithPath;
        }

        public string fullPathAtIndex(int index)
        {
            // Returns the stored full path unshortened, or "" when out of range.
            return index >= 0 && index < _mruFilesWithPath.Count ? _mruFilesWithPath[index] : "";
        }

        public void deleteFileAtIndex(int index)
        {
            // An out-of-range index is ignored without saving.
            if (index < 0 || index >= _mruFilesWithPath.Count) return;
            _mruFilesWithPath.RemoveAt(index);
            saveMRUList();
        }

        public void deleteFileNameWithPath(string file)
        {
            // Removes only the first matching entry, and saves only when a match is found.
            string target = NormaliseForCompare(file);
            for (int i = 0; i < _mruFilesWithPath.Count; i++)
            {
                if (NormaliseForCompare(_mruFilesWithPath[i]) == target)
                {
                    _mruFilesWithPath.RemoveAt(i);
                    saveMRUList();
                    return;
                }
            }
        }

        public void clear()
        {
            _mruFilesWithPath.Clear();
            saveMRUList();
        }

        /// <summary>
        /// "Charts root folder" = the assumed parent of any chart file, used to
        /// compute brief display paths. Returns ~/Documents/RalreVia when the
        /// current chart is inside it, or the iCloud RalreVia documents root if
        /// the current chart is inside iCloud.
        /// </summary>
        public static string chartsRootFolder(string currentChartPath)
        {
            string startIn = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "RalreVia"
            );

            // If the current chart file lives inside the local Documents/RalreVia,
            // that's the root.
            if (!string.IsNullOrEmpty(currentChartPath) &&
                currentChartPath.IndexOf(startIn, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The match is a case-insensitive substring anywhere in the path, not only a
                // prefix.
                return startIn;
            }

            // Otherwise try to find the iCloud container anchor in the path.
            if (TryFindPathToken(currentChartPath, "iCloud~com~cyridor~ralrevia/Documents", out int index, out int tokenLength))
            {
                // Cuts the path just after the token, so
                // .../iCloud~com~cyridor~ralrevia/Documents/Sub/a.SFcht gives
                // .../iCloud~com~cyridor~ralrevia/Documents.
                return currentChartPath.Substring(0, index + tokenLength);
            }

            // With no known root, the chart path itself is returned, or "" for null.
            return currentChartPath ?? "";
        }

        public static string briefDisplayPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return "";

            // Rules are tried in order and the first match wins. The app container's Documents
            // form comes first, so .../iCloud~com~cyridor~ralrevia/Documents/Trips becomes
            // [iCloud]/RalreVia/Trips.
            if (TryAbbreviatePath(
                    path,
                    "iCloud~com~cyridor~ralrevia/Documents",
                    "[iCloud]",
                    "RalreVia",
                    out string ralreViaICloudDocumentsPath))
            {
                return ralreViaICloudDocumentsPath;
            }

            if (TryAbbreviateRalreViaICloudRoot(path, out string ralreViaICloudRootPath))
                return ralreViaICloudRootPath;

            // The generic iCloud Drive containers map to [iCloud] with no RalreVia segment.
            if (TryAbbreviatePath(path, "com~apple~CloudDocs", "[iCloud]", null, out string mappedCloudDocsPath))
                return mappedCloudDocsPath;

            if (TryAbbreviatePath(path, "iCloudDrive", "[iCloud]", null, out string windowsCloudDocsPath))
                return windowsCloudDocsPath;

            string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (!string.IsNullOrEmpty(documents) && path.StartsWith(documents, StringComparison.OrdinalIgnoreCase))
            {
                string tail = path.Substring(documents.Length).TrimStart('\\', '/');
                // The Documents folder itself is shown as plain "Documents".
                return tail.Length == 0
                    ? "Documents"
                    : CombineDisplayPath("Documents", NormaliseDisplaySeparators(tail));
            }

            // With no known root, the path is shown whole, with separators normalised.
            return NormaliseDisplaySeparators(path);
        }

        /// <summary>
        /// Handles the app container when "/Documents" does not follow the token directly. The
        /// output starts with [iCloud]/RalreVia and then appends the rest of the path.
        /// </summary>
        private static bool TryAbbreviateRalreViaICloudRoot(string path, out string displayPath)
        {
            displayPath = "";
            if (!TryFindPathToken(path, "iCloud~com~cyridor~ralrevia", out int index, out int tokenLength))
                return false;

            string tail = path.Substring(index + tokenLength).TrimStart('\\', '/');
            displayPath = CombineDisplayPath("[iCloud]", "RalreVia");
            // A leading Documents segment is dropped, so the container's own Documents folder
            // reads the same as in the first rule.
            if (StartsWithPathSegment(tail, "Documents", out string documentsTail))
            {
                if (!string.IsNullOrWhiteSpace(documentsTail))
                    displayPath = CombineDisplayPath(displayPath, NormaliseDisplaySeparators(documentsTail));
                return true;
            }

            if (!string.IsNullOrWhiteSpace(tail))
                displayPath = CombineDisplayPath(displayPath, NormaliseDisplaySeparators(tail));

            return true;
        }

        /// <summary>
        /// Builds abbreviation, then the optional mapped prefix, then the text after the token. It
        /// returns false, with an empty display path, when the token is absent.
        /// </summary>
        private static bool TryAbbreviatePath(string path, string token, string abbreviation, string? mappedTailPrefix, out string displayPath)
        {
            displayPath = "";
            if (!TryFindPathToken(path, token, out int index, out int tokenLength))
                return false;

            // The tail starts right after the token; leading separators are trimmed so the join
            // does not double them.
            string tail = path.Substring(index + tokenLength).TrimStart('\\', '/');
            displayPath = abbreviation;
            if (!string.IsNullOrWhiteSpace(mappedTailPrefix))
                displayPath = CombineDisplayPath(displayPath, mappedTailPrefix);
            if (!string.IsNullOrWhiteSpace(tail))
                displayPath = CombineDisplayPath(displayPath, NormaliseDisplaySeparators(tail));

            return true;
        }

        /// <summary>
        /// Tries the token as written, then its backslash form. The out values stay -1 and 0 when
        /// neither form is found.
        /// </summary>
        private static bool TryFindPathToken(string path, string token, out int index, out int length)
        {
            index = -1;
            length = 0;
            if (string.IsNullOrEmpty(path))
                return false;

            foreach (string candidate in TokenCandidates(token))
            {
                // Case-insensitive search that takes the first occurrence of the candidate.
                int candidateIndex = path.IndexOf(candidate, StringComparison.OrdinalIgnoreCase);
                if (candidateIndex < 0)
                    continue;

                index = candidateIndex;
                length = candidate.Length;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Matches a whole leading segment only: "Documents/x" gives the tail "x", while
        /// "DocumentsOld" fails.
        /// </summary>
        private static bool StartsWithPathSegment(string path, string segment, out string tail)
        {
            tail = "";
            if (string.IsNullOrEmpty(path))
                return false;

            string candidate = path.TrimStart('\\', '/');
            if (!candidate.StartsWith(segment, StringComparison.OrdinalIgnoreCase))
                return false;

            if (candidate.Length == segment.Length)
                return true;

            // The character after the segment must be a separator, so a longer name with the same
            // prefix is rejected.
            char separator = candidate[segment.Length];
            if (separator != '/' && separator != '\\')
                return false;

            tail = candidate.Substring(segment.Length + 1);
            return true;
        }

        private static IEnumerable<string> TokenCandidates(string token)
        {
            yield return token;

            // Lets a token written with '/' also match Windows-style paths.
            string slashSwapped = token.Replace('/', '\\');
            if (!string.Equals(slashSwapped, token, StringComparison.Ordinal))
                yield return slashSwapped;
        }

        private static string CombineDisplayPath(string root, string tail)
        {
            if (string.IsNullOrEmpty(root))
                return NormaliseDisplaySeparators(tail);
            if (string.IsNullOrEmpty(tail))
                return NormaliseDisplaySeparators(root);

            // Joins with the platform separator after trimming the separators at the join. On '/'
            // platforms, "[iCloud]/" and "/RalreVia" become [iCloud]/RalreVia.
            return $"{NormaliseDisplaySeparators(root).TrimEnd('\\', '/')}{Path.DirectorySeparatorChar}{NormaliseDisplaySeparators(tail).TrimStart('\\', '/')}";
        }

        private static string NormaliseDisplaySeparators(string value)
        {
            return value.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Comparison key. GetFullPath resolves relative paths against the current directory, and
        /// upper-casing makes matches ignore case.
        /// </summary>
        private static string NormaliseForCompare(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            try
            {
                return Path.GetFullPath(path).ToUpperInvariant();
            }
            catch
            {
                // A path that GetFullPath rejects still gets a case-insensitive key from its raw
                // text.
                return path.ToUpperInvariant();
            }
        }

        private void loadFromDisk()
        {
            var store = AppSettings.LoadOrDefault<MRUChartFilesStore>(SettingsPaths.MruChartFilesFile);
            _mruFilesWithPath.Clear();
            // Items can deserialize as null from the JSON, hence the check.
            if (store.Items is not null)
                _mruFilesWithPath.AddRange(store.Items);
            // Bound by max in case the file is bigger than the current setting.
            while (_mruFilesWithPath.Count > maxMRUChartFiles)
                _mruFilesWithPath.RemoveAt(_mruFilesWithPath.Count - 1);

            // Drop empty entries.
            for (int i = _mruFilesWithPath.Count - 1; i >= 0; i--)
            {
                // Empty entries are removed after trimming to the cap, so the loaded list can end
                // up shorter than the cap.
                if (string.IsNullOrEmpty(_mruFilesWithPath[i]))
                    _mruFilesWithPath.RemoveAt(i);
            }
        }

        private void saveMRUList()
        {
            // Saves a snapshot copy of the current list.
            var store = new MRUChartFilesStore { Version = 1, Items = new List<string>(_mruFilesWithPath) };
            AppSettings.Save(SettingsPaths.MruChartFilesFile, store);
        }
    }
}
