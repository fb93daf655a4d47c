using System.Text.Json.Serialization;

namespace RalreVia.Common.ChartFiles;

/// <summary>
/// All the data about a birth, event, or transit: name of the place, longitude/latitude,
/// date, time, and the time zone used for calculating.
/// </summary>
public class ETEventDetails
{
    /// <summary>
    /// This must equal the sum of the field sizes read by fromData and written by toData.
    /// </summary>
    public const int dataLength = 115;

    public string ChartName
    {
        get => _chartName;
        // Setting the name always recomputes ChartNameReversed, so the two stay in step.
        set { _chartName = value; ChartNameReversed = reverseChartName(value); }
    }

    public byte DateEntryStyle { get; set; }

    private string _chartName = "";

    public string ChartNameReversed { get; private set; } = "";

    /// <summary>The encoding the ChartName was loaded with; used to save it back out.</summary>
    [JsonIgnore]
    public TEncoding chartNameEncoding { get; private set; } = TEncoding.TEncoding_Legacy;

    public ETPlace Place { get; set; } = new();
    public ETDateTime DateTime { get; set; } = new();
    public ETTimeZone TimeZone { get; set; } = new();

    public ETEventDetails()
    {
    }

    public ETEventDetails(string name, ETPlace place, ETDateTime dateTime, ETTimeZone timeZone, byte dateEntryStyle)
    {
        ChartName = name ?? "";
        // Only the place is cloned. The dateTime and timeZone objects are stored as given, so
        // later changes to them by the caller show up in this event.
        Place = place.Clone();
        DateTime = dateTime;
        TimeZone = timeZone;
        DateEntryStyle = dateEntryStyle;
    }

    /// <summary>
    /// Initializes with data that signifies this is a "Transits" record only.
    /// </summary>
    public static ETEventDetails CreateTransitsForPlaceWithDefaultTZ(ETPlace place)
    {
        return new ETEventDetails
        {
            ChartName = "Transits",
            Place = place.Clone(),
            DateTime = new ETDateTime(),
            TimeZone = ETTimeZone.CreateLocalZone(),
            DateEntryStyle = 0
        };
    }

    /// <summary>
    /// Makes this instance data the same as other instance, but keeps its own
    /// Place, DateTime and TimeZone objects.
    /// </summary>
    public void setFromEvent(ETEventDetails other)
    {
        ChartName = other.ChartName;
        chartNameEncoding = other.chartNameEncoding;
        // Copying into the existing objects keeps any outside references to Place, DateTime and
        // TimeZone pointing at this event's current data.
        Place.setFromPlace(other.Place);
        DateTime.setFromDateTime(other.DateTime);
        TimeZone.setFromTimeZone(other.TimeZone);
        DateEntryStyle = other.DateEntryStyle;
    }

    /// <summary>
    /// Returns a deep copy of this event.
    /// </summary>
    public ETEventDetails Clone()
    {
        return new ETEventDetails
        {
            ChartName = ChartName,
            chartNameEncoding = chartNameEncoding,
            Place = Place.Clone(),
            DateTime = new ETDateTime(DateTime.Year, DateTime.Month, DateTime.Day,
                DateTime.Hour, DateTime.Minute, DateTime.Second),
            TimeZone = new ETTimeZone(TimeZone.ZoneMnemonic, TimeZone.Zone),
            DateEntryStyle = DateEntryStyle
        };
    }

    // ---------------------------------------------------------------
    // Byte data: total length: 50 + 48 + 7 + 9 + 1 = 115
    // ---------------------------------------------------------------

    public static ETEventDetails? fromData(byte[] data, int offset = 0)
    {
        // Field offsets: name 0–49, place 50–97, date and time 98–104, time zone 105–113, date
        // entry style 114, matching the order toData writes them. The caller must supply at least
        // offset + 115 bytes.
        var nameBytes = new byte[50];
        Array.Copy(data, offset, nameBytes, 0, 50);
        return new ETEventDetails
        {
            ChartName = AGTextEncoding.textFromData(nameBytes, out var nameEncoding, true),
            chartNameEncoding = nameEncoding,
            Place = ETPlace.fromData(data, offset + 50),
            DateTime = ETDateTime.fromData(data, offset + 98),
            TimeZone = ETTimeZone.fromData(data, offset + 105),
            DateEntryStyle = BinaryIO.ReadByte(data, offset + 114)
        };
    }

    public byte[] toData()
    {
        var list = new List<byte>(dataLength);
        // The chart name fills a 50 byte field.
        var nameBytes = AGTextEncoding.dataFromText(ChartName, chartNameEncoding, out var nameEncoding, 50);
        chartNameEncoding = nameEncoding; // keep the encoding actually written
        list.AddRange(nameBytes);
        list.AddRange(Place.toData());
        list.AddRange(DateTime.toData());
        list.AddRange(TimeZone.toData());
        BinaryIO.WriteByte(list, DateEntryStyle);
        return list.ToArray();
    }

    public bool isEqual(ETEventDetails? other)
    {
        if (other == null) return false;
        // Names compare by ordinal, case-sensitive text. chartNameEncoding is not compared, so the
        // same name loaded in different encodings counts as equal.
        if (!string.Equals(ChartName, other.ChartName, StringComparison.Ordinal)) return false;
        if (!Place.isEqual(other.Place)) return false;
        if (!DateTime.isEqual(other.DateTime)) return false;
        if (!TimeZone.isEqual(other.TimeZone)) return false;
        if (DateEntryStyle != other.DateEntryStyle) return false;
        return true;
    }

