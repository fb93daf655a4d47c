/*
 * Base atlas object with three parts: a resource directory, a personal atlas store, and a map from
 * GeoNames country names to ACS codes. The constructor sets up all three, and the country map is
 * read once from a plist in the resource directory. Personal lookups split an event's place name
 * on commas and search the personal store. The virtual methods return empty or failure defaults,
 * and derived classes can override them.
 */
using System.Security;
using System.Xml.Linq;
using RalreVia.Common.ChartFiles;

namespace RalreVia.AcsAtlas;

/// <summary>
/// ACS atlas: place lookup, timezone changes, country/city lists.
/// </summary>
public class Atlas
{
    public string resourcePath { get; protected set; }

    /// <summary>Personal atlas entries (place, admin, country, lat, long, etc.). Set in the constructor.</summary>
    public PersonalAtlas personalAtlas { get; protected set; }
    /// <summary>GeoNames country name -> ACS two-letter code (e.g. "United States" -> "US"). Loaded from AWCountryToACS.plist.</summary>
    protected Dictionary<string, string> aWCountriesToACS { get; private set; }

    /// <summary>
    /// Uses the application base directory and the PersonalAtlas parameterless constructor, which
    /// loads from the default per-user storage path.
    /// </summary>
    public Atlas() : this(AppContext.BaseDirectory, null) { }

    public Atlas(string resourcePath, string? personalAtlasPath)
    {
        // A null resourcePath falls back to the application base directory, so resourcePath is
        // never null.
        this.resourcePath = resourcePath ?? AppContext.BaseDirectory;
        personalAtlas = personalAtlasPath == null
            ? new PersonalAtlas()
            : new PersonalAtlas(personalAtlasPath);
        // If the file is missing or unreadable the map is empty, and every country conversion then
        // returns "".
        aWCountriesToACS = LoadCountryMapping(Path.Combine(this.resourcePath, "AWCountryToACS.plist"));
    }

    /// <summary>
    /// Only the first two comma-separated parts are used. For "Springfield, Illinois, USA" the
    /// place is "Springfield" and the admin is "Illinois"; the place part is not trimmed. The
    /// country comes from ev.Place.Country, not from the text. Split always returns at least one
    /// element.
    /// </summary>
    public AtlasEntry? personalAtlasEntryForEvent(ETEventDetails ev)
    {
        string placename = ev.Place.Placename ?? "";
        string[] parts = placename.Split(',');
        string place = parts.Length > 0 ? parts[0] : "";
        string? admin = parts.Length > 1 ? parts[1].Trim() : null;
        int i = personalAtlas.indexOfPlace(place, admin, ev.Place.Country);
        // A new AtlasEntry is built from the stored dictionary, so changing the returned entry
        // leaves the stored dictionary unchanged.
        return i < 0 ? null : new AtlasEntry(personalAtlas.entriesAsDicts[i]);
    }

    /// <summary>
    /// e.g. "United States" → "US". Uses the mapping loaded from AWCountryToACS.plist.
    /// </summary>
    public string acsCountryFromGeoNamesCountry(string countryName)
    {
        if (string.IsNullOrEmpty(countryName)) return "";
        // A missing name and a key that maps to null both give "", the same result as an empty
        // input.
        return aWCountriesToACS.TryGetValue(countryName, out string? code) ? (code ?? "") : "";
    }

    #region virtuals

    public virtual string countryNameFromAbbr(string abbr) { return ""; }
    public virtual List<string> createArrayOfCountries() { return new List<string>(); }
    public virtual List<string> createArrayOfCitiesForCountryName(string countryName) { return new List<string>(); }
    /// <summary>
    /// The default reports TZR_TableNotFound, meaning no timezone data is available until a derived
    /// class overrides this.
    /// </summary>
    public virtual TimezoneLookupResult lookupTimeZoneForEvent(ETEventDetails ev, bool refreshLatLon, bool dateIsUT) { return TimezoneLookupResult.TZR_TableNotFound; }
    public virtual string lookupAtlasCountryForEvent(ETEventDetails ev) { return ""; }
    public virtual AtlasEntry? createEntryForCityIndex(int index, string countryName) { return null; }
    public virtual bool getTZInfoForEntry(AtlasEntry entry) { return false; }

    #endregion virtuals

    /// <summary>
    /// Reads a flat key/string plist. Each &lt;key&gt; element becomes the pending key, and the
    /// next &lt;string&gt; element stores a value under it and clears it. Other elements are
    /// skipped.
    /// </summary>
    private static Dictionary<string, string> LoadCountryMapping(string path)
    {
        // Ordinal comparison makes lookups case-sensitive, so "united states" does not match
        // "United States".
        var mapping = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!File.Exists(path))
            return mapping;
        try
        {
            XDocument doc = XDocument.Load(path);
            XElement? rootDict = doc.Root?.Element("dict");
            if (rootDict == null)
                return mapping;
            string? key = null;
            foreach (XElement child in rootDict.Elements())
            {
                string name = child.Name.LocalName;
                if (name == "key")
                    key = child.Value;
                else if (key != null && name == "string")
                {
                    mapping[key] = child.Value;
                    key = null;
                }
            }
        }
        catch
        {
            // Ignore invalid or missing file
        }
        return mapping;
    }
}
