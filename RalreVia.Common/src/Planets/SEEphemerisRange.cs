using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace RalreVia.Common.Planets;

/// <summary>The years the Swiss Ephemeris planet files on this machine cover.</summary>
public static class SEEphemerisRange
{
    /// <summary>Each planet file (sepl_18.se1, seplm06.se1 …) covers 600 years from the century in its name.</summary>
    private const int YearsPerFile = 600;

    /// <summary>"1800 - 2399" from the planet files found, or the built-in Moshier range where there are none.</summary>
    public static string yearRangeStringCurrent()
    {
        var starts = installedSpanStarts();
        return starts.Count == 0 ? "-3000 - 3000 (Moshier)" : $"{starts.Min()} - {starts.Max() + YearsPerFile - 1}";
    }

    /// <summary>The first years of the 600-year spans whose planet file is found (seplm06.se1 starts at -600).</summary>
    public static List<int> installedSpanStarts() =>
        SEExtraBodies.ephemerisPath.Where(Directory.Exists)
            .SelectMany(folder => Directory.EnumerateFiles(folder, "sepl*.se1"))
            .Select(file => Regex.Match(Path.GetFileName(file), @"^sepl(_|m)(\d\d)\.se1$", RegexOptions.IgnoreCase))
            .Where(m => m.Success)
            .Select(m => int.Parse(m.Groups[2].Value) * 100 * (m.Groups[1].Value == "m" ? -1 : 1))
            .Distinct()
            .ToList();

    /// <summary>The first years of the spans the standard files cover, -5400 to 4800.</summary>
    public static IEnumerable<int> spanStarts => Enumerable.Range(-9, 18).Select(i => i * YearsPerFile);

    /// <summary>"1800 - 2399" for the span that starts in 1800.</summary>
    public static string spanString(int startYear) => $"{startYear} - {startYear + YearsPerFile - 1}";

    /// <summary>The planet, moon and main-asteroid files of a span: sepl_18.se1, semo_18.se1, seas_18.se1 (seplm06.se1 … before year 0).</summary>
    public static IEnumerable<string> fileNamesForSpan(int startYear) =>
        new[] { "sepl", "semo", "seas" }.Select(prefix => $"{prefix}{(startYear < 0 ? "m" : "_")}{Math.Abs(startYear) / 100:00}.se1");
}
