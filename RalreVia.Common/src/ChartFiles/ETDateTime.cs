using System.Text.Json.Serialization;
using RalreVia.Common.Settings;

namespace RalreVia.Common.ChartFiles;

/// <summary>
/// Holds a calendar date (with centuries) and clock time (with seconds).
///
/// Year is the signed astronomical year: 1 BC = 0, 2 BC = -1, and so on.
/// </summary>
public class ETDateTime
{
    /// <summary>
    /// Astronomical year. toData keeps only 16 bits, so the value must stay within the Int16 range
    /// to round-trip.
    /// </summary>
    public int Year { get; set; }   // Int16 (signed)
    public byte Month { get; set; }
    public byte Day { get; set; }
    public byte Hour { get; set; }
    public byte Minute { get; set; }
    public byte Second { get; set; }

    /// <summary>
    /// Size of toData's output and of what fromData reads: a 2-byte year, then month, day, hour,
    /// minute and second.
    /// </summary>
    public const int dataLength = 7;   // Int16: 2 + five bytes: 5

    // Julian dates from here on are treated as Gregorian calendar dates.
    public const double kJDGregorianCalendarStart = 2299165.5;

    // Julian date from which the hybrid formatter renders dates in the Gregorian calendar.
    private const double kJDICUHybridCutover = 2299160.5;

    // ---------------------------------------------------------------
    // Constructor
    // ---------------------------------------------------------------

    public ETDateTime()
    {
        // Local clock time, not UTC.
        var now = DateTime.Now;
        Year = now.Year;
        Month = (byte)now.Month;
        Day = (byte)now.Day;
        Hour = (byte)now.Hour;
        Minute = (byte)now.Minute;
        Second = (byte)now.Second;
    }

    public ETDateTime(int year, byte month, byte day, byte hour, byte minute, byte second)
    {
        Year = year;
        Month = month;
        Day = day;
        Hour = hour;
        Minute = minute;
        Second = second;
    }

    // ---------------------------------------------------------------
    // Copy from other
    // ---------------------------------------------------------------

    public void setFromDateTime(ETDateTime dt)
    {
        Year = dt.Year;
        Month = dt.Month;
        Day = dt.Day;
        Hour = dt.Hour;
        Minute = dt.Minute;
        Second = dt.Second;
    }

    // ---------------------------------------------------------------
    // Binary marshalling (7 bytes)
    // ---------------------------------------------------------------

    public static ETDateTime? fromData(byte[] data, int offset = 0)
    {
        // data must hold dataLength bytes from offset. Fields are read in the order toData writes
        // them.
        return new ETDateTime
        {
            Year = BinaryIO.ReadInt16(data, offset),
            Month = BinaryIO.ReadByte(data, offset + 2),
            Day = BinaryIO.ReadByte(data, offset + 3),
            Hour = BinaryIO.ReadByte(data, offset + 4),
            Minute = BinaryIO.ReadByte(data, offset + 5),
            Second = BinaryIO.ReadByte(data, offset + 6),
        };
    }

    public byte[] toData()
    {
        var list = new List<byte>(dataLength);
        BinaryIO.WriteInt16(list, (short)Year);
        BinaryIO.WriteByte(list, Month);
        BinaryIO.WriteByte(list, Day);
        BinaryIO.WriteByte(list, Hour);
        BinaryIO.WriteByte(list, Minute);
        BinaryIO.WriteByte(list, Second);
        return list.ToArray();
    }

    // ---------------------------------------------------------------
    // Julian date conversions (time is encoded in the fractional julian date)
    // ---------------------------------------------------------------

    /// <summary>
    /// Sets YMD and HMS from julian date jd, given it is a gregorian cal date.
    /// </summary>
    public void setFromJDGregorian(double jd)
    {
        // Flag 1 selects the Gregorian calendar. jut is the hour of day with a fraction.
        SwissEph.Swe.swe_revjul(jd, 1, out int year, out int month, out int day, out double jut);
        Year = year; Month = (byte)month; Day = (byte)day;
        ApplyTimeFromFractionalHour(jut);
    }

