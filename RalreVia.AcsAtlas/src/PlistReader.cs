using System.Globalization;
using System.Xml.Linq;

namespace RalreVia.AcsAtlas;

/// <summary>
/// Minimal plist reader for XML format (e.g. AWCountryToACS.plist).
/// Supports Apple property list XML: plist > dict with key/value pairs.
/// Value types: string, integer, real, true, false, date, data, array, dict.
/// </summary>
internal static class PlistReader
{
    /// <summary>
    /// Loads a plist file and returns the root object as a dictionary (for key-value), or null if not found or invalid.
    /// Root element is typically &lt;dict&gt; containing &lt;key&gt; and value pairs.
    /// </summary>
    public static object? LoadFromFile(string path)
    {
        // A missing file and a parse failure both return null, and callers cannot tell them apart.
        if (!File.Exists(path))
            return null;
        try
        {
            XDocument doc = XDocument.Load(path);
            XElement? root = doc.Root;
            if (root == null)
                return null;
            // plist root contains exactly one child: the root object (dict, array, etc.)
            foreach (XElement child in root.Elements())
            {
                // Only the first child element is parsed. Any further siblings are ignored.
                return ParseValue(child);
            }
        }
        catch
        {
            // Invalid XML, wrong format (e.g. binary plist), or not found
        }
        return null;
    }

    /// <summary>
    /// Parses one plist value element (string, integer, real, true, false, date, dict, array, data).
    /// </summary>
    private static object? ParseValue(XElement elem)
    {
        string localName = elem.Name.LocalName;
        switch (localName)
        {
            case "string":
                return elem.Value;
            case "integer":
                // Integers are returned as long. Malformed text gives 0 rather than an error.
                return long.TryParse(elem.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l) ? l : 0L;
            case "real":
                return double.TryParse(elem.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0.0;
            case "true":
                return true;
            case "false":
                return false;
            case "date":
                // Text without an offset is taken as UTC. A failed parse gives DateTime.MinValue,
                // the same value GetDate returns for a missing key.
                return DateTime.TryParse(elem.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime dt) ? dt : DateTime.MinValue;
            case "data":
                // Invalid base64 yields an empty array, never null.
                return TryDecodeBase64(elem.Value);
            case "array":
                return ParseArray(elem);
            case "dict":
                return ParseDict(elem);
            default:
                // Unknown element names give null, so their dict key is still stored, with a null
                // value.
                return null;
        }
    }

    private static List<object?> ParseArray(XElement arr)
    {
        var list = new List<object?>();
        foreach (XElement child in arr.Elements())
        {
            list.Add(ParseValue(child));
        }
        return list;
    }

    private static Dictionary<string, object?> ParseDict(XElement dict)
    {
        var result = new Dictionary<string, object?>(StringComparer.Ordinal);
        // A key with no following value is replaced by the next key. Values with no pending key
        // are dropped, and for duplicate keys the last one wins.
        string? pendingKey = null;
        foreach (XElement child in dict.Elements())
        {
            string localName = child.Name.LocalName;
            if (localName == "key")
            {
                pendingKey = child.Value;
            }
            else if (pendingKey != null)
            {
                result[pendingKey] = ParseValue(child);
                pendingKey = null;
            }
        }
        return result;
    }

    private static byte[]? TryDecodeBase64(string? s)
    {
        try
        {
            return Convert.FromBase64String(s?.Trim() ?? "");
        }
        catch
        {
            return Array.Empty<byte>();
        }
    }

    // --- Typed accessors for dict values (plist stores <true/>/<false/> as bool, <integer> as long, etc.) ---

    public static string GetString(Dictionary<string, object?> dict, string key)
    {
        // A missing key or a non-string value gives "".
        return dict.TryGetValue(key, out object? v) && v is string s ? s : "";
    }

    public static long GetLong(Dictionary<string, object?> dict, string key)
    {
        // A missing key gives 0, the same as a value that fails to convert.
        if (!dict.TryGetValue(key, out object? v))
            return 0;
        return AsLong(v);
    }

    public static double GetDouble(Dictionary<string, object?> dict, string key)
    {
        if (!dict.TryGetValue(key, out object? v))
            return 0;
        return AsDouble(v);
    }

    public static DateTime GetDate(Dictionary<string, object?> dict, string key)
    {
        return dict.TryGetValue(key, out object? v) && v is DateTime dt ? dt : DateTime.MinValue;
    }

    public static Dictionary<string, object?>? GetDict(Dictionary<string, object?> dict, string key)
    {
        if (!dict.TryGetValue(key, out object? v))
            return null;
        // A present value that is not a dict gives null, the same as a missing key.
        return v as Dictionary<string, object?>;
    }

    public static List<object?>? GetArray(Dictionary<string, object?> dict, string key)
    {
        if (!dict.TryGetValue(key, out object? v))
            return null;
        return v as List<object?>;
    }

    private static long AsLong(object? v)
    {
        return v switch
        {
            long l => l,
            int i => i,
            double d => (long)d,
            string s when long.TryParse(s, out long parsed) => parsed,
            _ => 0L
        };
    }

    private static double AsDouble(object? v)
    {
        return v switch
        {
            double d => d,
            long l => l,
            int i => i,
            string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) => parsed,
            _ => 0.0
        };
    }
}
