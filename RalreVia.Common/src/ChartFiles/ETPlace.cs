/*
 * Holds a chart location: place name, country, latitude, and longitude stored positive-west. It
 * converts the location to and from a fixed 48-byte record, parses degree–minute–second text, and
 * builds several display strings. fromData and toData use the same layout, and the text encodings
 * found on read stay on the instance for toData to request again. The constructors and the set and
 * parse methods end by calling RecomputeIsNullPlace, which caches whether the place equals the
 * sentinel written by setToNullLocationUT; shortName reads that cached flag.
 */
using System.Text;
using System.Text.Json.Serialization;

namespace RalreVia.Common.ChartFiles;

/// <summary>Geographic location for a chart.</summary>
public class ETPlace
{
    public const int dataLength = 48; // 20 + 20 + 4 + 4

    public string Placename { get; set; } = "";
    public float Longi { get; set; }   // + is West, - is East
    public float Lati { get; set; }    // + is North, - is South
    public string Country { get; set; } = "";
    /// <summary>True precomputed at init; use this when you need a bool not a method call.</summary>
	[JsonIgnore]
	public bool isNullPlace { get; private set; }

	/// <summary>
	/// Not written to JSON. fromData sets it and toData passes it to dataFromText, then stores what
	/// that call reports.
	/// </summary>
	[JsonIgnore]
	public TEncoding placeEncoding { get; set; } = TEncoding.TEncoding_Legacy;   // transient

    [JsonIgnore]
    public TEncoding countryEncoding { get; set; } = TEncoding.TEncoding_Legacy;  // transient

    /// <summary>Parameterless ctor</summary>
    public ETPlace() { RecomputeIsNullPlace(); }

    /// <summary>Primary convenience init</summary>
    public ETPlace(string place, string country, float longi, float lati)
    {
        // Null arguments become empty strings, so the Split and Length calls below need no null
        // checks.
        Placename = place ?? "";
        Country = country ?? "";
        Longi = longi;
        Lati = lati;
        RecomputeIsNullPlace();
    }

    public ETPlace Clone() =>
        new ETPlace(Placename, Country, Longi, Lati)
        {
            placeEncoding = placeEncoding,
            countryEncoding = countryEncoding
        };

    // -------------------------------------------------------------------------
    // Deserializing
    // -------------------------------------------------------------------------

    public static ETPlace fromData(byte[] data, int offset = 0)
    {
        // Record layout relative to offset: name at bytes 0–19, country at 20–39, longitude float
        // at 40, latitude float at 44. Array.Copy throws if the array does not hold the 40 text
        // bytes.
        var placeData = new byte[20];
        Array.Copy(data, offset, placeData, 0, 20);
        var countryData = new byte[20];
        Array.Copy(data, offset + 20, countryData, 0, 20);

        string placename = AGTextEncoding.textFromData(placeData, out var pEnc, true);
        string country = AGTextEncoding.textFromData(countryData, out var cEnc, true);

        var instance = new ETPlace
        {
            Placename = placename,
            Country = country,
            placeEncoding = pEnc,
            countryEncoding = cEnc,
            Longi = BinaryIO.ReadSingle(data, offset + 40),
            Lati = BinaryIO.ReadSingle(data, offset + 44),
        };
        instance.RecomputeIsNullPlace();
        return instance;
    }

    public byte[] toData()
    {
        var data = new List<byte>(dataLength);

        // Preserve input encoding all the time
        byte[] placenameData = AGTextEncoding.dataFromText(Placename, placeEncoding, out var pEnc, 20);
        // Writing the reported encoding back means toData has a side effect: the next call starts
        // from that encoding.
        placeEncoding = pEnc;
        byte[] countryData = AGTextEncoding.dataFromText(Country, countryEncoding, out var cEnc, 20);
        countryEncoding = cEnc;

        data.AddRange(placenameData);
        data.AddRange(countryData);
        BinaryIO.WriteSingle(data, Longi);
        BinaryIO.WriteSingle(data, Lati);
        return data.ToArray();
    }

    // -------------------------------------------------------------------------
    // Equality
    // -------------------------------------------------------------------------

    public bool isEqual(ETPlace place)
    {
        // Names are compared ordinally and coordinates with exact float equality. Encodings are
        // ignored, so places that differ only in encoding are equal.
        if (place == null) return false;
        if (!string.Equals(Placename, place.Placename, StringComparison.Ordinal)) return false;
        if (!string.Equals(Country, place.Country, StringComparison.Ordinal)) return false;
        return Lati == place.Lati && Longi == place.Longi;
    }

    public override bool Equals(object? obj)
    {
        if (obj is not ETPlace other) return false;
        return isEqual(other);
    }

    public override int GetHashCode() => HashCode.Combine(Placename, Country, Lati, Longi);

    public bool isNull =>
        Placename == "TZ+0:00" && Country == "None" && Lati == 0 && Longi == 0;

