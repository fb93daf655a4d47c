using System;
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
        var starts = SEExtraBodies.ephemerisPath.Where(Directory.Exists)
            .SelectMany(folder => Directory.EnumerateFiles(folder, "sepl*.se1"))
            .Select(file => Regex.Match(Path.GetFileName(file), @"^sepl(_|m)(\d\d)\.se1$", RegexOptions.IgnoreCase))
            .Where(m => m.Success)
            .Select(m => int.Parse(m.Groups[2].Value) * 100 * (m.Groups[1].Value == "m" ? -1 : 1))
            .ToList();
        return starts.Count == 0 ? "-3000 - 3000 (Moshier)" : $"{starts.Min()} - {starts.Max() + YearsPerFile - 1}";
    }
}
