/*
 * Reads and writes sets of almuten definitions in a line-based text format, where each line is a
 * bracketed keyword followed by its value; a second loader takes another file format through
 * Dignities. Parsing resets the set, finds the file, and walks its lines with a current-almuten
 * cursor that each [FullName] line moves on. A bad line or value adds to importErrorCount instead
 * of stopping the import. All almutens read from one file share one Arabic parts set, and
 * summation points refer to parts by their position in it. Export writes the same format into the
 * user folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using RalreVia.Common.Planets;

namespace RalreVia.Common.Dignities;

public class AlmutenDefnSet {
    public string title { get; set; } = "";
    public string notes { get; set; } = "Imported from text file";
    public string author { get; set; } = "";
    public List<AlmutenDefn> almutenDefns { get; set; } = new();
    /// <summary>
    /// Counts recoverable problems in the last text import: unknown keywords, values that fail to
    /// parse or are out of range, extra list entries and unresolved points. It is reset to zero at
    /// the start of each import. One bad item can add more than one count: a bad Arabic part
    /// component also makes its whole part fail.
    /// </summary>
    public int importErrorCount { get; private set; }

    /// <summary>
    /// Keywords are matched with ordinal comparison, so case matters: "[fullname]" is not
    /// recognised and counts as an import error.
    /// </summary>
    private static readonly HashSet<string> ValidKeywords = new(StringComparer.Ordinal) {
        "[ListTitle]", "[Notes]", "[Author]", "[FullName]", "[BriefName]", "[Description]",
        "[Rulerships]", "[DignityScores]", "[CancelPeregrines]", "[HouseScores]", "[PeregrineScore]",
        "[CuspOffsets]", "[TriplicityType]", "[TermType]", "[MinimumHonours]", "[DiurnalType]",
        "[DayOnlyPF]", "[HouseSystem]", "[SignBoundary]", "[SummationPoints]"
    };

    public AlmutenDefnSet() { }

    public AlmutenDefnSet(string textFile) {
        initWithTextFile(textFile);
    }

    /// <summary>
    /// Builds a set from the other file format, which Dignities parses; importErrorCount stays zero
    /// on this path.
    /// </summary>
    public static AlmutenDefnSet initWithSFAlmFile(string filename) {
        var result = new AlmutenDefnSet();
        result.setFromSFAlmFile(filename);
        return result;
    }

    public void initWithTextFile(string filename) {
        setFromTextFile(filename);
        // A user copy is exported, without defaults, only when something was parsed and no user
        // copy exists yet. ResolveTextFile prefers the user folder, so later loads of the same
        // name read this copy instead of the shipped file.
        if (almutenDefns.Count > 0 && !File.Exists(Path.Combine(UserDignitiesPath, filename))) {
            try {
                exportToTextFile(filename, includeDefaults: false);
            } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
                // A failed cache write should not discard successfully parsed dignities.
            }
        }
    }

    public void setFromTextFile(string filename) {
        // Every field is reset first, so calling this again replaces the previous contents instead
        // of adding to them. The title stays as the filename until a [ListTitle] line is seen.
        title = filename;
        notes = "Imported from text file";
        author = "";
        almutenDefns = new List<AlmutenDefn>();
        importErrorCount = 0;

        var path = ResolveTextFile(filename);
        // If the file is in none of the searched folders, the set stays empty and no import errors
        // are counted.
        if (path == null) return;

        // This one parts set is attached to every almuten created below. Arabic parts defined in
        // one almuten's summation points can therefore be found by name and index from later
        // almutens in the same file.
        var partsSet = new TArabicPartsSet { name = title };
        AlmutenDefn? currentAlmuten = null;
        string[] lines;
        try {
            // A read failure also leaves an empty set with an error count of zero, so the count
            // does not tell it apart from a missing file.
            lines = File.ReadAllLines(path);
        } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
            almutenDefns = new List<AlmutenDefn>();
            return;
        }

        foreach (var rawLine in lines) {
            var line = rawLine.Trim();
            // Blank lines and lines starting with ; or // are comments, which matches the header
            // that exportToTextFile writes.
            if (line.Length == 0 || line.StartsWith(";", StringComparison.Ordinal) || line.StartsWith("//", StringComparison.Ordinal))
                continue;

            var closeBracket = line.IndexOf(']');
            if (closeBracket < 0) {
                importErrorCount++;
                continue;
            }

            // The keyword runs through the first ], so the value may itself contain brackets. For
            // "[PeregrineScore] 3" the keyword is "[PeregrineScore]" and the value is "3".
            var keyword = line.Substring(0, closeBracket + 1);
            // A keyword with nothing after it is skipped without counting an error, so a bare
            // "[Notes]" line keeps the earlier notes.
            if (line.Length <= keyword.Length) continue;

            var value = line.Length > closeBracket + 1 ? line.Substring(closeBracket + 1).Trim() : "";
            if (!ValidKeywords.Contains(keyword)) {
                importErrorCount++;
                continue;
            }

            // Only the three header keywords and [FullName] may appear before the first almuten;
            // any other keyword there is counted and dropped. Header keywords that come later
            // still update the set, not the current almuten.
            if (keyword != "[ListTitle]" &&
                keyword != "[Notes]" &&
                keyword != "[Author]" &&
                keyword != "[FullName]" &&
                currentAlmuten == null) {
                importErrorCount++;
                continue;
            }

            // Past the check above, currentAlmuten is non-null for every per-almuten keyword,
            // which is why the cases use the null-forgiving operator. A repeated keyword for the
            // same almuten overwrites its earlier value.
            switch (keyword) {
                case "[ListTitle]":
                    title = value;
                    partsSet.name = value;
                    break;
                case "[Notes]":
                    notes = value;
                    break;
                case "[Author]":
                    author = value;
                    break;
                case "[FullName]":
                    // Each [FullName] starts a new almuten and makes it current; the lines that
                    // follow attach to it until the next [FullName].
                    currentAlmuten = new AlmutenDefn { fullName = value, arabicPartsSet = partsSet };
                    almutenDefns.Add(currentAlmuten);
                    break;
                case "[BriefName]":
                    currentAlmuten!.brief = value;
                    break;
                case "[Description]":
                    currentAlmuten!.description = value;
                    break;
                case "[Rulerships]":
                    SetRulerships(currentAlmuten!, value);
                    break;
                case "[DignityScores]":
                    // Dignity scores take 16 entries and house scores take 12.
                    SetShortArray(currentAlmuten!, value, 16, (s, values) => { s.Scores = values; return s; });
                    break;
                case "[CancelPeregrines]":
                    SetBoolArray(currentAlmuten!, value);
                    break;
                case "[HouseScores]":
                    SetShortArray(currentAlmuten!, value, 12, (s, values) => { s.HousePoints = values; return s; });
                    break;
                case "[PeregrineScore]":
                    SetShort(currentAlmuten!, value, (s, v) => { s.PeregrineScore = v; return s; });
                    break;
                case "[CuspOffsets]":
                    SetFloatArray(currentAlmuten!, value);
                    break;
                case "[TriplicityType]":
                    SetTriplicityType(currentAlmuten!, value);
                    break;
                case "[TermType]":
                    SetTermType(currentAlmuten!, value);
                    break;
                case "[MinimumHonours]":
                    SetShort(currentAlmuten!, value, (s, v) => { s.MinimumHonours = v; return s; });
                    break;
                case "[DiurnalType]":
                    // DiurnalType accepts only 0 to 2, and SignBoundary only 0 or 1. A value
                    // outside that range is counted as an error and leaves the field unchanged.
                    SetShort(currentAlmuten!, value, (s, v) => { s.DiurnalType = v; return s; }, 0, 2);
                    break;
                case "[DayOnlyPF]":
                    // Boolean flags are stored as -1 for true and 0 for false, which is the
                    // encoding the exporter tests for.
                    SetBool(currentAlmuten!, value, (s, v) => { s.DayOnlyPF = v ? (short)-1 : (short)0; return s; });
                    break;
                case "[HouseSystem]":
                    SetShort(currentAlmuten!, value, (s, v) => { s.HouseSystem = v; return s; });
                    break;
                case "[SignBoundary]":
                    SetShort(currentAlmuten!, value, (s, v) => { s.SignBoundary = v; return s; }, 0, 1);
                    break;
                case "[SummationPoints]":
                    SetSummationPoints(currentAlmuten!, value);
                    break;
            }
        }
    }

    public void setFromSFAlmFile(string filename) {
        title = filename;
        notes = "Imported from file";
        author = "";
        var dignities = new Dignities();
        dignities.setAlmutenFile(filename);
        // ToList gives this set its own list, so adding or removing almutens here does not change
        // the collection held by the Dignities object.
        almutenDefns = dignities.almutenDefinitions.ToList();
        importErrorCount = 0;
    }

    /// <summary>
    /// Writes the set in the format that setFromTextFile reads, to a file of the given name in the
    /// user folder. When includeDefaults is false, each field equal to its default is left out,
    /// such as Traditional rulerships, the standard dignity scores, all-zero arrays, TriplicityType
    /// 2 and TermType 1. A keyword that is left out is simply not applied on import.
    /// </summary>
    public void exportToTextFile(string filename, bool includeDefaults) {
        var sb = new StringBuilder();
        sb.AppendLine("//");
        sb.AppendLine("//       Almutens");
        sb.AppendLine("//");
        sb.AppendLine("// Text format for import/export to RalreVia");
        sb.AppendLine("// Comment lines prefixed with either // or ; are ignored when this file is parsed");
        sb.AppendLine("//");
        sb.AppendLine();
        // Header values go through SingleLineText because the parser reads one line at a time. A
        // newline inside a value would start a line without a keyword, and that line would be
        // counted as an error.
        sb.AppendLine($"[ListTitle] {SingleLineText(title)}");
        sb.AppendLine($"[Notes] {SingleLineText(notes)}");
        sb.AppendLine($"[Author] {SingleLineText(author)}");

        // This set is shared across all almutens in one export. The first summation point that
        // uses a named Arabic part writes its full bracketed definition; later ones write only the
        // name, which the parser resolves against its shared parts set.
        var exportedArabicPartNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var almuten in almutenDefns) {
            TAlmutenDefn json = almuten.almutenStruct;
            sb.AppendLine();
            sb.AppendLine($"[FullName] {SingleLineText(almuten.fullName)}");
            sb.AppendLine($"[BriefName] {SingleLineText(almuten.brief)}");
            sb.AppendLine($"[Description] {SingleLineText(almuten.description)}");

            if (includeDefaults || json.Rulerships != 1)
                sb.AppendLine($"[Rulerships] {RulershipTextForExport(json.Rulerships)}");
            if (includeDefaults || !DignityScoresAreDefault(json.Scores))
                sb.AppendLine($"[DignityScores] {IntegerListForExport(json.Scores)}");
            if (includeDefaults || !SmallIntArrayIsZero(json.CancelPeregrineMRs))
                sb.AppendLine($"[CancelPeregrines] {BooleanListForExport(json.CancelPeregrineMRs)}");
            if (includeDefaults || !SmallIntArrayIsZero(json.HousePoints))
                sb.AppendLine($"[HouseScores] {IntegerListForExport(json.HousePoints)}");
            if (includeDefaults || json.PeregrineScore != 0)
                sb.AppendLine($"[PeregrineScore] {json.PeregrineScore}");
            if (includeDefaults || !FloatArrayIsZero(json.CuspOffset))
                sb.AppendLine($"[CuspOffsets] {FloatListForExport(json.CuspOffset)}");
            if (includeDefaults || json.TriplicityType != 2)
                sb.AppendLine($"[TriplicityType] {TriplicityTypeTextForExport(json.TriplicityType)}");
            if (includeDefaults || json.TermType != 1)
                sb.AppendLine($"[TermType] {TermTypeTextForExport(json.TermType)}");
            if (includeDefaults || json.MinimumHonours != 0)
                sb.AppendLine($"[MinimumHonours] {json.MinimumHonours}");
            if (includeDefaults || json.DiurnalType != 0)
                sb.AppendLine($"[DiurnalType] {json.DiurnalType}");
            // Unless defaults are requested, DayOnlyPF is written only when it is true (-1), so F
            // is its default.
            if (includeDefaults || json.DayOnlyPF == -1)
                sb.AppendLine($"[DayOnlyPF] {(json.DayOnlyPF == -1 ? "T" : "F")}");
            if (includeDefaults || json.HouseSystem != 0)
                sb.AppendLine($"[HouseSystem] {json.HouseSystem}");
            if (includeDefaults || json.SignBoundary != 0)
                sb.AppendLine($"[SignBoundary] {json.SignBoundary}");
            // Summation points are written whenever the almuten has any, whatever includeDefaults
            // says.
            if (almuten.summationPointNames().Count > 0)
                sb.AppendLine($"[SummationPoints] {SummationPointsTextForExport(almuten, exportedArabicPartNames)}");
        }

        var dir = UserDignitiesPath;
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, filename);
        var text = sb.ToString();
        // An existing file with identical text is left as it is. A file that cannot be read
        // compares as null and is rewritten.
        if (File.Exists(path) && ReadAllTextOrNull(path) == text) return;
        File.WriteAllText(path, text, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    public string interpretationBodyForAlmuten(AlmutenDefn almutenDefn) {
        return almutenDefn.description;
    }

    public static string titleFromFilename(string filename) {
        return "";
    }

    /// <summary>
    /// The per-user folder sits under the local application data folder. Export creates it, and
    /// text imports look here first.
    /// </summary>
    private static string UserDignitiesPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalreVia", "Dignities");

    private static string? ReadAllTextOrNull(string path) {
        try {
            return File.ReadAllText(path);
        } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
            return null;
        }
    }

    // A user copy takes precedence over the shipped files.
    private static string? ResolveTextFile(string filename) {
        var user = Path.Combine(UserDignitiesPath, filename);
        if (File.Exists(user)) return user;
        // When there is no user copy, the application folder itself is tried before its
        // Dignities/Data subfolder.
        var shippedOld = Path.Combine(AppContext.BaseDirectory, filename);
        if (File.Exists(shippedOld)) return shippedOld;
        var shippedNew = Path.Combine(AppContext.BaseDirectory, "Dignities", "Data", filename);
        return File.Exists(shippedNew) ? shippedNew : null;
    }

    private void SetRulerships(AlmutenDefn almuten, string value) {
        // The definition is read, changed and assigned back, so the change reaches the almuten
        // even if the property hands out a copy. An unrecognised value is counted and the field
        // keeps its previous value.
        var json = almuten.almutenStruct;
        if (value.Equals("Traditional", StringComparison.OrdinalIgnoreCase)) {
            json.Rulerships = 1;
        } else if (value.Equals("Modern", StringComparison.OrdinalIgnoreCase)) {
            json.Rulerships = 0;
        } else {
            importErrorCount++;
        }
        almuten.almutenStruct = json;
    }

    private void SetTriplicityType(AlmutenDefn almuten, string value) {
        var json = almuten.almutenStruct;
        if (value.Equals("Ptolemy", StringComparison.OrdinalIgnoreCase)) {
            // Names are matched without regard to case; TriplicityTypeTextForExport writes them
            // back with the same spellings.
            json.TriplicityType = (short)TTripOrigin.trPtolemy;
        } else if (value.Equals("Lilly", StringComparison.OrdinalIgnoreCase)) {
            json.TriplicityType = (short)TTripOrigin.trLilly;
        } else if (value.Equals("Dorothean", StringComparison.OrdinalIgnoreCase)) {
            json.TriplicityType = (short)TTripOrigin.trDorothean;
        } else {
            importErrorCount++;
        }
        almuten.almutenStruct = json;
    }

    private void SetTermType(AlmutenDefn almuten, string value) {
        var json = almuten.almutenStruct;
        if (value.Equals("Ptolemy", StringComparison.OrdinalIgnoreCase)) {
            json.TermType = (short)TTermType.termPtolemy;
        } else if (value.Equals("Egyptian", StringComparison.OrdinalIgnoreCase)) {
            json.TermType = (short)TTermType.termEgyptian;
        } else if (value.Equals("User", StringComparison.OrdinalIgnoreCase)) {
            json.TermType = (short)TTermType.termUser;
        } else {
            importErrorCount++;
        }
        almuten.almutenStruct = json;
    }

    private void SetShort(AlmutenDefn almuten, string value, Func<TAlmutenDefn, short, TAlmutenDefn> update,
        short? minValue = null, short? maxValue = null) {
        // Parsing uses the invariant culture and integer style only, so "1,000" or a number
        // outside short's range fails. For example, "[DiurnalType] 3" parses but is above the
        // maximum of 2, so it is counted and ignored.
        if (!short.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out short parsed) ||
            (minValue != null && parsed < minValue.Value) ||
            (maxValue != null && parsed > maxValue.Value)) {
            importErrorCount++;
            return;
        }
        almuten.almutenStruct = update(almuten.almutenStruct, parsed);
    }

    private void SetBool(AlmutenDefn almuten, string value, Func<TAlmutenDefn, bool, TAlmutenDefn> update) {
        if (!TryBool(value, out bool parsed)) {
            importErrorCount++;
            return;
        }
        almuten.almutenStruct = update(almuten.almutenStruct, parsed);
    }

    private void SetShortArray(AlmutenDefn almuten, string text, int count,
        Func<TAlmutenDefn, short[], TAlmutenDefn> update) {
        // The array always has count entries. Fewer tokens leave trailing zeros, a bad token
        // leaves a zero in its slot and counts an error, and extra tokens are dropped with a
        // single error. With count 16 and the text "5 4 3", the result is 5, 4, 3 followed by
        // thirteen zeros.
        var parsed = new short[count];
        var tokens = TokensFromText(text);
        if (tokens.Count > count) importErrorCount++;
        for (int i = 0; i < Math.Min(tokens.Count, count); i++) {
            if (short.TryParse(tokens[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out short v)) {
                parsed[i] = v;
            } else {
                importErrorCount++;
            }
        }
        almuten.almutenStruct = update(almuten.almutenStruct, parsed);
    }

    private void SetBoolArray(AlmutenDefn almuten, string text) {
        // Holds five flags in the -1/0 encoding; short input, bad tokens and extra tokens are
        // handled as in SetShortArray.
        var parsed = new short[5];
        var tokens = TokensFromText(text);
        if (tokens.Count > parsed.Length) importErrorCount++;
        for (int i = 0; i < Math.Min(tokens.Count, parsed.Length); i++) {
            if (TryBool(tokens[i], out bool b)) {
                parsed[i] = b ? (short)-1 : (short)0;
            } else {
                importErrorCount++;
            }
        }
        var json = almuten.almutenStruct;
        json.CancelPeregrineMRs = parsed;
        almuten.almutenStruct = json;
    }

    private void SetFloatArray(AlmutenDefn almuten, string text) {
        // Holds three offsets parsed with the invariant culture. The decimal separator must be a
        // point, because a comma splits the number into two tokens.
        var parsed = new float[3];
        var tokens = TokensFromText(text);
        if (tokens.Count > parsed.Length) importErrorCount++;
        for (int i = 0; i < Math.Min(tokens.Count, parsed.Length); i++) {
            if (float.TryParse(tokens[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) {
                parsed[i] = v;
            } else {
                importErrorCount++;
            }
        }
        var json = almuten.almutenStruct;
        json.CuspOffset = parsed;
        almuten.almutenStruct = json;
    }

    private void SetSummationPoints(AlmutenDefn almuten, string text) {
        // Holds up to 36 codes; unused slots stay 0, and the exporter stops at the first 0. An
        // item that does not resolve returns -1 and uses no slot, so the resolved codes stay
        // packed at the front. Once 36 are stored, the next item adds one error and ends the loop.
        var values = new short[36];
        // Splitting only at the top level keeps commas inside bracketed part definitions from
        // breaking up the list.
        var items = TopLevelCommaItems(text);
        int index = 0;
        foreach (var item in items) {
            if (index >= values.Length) {
                importErrorCount++;
                break;
            }
            int value = SummationPointValueFromText(item, almuten);
            if (value > 0) values[index++] = (short)value;
        }
        var json = almuten.almutenStruct;
        json.SummationPoints = values;
        almuten.almutenStruct = json;
    }

    /// <summary>
    /// Turns one summation point into a code made of a factor plus a point value. The factor, in
    /// thousands, comes from an optional prefix naming which ruler of the point is meant. The point
    /// value comes from PointIDWithAbbr, is 103 to 110 for prenatal points, 201 to 212 for house
    /// cusps, or 300 plus an Arabic part's 1-based index. For example, "Ruler of H10" gives 1000 +
    /// 210 = 1210.
    /// </summary>
    private int SummationPointValueFromText(string text, AlmutenDefn almuten) {
        var item = text.Trim();
        int factor = 0;
        // Prefixes are tried in this order without regard to case. The first match wins and is cut
        // off before the point itself is resolved.
        foreach (var prefix in new[] {
            ("Ruler of ", 1000),
            ("1st Trip Ruler of ", 2000),
            ("Term Ruler of ", 3000),
            ("Face Ruler of ", 4000),
            ("2nd Trip Ruler of ", 5000),
            ("3rd Trip Ruler of ", 6000)
        }) {
            if (item.StartsWith(prefix.Item1, StringComparison.OrdinalIgnoreCase)) {
                factor = prefix.Item2;
                item = item.Substring(prefix.Item1.Length).Trim();
                break;
            }
        }

        int pointValue = -1;
        // A bracketed item defines a new Arabic part inline. The part is appended to the almuten's
        // parts set and coded by its new position, so the third part in the set gives 303. If the
        // definition fails, the bracketed text falls through to the lookups below.
        if (item.StartsWith("[", StringComparison.Ordinal) && item.EndsWith("]", StringComparison.Ordinal)) {
            var ap = ArabicPartDefinitionFromText(item, almuten);
            if (ap != null) {
                // An almuten that has no parts set yet gets a new, empty one here.
                almuten.arabicPartsSet ??= new TArabicPartsSet();
                almuten.arabicPartsSet.parts.Add(ap);
                pointValue = 300 + almuten.arabicPartsSet.parts.Count;
            }
        }

        // The remaining lookups run in a fixed order: point abbreviation, house cusp H1 to H12,
        // prenatal point name, then an existing Arabic part by name. Text that matches an earlier
        // kind never reaches a later one.
        if (pointValue <= 0) {
            int pointID = PointIDWithAbbr(item);
            if (pointID > 0) pointValue = pointID;
        }
        if (pointValue <= 0 && item.StartsWith("H", StringComparison.Ordinal) &&
            int.TryParse(item.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int houseValue) &&
            houseValue >= 1 && houseValue <= 12) {
            pointValue = 200 + houseValue;
        }
        if (pointValue <= 0) pointValue = PrenatalPointValueFromText(item);
        if (pointValue <= 0) {
            // This name lookup resolves the exporter's later, name-only mentions of a part. The
            // first part whose name matches gives 300 plus its 1-based index.
            if (almuten.arabicPartsSet?.parts.Count > 0) {
                for (int idx = 0; idx < almuten.arabicPartsSet.parts.Count; idx++) {
                    if (almuten.arabicPartsSet.parts[idx].nameWithoutPrefix.Equals(item, StringComparison.OrdinalIgnoreCase)) {
                        pointValue = 300 + idx + 1;
                        break;
                    }
                }
            }
        }

        // An unresolved point is counted once here, and the caller skips it.
        if (pointValue <= 0) {
            importErrorCount++;
            return -1;
        }
        return factor + pointValue;
    }

    /// <summary>
    /// Parses "[name, formula]" or "[name, formula, daynight]". For "[P, H1 + 30 - H10, DayOnly]",
    /// the name is P, the components are the cusp of house 1, fixed position 30 and the cusp of
    /// house 10, and the day/night rule is DayOnly. Without a third item the rule is Same. A wrong
    /// item count, a formula without three components, or an unknown day/night word each add an
    /// error and return null.
    /// </summary>
    private TArabicPartDefinition? ArabicPartDefinitionFromText(string text, AlmutenDefn almuten) {
        var body = text.Substring(1, text.Length - 2).Trim();
        var items = TopLevelCommaItems(body);
        if (items.Count < 2 || items.Count > 3) {
            importErrorCount++;
            return null;
        }
        var name = items[0];
        var components = ParseArabicPartComponents(items[1], almuten);
        if (components.Count != 3) {
            importErrorCount++;
            return null;
        }
        var dayNight = DayNightType.DayNight_Same;
        if (items.Count == 3 && !TryDayNight(items[2], out dayNight)) {
            importErrorCount++;
            return null;
        }
        // Every part parsed here uses traditional rulership, because the text format has no field
        // for it.
        return new TArabicPartDefinition(name, components, dayNight, PartRulershipType.PartRulership_Traditional);
    }

    private List<TArabicPartComponent> ParseArabicPartComponents(string formula, AlmutenDefn almuten) {
        // The formula is split on both + and -, and only the number of pieces is checked. The
        // pieces are taken as first, second and third, whichever sign separates them. A term that
        // itself contains a minus sign therefore gives too many pieces.
        var parts = formula.Split('+', '-');
        var components = new List<TArabicPartComponent>();
        if (parts.Length != 3) {
            importErrorCount++;
            return components;
        }
        foreach (var part in parts.Take(3)) {
            var component = ArabicPartComponentFromText(part, almuten);
            if (component != null) components.Add(component);
        }
        return components;
    }

    /// <summary>
    /// Resolves one formula term; a leading "Ruler " asks for the point's ruler instead of the
    /// point. Kinds are tried in this order: point abbreviation, house cusp H1 to H12, a fixed
    /// longitude from 0 up to but not including 360, an Arabic part already in the set, NewMoon,
    /// then Syzygy or SyzygyMoon.
    /// </summary>
    private TArabicPartComponent? ArabicPartComponentFromText(string text, AlmutenDefn almuten) {
        var componentText = text.Trim();
        var isRuler = false;
        if (componentText.StartsWith("Ruler ", StringComparison.OrdinalIgnoreCase)) {
            isRuler = true;
            componentText = componentText.Substring("Ruler ".Length).Trim();
        }

        TArabicPartComponent? component = null;
        int pointID = PointIDWithAbbr(componentText);
        if (pointID > 0) {
            component = TArabicPartComponent.componentWithPointID(pointID);
        }
        if (component == null && componentText.StartsWith("H", StringComparison.Ordinal) &&
            int.TryParse(componentText.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int house) &&
            house >= 1 && house <= 12) {
            component = TArabicPartComponent.componentWithHouseCusp(house);
        }
        if (component == null &&
            double.TryParse(componentText, NumberStyles.Float, CultureInfo.InvariantCulture, out double fixedPos) &&
            fixedPos >= 0.0 && fixedPos < 360.0) {
            component = new TArabicPartComponent(TChartPointDefinition.AsFixedPos(fixedPos));
        }
        if (component == null && almuten.arabicPartsSet?.parts.Count > 0) {
            var nested = almuten.arabicPartsSet.parts.FirstOrDefault(p =>
                p.nameWithoutPrefix.Equals(componentText, StringComparison.OrdinalIgnoreCase));
            if (nested != null) {
                component = TArabicPartComponent.componentWithPart(nested);
                // A nested part cannot take the ruler form, so the prefix is counted as an error
                // and the nested part is used as it is.
                if (isRuler) importErrorCount++;
            }
        }
        if (component == null && componentText.Equals("NewMoon", StringComparison.OrdinalIgnoreCase)) {
            component = TArabicPartComponent.componentWithPrenatalNewMoon();
        }
        if (component == null &&
            (componentText.Equals("Syzygy", StringComparison.OrdinalIgnoreCase) ||
             componentText.Equals("SyzygyMoon", StringComparison.OrdinalIgnoreCase))) {
            component = TArabicPartComponent.componentWithPrenatalSyzygy();
        }

        if (component == null) {
            importErrorCount++;
            return null;
        }
        // The ruler flag is applied only after the term is resolved, and it turns any non-nested
        // component into its ruler.
        if (isRuler && component.componentType != ArabicPartComponentType.ArabicPartComponent_NestedArabicPart) {
            component.componentType = ArabicPartComponentType.ArabicPartComponent_PointsRuler;
        }
        return component;
    }

    /// <summary>
    /// Commas, spaces and tabs all separate tokens, so "5, 4 3" and "5,4,3" both give three tokens.
    /// </summary>
    private static List<string> TokensFromText(string text) {
        return text.Split(new[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim())
            .Where(t => t.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Splits on commas outside square brackets and drops empty items. For example, "H1, [P, H1 +
    /// 30 - H10], H10" gives three items, and the middle one keeps its brackets.
    /// </summary>
    private static List<string> TopLevelCommaItems(string text) {
        var result = new List<string>();
        int start = 0;
        int depth = 0;
        for (int i = 0; i < text.Length; i++) {
            var c = text[i];
            if (c == '[') depth++;
            else if (c == ']') depth--;
            else if (c == ',' && depth == 0) {
                var item = text.Substring(start, i - start).Trim();
                if (item.Length > 0) result.Add(item);
                start = i + 1;
            }
        }
        var last = text.Substring(start).Trim();
        if (last.Length > 0) result.Add(last);
        return result;
    }

    /// <summary>
    /// Accepts T, True, Y, Yes or 1 as true and F, False, N, No or 0 as false, ignoring case and
    /// surrounding spaces. Any other text fails and reports false.
    /// </summary>
    private static bool TryBool(string text, out bool value) {
        var t = text.Trim();
        if (t.Equals("T", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("True", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("Y", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("Yes", StringComparison.OrdinalIgnoreCase) ||
            t == "1") {
            value = true;
            return true;
        }
        if (t.Equals("F", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("False", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("N", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("No", StringComparison.OrdinalIgnoreCase) ||
            t == "0") {
            value = false;
            return true;
        }
        value = false;
        return false;
    }

    /// <summary>
    /// Accepts the same words that DayNightTextForExport writes; on failure it reports Same.
    /// </summary>
    private static bool TryDayNight(string text, out DayNightType dayNight) {
        var t = text.Trim();
        if (t.Equals("Same", StringComparison.OrdinalIgnoreCase)) {
            dayNight = DayNightType.DayNight_Same;
            return true;
        }
        if (t.Equals("DayOnly", StringComparison.OrdinalIgnoreCase)) {
            dayNight = DayNightType.DayNight_DayOnly;
            return true;
        }
        if (t.Equals("NightOnly", StringComparison.OrdinalIgnoreCase)) {
            dayNight = DayNightType.DayNight_NightOnly;
            return true;
        }
        if (t.Equals("NightReverse", StringComparison.OrdinalIgnoreCase)) {
            dayNight = DayNightType.DayNight_ReverseArcAtNight;
            return true;
        }
        if (t.Equals("ShortestArc", StringComparison.OrdinalIgnoreCase)) {
            dayNight = DayNightType.DayNight_ShortestArc;
            return true;
        }
        dayNight = DayNightType.DayNight_Same;
        return false;
    }

    private static int PointIDWithAbbr(string text) {
        return TArabicPartsSet.PointIDWithAbbr(text);
    }

    private static int PrenatalPointValueFromText(string text) {
        // Names are compared in lower case, so "NewMoon" and "newmoon" both give 106. These codes
        // match the ones PrenatalPointTextForExport writes back.
        return text.ToLowerInvariant() switch {
            "syzygymoon" => 103,
            "syzygysun" => 104,
            "syzygyelevated" => 105,
            "newmoon" => 106,
            "fullmoon" => 107,
            "sun@fullmoon" => 108,
            "q1moon" => 109,
            "q3moon" => 110,
            _ => -1
        };
    }

    /// <summary>
    /// Turns each line break into a space and trims the result, so a multi-line value fits on the
    /// single keyword line the parser expects. Null becomes an empty string.
    /// </summary>
    private static string SingleLineText(string text) {
        if (string.IsNullOrEmpty(text)) return "";
        return text.Replace("\r\n", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal)
            .Replace("\r", " ", StringComparison.Ordinal)
            .Trim();
    }

    private static string IntegerListForExport(IReadOnlyList<short> values) =>
        string.Join(", ", values.Select(v => v.ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// The G6 format keeps at most six significant digits, so an offset can lose precision on a
    /// round trip.
    /// </summary>
    private static string FloatListForExport(IReadOnlyList<float> values) =>
        string.Join(", ", values.Select(v => v.ToString("G6", CultureInfo.InvariantCulture)));

    private static string BooleanListForExport(IReadOnlyList<short> values) =>
        string.Join(", ", values.Select(v => v == -1 ? "T" : "F"));

    /// <summary>
    /// Any nonzero rulership exports as Traditional, which the parser reads back as 1.
    /// </summary>
    private static string RulershipTextForExport(short rulerships) =>
        rulerships != 0 ? "Traditional" : "Modern";

    /// <summary>
    /// A code other than the three named origins is written as a number, but SetTriplicityType
    /// accepts only the three names.
    /// </summary>
    private static string TriplicityTypeTextForExport(short triplicityType) =>
        ((TTripOrigin)triplicityType) switch {
            TTripOrigin.trPtolemy => "Ptolemy",
            TTripOrigin.trLilly => "Lilly",
            TTripOrigin.trDorothean => "Dorothean",
            _ => triplicityType.ToString(CultureInfo.InvariantCulture)
        };

    private static string TermTypeTextForExport(short termType) =>
        ((TTermType)termType) switch {
            TTermType.termPtolemy => "Ptolemy",
            TTermType.termEgyptian => "Egyptian",
            TTermType.termUser => "User",
            _ => termType.ToString(CultureInfo.InvariantCulture)
        };

    /// <summary>
    /// Stops at the first zero code, which marks the end of the list SetSummationPoints builds, and
    /// drops codes whose text comes back empty.
    /// </summary>
    private static string SummationPointsTextForExport(AlmutenDefn almuten,
        HashSet<string> exportedArabicPartNames) {
        var points = new List<string>();
        var json = almuten.almutenStruct;
        for (int idx = 0; idx < 36; idx++) {
            var value = json.SummationPoints[idx];
            if (value == 0) break;
            var text = SummationPointTextForExport(value, almuten, exportedArabicPartNames);
            if (text.Length > 0) points.Add(text);
        }
        return string.Join(", ", points);
    }

    /// <summary>
    /// Reverses the code built by SummationPointValueFromText: the thousands give the ruler prefix
    /// and the remainder gives the point. For example, 1210 splits into factor 1 and remainder 210,
    /// giving "Ruler of H10". A remainder in no known range gives an empty string, so the code is
    /// left out; a factor above 6 writes the point with no prefix.
    /// </summary>
    internal static string SummationPointTextForExport(short value, AlmutenDefn almuten,
        HashSet<string> exportedArabicPartNames) {
        int factor = value / 1000;
        int pointValue = value % 1000;
        string point = "";
        if (pointValue >= 1 && pointValue <= 50) {
            point = PointTables.PointAbbr[pointValue];
        } else if (pointValue >= 201 && pointValue <= 212) {
            point = $"H{pointValue - 200}";
        } else if (pointValue > 300) {
            // A part code indexes the almuten's parts set from 1. If the index is out of range,
            // "Part" followed by the number is written instead.
            var apNum = pointValue - 300;
            if (almuten.arabicPartsSet != null &&
                apNum >= 1 && apNum <= almuten.arabicPartsSet.parts.Count) {
                var part = almuten.arabicPartsSet.parts[apNum - 1];
                var partName = SingleLineText(part.nameWithoutPrefix);
                // A name already written in this export is given by name only. Otherwise the full
                // definition is written and the name is recorded; unnamed parts are always written
                // in full.
                if (partName.Length > 0 && exportedArabicPartNames.Contains(partName)) {
                    point = partName;
                } else {
                    point = ArabicPartDefinitionTextForExport(part);
                    if (partName.Length > 0) exportedArabicPartNames.Add(partName);
                }
            } else {
                point = $"Part{apNum}";
            }
        } else if (pointValue > 100) {
            point = PrenatalPointTextForExport((short)pointValue);
        }
        if (point.Length == 0) return "";
        return factor switch {
            0 => point,
            1 => $"Ruler of {point}",
            2 => $"1st Trip Ruler of {point}",
            3 => $"Term Ruler of {point}",
            4 => $"Face Ruler of {point}",
            5 => $"2nd Trip Ruler of {point}",
            6 => $"3rd Trip Ruler of {point}",
            _ => point
        };
    }

    private static string PrenatalPointTextForExport(short value) =>
        value switch {
            103 => "SyzygyMoon",
            104 => "SyzygySun",
            105 => "SyzygyElevated",
            106 => "NewMoon",
            107 => "FullMoon",
            108 => "Sun@FullMoon",
            109 => "Q1Moon",
            110 => "Q3Moon",
            _ => ""
        };

    /// <summary>
    /// Produces the bracketed form that ArabicPartDefinitionFromText parses, always with + then -.
    /// A part without exactly three components exports as an empty string, and the caller drops it.
    /// </summary>
    private static string ArabicPartDefinitionTextForExport(TArabicPartDefinition partDef) {
        if (partDef.components.Count != 3) return "";
        var first = ArabicPartComponentTextForExport(partDef.components[0]);
        var second = ArabicPartComponentTextForExport(partDef.components[1]);
        var third = ArabicPartComponentTextForExport(partDef.components[2]);
        var dayNight = DayNightTextForExport(partDef.dayNightType);
        return $"[{SingleLineText(partDef.nameWithoutPrefix)}, {first} + {second} - {third}, {dayNight}]";
    }

    /// <summary>
    /// Writes each component in a form ArabicPartComponentFromText accepts: rulers get the "Ruler "
    /// prefix, prenatal phases get their keywords, and nested parts get their names.
    /// </summary>
    private static string ArabicPartComponentTextForExport(TArabicPartComponent component) {
        string text = component.componentType switch {
            ArabicPartComponentType.ArabicPartComponent_Point =>
                PointDefinitionTextForExport(component.pointDefinition),
            ArabicPartComponentType.ArabicPartComponent_PointsRuler =>
                ("Ruler " + PointDefinitionTextForExport(component.pointDefinition)).Trim(),
            ArabicPartComponentType.ArabicPartComponent_PrenatalLunarPhaseNew => "NewMoon",
            ArabicPartComponentType.ArabicPartComponent_PrenatalLunarPhaseSyzygy => "Syzygy",
            ArabicPartComponentType.ArabicPartComponent_NestedArabicPart =>
                component.nestedPart?.nameWithoutPrefix ?? "",
            _ => ""
        };
        return SingleLineText(text);
    }

    /// <summary>
    /// Point IDs 1 to 50 use the abbreviation table, house cusps use H plus the number, and fixed
    /// positions use up to eight significant digits in the invariant culture. Other point types
    /// fall back to abbrFull.
    /// </summary>
    private static string PointDefinitionTextForExport(TChartPointDefinition? pointDefinition) {
        if (pointDefinition == null) return "";
        return pointDefinition.pointType switch {
            TChartPointType.CP_Point =>
                pointDefinition.pointID1 is >= 1 and <= 50
                    ? PointTables.PointAbbr[pointDefinition.pointID1]
                    : "",
            TChartPointType.CP_HouseCusp => $"H{pointDefinition.pointID1}",
            TChartPointType.CP_FixedPoint =>
                pointDefinition.fixedPos.ToString("G8", CultureInfo.InvariantCulture),
            TChartPointType.CP_Part => pointDefinition.arabicPart?.nameWithoutPrefix ?? "",
            _ => pointDefinition.abbrFull
        };
    }

    private static string DayNightTextForExport(DayNightType dayNightType) =>
        dayNightType switch {
            DayNightType.DayNight_Same => "Same",
            DayNightType.DayNight_DayOnly => "DayOnly",
            DayNightType.DayNight_NightOnly => "NightOnly",
            DayNightType.DayNight_ReverseArcAtNight => "NightReverse",
            DayNightType.DayNight_ShortestArc => "ShortestArc",
            _ => "Same"
        };

    private static bool SmallIntArrayIsZero(IReadOnlyList<short> values) =>
        values.All(v => v == 0);

    /// <summary>
    /// Offsets within one millionth of zero count as zero, so tiny float differences do not force a
    /// [CuspOffsets] line.
    /// </summary>
    private static bool FloatArrayIsZero(IReadOnlyList<float> values) =>
        values.All(v => Math.Abs(v) <= 0.000001f);

    private static bool DignityScoresAreDefault(IReadOnlyList<short> scores) {
        // These are the 16 default dignity scores; a list of any other length counts as
        // non-default and is exported.
        short[] defaults = { 5, 4, 3, 0, 0, 2, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0 };
        if (scores.Count != defaults.Length) return false;
        for (int i = 0; i < defaults.Length; i++) {
            if (scores[i] != defaults[i]) return false;
        }
        return true;
    }
}
