using System;
using System.Collections.Generic;

using RalreVia.Common.Settings;

namespace RalreVia.Common.ChartFiles
{
    /// <summary>
    /// MRU and Favorites place lists, both stored in the places settings file.
    /// </summary>
    public class PlacesList
    {
        /// <summary>
        /// Shape of the places settings file. MRU and Favorites share this one file, so each
        /// instance reads and rewrites only its own list.
        /// </summary>
        private class PlacesListsStore
        {
            public int Version { get; set; } = 1;
            public List<ETPlace> Mru { get; set; } = new List<ETPlace>();
            public List<ETPlace> Favorites { get; set; } = new List<ETPlace>();
        }

        public const int MaxPlaceListCountDefault = 10;

        private int _maxPlaces = MaxPlaceListCountDefault;
        /// <summary>
        /// MRU size cap. Setting it trims the in-memory list and stores the new
        /// cap in the app defaults with a debounced save.
        /// </summary>
        public int maxPlaces
        {
            get => _maxPlaces;
            set
            {
                // Trims from the end, so the oldest entries go first. The trimmed list is not
                // written here; the file keeps the longer list until the next save.
                _maxPlaces = value;
                while (places.Count > _maxPlaces)
                    places.RemoveAt(places.Count - 1);
                AppDefaults.shared.placesMaxCount = value;
                AppDefaults.shared.SaveDebounced(250);
            }
        }

        private readonly List<ETPlace> places = new();

        /// <summary>The list type (MRU or Favorites) this instance represents.</summary>
        public PlacesListType placesListType { get; }

        public ETPlace? placeCached { get; set; }

        public PlacesList(PlacesListType listType)
        {
            placesListType = listType;
            _maxPlaces = AppDefaults.shared.placesMaxCount;
            // A stored cap of 0 counts as unset and falls back to 10.
            if (_maxPlaces == 0) _maxPlaces = MaxPlaceListCountDefault;
            LoadFromDisk();

            // Trim if list is now bigger than current max
            while (places.Count > _maxPlaces)
                places.RemoveAt(places.Count - 1);
        }

        public int count => places.Count;

        public bool placeIsInList(ETPlace place)
            => indexOfPlaceAlreadyInList(place) >= 0;

        /// <summary>
        /// Matches with isEqual and returns the first match, or -1 if there is none.
        /// </summary>
        public int indexOfPlaceAlreadyInList(ETPlace place)
        {
            for (int i = 0; i < places.Count; i++)
                if (places[i].isEqual(place)) return i;
            return -1;
        }

        public ETPlace? placeAtIndex(int index)
        {
            if (index < 0 || index >= places.Count) return null;
            return places[index];
        }

        /// <summary>
        /// Move an existing place to index 0 (front of MRU), or add it at front
        /// if it isn't already there. Enforces max size.
        /// </summary>
        public void setAsLatestUsedPlace(ETPlace place)
        {
            // A matched entry is replaced by the argument, so the newer instance's data is kept.
            // Moving leaves the count unchanged, so only the insert branch has to trim.
            int idx = indexOfPlaceAlreadyInList(place);
            if (idx >= 0)
            {
                places.RemoveAt(idx);
                places.Insert(0, place);
            }
            else
            {
                places.Insert(0, place);
                while (places.Count > maxPlaces)
                    places.RemoveAt(places.Count - 1);
            }
            saveToDisk();
        }

        public void deletePlaceAtIndex(int index)
        {
            if (index < 0 || index >= places.Count) return;
            places.RemoveAt(index);
            saveToDisk();
        }

        public void removePlaceFromList(ETPlace place)
        {
            int idx = indexOfPlaceAlreadyInList(place);
            if (idx >= 0) deletePlaceAtIndex(idx);
        }

        public void clear()
        {
            places.Clear();
            saveToDisk();
        }

        // ── Persistence ──

        private void LoadFromDisk()
        {
            var store = AppSettings.LoadOrDefault<PlacesListsStore>(SettingsPaths.PlacesFile);
            var src = placesListType == PlacesListType.PlacesList_MRU ? store.Mru : store.Favorites;
            places.Clear();
            // A file without this list leaves it empty.
            if (src is not null) places.AddRange(src);
            // Re-derive the null-place flag of each loaded place.
            foreach (var p in places) p.RecomputeIsNullPlace();
        }

        private void saveToDisk()
        {
            // Reloads the file before writing so the other list, owned by another instance, keeps
            // what is on disk. Stores a copy, so later edits to places don't change the saved
            // store.
            var store = AppSettings.LoadOrDefault<PlacesListsStore>(SettingsPaths.PlacesFile);
            if (placesListType == PlacesListType.PlacesList_MRU)
                store.Mru = new List<ETPlace>(places);
            else
                store.Favorites = new List<ETPlace>(places);
            AppSettings.Save(SettingsPaths.PlacesFile, store);
        }
    }
}