    /// <summary>
    /// Sets YMD and HMS from julian date jd, given it is a julian cal date.
    /// </summary>
    public void setFromJDJulian(double jd)
    {
        SwissEph.Swe.swe_revjul(jd, 0, out int year, out int month, out int day, out double jut);
        Year = year; Month = (byte)month; Day = (byte)day;
        ApplyTimeFromFractionalHour(jut);
    }

    /// <summary>
    /// Sets YMD and HMS from julian date jd, given it is julian cal or gregorian cal dep. on the jd.
    /// </summary>
    public void setFromJD(double jd)
    {
        // Julian dates from kJDGregorianCalendarStart on are read as Gregorian, and earlier ones
        // as Julian.
        if (jd >= kJDGregorianCalendarStart)
            setFromJDGregorian(jd);
        else
            setFromJDJulian(jd);
    }

    private void ApplyTimeFromFractionalHour(double jut)
    {
        // Each part is truncated, not rounded. For example, jut 13.5125 gives 13 h; 0.5125 × 60 =
        // 30.75 gives 30 min; 0.75 × 60 = 45 gives 45 s. A value a hair below a whole second drops
        // to the second before.
        int h = (int)Math.Truncate(jut);
        jut -= h; jut *= 60.0;
        int min = (int)Math.Truncate(jut);
        jut -= min; jut *= 60.0;
        int sec = (int)Math.Truncate(jut);
        Hour = (byte)h; Minute = (byte)min; Second = (byte)sec;
    }

    /// <summary>
    /// Returns julian date for this date and time (y,m,d,h,m,s), assuming the time
    /// is in "Gregorian" calendar civil time, and assuming no time zone.
    /// </summary>
    public double JDGregorian
    {
        get
        {
            // Minutes and seconds are folded into a fractional hour, because swe_julday takes the
            // time in hours.
            double hour = Hour + Minute / 60.0 + Second / 3600.0;
            return SwissEph.Swe.swe_julday(Year, Month, Day, hour, 1);
        }
    }

    /// <summary>
    /// Returns julian date for this date and time (y,m,d,h,m,s), assuming the time
    /// is in "Julian" calendar civil time, and assuming no time zone.
    /// </summary>
    public double JDJulian
    {
        get
        {
            double hour = Hour + Minute / 60.0 + Second / 3600.0;
            return SwissEph.Swe.swe_julday(Year, Month, Day, hour, 0);
        }
    }

    /// <summary>
    /// Returns julian date for this date and time (y,m,d,h,m,s), assuming the time
    /// is in "Julian" calendar for dates prior to 15 Oct 1582 and "Gregorian" calendar
    /// afterwards. Assumes no time zone.
    /// </summary>
    public double JD
    {
        get
        {
            double hour = Hour + Minute / 60.0 + Second / 3600.0;
            // The calendar is chosen from y/m/d by IsNewStyleDate, not from the julian date as
            // setFromJD does.
            int calEra = IsNewStyleDate(Year, Month, Day) ? 1 : 0;
            return SwissEph.Swe.swe_julday(Year, Month, Day, hour, calEra);
        }
    }

    // ---------------------------------------------------------------
    // Date entry style (inactive, always 0).
    // ---------------------------------------------------------------

    public byte DateEntryStyle { get { return 0; } }

    /// <summary>
    /// Returns true if given date is to be considered the "new style" (post October 1582).
    /// </summary>
    public static bool IsNewStyleDate(int year, int month, int day)
    {
        // Packs y/m/d into one number. 15 Oct 1582 gives 1582 + 0.10 + 0.0015 = 1582.1015, and 14
        // Oct gives 1582.1014.
        return (year + month / 100.0 + day / 10000.0) >= 1582.1015;
    }

