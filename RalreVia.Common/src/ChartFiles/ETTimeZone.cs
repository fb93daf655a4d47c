/*
 * Stores a chart's time zone as hours (positive west of Greenwich) plus a short mnemonic. It
 * converts the zone to and from a 9-byte record (float hours, then 5 padded ASCII characters) and
 * formats it as signed h:mm or h:mm:ss. setFromString turns free text such as "EST 5" or "PDT"
 * into those two values. First extractZoneAbbrev finds and blanks a known abbreviation, then the
 * first remaining segment is parsed as a number. An explicit number within ±14 hours wins;
 * otherwise the abbreviation's row and column in the static tables give the hours, or longitude
 * does for column 4.
 */
using System.Text;

namespace RalreVia.Common.ChartFiles;

/// <summary>Time zone of a chart.</summary>
public class ETTimeZone
{
    public const int dataLength = 9; // 4 + 5

    /// <summary>
    /// NumZones must equal the length of ZoneBounds and the row count of ZoneAbbrs. NumZoneTypes
    /// must equal the length of ZoneTypeOffsets and the column count of ZoneAbbrs.
    /// extractZoneAbbrev loops over these counts.
    /// </summary>
    private const int NumZones = 47;
    private const int NumZoneTypes = 6;

    /// <summary>In hours behind GMT (positive is west)</summary>
    public float Zone { get; set; }

    private string _zoneMnemonic = "";
    public string ZoneMnemonic
    {
        get => _zoneMnemonic;
        set
        {
            if (value == _zoneMnemonic)
            {
                return;
            }

            // The stored value is trimmed and null becomes empty, so ZoneMnemonic is never null.
            _zoneMnemonic = value?.Trim() ?? "";
        }
    }

    // -------------------------------------------------------------------------
    // Init
    // -------------------------------------------------------------------------

    public ETTimeZone() { }

    public ETTimeZone(string mnemonic, float hours)
    {
        ZoneMnemonic = mnemonic?.Trim() ?? "";
        Zone = hours;
    }

    /// <summary>
    /// Build from the local system time zone. Hours west of GMT.
    /// </summary>
    public static ETTimeZone CreateLocalZone()
    {
        // The offset is taken at the current moment, so any daylight saving in effect now is
        // included.
        var offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
        // The sign is flipped to the west-positive convention: a UTC+1 offset gives -1.
        float localhours = -(float)offset.TotalSeconds / 3600.0f;
        return new ETTimeZone { ZoneMnemonic = "", Zone = localhours };
    }

    // -------------------------------------------------------------------------
    // Equality
    // -------------------------------------------------------------------------

    public bool isEqual(ETTimeZone other)
    {
        // Mnemonics are compared ordinally (case-sensitive) and hours with exact float equality.
        if (other == null) return false;
        if (!string.Equals(ZoneMnemonic, other.ZoneMnemonic, StringComparison.Ordinal)) return false;
        return Zone == other.Zone;
    }

    public override bool Equals(object? obj)
    {
        if (obj is not ETTimeZone other) return false;
        return isEqual(other);
    }

    public override int GetHashCode() => HashCode.Combine(ZoneMnemonic, Zone);

    // -------------------------------------------------------------------------
    // Deserializing
    // -------------------------------------------------------------------------

    public static ETTimeZone fromData(byte[] data, int offset = 0) =>
        new ETTimeZone
        {
            Zone = BinaryIO.ReadSingle(data, offset),
            ZoneMnemonic = BinaryIO.ReadAsciiPadded(data, offset + 4, 5),
        };

    public byte[] toData()
    {
        // Float hours go at bytes 0–3 and the mnemonic, padded to 5, at bytes 4–8. When fromData
        // reads it back, the ZoneMnemonic setter trims surrounding whitespace.
        var data = new List<byte>(dataLength);
        BinaryIO.WriteSingle(data, Zone);
        BinaryIO.WriteAsciiPadded(data, ZoneMnemonic, 5);
        return data.ToArray();
    }

    // -------------------------------------------------------------------------
    // Getting values as strings
    // -------------------------------------------------------------------------

    public string zoneAsString()
    {
        // Works on the magnitude and prints the stored sign. Zone -5.5 gives 5 hours and 30
        // minutes, so "-5:30", or "IST -5:30" when the mnemonic is "IST". Seconds show only when
        // non-zero.
        float zone = Math.Abs(Zone);
        int hours = (int)Math.Truncate(zone);
        float rem = (zone - hours) * 60f;
        int mins = (int)Math.Truncate(rem);
        int secs = (int)Math.Truncate((rem - mins) * 60f);

        string nws = Zone < 0 ? "-" : "+";
        string zstr = secs > 0 ? $"{nws}{hours}:{mins:D2}:{secs:D2}" : $"{nws}{hours}:{mins:D2}";

        if (ZoneMnemonic.Length > 0)
            return ZoneMnemonic + " " + zstr;
        return zstr;
    }

