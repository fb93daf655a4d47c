/*
 * Holds one place's names, coordinates and timezone data, and converts it to and from the
 * string-keyed dictionaries that PersonalAtlas stores. Reading from a dictionary is lenient:
 * missing or mismatched values become "" or 0 instead of throwing. Matching compares country and
 * admin by prefix and place by exact text, all ignoring case.
 */
using System.Globalization;

namespace RalreVia.AcsAtlas;

/// <summary>
/// A single entry in the atlas with its metadata.
/// </summary>
public class AtlasEntry
{
    public double latitude { get; set; }
    public double longitude { get; set; }
    public string place { get; set; } = "";
    public string admin { get; set; } = "";
    public string country { get; set; } = "";
    public string placeOriginal { get; set; } = "";
    public string address { get; set; } = "";
    public string olsenTZName { get; set; } = "";
    public int acsTzParam1 { get; set; }
    public int acsTzParam2 { get; set; }

    public AtlasEntry() { }

    /// <summary>
    /// Creates entry from values.
    /// </summary>
    public AtlasEntry(string? place, string? admin, string? country, string? placeOriginal, string? address,
        double latitude, double longitude, string? olsenTZName, int acsTzParam1, int acsTzParam2)
    {
        this.place = place ?? "";
        this.admin = admin ?? "";
        this.country = country ?? "";
        this.placeOriginal = placeOriginal ?? "";
        this.address = address ?? "";
        this.latitude = latitude;
        this.longitude = longitude;
        this.olsenTZName = olsenTZName ?? "";
        this.acsTzParam1 = acsTzParam1;
        this.acsTzParam2 = acsTzParam2;
    }

    /// <summary>
    /// Creates from JSON-style dictionary.
    /// </summary>
    public AtlasEntry(Dictionary<string, object> dict)
    {
        setFromDict(dict);
    }

    /// <summary>
    /// Populates from a dictionary (e.g. from JSON).
    /// </summary>
    public void setFromDict(Dictionary<string, object> dict)
    {
        place = AsString(dict, "place");
        admin = AsString(dict, "admin");
        country = AsString(dict, "country");
        placeOriginal = AsString(dict, "placeOriginal");
        address = AsString(dict, "address");
        latitude = AsDouble(dict, "latitude");
        longitude = AsDouble(dict, "longitude");
        // The dictionary key is "olsenTzName", with a lowercase z, unlike the property name;
        // asDict uses the same spelling so that values round-trip.
        olsenTZName = AsString(dict, "olsenTzName");
        acsTzParam1 = AsInt(dict, "acsTzParam1");
        acsTzParam2 = AsInt(dict, "acsTzParam2");
    }

    /// <summary>
    /// Exports to dictionary (for JSON).
    /// </summary>
    public Dictionary<string, object> asDict()
    {
        // Numbers are stored boxed as double and int. After a JSON round trip they come back as
        // long or double, which AsDouble and AsInt both accept.
        return new Dictionary<string, object>
        {
            ["place"] = place,
            ["admin"] = admin,
            ["country"] = country,
            ["placeOriginal"] = placeOriginal,
            ["address"] = address,
            ["latitude"] = latitude,
            ["longitude"] = longitude,
            ["olsenTzName"] = olsenTZName,
            ["acsTzParam1"] = acsTzParam1,
            ["acsTzParam2"] = acsTzParam2
        };
    }

    /// <summary>
    /// Returns true if this entry matches the given place, admin, and country.
    /// </summary>
    public bool matchesPlace(string place, string admin, string country)
    {
        // An empty country matches every entry because StartsWith("") is true. For example, a
        // query "United" matches a stored "United States".
        if (!this.country.StartsWith(country, StringComparison.OrdinalIgnoreCase))
            return false;
        // An empty admin skips the admin check entirely; otherwise the stored admin only needs to
        // start with the given text.
        if (!string.IsNullOrEmpty(admin) && !this.admin.StartsWith(admin, StringComparison.OrdinalIgnoreCase))
            return false;
        return string.Equals(this.place, place, StringComparison.OrdinalIgnoreCase);
    }

    private static string AsString(Dictionary<string, object> dict, string key)
    {
        return dict.TryGetValue(key, out var v) && v is string s ? s : "";
    }

    private static double AsDouble(Dictionary<string, object> dict, string key)
    {
        if (!dict.TryGetValue(key, out var v) || v == null)
            return 0.0;
        // Accepts any boxed numeric type that JSON parsing or asDict can produce. A numeric string
        // is parsed with the invariant culture, so "12.5" reads as 12.5 in every locale.
        return v switch
        {
            double d => d,
            float f => f,
            int i => i,
            long l => l,
            string str when double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => 0.0
        };
    }

    private static int AsInt(Dictionary<string, object> dict, string key)
    {
        if (!dict.TryGetValue(key, out var v) || v == null)
            return 0;
        // Fractional values are truncated toward zero by the casts; for example 3.9 becomes 3 and
        // -3.9 becomes -3.
        return v switch
        {
            int i => i,
            long l => (int)l,
            double d => (int)d,
            float f => (int)f,
            string s when int.TryParse(s, out var parsed) => parsed,
            _ => 0
        };
    }
}