    /// <summary>
    /// The shift is in plain julian days, so no time zone or DST rule is consulted.
    /// </summary>
    public void addTimeIntervalStaticTZ(double secs)
    {
        double jd = JDGregorian;
        // The extra 0.1 s guards against the truncation in ApplyTimeFromFractionalHour. Without
        // it, rounding error could land just under the target second and lose it.
        jd += (secs + 0.1) / 86400.0;
        setFromJDGregorian(jd);
    }

    public void addJDIntervalStaticTZ(double jdDif)
    {
        double jd = JDGregorian;
        jd += jdDif;
        setFromJDGregorian(jd);
    }

    // ---------------------------------------------------------------
    // Comparison
    // ---------------------------------------------------------------

    public bool isEqual(ETDateTime? other)
    {
        // Equality is field by field, unlike compare, which goes through the julian date.
        if (other == null) return false;
        return Year == other.Year && Month == other.Month && Day == other.Day
            && Hour == other.Hour && Minute == other.Minute && Second == other.Second;
    }

    public override bool Equals(object? obj) => obj is ETDateTime other && isEqual(other);

    /// <summary>
    /// Hashes the same six fields that isEqual compares, so Equals and GetHashCode agree.
    /// </summary>
    public override int GetHashCode()
        => HashCode.Combine(Year, Month, Day, Hour, Minute, Second);

    /// <summary>Orders by the Gregorian julian date.</summary>
    public int compare(ETDateTime other)
    {
        // Both sides use the Gregorian conversion, whatever calendar they were entered in.
        double dt1 = JDGregorian;
        double dt2 = other.JDGregorian;
        if (dt2 > dt1) return -1;
        if (dt1 > dt2) return 1;
        return 0;
    }

    // ---------------------------------------------------------------
    // Display strings
    // ---------------------------------------------------------------

