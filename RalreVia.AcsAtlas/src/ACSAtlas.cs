/*
 * Wraps a native atlas library behind a lock so callers can list countries and cities, find cities
 * by name or position, and resolve an event's time zone and DST changes. Native queries work on a
 * current country chosen by SetCountryByNameA or SetCountryByIndex, so each select-then-read
 * sequence runs inside the one static _atlasLock. City records arrive as integer field arrays
 * holding latitude and longitude in arc-seconds plus two time-zone table parameters. Those
 * parameters drive the native zone lookup, or for dates after useOlsenFromDate they are mapped
 * through plist tables to an Olson name resolved with TimeZoneInfo.
 */
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using RalreVia.Common.ChartFiles;

namespace RalreVia.AcsAtlas;

/// <summary>
/// Atlas and time-zone service backed by the ACS atlas core: atlas queries, zone/DST checks
/// and the mapping of atlas time-zone tables to Olson zone names.
/// </summary>
public class ACSAtlas : Atlas
{
    /// <summary>
    /// Country indexes 0 through 51 (52 entries) are treated as US states: list builders append "
    /// (USA)" to them, and a USA search expands to all of them.
    /// </summary>
    public const int kMaxUSStateIndex = 51;

    /// <summary>
    /// Parsed tzao.plist, holding "tzPairsDict" (numeric key to index) and "olsenNameArray". It is
    /// null when the file did not load, and then name lookups fall back to "Etc/UTC".
    /// </summary>
    private Dictionary<string, object?>? _olsenMappingsDict;
    /// <summary>
    /// Parsed tzao2021a.plist, keyed by country name and then by administrative division or "*". It
    /// is null when the file did not load.
    /// </summary>
    private Dictionary<string, object?>? _olsenGeoMappingsDict;

    /// <summary>
    /// These three are set by ReadVersionStrings as "v{major} ({minor})". Each stays "n/a" when its
    /// resource file is missing, shorter than 10 bytes or unreadable.
    /// </summary>
    public string versionStringUSA { get; private set; } = "n/a";
    public string versionStringInternational { get; private set; } = "n/a";
    public string versionStringTimezones { get; private set; } = "n/a";

    /// <summary>
    /// Events later than this instant use Olson zones instead of the native tables. It stays
    /// MaxValue, so no switch happens, unless tzao.plist supplies dateCreated; it then becomes 1
    /// January UTC of the following year.
    /// </summary>
    public DateTime useOlsenFromDate { get; private set; } = DateTime.MaxValue;

    // ----- singleton (assigned by the host app composition root) -----

    private static ACSAtlas? _shared;

    /// <summary>Process-wide shared instance. Throws if none has been initialised yet.</summary>
    public static ACSAtlas shared =>
        _shared ?? throw new InvalidOperationException("ACSAtlas not initialised — call ACSAtlas.Initialize(...) first.");

    /// <summary>
    /// Construct and register the global <see cref="shared"/> instance. Call once near the
    /// start of the host app's <c>Main</c>/entry point (repeat calls return the existing
    /// instance). The resource path defaults to the application's base directory.
    /// </summary>
    public static ACSAtlas Initialize(string? resourcePath = null, string? personalAtlasPath = null)
    {
        // Repeat calls ignore their arguments and return the instance already registered, even one
        // registered by a direct constructor call.
        if (_shared != null) return _shared;
        _shared = new ACSAtlas(resourcePath ?? AppContext.BaseDirectory, personalAtlasPath);
        return _shared;
    }

    public ACSAtlas() : this(AppContext.BaseDirectory, null) { }

    public ACSAtlas(string resourcePath, string? personalAtlasPath) : base(resourcePath, personalAtlasPath)
    {
        // Only the first instance registers. Later instances work on their own, but shared keeps
        // pointing at the first.
        if (_shared == null) _shared = this;   // first ACSAtlas ever created → becomes the default
        ReadVersionStrings();
        // The native path is set before ReadVersion2 and addACSAlternates, and addACSAlternates
        // already resolves country names through native lookups.
        AcsNative.acsa_set_atlas_path(resourcePath);
        AcsNative.ReadVersion2();
        addACSAlternates();
        // Loaded last. It only reads plists and sets useOlsenFromDate, which the time-zone lookups
        // consult.
        addOlsenMappings();
    }

    // ----- version strings -----

    private void ReadVersionStrings()
    {
        // Each file's first 10 bytes are a 2-byte major number, read in machine byte order by
        // BitConverter, then 8 Latin-1 characters. The loop index i picks which property receives
        // the result.
        string[] files = ["etua", "etia", "ettt"];
        Span<byte> buf = stackalloc byte[10];
        for (int i = 0; i < files.Length; i++)
        {
            string path = Path.Combine(resourcePath, files[i] + ".res");
            if (!File.Exists(path)) continue;
            try
            {
                using var fs = File.OpenRead(path);
                int n = fs.Read(buf);
                // A short read leaves the property at "n/a". Any exception is swallowed below with
                // the same effect.
                if (n < 10) continue;
                short major = BitConverter.ToInt16(buf[0..2]);
                string minor = Encoding.Latin1.GetString(buf.Slice(2, 8));
                string formatted = $"v{major} ({minor})";
                switch (i)
                {
                    case 0: versionStringUSA = formatted; break;
                    case 1: versionStringInternational = formatted; break;
                    case 2: versionStringTimezones = formatted; break;
                }
            }
            catch (Exception) { }
        }
    }

    // ----- alternates from .plist -----

    private void addACSAlternates()
    {
        string plistPath = Path.Combine(resourcePath, "ACSAlternates.plist");
        if (!File.Exists(plistPath)) return;
        try
        {
            // The plist root dict alternates key and dict elements. Each key names a country, and
            // the dict after it holds key/string pairs; each pair is registered as one alternate
            // for that country.
            var doc = XDocument.Load(plistPath);
            var dictNode = doc.Root?.Element("dict");
            if (dictNode == null) return;

            string? currentCountry = null;
            foreach (var child in dictNode.Elements())
            {
                if (child.Name.LocalName == "key") currentCountry = child.Value;
                else if (child.Name.LocalName == "dict" && currentCountry != null)
                {
                    int idx = getCountryIndexFromName(currentCountry);
                    // A country name the atlas can't resolve (negative index) is skipped together
                    // with its whole dict.
                    if (idx >= 0)
                    {
                        string? currentKey = null;
                        foreach (var subNode in child.Elements())
                        {
                            if (subNode.Name.LocalName == "key") currentKey = subNode.Value;
                            else if (subNode.Name.LocalName == "string" && currentKey != null)
                            {
                                AcsNative.AddCountryAlternate(idx, currentKey, subNode.Value);
                                // Resetting the key means a string without its own preceding key
                                // is ignored.
                                currentKey = null;
                            }
                        }
                    }
                    // Cleared so that a second dict following a single key is not attached to the
                    // same country.
                    currentCountry = null;
                }
            }
        }
        catch (Exception) { }
    }