    /// <summary>
    /// Called by the constructors, fromData, setFromPlace, setFromLatLon, setToNullLocationUT and
    /// ApplyValue. Assigning Placename, Country, Lati or Longi directly leaves isNullPlace
    /// unchanged until the next call.
    /// </summary>
    internal void RecomputeIsNullPlace()
    {
        isNullPlace = isNull;
    }

    // -------------------------------------------------------------------------
    // Set internal values from a place
    // -------------------------------------------------------------------------

    public void setFromPlace(ETPlace plc)
    {
        Lati = plc.Lati;
        Longi = plc.Longi;
        Country = plc.Country;
        countryEncoding = plc.countryEncoding;
        Placename = plc.Placename;
        placeEncoding = plc.placeEncoding;

        RecomputeIsNullPlace();
    }

    // -------------------------------------------------------------------------
    // Setting internal values
    // -------------------------------------------------------------------------

    public void setFromLatLon(double latitude, double longitudeEast)
    {
        // The argument is east-positive and is negated into the west-positive Longi. For example,
        // longitudeEast -0.12 gives Longi 0.12.
        Lati = (float)latitude;
        Longi = (float)(-longitudeEast);
        Country = "";
        // Invariant culture always gives a dot as the decimal point. Latitude 51.5 and Longi 0.12
        // give "51.50  0.12", with two spaces between the values.
        Placename = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.00}  {1:0.00}", Lati, Longi);
        RecomputeIsNullPlace();
    }

    public void setToNullLocationUT()
    {
        Lati = 0;
        Longi = 0;
        Country = "None";
        Placename = "TZ+0:00";
        RecomputeIsNullPlace();
    }

    public string placeNameWithSeparatorForCounty()
    {
        // Only the first two ", " parts are kept: "A, B" and "A, B, C" both become "A|B".
        var s = Placename.Split(new[] { ", " }, StringSplitOptions.None);
        return s.Length < 2 ? Placename : $"{s[0]}|{s[1]}";
    }

    public string shortName(int maxChars)
    {
        string loc = Placename;
        string cty = "";
        // The country is never shown for the null place.
        string ctry = Country.Length == 0 ? "" : ", " + Country;
        if (isNullPlace) ctry = "";

        var s = Placename.Split('|');
        if (s.Length > 1) { loc = s[0]; cty = ", " + s[1]; }
        else
        {
            var s2 = Placename.Split(new[] { ", " }, StringSplitOptions.None);
            if (s2.Length > 1) { loc = s2[0]; cty = ", " + s2[1]; }
        }

        if (Placename.Length >= 19) cty = "";
        // The county is dropped first and the country second; the place part is never cut, so the
        // result can still exceed maxChars. Example: "Ayr|Kyle", country "UK", maxChars 8 gives 3
        // + 6 + 4 = 13. That is too long, so ", Kyle" goes and "Ayr, UK" (7 characters) is
        // returned.
        if (loc.Length + cty.Length + ctry.Length > maxChars) cty = "";
        if (loc.Length + cty.Length + ctry.Length > maxChars) ctry = "";

        return loc + cty + ctry;
    }

    public string longName()
    {
        // Every "|" piece is kept and the country is appended: "Ayr|Kyle" with "UK" becomes "Ayr,
        // Kyle, UK".
        var parts = new List<string>(Placename.Split('|'));
        if (Country.Length > 0) parts.Add(Country);
        if (parts.Count == 0) return "?";
        return string.Join(", ", parts);
    }

    public string placenameWithoutCounty()
    {
        var s = Placename.Split('|');
        if (s.Length > 1) return s[0];
        var s2 = Placename.Split(new[] { ", " }, StringSplitOptions.None);
        return s2.Length > 1 ? s2[0] : Placename;
    }

    public string placenameWithCounty()
    {
        var s = Placename.Split('|');
        return string.Join(", ", s);
    }

    public string nameWithoutCounty()
    {
        string loc = Placename;
        var s = Placename.Split('|');
        if (s.Length > 1) loc = s[0];
        else { var s2 = Placename.Split(new[] { ", " }, StringSplitOptions.None); if (s2.Length > 1) loc = s2[0]; }
        return loc + ", " + Country;
    }

    // -------------------------------------------------------------------------
    // Lat/Lon as formatted strings
    // -------------------------------------------------------------------------

    public string latAsString()
    {
        string[] hemi = { "N", "S" };
        int ns = 0; float lat = Lati;
        if (lat < 0) { ns = 1; lat = -lat; }
        return FormatDMS(lat, hemi[ns]);
    }

    public string longAsString()
    {
        // Longi is positive-west, so positive values print W and negative values print E.
        string[] hemi = { "W", "E" };
        int ew = 0; float lng = Longi;
        if (lng < 0) { ew = 1; lng = -lng; }
        return FormatDMS(lng, hemi[ew]);
    }

    private static string FormatDMS(float value, string hemi)
    {
        // The constant is added once, and then degrees, minutes and seconds are each truncated.
        // For 51.5 this gives 51 degrees, 30.008 minutes truncated to 30, and 0 seconds, so
        // latitude prints "51°N30'". Seconds appear only when they are non-zero.
        value += 0.00013888889f;
        int deg = (int)Math.Truncate(value);
        value -= deg;
        value *= 60f;
        int min = (int)Math.Truncate(value);
        value -= min;
        value *= 60f;
        int sec = (int)Math.Truncate(value);
        string extra = sec == 0 ? "" : $"{sec:D2}\"";
        return $"{deg:D2}°{hemi}{min:D2}'{extra}";
    }

    // -------------------------------------------------------------------------
    // Input from lat/lon strings
    // -------------------------------------------------------------------------

    public void setFromLatLongString(string latLong, LatLongType type)
    {
        string[] hemi = { "N", "S", "W", "E" };
        string llString = latLong.Trim().ToUpperInvariant();

        var sb = new StringBuilder(llString);
        bool isNum = false;
        // Inserts a space at every change between numeric characters (+, -, digits, dot) and
        // anything else. A leading digit also gets a space in front, so "51N30" becomes " 51 N
        // 30".
        for (int i = 0; i < sb.Length; i++)
        {
            char c = sb[i];
            bool cIs = "+-0123456789.".IndexOf(c) >= 0;
            if (c == ' ') isNum = false;
            if (cIs != isNum) { sb.Insert(i, ' '); i++; }
            isNum = cIs;
        }
        llString = sb.ToString();

        int ns = 0;
        // Removes the first N, S, W and E found. S or E makes the result negative, matching
        // north-positive latitude and west-positive longitude.
        for (int i = 0; i < 4; i++)
        {
            int pos = llString.IndexOf(hemi[i], StringComparison.Ordinal);
            if (pos >= 0)
            {
                if (i == 1 || i == 3) ns = 1;
                llString = llString.Remove(pos, 1);
            }
        }

        var sb2 = new StringBuilder(llString.Length);
        foreach (char c in llString)
        {
            sb2.Append("°:/\\,;@'”’\"".IndexOf(c) >= 0 ? ' ' : c);
        }
        llString = sb2.ToString();

        // Parse segments
        var strAtIndex = new int[4];
        // Segments are numbered from 1, so slots 1 to 3 hold the start and end of up to three
        // numbers; anything after the third is ignored.
        var strAtLengthEndIndex = new int[4];
        int segments = 0;
        char lastc = ' ';
        for (int pos = 0; pos < llString.Length; pos++)
        {
            char thisc = llString[pos];
            if (lastc == ' ' && thisc != ' ')
            {
                segments++;
                if (segments > 3) break;
                strAtIndex[segments] = pos;
            }
            if (lastc != ' ' || pos == llString.Length - 1)
            {
                if (thisc == ' ') strAtLengthEndIndex[segments] = pos - 1;
                else if (pos == llString.Length - 1) strAtLengthEndIndex[segments] = pos;
            }
            lastc = thisc;
        }

        int d = 0, m = 0, s = 0;
        if (segments > 0)
        {
            string sub = llString.Substring(strAtIndex[1], strAtLengthEndIndex[1] - strAtIndex[1] + 1);
            // A single number is read as a decimal such as "51.5N". The hemisphere flips it only
            // if it is positive, so a value that is already negative is not flipped again.
            if (segments == 1)
            {
                float v = NSStringUtils.NSStringFloatValue(sub);
                if (ns == 1 && v > 0) v = -v;
                ApplyValue(v, type);
                return;
            }
            d = NSStringUtils.NSStringIntValue(sub);
        }
        if (segments > 1) m = NSStringUtils.NSStringIntValue(llString.Substring(strAtIndex[2], strAtLengthEndIndex[2] - strAtIndex[2] + 1));
        if (segments > 2) s = NSStringUtils.NSStringIntValue(llString.Substring(strAtIndex[3], strAtLengthEndIndex[3] - strAtIndex[3] + 1));

        // The degrees magnitude is used and the sign is applied once at the end, from S/E or a
        // leading '-'. So "-51 30" and "51 30 S" both give -51.5, and "0E07" gives -(7/60) ≈
        // -0.1167.
        float val = Math.Abs(d) + m / 60f + s / 3600f;
        if (ns == 1 || llString.TrimStart().StartsWith('-')) val = -val;
        ApplyValue(val, type);
    }

    private void ApplyValue(float v, LatLongType type)
    {
        if (type == LatLongType.LatLong_Latitude) Lati = v;
        else Longi = v;

        RecomputeIsNullPlace();
    }

    // -------------------------------------------------------------------------
    // Input from lat/lon strings - static convenience
    // -------------------------------------------------------------------------

    public static float lonFromString(string s)
    {
        // Input containing no numbers yields 0.
        var p = new ETPlace();
        p.setFromLatLongString(s, LatLongType.LatLong_Longitude);
        return p.Longi;
    }

    public static float latFromString(string s)
    {
        var p = new ETPlace();
        p.setFromLatLongString(s, LatLongType.LatLong_Latitude);
        return p.Lati;
    }

    public static string stringFromLon(float lon) => new ETPlace { Longi = lon }.longAsString();
    public static string stringFromLat(float lat) => new ETPlace { Lati = lat }.latAsString();
}
