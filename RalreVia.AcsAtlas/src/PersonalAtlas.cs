using System.Text.Json;

namespace RalreVia.AcsAtlas;

/// <summary>
/// Personal atlas: stores and loads entries using a single JSON file.
/// </summary>
public class PersonalAtlas
{
    /// <summary>
    /// Each entry is a loose key/value map as read from the JSON file. AtlasEntry gives typed
    /// access to one of them.
    /// </summary>
    public List<Dictionary<string, object>> entriesAsDicts { get; set; } = new();
    public string storageFilePath { get; set; } = DefaultStoragePath();
    private bool loadFailed;

    public PersonalAtlas()
    {
        load();
    }

    public PersonalAtlas(string storageFilePath)
    {
        // A null path becomes empty text, which turns both load and save into no-ops.
        this.storageFilePath = storageFilePath ?? "";
        load();
    }

    private static string DefaultStoragePath()
    {
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // With no application-data folder the path is empty, so this atlas is never read or
        // written.
        if (string.IsNullOrEmpty(appData))
            return "";
        return Path.Combine(appData, "RalreVia", "personalAtlas.json");
    }

    /// <summary>
    /// Loads atlas from storage file (JSON array of objects).
    /// </summary>
    public void load()
    {
        // Reset before any early return, so a skipped or failed load never leaves entries from an
        // earlier load.
        entriesAsDicts = new List<Dictionary<string, object>>();
        loadFailed = false;
        if (string.IsNullOrEmpty(storageFilePath))
            return;
        if (!File.Exists(storageFilePath))
            return; // no personal atlas yet; nothing to load
        try
        {
            string json = File.ReadAllText(storageFilePath);
            using JsonDocument doc = JsonDocument.Parse(json);
            // A root that is not an array gives an empty list without setting loadFailed, so a
            // later save is still allowed.
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return;
            foreach (JsonElement element in doc.RootElement.EnumerateArray())
            {
                // Elements that are not objects are skipped.
                if (element.ValueKind != JsonValueKind.Object)
                    continue;
                var dict = new Dictionary<string, object>();
                foreach (JsonProperty prop in element.EnumerateObject())
                {
                    // If a property name appears twice in one object, the last value wins.
                    dict[prop.Name] = JsonValueAsObject(prop.Value);
                }
                entriesAsDicts.Add(dict);
            }
        }
        catch
        {
            // Unreadable or corrupt file; start with empty list but keep the file untouched on save.
            entriesAsDicts = new List<Dictionary<string, object>>();
            // Blocks save(), so the unreadable file is not overwritten with this empty list.
            loadFailed = true;
        }
    }

    /// <summary>
    /// Saves atlas to storage file.
    /// </summary>
    public bool save()
    {
        // Writes nothing and returns false when there is no path or the last load failed.
        if (string.IsNullOrEmpty(storageFilePath) || loadFailed)
            return false;
        try
        {
            string? dir = Path.GetDirectoryName(storageFilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            string json = JsonSerializer.Serialize(entriesAsDicts, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(storageFilePath, json);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static object? JsonValueAsObject(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                return value.GetString();
            case JsonValueKind.Number:
                // Integers that fit a long stay exact: 42 gives 42L, while 42.5 or 1e30 give
                // doubles.
                return value.TryGetInt64(out long l) ? l : value.GetDouble();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            case JsonValueKind.Null:
                return null;
            default:
                // Objects and arrays are kept as their raw JSON text.
                return value.ToString();
        }
    }

    /// <summary>
    /// Returns index of entry matching place, admin, country; -1 if none.
    /// Matching uses AtlasEntry.matchesPlace (place equality, admin/country prefix).
    /// </summary>
    public int indexOfPlace(string place, string? admin, string country)
    {
        for (int i = 0; i < entriesAsDicts.Count; i++)
        {
            var entry = new AtlasEntry(entriesAsDicts[i]);
            // A null admin is matched as empty text. The first matching entry wins.
            if (entry.matchesPlace(place, admin ?? "", country))
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Adds or updates an entry (replaces an existing match), sorts by place, saves.
    /// </summary>
    public void addPlace(AtlasEntry entry)
    {
        int i = indexOfPlace(entry.place, entry.admin, entry.country);
        Dictionary<string, object> dict = entry.asDict();
        if (i >= 0)
            entriesAsDicts[i] = dict;
        else
            entriesAsDicts.Add(dict);
        // Sort by place.
        entriesAsDicts.Sort((a, b) =>
        {
            string pa = a.TryGetValue("place", out var v1) && v1 is string s1 ? s1 : "";
            string pb = b.TryGetValue("place", out var v2) && v2 is string s2 ? s2 : "";
            return string.Compare(pa, pb, StringComparison.OrdinalIgnoreCase);
        });
        save();
    }

    /// <summary>
    /// Removes entry at index, saves.
    /// </summary>
    public void removePlaceAtIndex(int index)
    {
        // Out-of-range indexes are ignored, and nothing is saved.
        if (index >= 0 && index < entriesAsDicts.Count)
        {
            entriesAsDicts.RemoveAt(index);
            save();
        }
    }
}