    private string formattedDate(bool monthFirst, bool includeEraIfNeeded, bool signedYear)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        string yearText;
        if (signedYear)
        {
            yearText = Year.ToString(inv);
        }
        else if (Year <= 0)
        {
            // Astronomical to BC numbering: Year 0 is 1 BC, and Year -1 is 2 BC.
            int bcYear = 1 - Year;
            yearText = includeEraIfNeeded ? string.Format(inv, "{0} BC", bcYear) : bcYear.ToString(inv);
        }
        else if (includeEraIfNeeded && Year < 100)
        {
            // Years 1..99 are marked AD when an era is requested.
            yearText = string.Format(inv, "{0} AD", Year);
        }
        else
        {
            yearText = Year.ToString(inv);
        }
        // An out-of-range Month shows as "?" instead of indexing the array.
        string monthText = Month >= 1 && Month <= 12 ? FixedAbbrevMonths[Month - 1] : "?";
        if (monthFirst)
            return $"{monthText} {Day} {yearText}";
        return $"{Day} {monthText} {yearText}";
    }

    public string dateAsStringWithDOW(bool includeDOW)
    {
        string result = formattedDate(AppDefaults.shared.dateOrderMonthFirst, Year < 100, false);
        // The double modulo keeps the index in 0..6 for negative day counts. A floor of -3 gives
        // -3 % 7 = -3, then (-3 + 7) % 7 = 4. The index counts from Monday.
        if (includeDOW)
        {
            // days counted from Monday 2 Jan 1950
            long dayIndex = ((long)Math.Floor(JD - 2433282.0 - 1.5) % 7 + 7) % 7;
            result = result + ", " + FixedWeekdayNamesMonFirst[dayIndex];
        }
        return result;
    }

    public string dateAsString()
    {
        return dateAsStringWithDOW(false);
    }

    public string dateAsStringWithoutEra()
    {
        // Signed year with no era, so 1 BC prints as 0 and 44 BC as -43.
        return formattedDate(AppDefaults.shared.dateOrderMonthFirst, false, true);
    }

    public string dateAsStringWithCustomDateFormat(string dateFormat)
    {
        // Date only: the time fields are zero, so time directives show midnight.
        return FormatWithCalendar(dateFormat, Year, true);
    }

    public string timeAsString(bool allowSeconds, bool forceSeconds)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Seconds appear only when allowed, and then only if forced or non-zero.
        bool showSeconds = allowSeconds && (forceSeconds || Second != 0);
        // Only the choice between 24-hour and 12-hour output follows the current culture. Digits
        // and AM/PM text are always invariant.
        if (!System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains('t'))
        {
            if (showSeconds)
                return string.Format(inv, "{0:00}:{1:00}:{2:00}", Hour, Minute, Second);
            return string.Format(inv, "{0:00}:{1:00}", Hour, Minute);
        }
        string ampm = Hour < 12 ? "AM" : "PM";
        int hour12 = Hour % 12;
        // Hour 0 shows as 12 AM, and hour 12 as 12 PM.
        if (hour12 == 0) hour12 = 12;
        if (showSeconds)
            return string.Format(inv, "{0}:{1:00}:{2:00} {3}", hour12, Minute, Second, ampm);
        return string.Format(inv, "{0}:{1:00} {2}", hour12, Minute, ampm);
    }

    public string timeAsStringForDSTTransition()
    {
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:00}:{1:00}", Hour, Minute);
    }

    public override string ToString()
    {
        return dateAsString() + " " + timeAsString(true, true);
    }

    // Fixed English names, so formatted output does not depend on OS culture settings.
    private static readonly string[] FixedAbbrevMonths =
        { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec", "" };
    /// <summary>
    /// The month arrays have 13 entries, the last empty, because DateTimeFormatInfo requires 13
    /// month names. The day arrays need exactly seven.
    /// </summary>
    private static readonly string[] FixedFullMonths =
        { "January", "February", "March", "April", "May", "June", "July", "August",
          "September", "October", "November", "December", "" };
    /// <summary>
    /// Monday first, for dateAsStringWithDOW. FixedAbbrevDays is Sunday first, the order
    /// DateTimeFormatInfo and RenderHybridFormat use.
    /// </summary>
    private static readonly string[] FixedWeekdayNamesMonFirst =
        { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
    private static readonly string[] FixedAbbrevDays =
        { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };
    private static readonly string[] FixedFullDays =
        { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };

    private static readonly object _fixedDtfLock = new();

    private static System.Globalization.DateTimeFormatInfo? _fixedDtf;

    private static System.Globalization.DateTimeFormatInfo FixedNameDateTimeFormat()
    {
        // The unlocked read returns an instance that is already built. The second check inside the
        // lock stops two threads from both building one. _fixedDtf is assigned only after every
        // name is set.
        var cached = _fixedDtf;
        if (cached != null) return cached;
        lock (_fixedDtfLock)
        {
            if (_fixedDtf != null) return _fixedDtf;
            // The invariant culture's format info is read-only, and Clone gives a writable copy.
            var dtf = (System.Globalization.DateTimeFormatInfo)System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.Clone();
            dtf.AbbreviatedMonthNames = FixedAbbrevMonths;
            dtf.MonthNames = FixedFullMonths;
            dtf.AbbreviatedMonthGenitiveNames = FixedAbbrevMonths;
            dtf.MonthGenitiveNames = FixedFullMonths;
            dtf.AbbreviatedDayNames = FixedAbbrevDays;
            dtf.DayNames = FixedFullDays;
            _fixedDtf = dtf;
            return dtf;
        }
    }

    /// <summary>
    /// Formats this value with a DateTime format string, using the fixed day and month names.
    /// Dates that System.DateTime cannot represent in the Gregorian calendar are rendered
    /// by RenderHybridFormat.
    /// </summary>
    private string FormatWithCalendar(string format, int year, bool dateOnly = false)
    {
        try
        {
            // Time fields are clamped so the DateTime constructor accepts them.
            int hr = dateOnly ? 0 : Math.Clamp((int)Hour, 0, 23);
            int mi = dateOnly ? 0 : Math.Clamp((int)Minute, 0, 59);
            int sc = dateOnly ? 0 : Math.Clamp((int)Second, 0, 59);
            // System.DateTime is proleptic Gregorian and covers years 1..9999 only.
            // Julian-calendar dates, invalid days and years outside that range go to
            // RenderHybridFormat.
            if (year >= 1 && year <= 9999 && Month >= 1 && Month <= 12 && Day >= 1
                && Day <= DateMath.daysInMonth(year, Month)
                && IsNewStyleDate(year, Month, Day))
            {
                var dt = new DateTime(year, Month, Day, hr, mi, sc);
                return dt.ToString(format, FixedNameDateTimeFormat());
            }
            return RenderHybridFormat(format, year, Month, Day, hr, mi, sc);
        }
        catch (ArgumentOutOfRangeException)
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0:0000}-{1:00}-{2:00}", Year, Month, Day);
        }
    }

    /// <summary>
    /// Renders a format string for a date the native Gregorian calendar cannot
    /// hold, handling quoted literals, escapes and the usual date and time directives.
    /// </summary>
    private string RenderHybridFormat(string format, int year, int month, int day,
        int hour, int minute, int second)
    {
        bool newStyle = IsNewStyleDate(year, month, day);
        // At noon the julian date is a whole number, well away from a day boundary, for the
        // calendar and weekday steps below.
        double jd = SwissEph.Swe.swe_julday(year, month, day, 12, newStyle ? 1 : 0);
        // From kJDICUHybridCutover on, the fields are shown in Gregorian, and before it in Julian.
        // So y/m/d may differ from the stored fields.
        bool gregAfter = jd >= kJDICUHybridCutover;
        SwissEph.Swe.swe_revjul(jd, gregAfter ? 1 : 0,
            out int y, out int m, out int d, out _);

        // day of week from the julian date: Sun 0 .. Sat 6
        int dowRaw = (int)(Math.Floor(jd + 1.5) % 7);
        // floor(jd + 1.5) mod 7 gives 0 for Sunday. C#'s % keeps the sign, so negative julian
        // dates need the +7.
        if (dowRaw < 0) dowRaw += 7;

        var dtf = FixedNameDateTimeFormat();
        var sb = new System.Text.StringBuilder(format.Length + 8);
        int i = 0;
        while (i < format.Length)
        {
            char c = format[i];
            if (c == '\'' || c == '"') // quoted literal, passed through
            {
                int close = format.IndexOf(c, i + 1);
                // An unclosed quote takes the rest of the format as literal.
                if (close < 0) close = format.Length;
                sb.Append(format, i + 1, close - (i + 1));
                i = close + 1;
                continue;
            }
            // A trailing backslash falls through and is output as a literal.
            if (c == '\\' && i + 1 < format.Length) // escaped character
            {
                sb.Append(format[i + 1]);
                i += 2;
                continue;
            }
            if (c == '%') // custom-format prefix, skipped
            {
                i++;
                continue;
            }
            // directive run of identical specifier characters
            int run = 1;
            while (i + run < format.Length && format[i + run] == c) run++;
            // Run length follows .NET custom formats. d or dd gives the number, ddd the short
            // name, and dddd or more the full name. M works the same way.
            switch (c)
            {
                case 'd':
                    if (run >= 4) sb.Append(dtf.DayNames[dowRaw]);
                    else if (run == 3) sb.Append(dtf.AbbreviatedDayNames[dowRaw]);
                    else AppendPadded(sb, d, run);
                    break;
                case 'M':
                    if (run >= 4) sb.Append(dtf.MonthNames[m - 1]);
                    else if (run == 3) sb.Append(dtf.AbbreviatedMonthNames[m - 1]);
                    else AppendPadded(sb, m, run);
                    break;
                case 'y':
                    // y gives the era-style year (0 becomes 1, -43 becomes 44), and yy its last
                    // two digits. u gives the signed astronomical year.
                    int yearDisplay = y <= 0 ? 1 - y : y; // 1 BCE = year 0
                    if (run == 2) AppendPadded(sb, yearDisplay % 100, 2);
                    else AppendPadded(sb, yearDisplay, run);
                    break;
                case 'u':
                    if (y < 0) { sb.Append('-'); AppendPadded(sb, -y, run); }
                    else AppendPadded(sb, y, run);
                    break;
                case 'g':
                    sb.Append(y <= 0 ? "BC" : "AD");
                    break;
                case 'h':
                    // Maps 0 to 12 and 13 to 1, and leaves 1..12 unchanged.
                    AppendPadded(sb, ((hour + 11) % 12) + 1, run);
                    break;
                case 'H':
                    AppendPadded(sb, hour, run);
                    break;
                case 'm':
                    AppendPadded(sb, minute, run);
                    break;
                case 's':
                    AppendPadded(sb, second, run);
                    break;
                case 't':
                    string ampm = hour < 12 ? dtf.AMDesignator : dtf.PMDesignator;
                    // A single t gives only the first letter of the designator.
                    if (run == 1 && ampm.Length > 0) sb.Append(ampm[0]);
                    else sb.Append(ampm);
                    break;
                case 'F': // fraction: always zero here
                case 'f':
                    // There is no fractional second. f prints zeros, and F prints nothing.
                    if (c == 'f') for (int k = 0; k < run; k++) sb.Append('0');
                    break;
                case ':':
                    for (int k = 0; k < run; k++) sb.Append(dtf.TimeSeparator);
                    break;
                case '/':
                    for (int k = 0; k < run; k++) sb.Append(dtf.DateSeparator);
                    break;
                default:
                    sb.Append(c, run); // other characters stay literal
                    break;
            }
            i += run;
        }

        return sb.ToString();
    }

    private static void AppendPadded(System.Text.StringBuilder sb, int value, int minDigits)
    {
        sb.Append(value.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(minDigits, '0'));
    }

    /// <summary>
    /// Sets YMD and HMS from string entry date (e.g. "25 DEC 1900").
    ///
    /// An empty date string falls back to 1 JAN 2000 and returns false.
    /// </summary>
    public bool setFromDateString(string date)
    {
        bool dateIsValid = true;
        if (string.IsNullOrWhiteSpace(date))
        {
            // The fallback text is still parsed below, so the fields are set while false is
            // returned.
            date = "1 JAN 2000";
            dateIsValid = false;
        }
        string[] strOS = { "OS", "O.S.", "NS", "N.S." };
        string[] strBCE = { "BCE", "BC", "B.C.E.", "B.C." };
        string[] strAD = { "AD", "CE", "A.D.", "C.E." };
        string[] strSup = { "ST", "ND", "RD", "TH" };
        string[] monthName = {
            "JANUARY", "FEBRUARY", "MARCH", "APRIL", "MAY", "JUNE",
            "JULY", "AUGUST", "SEPTEMBER", "OCTOBER", "NOVEMBER", "DECEMBER"
        };

        date = date.Trim().ToUpperInvariant();

        // Put spaces between runs of digits and non-digits
        var sb = new System.Text.StringBuilder(date);
        bool lastIsNumber = false;
        char lastC = ' ';
        for (int i = 0; i < sb.Length; i++)
        {
            char c = sb[i];
            // Signs count as digits, so "-44" stays one token.
            bool isNumber = "+-0123456789".IndexOf(c) >= 0;
            if (c == ' ') lastIsNumber = false;
            // A space goes in at each change between digits and other characters. "25DEC1900"
            // becomes "25 DEC 1900", and "25TH" becomes "25 TH".
            if ((isNumber != lastIsNumber) && (i != 0) && (lastC != ' '))
            {
                sb.Insert(i, ' ');
                i++;
            }
            lastIsNumber = isNumber;
            lastC = c;
        }
        date = sb.ToString();

        // Remove ordinal suffixes
        foreach (string s in strSup)
        {
            // Only the first occurrence of each suffix is removed, and only where it starts a
            // token.
            int i = date.IndexOf(" " + s, StringComparison.Ordinal);
            if (i >= 0) date = date.Remove(i + 1, s.Length);
        }

        // Split
        var items = new List<string>(date.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));

        // Trailing OS/NS flag
        bool handleStyle = false, assumeGreg = false;
        // This runs before separators become spaces, so the dotted forms still match. An OS form
        // sets assumeGreg, which later converts a date after the change from Julian to Gregorian.
        // An NS form sets handleStyle, which converts a date before it the other way.
        for (int i = 0; i <= 3; i++)
        {
            if (items.Count > 0 && items[^1].Contains(strOS[i], StringComparison.Ordinal))
            {
                if (i < 2) assumeGreg = true;
                else handleStyle = true;
                items.RemoveAt(items.Count - 1);
            }
        }

        // Trailing era
        bool bceYear = false;
        if (items.Count > 0)
        {
            foreach (string s in strBCE)
            {
                // Contains, not equality. BCE is tried before BC, and one matching token is
                // removed.
                if (items[^1].Contains(s, StringComparison.Ordinal))
                {
                    bceYear = true;
                    items.RemoveAt(items.Count - 1);
                    break;
                }
            }
        }
        bool adYear = false;
        if (items.Count > 0)
        {
            foreach (string s in strAD)
            {
                if (items[^1].Contains(s, StringComparison.Ordinal))
                {
                    adYear = true;
                    items.RemoveAt(items.Count - 1);
                    break;
                }
            }
        }

        date = string.Join(' ', items);

        // Replace separator characters with spaces
        var sb2 = new System.Text.StringBuilder(date.Length);
        foreach (char c in date)
            sb2.Append(":./\\,;@'\"".IndexOf(c) >= 0 ? ' ' : c);
        date = sb2.ToString();

        var parts = date.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3)
        {
            // fallback to hardcoded "1 JAN 2000"
            Year = 2000; Month = 1; Day = 1;
            return false;
        }

        // A is index of the month, B = 1-A the index of the day
        int A = AppDefaults.shared.dateOrderMonthFirst ? 0 : 1;
        // A month given by name decides the order.
        for (int i = 0; i < 2 && i < parts.Length; i++)
        {
            char c0 = parts[i][0];
            // A token not starting with a digit is the month, and the later of the first two wins.
            // The year is always the third token.
            if (c0 < '0' || c0 > '9') A = i;
        }
        string sYear = parts[2];
        int potentialYear = NSStringUtils.NSStringIntValue(sYear);
        // A year below 1 is already astronomical, as in "0" or "-43". A positive year with a BC
        // era becomes 1 - year, so 44 BC is -43.
        if (potentialYear < 1)
        {
            bceYear = true;
        }
        else if (bceYear) potentialYear = 1 - potentialYear;

        // Add in the current century if no stated century.
        int presentYear = DateTime.Now.Year + 5;
        // Only a bare one- or two-digit year gets a century. It goes in presentYear's century
        // unless that would place it after presentYear, and then in the one before. With
        // presentYear ending in 30, 25 stays in that century and 45 goes to the previous one.
        // "0045" has more digits and stays 45.
        if (potentialYear < 100 && sYear.Length < 3 && !bceYear && !adYear)
        {
            int centuryRemainder = presentYear % 100;
            int centuryAmount = (presentYear - centuryRemainder) / 100;
            if (potentialYear > centuryRemainder)
                centuryAmount -= 1;
            potentialYear += centuryAmount * 100;
        }

        // 99 forces at least one pass. If the month token is a number above 12, the day and month
        // positions swap and the month is read once more.
        int monthIndex = 99;
        for (int i = 0; monthIndex > 12 && i < 2; i++)
        {
            string sMonth = parts[A];
            monthIndex = NSStringUtils.NSStringIntValue(sMonth);
            if (monthIndex == 0)
            {
                for (int j = 0; j < 12; j++)
                {
                    // Prefix match in calendar order, so "JU" gives June and "MA" gives March.
                    if (monthName[j].StartsWith(sMonth, StringComparison.Ordinal))
                    {
                        monthIndex = j + 1;
                        break;
                    }
                }
            }
            if (monthIndex > 12) A = 1 - A;
        }

        int B = 1 - A;
        int dayIx = NSStringUtils.NSStringIntValue(parts[B]);
        // An out-of-range day or month becomes 1. The day is not checked against the month's
        // length.
        if (dayIx < 1 || dayIx > 31) dayIx = 1;
        if (monthIndex < 1 || monthIndex > 12) monthIndex = 1;

        // Same limits as kEphemerisYearMin and kEphemerisYearMax.
        if (potentialYear < -10200) potentialYear = -10200;
        else if (potentialYear > 10200) potentialYear = 10200;
        Year = potentialYear; Month = (byte)monthIndex; Day = (byte)dayIx;

        // An explicit old style date after the calendar change, or new style date before it,
        // is converted to the calendar normally used for that date.
        bool isNewStyle = potentialYear + monthIndex / 100.0 + dayIx / 10000.0 >= 1582.1015;
        // Same test as IsNewStyleDate, applied to the parsed fields.
        if (assumeGreg && isNewStyle || handleStyle && !isNewStyle)
        {
            if (isNewStyle)
                setFromJDGregorian(JDJulian); // convert the same y,m,d from julian to gregorian
            else
                setFromJDJulian(JDGregorian); // convert the same y,m,d from gregorian to julian
        }
        return dateIsValid;
    }

    /// <summary>
    /// Sets HMS from string entry time. Returns false if a part was out of range.
    /// </summary>
    public bool setFromTimeString(string time)
    {
        bool dateIsValid = true;
        // Null is treated as empty, which gives 00:00:00 and returns true.
        time = (time ?? "").Trim().ToUpperInvariant();
        // Word forms are replaced before AM/PM is stripped.
        if (time == "NOON" || time == "MIDDAY") time = "12";
        if (time == "MIDNIGHT") time = "0";
        int AM_PM = -1;

        // Remove AM / PM data, and put the index in AM_PM
        for (int i = 0; i < 2; i++)
        {
            string s = (i == 0) ? "AM" : "PM";
            int index = time.IndexOf(s, StringComparison.Ordinal);
            // Both markers are searched, so if both appear, PM wins.
            if (index >= 0)
            {
                AM_PM = i;
                time = time.Remove(index, s.Length);
            }
        }

        // Replace separator characters with spaces, then split.
        var sb = new System.Text.StringBuilder(time.Length);
        // Unlike in the date parser, '-' is a separator here.
        foreach (char c in time)
            sb.Append(":./\\,;@'\"-".IndexOf(c) >= 0 ? ' ' : c);
        var parts = sb.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

        // Missing minute or second parts stay 0.
        int hms1 = 0, hms2 = 0, hms3 = 0;
        if (parts.Length > 0)
        {
            hms1 = NSStringUtils.NSStringIntValue(parts[0]);
            // 12-hour input: 1..11 PM add 12, and 12 AM becomes 0.
            if (hms1 < 12 && AM_PM == 1) hms1 += 12;
            if (hms1 == 12 && AM_PM == 0) hms1 = 0;
            // An out-of-range part becomes 0 and makes the result false, but the other parts are
            // still stored.
            if (hms1 >= 24) { dateIsValid = false; hms1 = 0; }
        }

        if (parts.Length > 1)
        {
            hms2 = NSStringUtils.NSStringIntValue(parts[1]);
            if (hms2 >= 60) { dateIsValid = false; hms2 = 0; }
        }
        if (parts.Length > 2)
        {
            hms3 = NSStringUtils.NSStringIntValue(parts[2]);
            if (hms3 >= 60) { dateIsValid = false; hms3 = 0; }
        }

        Hour = (byte)hms1; Minute = (byte)hms2; Second = (byte)hms3;
        return dateIsValid;
    }
}
