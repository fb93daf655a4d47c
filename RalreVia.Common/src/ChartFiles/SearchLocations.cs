using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

using RalreVia.Common.Settings;

namespace RalreVia.Common.ChartFiles
{
    /// <summary>
    /// One list of search locations ("Search Folders" or "Search Files").
    /// Carries a parallel list of paths and titles so the collector can use a
    /// friendlier title for each file.
    /// </summary>
    public class SearchLocations
    {
        // Path / title lists are settable so the JSON deserializer can populate them.
        public List<string> paths { get; set; } = new();
        public List<string> titles { get; set; } = new();

        public SearchLocationType type
        {
            get
            {
                // Only the first path decides the type. An empty set counts as Folders.
                if (paths.Count > 0)
                    return typeForPath(paths[0]);
                return SearchLocationType.SearchLocation_Folders;
            }
        }

        /// <summary>
        /// Classify a path as Files or Folders by its extension.
        /// </summary>
        public SearchLocationType typeForPath(string path)
        {
            string ext = Path.GetExtension(path).TrimStart('.');
            // Only the "SFcht" extension, in any case, counts as Files. A path with no extension
            // is a folder.
            return string.Equals(ext, "SFcht", StringComparison.OrdinalIgnoreCase)
                ? SearchLocationType.SearchLocation_Files
                : SearchLocationType.SearchLocation_Folders;
        }

        /// <summary>All titles joined with ';'.</summary>
        public string combinedTitle
        {
            get
            {
                var sb = new StringBuilder();
                // No titles give "". An empty title still adds its separator, e.g. "a;;b".
                for (int l = 0; l < titles.Count; l++)
                {
                    if (l > 0) sb.Append(';');
                    sb.Append(titles[l]);
                }
                return sb.ToString();
            }
        }

        /// <summary>Deep clone — used when we need to copy a list out safely.</summary>
        public SearchLocations Clone()
        {
            // The strings themselves are shared, which is harmless since strings are immutable.
            return new SearchLocations
            {
                paths = new List<string>(paths),
                titles = new List<string>(titles)
            };
        }

        /// <summary>Match on paths (Normalised). Titles are not compared.</summary>
        public bool isEqual(SearchLocations? other)
        {
            if (other is null) return false;
            // Order matters: the same paths in another order are unequal. Since titles are
            // ignored, two sets that differ only in titles count as one MRU entry.
            if (paths.Count != other.paths.Count) return false;
            for (int i = 0; i < paths.Count; i++)
            {
                if (!string.Equals(Normalise(paths[i]), Normalise(other.paths[i]), StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

        private static string Normalise(string path)
        {
            // A blank path compares equal to an empty one.
            if (string.IsNullOrWhiteSpace(path))
                return "";

            try
            {
                return Path.GetFullPath(path);
            }
            catch
            {
                return path;
            }
        }
    }

    /// <summary>
    /// MRU list of search location sets.
    /// </summary>
    public class MRUSearchLocations
    {
        public const int maxMRUSearchLocationsDefault = 10;

        private static MRUSearchLocations? _sharedInstance;
        public static MRUSearchLocations sharedInstance => _sharedInstance ??= new MRUSearchLocations();

        // ── State ──
        public int maxCount { get; private set; }
        public List<SearchLocations> locations { get; private set; } = new();

        public MRUSearchLocations()
        {
            var preferred = AppDefaults.shared.searchesMaxCount;
            maxCount = preferred > 0 ? preferred : maxMRUSearchLocationsDefault;
            loadFromDisk();
        }

        // ── Lookup / mutation ──

        public int indexOfMRULocation(SearchLocations searchLocation)
        {
            for (int i = 0; i < locations.Count; i++)
                if (locations[i].isEqual(searchLocation))
                    return i;
            return -1;
        }

        public void setMRULocation(SearchLocations searchLocation)
        {
            int found = indexOfMRULocation(searchLocation);
            // The stored entry is moved to the front, keeping its old titles. The passed-in titles
            // are not applied.
            if (found >= 0)
            {
                var copy = locations[found];
                locations.RemoveAt(found);
                locations.Insert(0, copy);
            }
            else
            {
                // A new entry is cloned so that later edits by the caller do not change the list.
                locations.Insert(0, searchLocation.Clone());
                while (locations.Count > maxCount)
                    locations.RemoveAt(locations.Count - 1);
            }
            save();
        }

        /// <summary>Returns all entries matching the given type, deep-copied.</summary>
        public List<SearchLocations> locationsOfType(SearchLocationType type)
        {
            // Clones are returned so that callers cannot change the stored entries.
            return locations.Where(l => l.type == type).Select(l => l.Clone()).ToList();
        }

        public void clear()
        {
            locations.Clear();
            save();
        }

        public void save()
        {
            var store = new MRUSearchLocationsStore
            {
                Version   = 1,
                Locations = locations.Select(l => l.Clone()).ToList()
            };
            AppSettings.Save(SettingsPaths.MruSearchLocationsFile, store);
        }

        private class MRUSearchLocationsStore
        {
            public int Version { get; set; } = 1;
            public List<SearchLocations> Locations { get; set; } = new();
        }

        private void loadFromDisk()
        {
            var store = AppSettings.LoadOrDefault<MRUSearchLocationsStore>(SettingsPaths.MruSearchLocationsFile);
            // Sets with no paths are dropped, because their type and equality would carry no
            // meaning.
            locations = store.Locations?.Where(l => l.paths.Count > 0).Select(l => l.Clone()).ToList()
                ?? new List<SearchLocations>();

            // Bound by maxCount in case the file is bigger than the current setting.
            while (locations.Count > maxCount)
                locations.RemoveAt(locations.Count - 1);
        }
    }
}
