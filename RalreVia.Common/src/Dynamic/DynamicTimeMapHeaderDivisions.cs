using RalreVia.Common.ChartFiles;
using System.Globalization;

namespace RalreVia.Common.Dynamic;

using System;
using System.Collections.Generic;

/// <summary>
/// Divides a time range in various units, for timemap horizontal axis labels.
/// 
/// The task is to divide a start..end JD range, based on desired number of divisions and pixel width.
/// Always divide at a whole JD time, keeping in mind the timezoneOffset.
/// Minor divisions = small ticks, Major divisions = big ticks usually labelled.
/// </summary>
public class DynamicTimeMapHeaderDivisions
{
    public double jdUTStart { get; private set; }
    public double jdUTEnd { get; private set; }
    public double minorDivisionDaysDuration { get; private set; } = 1;
    public List<double> jdDivisionsMinor { get; } = new();
    public List<double> jdDivisionsMajor { get; } = new();
    public List<string> jdAnnotationsMinor { get; } = new();
    public List<string> jdAnnotationsMajor { get; } = new();

    /// <summary>
    /// Set the jdDivisions from jdUTStart to $jdUTEnd and corresponding jdAnnotations.
    /// Call this when the divisions ruler is uncacheable (internally, when jdUTStart doesn't match the internal jdUTStart).
    /// For example, when the graph is zoomed/scrolled to a different point in time.
    /// </summary>
    /// <param name="jdUTStart">Value of the leftmost tick on the time ruler, in JD UT t0 WORLD time (with correct timezone).</param>
    /// <param name="jdUTEnd">Value of rightmost, closing time bar, in JD UT t0.</param>
    /// <param name="tzOffsetSecs">For example, LosAngeles dst is -25200 seconds (-7 hours).</param>
    public void setDivisionsForJdUTStart(double jdUTStart, double jdUTEnd, double tzOffsetSecs)
    {
        // Using timeMap.chartWheel.timezoneOffset to find the right days for the annotations
        var tzOffsetUT = tzOffsetSecs / 86400.0;
        this.jdUTStart = jdUTStart;
        this.jdUTEnd = jdUTEnd;

        jdDivisionsMinor.Clear();
        jdDivisionsMajor.Clear();
        jdAnnotationsMinor.Clear();
        jdAnnotationsMajor.Clear();

        // Handle 0 screenWidth (barely) first, preventing division by zero.
        double rangeDur = jdUTEnd - jdUTStart;
        // An empty or reversed range leaves all four lists empty. This also keeps the position
        // step from dividing by zero.
        if (rangeDur <= 0) return;
        // Calendar fields come from the start shifted by minus the offset. Each boundary is
        // shifted back by plus tzOffsetUT, so the two shifts must stay inverse.
        var cSec = jdUTStart - tzOffsetUT; // JD UT to get the year/month/days/etc. of jdUTStart, as all stuff must divide UT0
        var dt = new ETDateTime();
        var dtStart = new ETDateTime();
        dt.setFromJD(cSec);
        dtStart.setFromDateTime(dt);

        // Only the first, leftmost division has a Major
        jdDivisionsMinor.Add(jdUTStart); // Not cSec: The first JD should be right at the jdUTStart
        jdDivisionsMajor.Add(jdUTStart); // Not cSec, see above

        // Assumed: yearzeros start January 1 UT 0 hours

        // NOTE this loop can't ever end except at the break at the end.
        while (true)
        {
            // rangeDur never changes inside the loop, so the same branch is taken on every pass.
            // Under a day, only the start and end ticks are made, with no annotations.
            if (rangeDur < 1.0) // less than 1 day range
            {
                minorDivisionDaysDuration = 1;
                jdDivisionsMinor.Add(jdUTEnd);
                break;
            }
            else if (rangeDur <= 35) // 1-35 days in rangeDur
            {
                minorDivisionDaysDuration = 1;
                // The first Major annotation labels the Major at jdUTStart, and each later one
                // labels the boundary added with it. So annotations always number one fewer than
                // divisions, for minors as well, and each one labels the span starting at the
                // division with the same index.
                if (jdAnnotationsMajor.Count == 0)
                    jdAnnotationsMajor.Add(annotMonthPlusYear(dt));
                jdAnnotationsMinor.Add(annotDayNo(dt));
                if (dt.Day < DateMath.daysInMonth(dt.Year, dt.Month))
                    dt.Day += 1;
                else
                {
                    dt.Day = 1;
                    if (dt.Month < 12)
                        dt.Month += 1;
                    else
                    {
                        dt.Year += 1;
                        dt.Month = 1;
                    }
                    jdDivisionsMajor.Add(dt.JD + tzOffsetUT);
                    jdAnnotationsMajor.Add(annotMonthPlusYear(dt));
                }
            }
            else if (rangeDur <= 5.0 * 120.0) // up to 600 days in rangeDur
            {
                minorDivisionDaysDuration = 30;
                if (jdAnnotationsMajor.Count == 0)
                    jdAnnotationsMajor.Add(annotYear(dt));
                jdAnnotationsMinor.Add(annotMonth(dt));
                // Day is reset first so the month step cannot produce an invalid date such as 31
                // February.
                dt.Day = 1;
                if (dt.Month < 12)
                    dt.Month += 1;
                else
                {
                    dt.Year += 1; dt.Month = 1;
                    jdDivisionsMajor.Add(dt.JD + tzOffsetUT);
                    jdAnnotationsMajor.Add(annotYear(dt));
                }
            }
            else if (rangeDur <= 25.0 * 100.0) // up to 2500 days in rangeDur 
            {
                minorDivisionDaysDuration = 31.0 + 30.0 + 31.0; // = 92 days
                if (jdAnnotationsMajor.Count == 0)
                    jdAnnotationsMajor.Add(annotYear(dt));
                jdAnnotationsMinor.Add(annotQuarter(dt));
                dt.Day = 1;
                // Finds the start of the next quarter: month 2 gives i = 1 and month 4. Months 10
                // to 12 give 13, which rolls over to January below.
                var i = (dt.Month - 1) / 3 + 1;
                dt.Month = (byte)(1 + i * 3);
                if (dt.Month >= 12)
                {
                    dt.Year += 1; dt.Month = 1;
                    jdDivisionsMajor.Add(dt.JD + tzOffsetUT);
                    jdAnnotationsMajor.Add(annotYear(dt));
                }
            }
            else if (rangeDur <= 110.0 * 100.0) // up to 11,000 days = 30 years in rangeDur
            {
                minorDivisionDaysDuration = 365.25 * 10;
                if (jdAnnotationsMajor.Count == 0)
                    jdAnnotationsMajor.Add(annotDecadeLong(dt));
                jdAnnotationsMinor.Add(annotYearAbbr(dt));
                dt.Day = 1; dt.Month = 1;
                dt.Year += 1;
                if (dt.Year % 10 == 0)
                {
                    jdDivisionsMajor.Add(dt.JD + tzOffsetUT);
                    jdAnnotationsMajor.Add(annotDecadeLong(dt));
                }
            }
            else
            {
                minorDivisionDaysDuration = 365.25 * 100;
                if (jdAnnotationsMajor.Count == 0)
                    jdAnnotationsMajor.Add(annotCentury(dt));
                jdAnnotationsMinor.Add(annotDecadeAbbr(dt));
                dt.Day = 1; dt.Month = 1;
                // Moves to the next multiple of ten: 1987 gives 1990, and 1990 gives 2000.
                dt.Year = (dt.Year / 10 + 1) * 10;
                if (dt.Year % 100 == 0)
                {
                    jdDivisionsMajor.Add(dt.JD + tzOffsetUT);
                    jdAnnotationsMajor.Add(annotCentury(dt));
                }
            }
            // Clamped so the last minor tick never passes the right edge.
            jdDivisionsMinor.Add(Math.Min(dt.JD + tzOffsetUT, jdUTEnd));
            // This is the loop's only exit for ranges of a day or more. Every pass moves dt
            // forward, so pos eventually reaches 1. Leaving falls through to the closing Major at
            // jdUTEnd.
            double pos = (dt.JD - jdUTStart) / rangeDur; // Used to add minor divisions: cSec .. jdUTEnd
            if (pos > 1.0) pos = 1.0;
            if (pos >= 1.0) break;
            dtStart.setFromJD(dt.JD);
        }

        // Ending line divisions: All cases get a second Major
        jdDivisionsMajor.Add(jdUTEnd);
        return;
    }