    // ----- country queries -----

    public override string countryNameFromAbbr(string? abbr)
    {
        lock (_atlasLock)
        {
            // Null is looked up as the empty string. A negative index means no match, and the
            // empty string is returned.
            int n = AcsNative.SetCountryByNameA(abbr ?? "");
            if (n < 0) return "";
            // The 61-byte buffers receive the name and the alternate, but only the name is
            // returned.
            var name = AcsBuf.New(61);
            var alt = AcsBuf.New(61);
            AcsNative.GetCountryAtIndexA(name, alt, n);
            return AcsBuf.ToTrimmedString(name);
        }
    }

    // Country/city list caches; the country table and alternates don't change after load.
    private List<string>? _countryListCached;
    private List<string>? _countryAndAltsListCached;
    private List<string>? _cityListCached;
    /// <summary>
    /// The country the single-slot city cache was built for. It is compared ordinally, so a
    /// different case or spacing rebuilds the list.
    /// </summary>
    private string? _cityListCachedCountryName;

    public override List<string> createArrayOfCountries()
    {
        // Cache: country table and alt table don't change after load.
        if (_countryListCached != null) return _countryListCached;
        lock (_atlasLock)
        {
            // US states get " (USA)" before the case-insensitive sort, so "X (USA)" sorts by name
            // among the other countries.
            int cnt = AcsNative.GetCountryCount();
            var result = new List<string>(cnt);
            for (int i = 0; i < cnt; i++)
            {
                var name = AcsBuf.New(61);
                var alt = AcsBuf.New(61);
                AcsNative.GetCountryAtIndexA(name, alt, i);
                string sname = AcsBuf.ToTrimmedString(name);
                if (i <= kMaxUSStateIndex) sname += " (USA)";
                result.Add(sname);
            }
            result.Sort(StringComparer.OrdinalIgnoreCase);
            // Cached permanently, so later calls return this same list instance, and changes a
            // caller makes to it would show in every later result.
            _countryListCached = result;
            return result;
        }
    }

    public List<string> createArrayOfCountriesAndAlternates()
    {
        if (_countryAndAltsListCached != null) return _countryAndAltsListCached;
        lock (_atlasLock)
        {
        int cnt = AcsNative.GetCountryCount();
        var result = new List<string>(cnt);
        for (int i = 0; i < cnt; i++)
        {
            var name = AcsBuf.New(61);
            var alt = AcsBuf.New(61);
            AcsNative.GetCountryAtIndexA(name, alt, i);
            string sname = AcsBuf.ToTrimmedString(name);
            string salt = AcsBuf.ToTrimmedString(alt);
            // Each US state adds two entries: "alt (name)" using its alternate, and "name (USA)".
            // For example, a state with name N and alternate A yields "A (N)" and "N (USA)".
            if (i <= kMaxUSStateIndex)
            {
                result.Add($"{salt} ({sname})");
                sname += " (USA)";
            }
            result.Add(sname);
        }

        // Each alternate points at a country index ci. It contributes "name (country)" unless that
        // name equals the country name, plus "alt (country)"; the country name carries " (USA)"
        // for states.
        int acnt = AcsNative.GetAlternateCount();
        for (int i = 0; i < acnt; i++)
        {
            var name = AcsBuf.New(61);
            var alt = AcsBuf.New(61);
            int ci = AcsNative.GetAlternateAtIndexA(name, alt, i);
            string nameStr = AcsBuf.ToTrimmedString(name);
            string altStr = AcsBuf.ToTrimmedString(alt);
            var sname = AcsBuf.New(61);
            var alt2 = AcsBuf.New(61);
            AcsNative.GetCountryAtIndexA(sname, alt2, ci);
            string countryName = AcsBuf.ToTrimmedString(sname);
            if (ci <= kMaxUSStateIndex) countryName += " (USA)";
            if (!string.Equals(nameStr, countryName, StringComparison.OrdinalIgnoreCase))
                result.Add($"{nameStr} ({countryName})");
            result.Add($"{altStr} ({countryName})");
        }

        // Sorted by the part before " (" and then the part after it, so entries group by the
        // searched name first.
        result.Sort((a, b) => CompareDelimitedStrings(a, b, " ("));
        _countryAndAltsListCached = result;
        return result;
        } // lock
    }

    public int getCountryIndexFromName(string? countryName)
    {
        lock (_atlasLock)
        {
            // Returns the atlas index of the name, or a negative number when it is unknown; null
            // is looked up as the empty string.
            return AcsNative.SetCountryByNameA(countryName ?? "");
        }
    }

    public override List<string> createArrayOfCitiesForCountryName(string? countryName)
    {
        lock (_atlasLock)
        {
            // Single-slot cache keyed by country name.
            if (_cityListCached != null
                && string.Equals(countryName, _cityListCachedCountryName, StringComparison.Ordinal))
                return _cityListCached;

            // On a cache miss, an unknown country returns an empty list and leaves the cache
            // untouched.
            int idx = AcsNative.SetCountryByNameA(countryName ?? "");
            if (idx < 0) return [];
            int cnt = AcsNative.GetCityCount();
            // In the field array, fields[0] % 1000 is passed as the county number, and fields[1]
            // and fields[2] are latitude and longitude in arc-seconds. For example, fields[0] =
            // 12345 looks up county 345.
            var fields = new int[8];
            var result = new List<string>(cnt);
            for (int i = 0; i < cnt; i++)
            {
                var name = AcsBuf.New(61);
                AcsNative.GetCityAtIndexA(name, i, "");
                AcsNative.ReadDataFields(i, fields);
                var county = AcsBuf.New(61);
                AcsNative.GetCountyNameFromNumberA(county, fields[0] % 1000);
                string cname = AcsBuf.ToTrimmedString(name);
                string ctyname = AcsBuf.ToTrimmedString(county);
                // Entries read "city|county|cityIndex", for example "Alpha|Beta|812". The native
                // index is kept in the text because sorting reorders the list.
                result.Add($"{cname}|{ctyname}|{i}");
            }
            // Compares at most the first three "|" parts, ignoring case. The index part compares
            // as text, so "12" sorts before "3".
            result.Sort((a, b) => CompareDelimitedStrings(a, b, "|"));
            _cityListCached = result;
            _cityListCachedCountryName = countryName;
            return result;
        }
    }

    public bool countrySearchStringRequiresMultipleCountries(string? countryName)
    {
        // Empty input, "?", "*" and any USA spelling all mean a search across several countries,
        // the same cases arrayOfCitiesMatching expands.
        if (string.IsNullOrEmpty(countryName)) return true;
        string t = countryName.Trim();
        if (t is "" or "?" or "*") return true;
        return IsAnyIgnoreCase(t, "USA", "U.S.A.", "US", "U.S.", "United States") ? true : false;
    }