    public override bool Equals(object? obj) => obj is ETEventDetails other && isEqual(other);

    public override int GetHashCode()
        => HashCode.Combine(ChartName, Place, DateTime, TimeZone, DateEntryStyle);

    /// <summary>
    /// Julian date in UT: the date and time in the calendar chosen by DateEntryStyle,
    /// shifted by the time zone.
    /// </summary>
    public double JDUT
    {
        get
        {
            double ut1;
            switch (DateEntryStyle)
            {
                // Style 1 forces the Gregorian calendar and 2 forces the Julian calendar. Every
                // other value, including the 0 used for transits, uses DateTime.JD.
                case 1: ut1 = DateTime.JDGregorian; break;
                case 2: ut1 = DateTime.JDJulian; break;
                default: ut1 = DateTime.JD; break;
            }
            // The zone is added in hours converted to days. For example, Zone 5 adds 5 / 24 =
            // 0.2083 days to the calendar Julian date.
            return ut1 + TimeZone.Zone / 24.0;
        }
    }

    /// <summary>
    /// Right Ascension of the Medium Coeli, in degrees and fractions of a degree.
    /// </summary>
    public double RAMC => AngleMath.mod360(SwissEph.Swe.swe_sidtime(JDUT) * 15d - Place.Longi);

    public string FirstName
    {
        get
        {
            string name = ChartName;
            int comma = name.IndexOf(',');
            // A comma marks "Last, First" form, so the text after it is the first name. For
            // example, "Smith, John" gives "John", and "John Smith" gives "John".
            if (comma >= 0) return name.Substring(comma + 1).Trim();
            int space = name.IndexOf(' ');
            if (space >= 0) return name.Substring(0, space).Trim();
            return name;
        }
    }

    public string shortName(int maxChars)
    {
        string name = ChartName;
        // For example, "Jonathan Smith" with maxChars 5 falls back to "Jonathan" and is then cut
        // to "Jonat".
        if (name.Length > maxChars) name = FirstName;
        if (name.Length > maxChars) name = name.Substring(0, maxChars);
        return name;
    }

    /// <summary>
    /// Gets the name reversed as Lastname, Firstname. Surnames keep prefixes
    /// such as "de", "von", "van".
    /// </summary>
    /// <returns>The chart name reversed.</returns>
    /// <param name="name">The chart name.</param>
    public static string reverseChartName(string name)
    {
        if (string.IsNullOrEmpty(name))
            return name;

        // Do nothing if the name already has a comma.
        if (name.Contains(','))
            return name;

        // Split the string into words based on spaces.
        var words = name.Split(' ', StringSplitOptions.None);

        // StringSplitOptions.None keeps empty entries, so consecutive spaces produce empty words
        // that are counted here.
        if (words.Length <= 1)
            return name;

        // If there are only two words, swap them.
        if (words.Length == 2)
            return $"{words[^1]}, {words[0]}";

        // With more words the last word is the surname; the word before it
        // may be a prefix belonging to the surname.
        string potentialSurname = words[^2];
        bool isHyphenatedSurname = false;

        // An initial before the last word is not part of the surname
        if (potentialSurname.Length <= 2)
        {
            if (potentialSurname.Length == 1 || potentialSurname.EndsWith(".", StringComparison.Ordinal))
                isHyphenatedSurname = true;
        }

        // The match ignores case. For example, "Ludwig van Beethoven" becomes "van Beethoven,
        // Ludwig", while "Jean Luc Picard" becomes "Picard, Jean Luc".
        var connectingWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ab", "al", "bin", "da", "das", "de", "der", "di", "dos", "du", "el", "la", "le", "van", "von", "zu"
        };

        bool isPrepositionalSurname = connectingWords.Contains(potentialSurname);

        if (isHyphenatedSurname || !isPrepositionalSurname)
        {
            // Rearrange as Surname, First Names. Everything except for the last word is a first name.
            string firstNames = string.Join(" ", words.Take(words.Length - 1));
            return $"{words[^1]}, {firstNames}";
        }
        else
        {
            // If it's a compound prepositional surname, we combine the last two words.
            string compoundSurname = $"{words[^2]} {words[^1]}";
            // At least three words exist here, so the first-name part is never empty.
            var nameWordsFirstNames = words.Take(words.Length - 2);
            string firstNames = string.Join(" ", nameWordsFirstNames);
            return $"{compoundSurname}, {firstNames}";
        }
    }

    public static double jdFromDateTimeUtc(DateTime date)
    {
        // 1970 JD is 2440587.5
        var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // For example, 1970-01-02 12:00 UTC is 1.5 days past the epoch, giving 2440589.0. Local or
        // unspecified kinds are converted with ToUniversalTime first.
        return (date.ToUniversalTime() - epoch).TotalDays + 2440587.5;
    }

    public static DateTime dateFromJDUT(double jdUT)
    {
        double unixDays = jdUT - 2440587.5;
        var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        try
        {
            // AddSeconds throws for results outside the DateTime range. The catch clamps such
            // results to the first or last representable second.
            return epoch.AddSeconds(unixDays * 86400);
        }
        catch (ArgumentOutOfRangeException)
        {
            return unixDays < 0
                ? new DateTime(1, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                : new DateTime(9999, 12, 31, 23, 59, 59, DateTimeKind.Utc);
        }
    }

    /// <summary>
    /// UTC date and time of this event, with a tenth of a second added against rounding down.
    /// </summary>
    public DateTime dateUtc => dateFromJDUT(JDUT + (0.1 / 86400.0));
}