    static string annotYear(ETDateTime dt)
    {
        // Uses astronomical year numbering: year 0 is 1 BC and year -1 is 2 BC.
        if (dt.Year <= 0) return (1 - dt.Year) + " BC";
        if (dt.Year < 100) return dt.Year + " AD";
        return dt.Year.ToString(CultureInfo.InvariantCulture);
    }

    static string annotMonth(ETDateTime dt)
    {
        // Month - 1 indexes the current culture's month names, cut to three characters, so labels
        // follow the user's culture.
        var s = CultureInfo.CurrentCulture.DateTimeFormat.MonthNames[dt.Month - 1];
        if (s.Length > 3) s = s.Substring(0, 3);
        return s;
    }

    static string annotMonthPlusYear(ETDateTime dt)
    {
        return annotMonth(dt) + ' ' + annotYear(dt);
    }

    static string annotDayNo(ETDateTime dt)
    {
        return dt.Day.ToString(CultureInfo.InvariantCulture);
    }

    static string annotQuarter(ETDateTime dt)
    {
        var No = (dt.Month - 1) / 3;
        var result = 'Q' + (No + 1).ToString(CultureInfo.InvariantCulture);
        return result;
    }

    static string annotDecadeLong(ETDateTime dt)
    {
        // BC decades count from 1 - Year: year -14 is 15 BC and is labelled "10s BC".
        int i = (dt.Year > 0 ? dt.Year : (1 - dt.Year)) / 10;
        if (dt.Year > 0) return "" + (i * 10) + 's';
        return "" + (i * 10) + "s BC";
    }

    static string annotDecadeAbbr(ETDateTime dt)
    {
        int i = dt.Year <= 0 ? (1 - dt.Year) : dt.Year;
        // Gives the decade within the century only: 1987 gives "80s".
        return "" + (i % 100 / 10 * 10) + 's';
    }

    static string annotCentury(ETDateTime dt)
    {
        int i = (dt.Year > 0 ? dt.Year : (1 - dt.Year)) / 100;
        if (dt.Year > 0) return "" + (i * 100) + 's';
        return "" + (i * 100) + "s BC";
    }

    static string annotYearAbbr(ETDateTime dt)
    {
        int i = dt.Year <= 0 ? (1 - dt.Year) : dt.Year;
        // Gives a two-digit year with no leading zero: 1987 gives "'87" and 2005 gives "'5".
        return "'" + (i % 100);
    }
}