    /// <summary>
    /// One search hit: country and city index in the native tables, plus a distance in meters that
    /// only arrayOfCitiesNearLat fills (zero from name searches).
    /// </summary>
    public struct CityHit
    {
        public int countryIndex;
        public int cityIndex;
        public double distMeters;
    }

    public List<CityHit> arrayOfCitiesNearLat(double lat, double lon, int countrynumber)
    {
        lock (_atlasLock)
        {
            var result = new List<CityHit>();
            // An unknown country index yields an empty list.
            if (AcsNative.SetCountryByIndex(countrynumber) < 0) return result;
            // Widens the radius by 10 km per pass, up to 50 km, and clears the list each pass. It
            // stops once a pass finds 10 or more cities, and otherwise returns the 50 km pass.
            // Example: 3 hits at 10 km and 12 at 20 km returns the 12.
            for (int pass = 1; pass <= 5; pass++)
            {
                result.Clear();
                double atlasRangeMeters = 10000.0 * pass;
                int cnt = AcsNative.GetCityCount();
                var fields = new int[8];
                for (int i = 0; i < cnt; i++)
                {
                    var name = AcsBuf.New(61);
                    AcsNative.GetCityAtIndexA(name, i, "");
                    AcsNative.ReadDataFields(i, fields);
                    // Arc-seconds to degrees: 145800 / 3600 = 40.5.
                    double cLon = fields[2] / 3600.0;
                    double cLat = fields[1] / 3600.0;
                    // The angular separation is scaled by 110000, about meters per degree, so 0.05
                    // becomes 5500 m.
                    double dist = RalreVia.Common.AngleMath.AngularSep(cLon, cLat, lon, lat) * 110000.0;
                    if (dist < atlasRangeMeters)
                        result.Add(new CityHit { countryIndex = countrynumber, cityIndex = i, distMeters = dist });
                }
                if (result.Count >= 10) break;
            }
            return result;
        }
    }

    public List<CityHit> arrayOfCitiesMatching(string cityName, string? countryName)
    {
        var result = new List<CityHit>();
        // Names shorter than three characters return no hits, before the lock is taken.
        if (string.IsNullOrEmpty(cityName) || cityName.Length < 3) return result;
        lock (_atlasLock)
        {
        var countriesIndex = new List<int>();
        // A USA spelling searches all 52 state indexes, empty input, "?" or "*" searches every
        // country, and any other name searches just that one country.
        if (IsAnyIgnoreCase(countryName, "USA", "U.S.A.", "US", "U.S.", "United States"))
        {
            for (int s = 0; s <= kMaxUSStateIndex; s++) countriesIndex.Add(s);
        }
        else if (string.IsNullOrEmpty(countryName) || countryName == "?" || countryName == "*")
        {
            int cc = AcsNative.GetCountryCount();
            for (int i = 0; i < cc; i++) countriesIndex.Add(i);
        }
        else
        {
            int ci = AcsNative.SetCountryByNameA(countryName);
            if (ci >= 0) countriesIndex.Add(ci);
        }
        if (countriesIndex.Count == 0) return result;

        string lookup = cityName.ToLowerInvariant();
        // Text after the first ", " is dropped, so "alpha, beta" searches for "alpha".
        var split = lookup.Split([", "], StringSplitOptions.None);
        if (split.Length > 1) lookup = split[0].ToLowerInvariant();

        foreach (int ci in countriesIndex)
        {
            AcsNative.SetCountryByIndex(ci);
            // Up to 10 matching indexes are kept per country; a foundCount above 10 is capped by
            // the array length.
            var arr = new int[10];
            int foundCount = AcsNative.GetIndexesOfDuplicateCitiesA(lookup, arr);
            for (int i = 0; i < foundCount && i < arr.Length; i++)
                result.Add(new CityHit { countryIndex = ci, cityIndex = arr[i] });
        }
        return result;
        } // lock
    }

    public override AtlasEntry? createEntryForCityIndex(int index, string? countryName)
    {
        lock (_atlasLock)
        {
            // Selects the country first, because CreateEntryByCity reads from whichever country is
            // currently selected.
            if (AcsNative.SetCountryByNameA(countryName ?? "") < 0) return null;
            return CreateEntryByCity(index, countryName ?? "");
        }
    }

    public AtlasEntry? createEntryForCityIndex(int index, int countryIndex)
    {
        lock (_atlasLock)
        {
            // The name at this index labels the entry; the country is then selected by index for
            // CreateEntryByCity.
            var countryName = AcsBuf.New(61);
            var countryAlt = AcsBuf.New(61);
            AcsNative.GetCountryAtIndexA(countryName, countryAlt, countryIndex);
            string cname = AcsBuf.ToTrimmedString(countryName);
            if (countryIndex < 0) return null;
            AcsNative.SetCountryByIndex(countryIndex);
            return CreateEntryByCity(index, cname);
        }
    }

    /// <summary>
    /// Must run with the lock held and the target country already selected. An index at or past the
    /// city count returns null.
    /// </summary>
    private static AtlasEntry? CreateEntryByCity(int index, string countryName)
    {
        int cnt = AcsNative.GetCityCount();
        if (index >= cnt) return null;
        var fields = new int[8];
        var pname = AcsBuf.New(61);
        AcsNative.GetCityAtIndexA(pname, index, "");
        AcsNative.ReadDataFields(index, fields);
        var county = AcsBuf.New(61);
        AcsNative.GetCountyNameFromNumberA(county, fields[0] % 1000);
        string name = AcsBuf.ToTrimmedString(pname);
        string aCounty = AcsBuf.ToTrimmedString(county);
        // fields[3] goes to acsTzParam1 and fields[4] to acsTzParam2 despite the swapped local
        // names. lookupTimeZoneForEvent and nextDaylightSavingTimeTransitionAfterDate pack and
        // read them with this same mapping.
        short tzParam2 = (short)fields[3];
        short tzParam1 = (short)fields[4];
        return new AtlasEntry(
            name, aCounty, countryName, name, name,
            latitude: fields[1] / 3600.0, longitude: fields[2] / 3600.0,
            olsenTZName: "", acsTzParam1: tzParam2, acsTzParam2: tzParam1);
    }

    public int indexOfNearestCityInCountryName(string? countryName, double lat, double lon)
    {
        if (string.IsNullOrEmpty(countryName)) return -1;
        lock (_atlasLock)
        {
        int splitCountryIndex = AcsNative.SetCountryByNameA(countryName);
        if (splitCountryIndex < 0)
        {
            // A country name the atlas doesn't know is retried through
            // acsCountryFromGeoNamesCountry before the method gives up with -1.
            string acsCountryName = acsCountryFromGeoNamesCountry(countryName);
            if (!string.IsNullOrEmpty(acsCountryName))
                splitCountryIndex = AcsNative.SetCountryByNameA(acsCountryName);
        }
        if (splitCountryIndex < 0) return -1;
        return IndexOfNearestCityInCurrentCountry(lat, lon);
        } // lock
    }