    // -------------------------------------------------------------------------
    // Setting values
    // -------------------------------------------------------------------------

    public void setFromTimeZone(ETTimeZone tz)
    {
        Zone = tz.Zone;
        ZoneMnemonic = tz.ZoneMnemonic;
    }

    public void setFromString(string tz, double longDegs)
    {
        // Empty input is treated as "UT +0:00", which resolves to Zone 0 with mnemonic "UT".
        tz = tz.Trim().ToUpperInvariant();
        if (tz.Length == 0) tz = "UT +0:00";

        int zone, zoneType;
        // The matched abbreviation is blanked out of tz. zone and zoneType are its table row and
        // column, or -1 when nothing matched.
        string mk = extractZoneAbbrev(ref tz, out zone, out zoneType);
        bool mkOK = mk.Length > 0;

        tz = tz.Trim();

        // Insert spaces around +/- signs
        var sb = new StringBuilder(tz);
        // Spaces go between numeric characters (':' counts as numeric) and other text, but never
        // at index 0: "5:30W" becomes "5:30 W".
        bool isNum = false;
        for (int i = 0; i < sb.Length; i++)
        {
            char c = sb[i];
            bool cIs = "+-0123456789:.".IndexOf(c) >= 0;
            if (c == ' ') isNum = false;
            if (cIs != isNum && i != 0) { sb.Insert(i, ' '); i++; }
            isNum = cIs;
        }
        tz = sb.ToString();

        // Parse segments
        var strAtIndex = new int[4];
        var strAtLengthEndIndex = new int[4];
        int segs = 0;
        char lastc = ' ';
        for (int pos = 0; pos < tz.Length; pos++)
        {
            char thisc = tz[pos];
            if (lastc == ' ' && thisc != ' ')
            {
                segs++;
                if (segs > 3) break;
                strAtIndex[segs] = pos;
            }
            if (lastc != ' ' || pos == tz.Length - 1)
            {
                if (thisc == ' ') strAtLengthEndIndex[segs] = pos - 1;
                else if (pos == tz.Length - 1) strAtLengthEndIndex[segs] = pos;
            }
            lastc = thisc;
        }

        float x = 0;
        bool xOK = false;
        if (segs >= 1 && strAtIndex[1] < tz.Length)
        {
            int start = strAtIndex[1];
            int len = strAtLengthEndIndex[1] - strAtIndex[1] + 1;
            if (start + len > tz.Length) len = tz.Length - start;
            if (len > 0)
            {
                string sub = tz.Substring(start, len);
                var parts = sub.Split(':');
                // With colons the segment is read as h:mm or h:mm:ss, with the sign taken from a
                // leading '-': "-5:30" gives -5.5 and "3:30:36" gives 3.51. Without colons it is
                // parsed as a float.
                if (parts.Length > 1)
                {
                    bool isNeg = parts[0].StartsWith("-", StringComparison.Ordinal);
                    x = Math.Abs(NSStringUtils.NSStringIntValue(parts[0]));
                    int m = NSStringUtils.NSStringIntValue(parts[1]);
                    x += m / 60f;
                    if (parts.Length > 2)
                    {
                        int s = NSStringUtils.NSStringIntValue(parts[2]);
                        x += s / 3600f;
                    }
                    if (isNeg) x = -x;
                    xOK = true;
                }
                else
                {
                    if (NSStringUtils.TryNSStringFloatValue(sub, out float f)) { x = f; xOK = true; }
                }
            }
        }

        if (xOK)
        {
            // More than 14 hours either way counts as unparsed, so the abbreviation decides
            // instead.
            if (x > 14f || x < -14f) { xOK = false; x = 0; }
        }

        // An explicit number wins and keeps its own sign: "EST 5" gives Zone 5 with mnemonic
        // "EST". The mnemonic is empty when only a number was given.
        if (xOK)
        {
            Zone = x;
            ZoneMnemonic = mk;
        }
        else if (mkOK)
        {
            // Column 4 is "LMT" in every row, so that abbreviation lands here and the hours follow
            // the longitude: longDegs 75 gives 5.
            if (zoneType == 4)
            {
                // Local type
                ZoneMnemonic = mk;
                Zone = (float)(longDegs / 15.0);
            }
            else
            {
                ZoneMnemonic = mk;
                // The row value plus the column offset, divided by 900: "PDT" is row 10, column 1,
                // so (7200 - 900) / 900 = 7.
                Zone = (float)(ZoneBounds[zone] + ZoneTypeOffsets[zoneType]) / 900f;
            }
        }
        else
        {
            Zone = 0;
            ZoneMnemonic = "";
        }
    }

