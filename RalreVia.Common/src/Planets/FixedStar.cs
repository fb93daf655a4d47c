/*
 * Describes fixed stars and loads a titled list of them from a comma-separated star file in a
 * configurable folder. createWithFilename reads the file line by line. A '#' line gives the set's
 * title, data lines with at least 16 fields become star definitions, and the filename is the
 * fallback title. A magnitude of 1000 stands for an unknown value, which magnitudeIsValid rejects.
 */
using System.Globalization;

namespace RalreVia.Common.Planets;

public class TFixedStarDefinition
{
    /// <summary>
    /// Uses the traditional name when present, otherwise the nomenclature name.
    /// </summary>
    public string name => starTraditionalName.Length > 0 ? starTraditionalName : starNomenclatureName;

    /// <summary>
    /// Prefers the nomenclature name. Otherwise it uses up to the first three characters of the
    /// traditional name, so "Aldebaran" gives "Ald".
    /// </summary>
    public string abbr
    {
        get
        {
            if (starNomenclatureName.Length > 0)
                return starNomenclatureName;
            var temp = starTraditionalName;
            if (temp.Length > 3)
                temp = temp.Substring(0, 3);
            return temp;
        }
    }

    public string glyph => "*";
    public string starTraditionalName { get; set; } = "";

    public string starNomenclatureName { get; set; } = "";

    /// <summary>
    /// Zero and any value of 100 or more count as unknown.
    /// </summary>
    public static bool magnitudeIsValid(float magnitude)
    {
        return magnitude != 0 && magnitude < 100;
    }

    private float _magnitude = 1000;

    public float magnitude
    {
        // Any invalid stored value reads back as 1000.
        get => !magnitudeIsValid(_magnitude) ? 1000f : _magnitude;
        set => _magnitude = value;
    }

    /// <summary>
    /// Formats with the invariant culture, an explicit sign and one decimal place: 1.04 gives
    /// "+1.0", -0.5 gives "-0.5", and an invalid value gives "-".
    /// </summary>
    public string magnitudeAsString => !magnitudeIsValid(_magnitude)
        ? "-"
        : string.Format(CultureInfo.InvariantCulture, "{0:+0.0;-0.0;+0.0}", _magnitude);
}

public class TFixedStarSet
{
    private static string PrivateDocumentsPath => PrivateDocumentsPathResolver();

    public string name { get; set; } = "";

    public string filenameSwissEph { get; set; } = "sefstars.txt";

    public List<TFixedStarDefinition> starDefinitions { get; set; } = new();

    public TFixedStarSet()
    {
    }

    /// <summary>
    /// Returns the text after the first two characters of the first '#' line longer than two
    /// characters, so "# Bright" gives "Bright". If the file is missing or has no such line, it
    /// returns the filename.
    /// </summary>
    public static string titleFromFilename(string starFilename)
    {
        var fullPath = Path.Combine(PrivateDocumentsPath, starFilename);
        if (!File.Exists(fullPath))
            return starFilename;

        foreach (var line in File.ReadAllLines(fullPath))
            if (line.Length != 0 && line[0] == '#' && line.Length > 2)
                return line.Substring(2);

        return starFilename;
    }

    public static TFixedStarSet createWithFilename(string starFilename)
    {
        var thisSet = new TFixedStarSet { filenameSwissEph = starFilename };
        var fullPath = Path.Combine(PrivateDocumentsPath, starFilename);
        if (!File.Exists(fullPath))
            return thisSet;
        var prevNomName = "";
        foreach (var line in File.ReadAllLines(fullPath))
            if (line.Length != 0)
            {
                switch (line[0])
                {
                    case '#':
                        if (thisSet.name.Length == 0 && line.Length > 2)
                            thisSet.name = line.Substring(2);
                        break;
                    default:
                        var fields = line.Split(',');
                        if (fields.Length >= 16)
                        {
                            var trdName = fields[0].Trim();
                            var nomName = fields[1].Trim();
                            // Of consecutive lines with the same nomenclature name, only the first
                            // is added. Lines with an empty nomenclature name are skipped but
                            // still reset the previous name.
                            if (nomName.Length > 0 && nomName != prevNomName)
                            {
                                // Field 13 is read as the magnitude, and unparsable text gives
                                // 1000, the unknown value.
                                var magnitude = ParseMagnitudeOrNull(fields[13]);
                                var dfn = new TFixedStarDefinition
                                {
                                    starTraditionalName = trdName,
                                    starNomenclatureName = nomName,
                                    magnitude = magnitude
                                };
                                thisSet.starDefinitions.Add(dfn);
                            }

                            prevNomName = nomName;
                        }

                        break;
                }
            }

        if (thisSet.name.Length == 0)
            thisSet.name = thisSet.filenameSwissEph;

        return thisSet;
    }

    private static float ParseMagnitudeOrNull(string raw)
    {
        return float.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : 1000;
    }

    /// <summary>
    /// Read again on every path lookup. It defaults to the application's base directory.
    /// </summary>
    public static Func<string> PrivateDocumentsPathResolver { get; set; } =
        () => AppContext.BaseDirectory;
}