    public int indexOfNearestCityInCountryIndex(int countryIndex, double lat, double lon)
    {
        if (countryIndex < 0) return -1;
        lock (_atlasLock)
        {
            // The selection's return value is not checked here; the scan below runs on whatever
            // country ends up selected.
            AcsNative.SetCountryByIndex(countryIndex);
            return IndexOfNearestCityInCurrentCountry(lat, lon);
        }
    }

    /// <summary>
    /// Scans every city of the selected country in order. Ties keep the lower index, and a country
    /// with no cities returns -1. It compares raw angular separation, with no meter scaling.
    /// </summary>
    private static int IndexOfNearestCityInCurrentCountry(double lat, double lon)
    {
        int foundIndex = -1;
        double foundDist = double.MaxValue;
        int cnt = AcsNative.GetCityCount();
        var fields = new int[8];
        var pname = AcsBuf.New(61);
        for (int i = 0; i < cnt; i++)
        {
            AcsNative.GetCityAtIndexA(pname, i, "");
            AcsNative.ReadDataFields(i, fields);
            double cLon = fields[2] / 3600.0;
            double cLat = fields[1] / 3600.0;
            double dist = RalreVia.Common.AngleMath.AngularSep(cLon, cLat, lon, lat);
            if (dist < foundDist) { foundDist = dist; foundIndex = i; }
        }
        return foundIndex;
    }

    // ----- Olsen / GeoNames lookup -----

    public override bool getTZInfoForEntry(AtlasEntry entry)
    {
        // Finds the atlas city nearest the entry's coordinates. The entry is built from the
        // entry's country name, or from its GeoNames-mapped name when that yields nothing.
        int mostLikelyCityIndex = indexOfNearestCityInCountryName(entry.country, entry.latitude, entry.longitude);
        if (mostLikelyCityIndex < 0) return false;
        var cityEntry = createEntryForCityIndex(mostLikelyCityIndex, entry.country)
            ?? createEntryForCityIndex(mostLikelyCityIndex, acsCountryFromGeoNamesCountry(entry.country!));
        if (cityEntry == null) return false;
        // Rejects the match at 1.0 or more AngularSep units, about 110 km at the scale
        // arrayOfCitiesNearLat uses, and leaves the entry unchanged.
        if (RalreVia.Common.AngleMath.AngularSep(
                entry.longitude, entry.latitude, cityEntry.longitude, cityEntry.latitude) >= 1.0)
            return false;
        // Only the two native zone parameters are copied; the entry's name and coordinates stay as
        // they were.
        entry.acsTzParam1 = cityEntry.acsTzParam1;
        entry.acsTzParam2 = cityEntry.acsTzParam2;
        return true;
    }