    /// <summary>
    /// For each space-separated word, finds the longest table entry that is a case-insensitive
    /// prefix followed by end of word or a non-letter. So "EST5" matches "EST", "ESTX" matches
    /// nothing, and "NZST" takes the four-letter entry, not "NZ". Equal lengths keep the first hit
    /// in column-then-row order, so "BST" gives column 1, not 2. If several words match, the last
    /// one's result is returned.
    /// </summary>
    private static string extractZoneAbbrev(ref string tz, out int outZone, out int outZoneType)
    {
        string abbrev = "";
        outZone = -1;
        outZoneType = -1;

        var sb = new StringBuilder(tz);
        int pos = 0;
        while (pos < sb.Length)
        {
            if (sb[pos] == ' ') { pos++; continue; }
            int strStart = pos;
            while (pos < sb.Length && sb[pos] != ' ') pos++;
            string thisStr = sb.ToString(strStart, pos - strStart);

            int bestLen = 0;
            for (int type = 0; type < NumZoneTypes; type++)
            {
                for (int zone = 0; zone < NumZones; zone++)
                {
                    string abbr = ZoneAbbrs[zone, type].Trim();
                    if (abbr.Length > bestLen && abbr.Length <= thisStr.Length &&
                        string.Compare(thisStr, 0, abbr, 0, abbr.Length, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        if (abbr.Length >= thisStr.Length || !char.IsLetter(thisStr[abbr.Length]))
                        {
                            bestLen = abbr.Length;
                            abbrev = abbr;
                            outZone = zone;
                            outZoneType = type;
                        }
                    }
                }
            }

            // Only the matched prefix is blanked, so the "5" in "EST5" stays for the number
            // parser.
            for (int i = 0; i < bestLen; i++) sb[strStart + i] = ' ';
        }
        tz = sb.ToString();
        return abbrev;
    }

    // -------------------------------------------------------------------------
    // Static data tables
    // -------------------------------------------------------------------------

    private static readonly int[] ZoneBounds = new int[]
    {
            0,    900,   1800,   2700,   3150,   3600,   4050,   4500,   5400,   6300,
         7200,   7650,   8100,   8550,   9000,   9450,   9900,  10350,  10800,   -900,
        -1800,  -2250,  -2475,  -2700,  -3150,  -3600,  -4050,  -4500,  -4950,  -5175,
        -5400,  -5850,  -6300,  -6600,  -6750,  -7200,  -7650,  -8100,  -8550,  -9000,
        -9450,  -9900, -10350, -10800, -11475, -11700, -12600
    };

    /// <summary>
    /// Entries are paired by index with ZoneAbbrs columns, as ZoneBounds entries are with its rows.
    /// Example: "NHDT" is row 4, column 5, giving (3150 - 450) / 900 = 3.
    /// </summary>
    private static readonly int[] ZoneTypeOffsets = new int[]
    {
        0, -900, -900, -1800, 0, -450
    };

    // string[zone, zoneType]
    private static readonly string[,] ZoneAbbrs = new string[,]
    {
        {"UT  ","BST ","BST ","BDST","LMT" ,"BHDT"}, // Greenwich             0
        {"WAT ","EGST","WAT ","WAT ","LMT" ,"WAHD"}, // West Africa           1
        {"AT  ","FDT ","AT  ","AT  ","LMT" ,"AZHD"}, // Azores+Cape Verdes    2
        {"BZT2","BZ2D","BZ2W","XXX ","LMT" ,"BZHD"}, // Brazil zone 2         3
        {"NST ","NDT ","NWT ","NDDT","LMT" ,"NHDT"}, // Newfoundland          4
        {"AST ","ADT ","AWT ","XXX ","LMT" ,"AHD"}, //  Atlantic standard     5
        {"VET ","VET ","VET ","XXX ","LMT" ,"VHDT"}, // Venezuela             6
        {"EST ","EDT ","EWT ","XXX ","LMT" ,"EHDT"}, // Eastern standard      7
        {"CST ","CDT ","CWT ","XXX ","LMT" ,"CHDT"}, // Central standard      8
        {"MST ","MDT ","MWT ","XXX ","LMT" ,"MHDT"}, // Mountain standard     9
        {"PST ","PDT ","PWT ","XXX ","LMT" ,"PHDT"}, // Pacific standard     10
        {"PIT ","PIDT","PIWT","XXX ","LMT" ,"PIHD"}, // Pitcairn             11
        {"YST ","YDT ","YWT ","XXX ","LMT" ,"YHDT"}, // Yukon standard       12
        {"MART","MART","MART","XXX ","LMT" ,"MAHD"}, // Marquesas            13
        {"AHST","AHDT","AHWT","XXX ","LMT" ,"AHHD"}, // Alaska-Hawaii std    14
        {"HST ","HDT ","HWT ","XXX ","LMT" ,"HHDT"}, // Hawaii standard      15
        {"BET ","BDT ","BWT ","XXX ","LMT" ,"BHD"}, //  Bering standard      16
        {"SAMT","SAMT","SAMT","XXX ","LMT" ,"SAHD"}, // Samoa                17
        {"IDLW","IDLW","IDLW","XXX ","LMT" ,"IDLW"}, // International date   18
        {"CET ","CEDT","CEWT","XXX ","LMT" ,"CEHD"}, // Middle Europe        19
        {"EET ","EEDT","EETW","XXX ","LMT" ,"EEHD"}, // Eastern Europe       20
        {"BEAT","BEAT","BEAT","XXX ","LMT" ,"XXX "}, // East Africa +2:30    21
        {"BEAUT","BEAUT","BEAUT","XXX ","LMT" ,"XXX"}, // East Africa +2:45  22
        {"BAT ","BADT","BAWT","XXX ","LMT" ,"BAHD"}, // Baghdad              23
        {"IT  ","IRDT","IRWT","XXX ","LMT" ,"IRHD"}, // Iran                 24
        {"USZ3","USZ3S","USZ3","XXX ","LMT" ,"UZ3HD"}, // Russia zone 3      25
        {"AFT ","AFDT","AFWT","XXX ","LMT" ,"AFHD"}, // Afghanistan          26
        {"USZ4","USZ4S","USZ4","XXX ","LMT" ,"UZ4HD"}, // Russia zone 4      27
        {"IST ","IDT ","IWT ","XXX ","LMT" ,"IHDT"}, // India                28
        {"NPT ","NPT ","NPT ","XXX ","LMT" ,"NPHD"}, // Nepal                29
        {"USZ5","USZ5S","USZ5","XXX ","LMT" ,"UZ5HD"}, // Russia zone 5      30
        {"NSUT","NSDT","NSWT","XXX ","LMT" ,"NSHD"}, // +6:30                31
        {"USZ6","USZ6S","USZ6","XXX ","LMT" ,"UZ6HD"}, // Russia zone 6      32
        {"MALT","MALT","MALT","XXX ","LMT" ,"MLHD"}, // Malaya +7:20         33
        {"JT  ","JTD ","JTW ","XXX ","LMT" ,"JHD"}, //  Java standard        34
        {"AWST","AWDT","AWWT","XXX ","LMT" ,"AWHD"}, // Australian West      35
        {"MT  ","MODT","MOWT","XXX ","LMT" ,"MOHD"}, // Mongolia standard    36
        {"JST ","JDT ","JWT ","XXX ","LMT" ,"JHDT"}, // Japan                37
        {"ACST","ACDT","ACWT","XXX ","LMT" ,"ACHD"}, // Australian Central   38
        {"AEST","AEDT","AEWT","XXX ","LMT" ,"AEHD"}, // Australian Eastern   39
        {"LHST","LHDT","LHWT","XXX ","LMT" ,"LHHD"}, // Lord Howe            40
        {"UZ10","UZ10S","UZ10","XXX ","LMT" ,"UZ10H"}, // Russia zone 10     41
        {"NZ  ","NZS ","NZW ","XXX ","LMT" ,"NZHD"}, // New Zealand          42
        {"NZT ","NZST","NZWT","XXX ","LMT" ,"NZHDT"}, // New Zealand        43
        {"CHAST","CHADT","XXX ","XXX ","LMT" ,"CHHD"}, // Chatham            44
        {"UZ12","UZ12S","UZ12","XXX ","LMT" ,"UZ12H"}, // Russia zone 12     45
        {"LINT","LINDT","LINT","XXX ","LMT" ,"LINHD"}, // Line Islands       46
    };
}