    private void addOlsenMappings()
    {
        // Reset first, so a missing tzao.plist keeps the native tables in use for every date.
        useOlsenFromDate = DateTime.MaxValue;
        var loaded = PlistReader.LoadFromFile(Path.Combine(resourcePath, "tzao.plist")) as Dictionary<string, object?>;
        if (loaded == null) return;
        _olsenMappingsDict = loaded;
        var date = PlistReader.GetDate(loaded, "dateCreated");
        if (date != DateTime.MinValue)
            useOlsenFromDate = new DateTime(date.Year + 1, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Loaded on its own, so it can be present while the primary mapping is absent.
        _olsenGeoMappingsDict = PlistReader.LoadFromFile(Path.Combine(resourcePath, "tzao2021a.plist")) as Dictionary<string, object?>;
    }

    /// <summary>
    /// The key is tzin*100000 + ttin in invariant digits, so tzin 5 with ttin 12 gives "500012".
    /// The long arithmetic keeps the product within range.
    /// </summary>
    public static string tzoaKeyFromTTIn(int ttin, int tzin) =>
        (tzin * 100000L + ttin).ToString(CultureInfo.InvariantCulture);

    public string olsenTimeZoneNameFromTZIn(short tzin, short ttin)
    {
        // Each missing piece returns "Etc/UTC": the dictionary, the pairs table, the key, an index
        // out of range, or a non-string entry.
        if (_olsenMappingsDict == null) return "Etc/UTC";
        var pairsDict = PlistReader.GetDict(_olsenMappingsDict, "tzPairsDict");
        if (pairsDict == null) return "Etc/UTC";
        string key = tzoaKeyFromTTIn(ttin, tzin);
        if (!pairsDict.TryGetValue(key, out var idxObj)) return "Etc/UTC";
        // Plist integers may arrive as long or int; any other type maps to index 0.
        long idx = idxObj switch { long l => l, int i => i, _ => 0L };
        var nameArray = PlistReader.GetArray(_olsenMappingsDict, "olsenNameArray");
        if (nameArray == null || idx < 0 || idx >= nameArray.Count) return "Etc/UTC";
        return nameArray[(int)idx] as string ?? "Etc/UTC";
    }

    public string olsenTimeZoneNameFromCountry(string? countryName, string? adminDiv, short tzin, short ttin)
    {
        if (string.IsNullOrEmpty(countryName) || _olsenGeoMappingsDict == null)
            return olsenTimeZoneNameFromTZIn(tzin, ttin);
        var countryDict = PlistReader.GetDict(_olsenGeoMappingsDict, countryName!);
        if (countryDict == null) return olsenTimeZoneNameFromTZIn(tzin, ttin);
        // The "*" entry names one zone for the whole country.
        string? allAdmin = countryDict.TryGetValue("*", out var aa) ? aa as string : null;

        if (string.IsNullOrEmpty(adminDiv))
        {
            // With no division given, "*" is used only when it is the country's sole entry;
            // otherwise the native parameters decide.
            if (allAdmin != null && countryDict.Count == 1) return allAdmin;
            return olsenTimeZoneNameFromTZIn(tzin, ttin);
        }
        if (!countryDict.TryGetValue(adminDiv!, out var value))
        {
            if (allAdmin != null) return allAdmin;
            return olsenTimeZoneNameFromTZIn(tzin, ttin);
        }
        if (value is string s) return s;
        // A nested dictionary is used only when it has exactly one entry, and only if that entry's
        // value is a string.
        if (value is Dictionary<string, object?> nested && nested.Count == 1)
        {
            foreach (var kv in nested)
                if (kv.Value is string str) return str;
        }
        return olsenTimeZoneNameFromTZIn(tzin, ttin);
    }

    /// <summary>
    /// Sets ev.TimeZone from an Olson id and, for UT input, converts ev.DateTime to local time
    /// using that zone.
    /// </summary>
    public TimezoneLookupResult lookupOlsenTimeZoneForEvent(ETEventDetails ev, string? olsenTZName, bool dateIsUT)
    {
        // For UT input the zone is first set to 0/"UT"; it is replaced below once the zone is
        // known.
        if (dateIsUT)
        {
            ev.TimeZone.Zone = 0;
            ev.TimeZone.ZoneMnemonic = "UT";
        }
        double jdUT = ev.JDUT;

        TimeZoneInfo? tzInfo;
        // An unknown or null id throws. That is reported as a missing table, and the event is left
        // at UT.
        try { tzInfo = TimeZoneInfo.FindSystemTimeZoneById(olsenTZName!); }
        catch { tzInfo = null; }
        if (tzInfo == null)
        {
            ev.TimeZone.Zone = 0;
            ev.TimeZone.ZoneMnemonic = "UT";
            return TimezoneLookupResult.TZR_TableNotFound;
        }
        DateTime evDateTime = ETEventDetails.dateFromJDUT(jdUT);
        // Before 1880 the zone is local mean time from longitude alone, so 30° of longitude gives
        // a zone of 2 hours.
        if (ev.DateTime.Year < 1880)
        {
            float zone = (float)(ev.Place.Longi / 15.0);
            ev.TimeZone.Zone = zone;
            ev.TimeZone.ZoneMnemonic = "LMT";
            if (dateIsUT)
            {
                // For UT input the date moves by -zone hours plus 0.1 s, converted to days; zone 2
                // shifts it by -7199.9 s.
                var offset = -zone * 3600.0 + 0.1;
                double newJD = jdUT + offset / (3600.0 * 24);
                ev.DateTime.setFromJD(newJD);
            }
            return TimezoneLookupResult.TZR_OK;
        }
        var offsetSpan = tzInfo.GetUtcOffset(evDateTime);
        double offsetSeconds = offsetSpan.TotalSeconds;
        // The zone is the UTC offset negated, in hours, so an offset of -5 h gives zone 5. For UT
        // input the date moves by the offset, so 12:00 UT becomes 07:00.
        ev.TimeZone.Zone = (float)(-offsetSeconds / 3600.0);
        if (dateIsUT)
        {
            double newJD = jdUT + (offsetSeconds + 0.1) / (3600.0 * 24);
            ev.DateTime.setFromJD(newJD);
        }
        bool inDaylightTime = tzInfo.IsDaylightSavingTime(evDateTime);
        int dst = inDaylightTime ? 1 : 0;
        // flags counts the offset in 4-second units and adds 900, one hour, during DST: -5 h gives
        // 4500, or 5400 in DST. The native call turns flags and the dst bit into the mnemonic.
        int flags = (int)(-offsetSeconds / 4.0);
        if (inDaylightTime) flags += 900;
        var zoneType = AcsBuf.New(16);
        AcsNative.GetZoneTypeAbbreviationA(zoneType, flags, dst);
        ev.TimeZone.ZoneMnemonic = AcsBuf.ToTrimmedString(zoneType);
        return TimezoneLookupResult.TZR_OK;
    }

    /// <summary>
    /// Resolves the zone from a personal entry, the native city search or an Olson name. It updates
    /// ev.TimeZone and, for UT input, moves ev.DateTime to local time; the result reports not
    /// found, duplicate, missing table or OK.
    /// </summary>
    public override TimezoneLookupResult lookupTimeZoneForEvent(ETEventDetails ev, bool refreshLatLon, bool dateIsUT)
    {
        lock (_atlasLock)
        {
        // A null place returns at once with UT and an OK result.
        if (ev.Place.isNull)
        {
            ev.TimeZone.Zone = 0;
            ev.TimeZone.ZoneMnemonic = "UT";
            return TimezoneLookupResult.TZR_OK;
        }
        if (dateIsUT)
        {
            ev.TimeZone.Zone = 0;
            ev.TimeZone.ZoneMnemonic = "UT";
        }
        var vecCoords = new int[8];
        string adminDiv = "";
        string country = "";

        // A personal atlas entry takes precedence over the native city search.
        AtlasEntry? personalEntry = personalAtlasEntryForEvent(ev);
        int cityIndex;
        if (personalEntry != null)
        {
            // cityIndex 1 only marks the place as found, so the not-found branch below is skipped.
            cityIndex = 1;
            if (personalEntry.acsTzParam1 != 0 || personalEntry.acsTzParam2 != 0)
            {
                // The personal entry's values go into the same slots FindCityA fills: [1] and [2]
                // hold latitude and longitude in arc-seconds, and [3] and [4] hold the zone
                // parameters.
                vecCoords[1] = (int)Math.Round(personalEntry.latitude * 3600);
                vecCoords[2] = (int)Math.Round(personalEntry.longitude * 3600);
                vecCoords[3] = personalEntry.acsTzParam1;
                vecCoords[4] = personalEntry.acsTzParam2;
                // continue through the rest of the function using these coords
            }
            else
            {
                // No acs tz data in the personal entry; use the olson lookup path.
                if (refreshLatLon)
                {
                    ev.Place.Lati = (float)personalEntry.latitude;
                    ev.Place.Longi = (float)personalEntry.longitude;
                }
                // The personal entry's Olson name is resolved directly, whatever the date relative
                // to useOlsenFromDate.
                return lookupOlsenTimeZoneForEvent(ev, personalEntry.olsenTZName, dateIsUT);
            }
        }
        else
        {
            string name = ev.Place.longName();
            var lname = AcsBuf.New(61);
            var admin = AcsBuf.New(61);
            var clnty = AcsBuf.New(61);
            // FindCityA fills vecCoords: [0] is a flag whose thousands digit marks duplicates, [1]
            // and [2] are arc-second coordinates, [3] and [4] are zone parameters, and [5] is
            // compared against the state range. A return of -2 triggers a second try using the
            // name without county plus the country.
            cityIndex = AcsNative.FindCityA(name, lname, admin, clnty, vecCoords);
            if (cityIndex == -2)
            {
                string name2 = ev.Place.placenameWithoutCounty();
                if (!string.IsNullOrEmpty(ev.Place.Country)) name2 += ", " + ev.Place.Country;
                cityIndex = AcsNative.FindCityA(name2, lname, admin, clnty, vecCoords);
            }
            adminDiv = AcsBuf.ToTrimmedString(admin);
            country = AcsBuf.ToTrimmedString(clnty);
            // A matched state gets " (USA)" appended, the same form the country lists above use.
            if (vecCoords[5] <= kMaxUSStateIndex && cityIndex >= 0) country += " (USA)";
        }

        // Any negative index, including a second -2, reports not found; for UT input the zone was
        // already set to UT.
        if (cityIndex < 0)
        {
            if (dateIsUT)
            {
                ev.TimeZone.Zone = 0;
                ev.TimeZone.ZoneMnemonic = "UT";
            }
            return TimezoneLookupResult.TZR_PlaceNotFound;
        }

        // A thousands digit of 1 or 2 in the flag reports a duplicate name, but the first match's
        // data is still used.
        var result = isDuplicateFromFlag(vecCoords[0])
            ? TimezoneLookupResult.TZR_DuplicatePlace
            : TimezoneLookupResult.TZR_OK;

        // Coordinates are refreshed only for native matches; a personal entry with zone data keeps
        // the event's own coordinates.
        if (refreshLatLon && personalEntry == null)
        {
            ev.Place.Lati = (float)(vecCoords[1] / 3600.0);
            ev.Place.Longi = (float)(vecCoords[2] / 3600.0);
        }

        short tzParam2 = (short)vecCoords[4];
        short tzParam1 = (short)vecCoords[3];

        // Events past useOlsenFromDate skip the native tables. They resolve through the
        // country/division mapping, which falls back to the parameter key.
        if (ETEventDetails.dateFromJDUT(ev.JDUT) > useOlsenFromDate)
        {
            string olsenTZName = olsenTimeZoneNameFromCountry(country, adminDiv, tzParam2, tzParam1);
            return lookupOlsenTimeZoneForEvent(ev, olsenTZName, dateIsUT);
        }

        var zoneType = AcsBuf.New(16);
        // Only the return code is used: below 0 marks the table as missing and leaves the event's
        // zone untouched for local input.
        int rc = AcsNative.ACStimechangelookupA(
            ev.DateTime.Month, ev.DateTime.Day, (short)ev.DateTime.Year,
            ev.DateTime.Hour, ev.DateTime.Minute,
            tzParam2, tzParam1, out _, out _, out _, zoneType);
        if (rc < 0) result = TimezoneLookupResult.TZR_TableNotFound;

        if (result != TimezoneLookupResult.TZR_TableNotFound)
        {
            float longitude = ev.Place.Longi;
            float zone;
            AcsNative.GetACSZone((short)ev.DateTime.Year, ev.DateTime.Month, ev.DateTime.Day,
                ev.DateTime.Hour, ev.DateTime.Minute,
                tzParam2, tzParam1, longitude, out zone, zoneType);
            ev.TimeZone.Zone = zone;
            ev.TimeZone.ZoneMnemonic = AcsBuf.ToTrimmedString(zoneType);

            // Example: zone 5 moves 12:00 UT to 07:00. If the zone at 07:00 is 4, the change of -1
            // moves the time to 08:00, and the zone and mnemonic come from the second query.
            if (dateIsUT)
            {
                // Apply zone, then re-check at the shifted local time to handle DST transitions.
                ev.DateTime.addTimeIntervalStaticTZ(-zone * 3600d);
                float previousZone = zone;
                AcsNative.GetACSZone((short)ev.DateTime.Year, ev.DateTime.Month, ev.DateTime.Day,
                    ev.DateTime.Hour, ev.DateTime.Minute,
                    tzParam2, tzParam1, longitude, out zone, zoneType);
                ev.TimeZone.Zone = zone;
                ev.TimeZone.ZoneMnemonic = AcsBuf.ToTrimmedString(zoneType);
                float zoneChange = zone - previousZone;
                if (zoneChange != 0)
                    ev.DateTime.addTimeIntervalStaticTZ(-zoneChange * 3600d);
            }
        }
        return result;
        } // lock
    }

    public override string lookupAtlasCountryForEvent(ETEventDetails ev)
    {
        string entryCountry = ev.Place.Country ?? "";
        if (string.IsNullOrEmpty(entryCountry)) return "";
        lock (_atlasLock)
        {
        bool retry = false;
        // Canonical names are tried first, then alternates only. A match through an alternate
        // replaces ev.Place.Country with the canonical name.
        int actualCountryIndex = AcsNative.SetCountryByNameA_AlternatesExcluded(entryCountry);
        if (actualCountryIndex < 0)
        {
            actualCountryIndex = AcsNative.SetCountryByNameA_AlternatesOnly(entryCountry);
            if (actualCountryIndex >= 0)
            {
                // The input "GE" matched as an alternate is returned as given, and the place is
                // not rewritten.
                if (entryCountry == "GE") return entryCountry;
                retry = true;
            }
        }
        if (actualCountryIndex >= 0)
        {
            var name = AcsBuf.New(61);
            var alt = AcsBuf.New(61);
            AcsNative.GetCountryAtIndexA(name, alt, actualCountryIndex);
            string result = AcsBuf.ToTrimmedString(name);
            if (retry) ev.Place.Country = result;
            return result;
        }
        // With no match, the input is returned only when the place is null; otherwise the result
        // is empty.
        return ev.Place.isNull ? entryCountry : "";
        } // lock
    }

    // ----- Autocomplete match arrays -----

    public List<string> createArrayOfCityDescriptionsForLookupString(string? lookupString, string? countryName)
    {
        var result = new List<string>();
        lookupString = (lookupString ?? "").Trim();
        lock (_atlasLock)
        {
        // A country that can't be resolved makes SetCountryByIndex fail, which gives an empty
        // list.
        int index = getCountryIndexFromName(countryName);
        if (AcsNative.SetCountryByIndex(index) < 0) return result;

        var fields = new int[8];
        var name = AcsBuf.New(61);
        int cnt = AcsNative.GetCityCount();
        for (int i = 0; i < cnt; i++)
        {
            AcsNative.GetCityAtIndexA(name, i, "");
            string cname = AcsBuf.ToTrimmedString(name);
            if (cname.Length == 0) continue;
            // Prefix match ignoring case; an empty lookup string matches every named city.
            if (!cname.StartsWith(lookupString, StringComparison.OrdinalIgnoreCase)) continue;

            AcsNative.ReadDataFields(i, fields);
            var county = AcsBuf.New(61);
            AcsNative.GetCountyNameFromNumberA(county, fields[0] % 1000);
            string ctyname = AcsBuf.ToTrimmedString(county);
            double lat = fields[1] / 3600.0;
            double lon = fields[2] / 3600.0;
            string slat = ETPlace.stringFromLat((float)lat);
            string slon = ETPlace.stringFromLon((float)lon);
            var parts = new List<string> { cname };
            if (ctyname.Length > 0) parts.Add(ctyname);
            parts.Add(countryName!);
            // Entries read "City, County, Country lat lon|cityIndex|countryIndex", with the county
            // omitted when it is empty.
            result.Add($"{string.Join(", ", parts)} {slat} {slon}|{i}|{index}");
        }
        }
        // Sorted by up to three comma-separated parts, ignoring case.
        result.Sort((a, b) => CompareDelimitedStrings(a, b, ","));
        return result;
    }

    public List<string> createArrayOfCountryDescriptionsForLookupString(string? lookupString)
    {
        var result = new List<string>();
        lookupString = (lookupString ?? "").Trim();
        lock (_atlasLock)
        {
        // The lock is reentrant, so this nested call takes it again on the same thread; the cached
        // list is only read here.
        var countries = createArrayOfCountriesAndAlternates();
        foreach (var c in countries)
            if (c.StartsWith(lookupString, StringComparison.OrdinalIgnoreCase))
                result.Add(c);
        }
        result.Sort((a, b) => CompareDelimitedStrings(a, b, " ("));
        return result;
    }

    // ----- DST transition helpers -----

    public static int acsIntegerFromETDateTime(ETDateTime dt) =>
        dt.Year * 624000 + dt.Month * 48000 + dt.Day * 1500 + dt.Hour * 60 + dt.Minute;

    /// <summary>
    /// Reverses acsIntegerFromETDateTime's packing of year*624000 + month*48000 + day*1500 +
    /// hour*60 + minute; the day slot of 1500 exceeds the 1440 minutes in a day. Example:
    /// 1263135150 decodes to 2024 Mar 10 02:30. int.MaxValue becomes year 9999, and a zero year,
    /// month or day becomes 1. The packing fits an int only up to year 3441.
    /// </summary>
    public static ETDateTime eTDateFromACSInteger(int acsInteger)
    {
        var d = new ETDateTime();
        if (acsInteger == int.MaxValue)
        {
            d.Year = 9999;
            return d;
        }
        int remain = acsInteger;
        d.Year = remain / 624000; remain -= d.Year * 624000;
        d.Month = (byte)(remain / 48000); remain -= d.Month * 48000;
        d.Day = (byte)(remain / 1500); remain -= d.Day * 1500;
        d.Hour = (byte)(remain / 60); remain -= d.Hour * 60;
        d.Minute = (byte)remain;
        d.Second = 0;
        if (d.Year == 0) d.Year = 1;
        if (d.Month == 0) d.Month = 1;
        if (d.Day == 0) d.Day = 1;
        return d;
    }

    /// <summary>
    /// The result is marked UTC; no zone conversion takes place.
    /// </summary>
    public static DateTime dateFromACSInteger(int acsInteger)
    {
        var d = eTDateFromACSInteger(acsInteger);
        return new DateTime(d.Year, d.Month, d.Day, d.Hour, d.Minute, 0, DateTimeKind.Utc);
    }

    public DateTime? nextDaylightSavingTimeTransitionAfterDate(DateTime after, ETPlace? place)
    {
        if (place == null) return null;
        lock (_atlasLock)
        {
        // Builds a default-zone event for the place and copies the start date down to the minute
        // from after.
        var transitsDT = ETEventDetails.CreateTransitsForPlaceWithDefaultTZ(place);
        transitsDT.DateTime.Year = after.Year;
        transitsDT.DateTime.Month = (byte)after.Month;
        transitsDT.DateTime.Day = (byte)after.Day;
        transitsDT.DateTime.Hour = (byte)after.Hour;
        transitsDT.DateTime.Minute = (byte)after.Minute;

        var coords = new int[8];
        int flags;
        AtlasEntry? personal = personalAtlasEntryForEvent(transitsDT);
        string olson = "";
        // flags plays the role of cityIndex: 1 for a personal entry, otherwise the FindCityA
        // return, where a negative value means no place.
        if (personal != null)
        {
            flags = 1;
            if (personal.acsTzParam1 != 0 || personal.acsTzParam2 != 0)
            {
                coords[1] = (int)Math.Round(personal.latitude * 3600.0);
                coords[2] = (int)Math.Round(personal.longitude * 3600.0);
                coords[3] = personal.acsTzParam1;
                coords[4] = personal.acsTzParam2;
            }
            else
            {
                olson = personal.olsenTZName;
            }
        }
        else
        {
            var name = AcsBuf.New(61);
            var admin = AcsBuf.New(61);
            var cname = AcsBuf.New(61);
            flags = AcsNative.FindCityA(place.longName(), name, admin, cname, coords);
        }

        // A personal entry without native parameters uses its Olson name for any date.
        if (!string.IsNullOrEmpty(olson)) return NextOlsenTransition(olson, after);
        if (flags < 0) return null;

        short tzParam2 = (short)coords[4];
        short tzParam1 = (short)coords[3];
        // Dates past useOlsenFromDate switch to the Olson zone found through the parameter key.
        if (after > useOlsenFromDate)
            return NextOlsenTransition(olsenTimeZoneNameFromTZIn(tzParam2, tzParam1), after);

        // The native table is built through ten years past the start year, and changes are read
        // back as packed integers.
        int numChanges = AcsNative.BuildChangesTable(tzParam2, tzParam1, transitsDT.DateTime.Year + 10, 1, 1);
        int afterAcsInteger = acsIntegerFromETDateTime(transitsDT.DateTime);
        int nextChangeAcsInteger = AcsNative.GetChangeAtIndex(0, out _, out _);
        // Returns the first change strictly after the start. A start equal to or later than every
        // change returns DateTime.MaxValue.
        if (afterAcsInteger < nextChangeAcsInteger)
            return dateFromACSInteger(nextChangeAcsInteger);
        for (int i = 1; i < numChanges; i++)
        {
            int thisChangeAcsInteger = AcsNative.GetChangeAtIndex(i, out _, out _);
            if (afterAcsInteger >= nextChangeAcsInteger && afterAcsInteger < thisChangeAcsInteger)
                return dateFromACSInteger(thisChangeAcsInteger);
            nextChangeAcsInteger = thisChangeAcsInteger;
        }
        return DateTime.MaxValue;
        } // lock
    }

    /// <summary>
    /// Steps one day at a time for up to 1825 days until the UTC offset differs from the one at
    /// after, then bisects that day to under a minute. It returns the first probed instant with the
    /// new offset, or null for an unknown id or no change.
    /// </summary>
    private static DateTime? NextOlsenTransition(string olsenName, DateTime after)
    {
        TimeZoneInfo? tz;
        try { tz = TimeZoneInfo.FindSystemTimeZoneById(olsenName); }
        catch { return null; }
        if (tz == null) return null;
        var start = tz.GetUtcOffset(after);
        var t = after;
        for (int d = 0; d < 365 * 5; d++)
        {
            t = t.AddDays(1);
            if (tz.GetUtcOffset(t) != start)
            {
                DateTime lo = t.AddDays(-1);
                DateTime hi = t;
                while ((hi - lo).TotalMinutes > 1)
                {
                    var mid = lo + TimeSpan.FromMinutes((hi - lo).TotalMinutes / 2);
                    if (tz.GetUtcOffset(mid) == start) lo = mid;
                    else hi = mid;
                }
                return hi;
            }
        }
        return null;
    }

    // ----- Zone formatting -----

    public static string getZoneString(double zone, int type, bool adjustZoneForType)
    {
        // type picks the suffix and, with adjustZoneForType, removes the DST amount: type 1 with
        // zone 6 gives "+6:00 D" unadjusted or "+5:00 D" adjusted. A space always joins the two
        // parts, so type 0 ends with a trailing space.
        double z = zone;
        string prefix;
        string suffix;
        switch (type)
        {
            case 0: prefix = FormatZoneHours(z); suffix = ""; break;
            case 1: if (adjustZoneForType) z = zone - 1; prefix = FormatZoneHours(z); suffix = "D"; break;
            case 2: if (adjustZoneForType) z = zone - 1; prefix = FormatZoneHours(z); suffix = "WAR"; break;
            case 3: if (adjustZoneForType) z = zone - 2; prefix = FormatZoneHours(z); suffix = "Dx2"; break;
            case 4: prefix = "LMT"; suffix = ""; break;
            case 5: if (adjustZoneForType) z = zone - 0.5; prefix = FormatZoneHours(z); suffix = "D1/2"; break;
            case 10: prefix = "US Std"; suffix = ""; break;
            default: prefix = "???"; suffix = ""; break;
        }
        return prefix + " " + suffix;
    }

    /// <summary>
    /// Splits the absolute hours into h:mm, adding :ss only when whole seconds remain: 5.5 gives
    /// "+5:30" and -3.75 gives "-3:45". Zero is signed "+".
    /// </summary>
    private static string FormatZoneHours(double zone)
    {
        double v = Math.Abs(zone);
        int hours = (int)Math.Truncate(v);
        double tail = (v - hours) * 60;
        int minutes = (int)Math.Truncate(tail);
        int seconds = (int)Math.Truncate((tail - minutes) * 60);
        string sign = zone < 0 ? "-" : "+";
        return seconds > 0
            ? $"{sign}{hours}:{minutes:D2}:{seconds:D2}"
            : $"{sign}{hours}:{minutes:D2}";
    }

    /// <summary>
    /// Index 0 is empty so that month numbers 1 to 12 index directly.
    /// </summary>
    private static readonly string[] _monthAbbrev = { "", "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };

    /// <summary>
    /// Returns all DST changes for the given atlas entry as an array of "date|time|zonestring".
    /// </summary>
    public static List<string> getAllDSTChangesForEntry(AtlasEntry entry)
    {
        // Native changes are listed first, then Olson transitions continue after the last native
        // change, all up to five years past the current year.
        short tzParam2 = (short)entry.acsTzParam2;
        short tzParam1 = (short)entry.acsTzParam1;
        var result = new List<string>();
        var nowUtc = DateTime.UtcNow;
        int lastYear = nowUtc.Year + 5;
        // The shared instance supplies useOlsenFromDate and the Olson mapping; with none
        // registered the list is empty.
        if (_shared == null) return result;
        var a = _shared;
        lock (_atlasLock)
        {
        int numChanges = AcsNative.BuildChangesTable(tzParam2, tzParam1, lastYear, 0, 1);
        var lastChangeDate = new ETDateTime { Year = 0 };
        for (int i = 0; i < numChanges; i++)
        {
            // zonePlusDST is in 4-second units (900 per hour), like the flags in
            // lookupOlsenTimeZoneForEvent, so 4500 formats as "+5:00". dstApplies picks the
            // suffix, and the zone is adjusted for it.
            var date = eTDateFromACSInteger(AcsNative.GetChangeAtIndex(i, out var zonePlusDST, out var dstApplies));
            // Native entries stop at the first change past lastYear or past useOlsenFromDate.
            if (date.Year > lastYear || new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, 0, DateTimeKind.Utc) > a.useOlsenFromDate)
                break;
            string dateStr = $"{date.Year:D4} {MonthName(date.Month)} {date.Day}";
            string dtHm = $"{date.Hour:D2}:{date.Minute:D2}";
            string ustr = getZoneString(zonePlusDST / 900.0, dstApplies, true);
            result.Add($"{dateStr}|{dtHm}|{ustr}");
            lastChangeDate = date;
        }

        string olsenName = a.olsenTimeZoneNameFromTZIn(tzParam2, tzParam1);
        TimeZoneInfo? tz = null;
        try { tz = TimeZoneInfo.FindSystemTimeZoneById(olsenName); } catch { }
        if (tz != null)
        {
            // Olson scanning starts at the last native change, or at now when there was none, and
            // moves one day past each transition found.
            var after = lastChangeDate.Year > 0
                ? new DateTime(lastChangeDate.Year, lastChangeDate.Month, lastChangeDate.Day,
                               lastChangeDate.Hour, lastChangeDate.Minute, 0, DateTimeKind.Utc)
                : nowUtc;
            while (true)
            {
                var next = NextOlsenTransition(olsenName, after.AddDays(1));
                if (next == null) break;
                if (next.Value.Year > lastYear) break;
                // The shown offset is read an hour before the transition and negated, so it gives
                // the zone in effect before the change; the DST flag is read at the transition
                // itself.
                var offset = tz.GetUtcOffset(next.Value.AddHours(-1));
                bool inDST = tz.IsDaylightSavingTime(next.Value);
                double minutes = -offset.TotalHours;
                string dstStr = $"{next.Value.Year:D4} {MonthName(next.Value.Month)} {next.Value.Day}";
                string dtStr = $"{next.Value.Hour:D2}:{next.Value.Minute:D2}";
                string ustr = getZoneString(minutes, inDST ? 1 : 0, false);
                result.Add($"{dstStr}|{dtStr}|{ustr}");
                after = next.Value;
            }
        }
        return result;
        } // lock
    }

    private static string MonthName(int month1Based) =>
        month1Based is < 1 or > 12 ? "???" : _monthAbbrev[month1Based];

    // ----- Static helpers -----

    public static bool isDuplicateFromFlag(int flag)
    {
        // The thousands digit decides: 1234 and 2999 are duplicates, while 3000 and 999 are not.
        int what = flag / 1000;
        return what == 1 || what == 2;
    }

    /// <summary>
    /// Compares at most the first three delimited parts, ordinally and ignoring case. A missing
    /// part counts as empty, so "a" sorts before "a|b"; strings that differ only after the third
    /// part compare equal.
    /// </summary>
    private static int CompareDelimitedStrings(string a, string b, string delimiter)
    {
        var an = a.Split([delimiter], StringSplitOptions.None);
        var bn = b.Split([delimiter], StringSplitOptions.None);
        int last = Math.Min(3, Math.Max(an.Length, bn.Length));
        for (int i = 0; i < last; i++)
        {
            string aVal = i < an.Length ? an[i] : "";
            string bVal = i < bn.Length ? bn[i] : "";
            int r = string.Compare(aVal, bVal, StringComparison.OrdinalIgnoreCase);
            if (r != 0) return r;
        }
        return 0;
    }

    /// <summary>
    /// Null never matches; the comparisons are ordinal and ignore case.
    /// </summary>
    private static bool IsAnyIgnoreCase(string? value, params string[] options)
    {
        if (value == null) return false;
        foreach (var o in options)
            if (string.Equals(value, o, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Static, so every instance shares one lock around the native library's current-country state.
    /// </summary>
    private static readonly object _atlasLock = new object();
}
