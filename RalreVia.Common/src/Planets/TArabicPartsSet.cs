/*
 * Loads a list of Arabic Part definitions into memory from one of two text formats, and keeps the
 * list-level settings alongside the parsed definitions. The comma-separated format is read by
 * setWithSFTextFile, which also recognises two built-in list names and parses embedded data for
 * them instead of a file. The keyword format is read by setWithTextFile, with ParsePointsLine and
 * PointIDWithAbbr turning each formula into components. Both readers resolve filenames against
 * PrivateDocumentsPathResolver, skip blank, ";" and "//" lines, append to parts, count malformed
 * lines in importErrorCount and carry on with the next line. titleFromFilename and
 * interpretationBodyForPart build display text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace RalreVia.Common.Planets
{
    /// <summary>
    /// Parsed Arabic Parts list: one .arb or .lrb file, loaded into memory.
    /// </summary>
    public class TArabicPartsSet
    {
        /// <summary>Directory used to resolve .arb / .lrb filenames.
        /// Host apps should set this to the app's
        /// documents/files directory that actually holds `lists/...` etc.</summary>
        public static Func<string> PrivateDocumentsPathResolver { get; set; } = () =>
            AppContext.BaseDirectory;

        /// <summary>
        /// The resolver is called on every access, so a host that replaces it before a load changes
        /// all later path lookups; its result is joined with each filename by Path.Combine.
        /// </summary>
        private static string PrivateDocumentsPath =>
            PrivateDocumentsPathResolver();

        /// <summary>
        /// These are defaults for a list built in code. setWithSFTextFile overwrites name with the
        /// file stem and prefix with "Part of ", while setWithTextFile changes them only when the
        /// matching keyword line appears.
        /// </summary>
        public string name { get; set; } = "New List";
        public string prefix { get; set; } = "Part of";
        public string notes { get; set; } = "";
        /// <summary>List author.</summary>
        public string author { get; set; } = "";
        /// <summary>
        /// Definitions are kept in file order. Loaders append rather than clear, so calling a
        /// loader twice on one instance holds both lists. Positions matter, because the comma
        /// format refers to an earlier part by its zero-based index here.
        /// </summary>
        public List<TArabicPartDefinition> parts { get; set; } = new List<TArabicPartDefinition>();
        /// <summary>
        /// Only the loaders assign this: Traditional for the comma format, or the value of a
        /// [Rulerships] line in the keyword format; otherwise it keeps the enum's default.
        /// </summary>
        public PartRulershipType rulershipTypeDefault { get; set; }
        /// <summary>Non-zero count when .arb load reported problems.</summary>
        public int importErrorCount { get; set; }

        /// <summary>
        /// These are the component kinds in the comma format, numbered from 0 in declaration order.
        /// The first field of each triple is cast to this enum, and a value outside 0–6 matches no
        /// case, so that component is dropped without counting an error.
        /// </summary>
        private enum SFPartType
        {
            FixedPos,
            ChartPoint,
            PointDispositor,
            HouseCusp,
            CuspRuler,
            OtherPart,
            PreNatal
        }

        /// <summary>
        /// This embedded comma-format list is used when the requested filename's stem is "solar".
        /// Each line has the same twelve fields as a file and goes through the same parsing loop.
        /// </summary>
        private const string SolarPresetData =
            "1,22,0,1,1,0,1,3,0,1,\"Part of Fortune (Day)\",\"FortD\"\n" +
            "1,22,0,1,3,0,1,1,0,2,\"Part of Fortune (Night)\",\"FortN\"\n" +
            "1,22,0,1,5,0,1,3,0,0,\"Part of Commerce and\",\"Comm\"\n" +
            "1,22,0,1,6,0,1,3,0,0,\"Part of Love\",\"Love\"\n" +
            "1,22,0,1,7,0,1,3,0,0,\"Part of Passion\",\"Passion\"\n" +
            "1,22,0,1,8,0,1,3,0,0,\"Part of Increase\",\"Increase\"\n" +
            "1,22,0,1,9,0,1,3,0,0,\"Part of Fatality\",\"Fatality\"\n" +
            "1,22,0,1,10,0,1,3,0,0,\"Part of Catastrophe\",\"Catast\"\n" +
            "1,22,0,1,11,0,1,3,0,0,\"Part of Treachery\",\"Treachery\"\n" +
            "1,22,0,1,12,0,1,3,0,0,\"Part of Organisation\",\"Organstn\"\n" +
            "1,22,0,1,3,0,6,1,0,0,\"Part of Life\",\"Life\"\n" +
            "1,22,0,1,7,0,1,5,0,0,\"Part of Understanding\",\"Understand\"\n" +
            "1,22,0,1,3,0,1,1,0,1,\"Part of Spirit (Day)\",\"SpiritD\"\n" +
            "1,22,0,1,1,0,1,3,0,2,\"Part of Spirit (Night)\",\"SpiritN\"\n" +
            "1,22,0,3,2,0,4,2,0,0,\"Part of Goods\",\"Goods\"\n" +
            "1,22,0,1,9,0,1,8,0,1,\"Part of Children (Day)\",\"ChildD\"\n" +
            "1,22,0,1,8,0,1,9,0,2,\"Part of Children (Night)\",\"ChildN\"\n" +
            "1,22,0,1,3,0,1,9,0,0,\"Part of the Father\",\"Father\"\n" +
            "1,22,0,1,9,0,1,6,0,0,\"Part of Husbandry\",\"Husband\"\n" +
            "1,22,0,1,1,0,1,9,0,0,\"Part of Inheritances\",\"Inherit\"\n" +
            "1,22,0,1,8,0,1,1,0,0,\"Part of Sons\",\"Sons\"\n" +
            "1,22,0,1,6,0,1,1,0,0,\"Part of Daughters\",\"Daughters\"\n" +
            "1,22,0,1,6,0,1,7,0,0,\"Part of Plays\",\"Plays\"\n" +
            "1,22,0,1,7,0,1,9,0,0,\"Part of Sickness\",\"Sickness\"\n" +
            "1,22,0,1,1,0,2,1,0,0,\"Part of Bondage\",\"Bondage\"\n" +
            "1,22,0,1,1,0,1,5,0,0,\"Part of Servants\",\"Servants\"\n" +
            "1,22,0,3,7,0,1,6,0,0,\"Part of Marriage\",\"Marriage\"\n" +
            "1,22,0,1,8,0,1,7,0,0,\"Part of Discord\",\"Discord\"\n" +
            "3,8,0,1,9,0,1,1,0,0,\"Part of Death\",\"Death\"\n" +
            "1,22,0,4,8,0,1,9,0,0,\"Part of Danger or Peril\",\"Danger\"\n" +
            "1,22,0,1,5,0,1,1,0,0,\"Part of Faith\",\"Faith\"\n" +
            "1,22,0,0,1,105,1,9,0,0,\"Part of Water Journeys\",\"WaterJrny\"\n" +
            "1,22,0,3,9,0,4,9,0,0,\"Part of Land Journeys\",\"LandJrny\"\n" +
            "1,22,0,0,1,19,1,3,0,1,\"Part of Nobility & Honor (Day)\",\"NobilityD\"\n" +
            "1,22,0,0,1,33,1,1,0,2,\"Part of Nobility & Honor (Night)\",\"NobilityN\"\n" +
            "1,22,0,5,1,0,1,9,0,0,\"Part of Sudden Advancement\",\"Advance\"\n" +
            "1,22,0,1,1,0,1,9,0,0,\"Part of Profession\",\"Profession\"\n" +
            "1,22,0,5,1,0,5,13,0,0,\"Part of Merchandise\",\"Merchand\"\n" +
            "1,22,0,1,5,0,1,1,0,0,\"Part of Friends\",\"Friends\"\n" +
            "1,22,0,1,3,0,5,1,0,1,\"Part of Honorable Aquaintance (Day)\",\"HonorD\"\n" +
            "1,22,0,5,2,0,1,3,0,2,\"Part of Honorable Aquaintance (Night)\",\"HonorN\"\n" +
            "1,22,0,1,3,0,1,11,0,0,\"Part of Imprisonment\",\"Imprison\"\n" +
            "1,22,0,3,12,0,4,12,0,0,\"Part of Private Enemies\",\"Enemies\"\n" +
            "1,22,0,1,7,0,1,9,0,1,\"Part of Illness and Accidents (Day)\",\"IllnessD\"\n" +
            "1,22,0,1,9,0,1,7,0,2,\"Part of Illness and Accidents (Night)\",\"IllnessN\"\n" +
            "1,22,0,3,2,0,4,2,0,0,\"Part of Substance\",\"Subst\"\n" +
            "1,3,0,0,1,210,0,1,0,1,\"Part of 8th from Sun\",\"Sun8\"\n" +
            "1,1,0,0,1,210,0,1,0,2,\"Part of 8th from Moon\",\"Moon8\"\n" +
            "1,22,0,1,6,0,1,9,0,0,\"Part of Sexuality\",\"Sex\"\n" +
            "1,22,0,1,23,0,1,3,0,0,\"Part of Work - Valens\",\"Work1\"\n" +
            "1,22,0,1,7,0,1,9,0,0,\"Part of Enemies\",\"Enem\"\n" +
            "1,22,0,1,1,0,1,9,0,0,\"Part of Work - Bonatti\",\"Work2\"\n" +
            "1,22,0,1,8,0,1,9,0,1,\"Part of Siblings - Day\",\"Partsib\"\n" +
            "1,22,0,1,9,0,1,8,0,2,\"Part of Siblings - Night\",\"Sibnight\"\n" +
            "1,22,0,1,6,0,1,1,0,2,\"Part of Mother - Night\",\"MotherN\"\n" +
            "1,22,0,1,1,0,1,6,0,1,\"Part of Mother - Day\",\"MotherD\"\n" +
            "1,22,0,3,7,0,1,6,0,0,\"Part of Sexual Union (Hermes)\",\"Sexual\"";

        /// <summary>
        /// This embedded list is used for the stem "allparts" and has the same twelve-field format.
        /// </summary>
        private const string AllPartsPresetData =
            "1,22,0,1,1,0,1,3,0,1,\"Part of Fortune (Day)\",\"FortD\"\n" +
            "1,22,0,1,3,0,1,1,0,2,\"Part of Fortune (Night)\",\"FortN\"\n" +
            "1,22,0,1,5,0,1,3,0,0,\"Part of Commerce\",\"Comm\"\n" +
            "1,22,0,1,6,0,1,3,0,0,\"Part of Love\",\"Love\"\n" +
            "1,22,0,1,7,0,1,3,0,0,\"Part of Passion\",\"Passion\"\n" +
            "1,22,0,1,8,0,1,3,0,0,\"Part of Increase\",\"Increase\"\n" +
            "1,22,0,1,9,0,1,3,0,0,\"Part of Fatality\",\"Fatality\"\n" +
            "1,22,0,1,10,0,1,3,0,0,\"Part of Catastrophe\",\"Catast\"\n" +
            "1,22,0,1,11,0,1,3,0,0,\"Part of Treachery\",\"Treachery\"\n" +
            "1,22,0,1,12,0,1,3,0,0,\"Part of Organisation\",\"Organstn\"\n" +
            "1,22,0,1,3,0,6,1,0,0,\"Part of Life\",\"Life\"\n" +
            "1,22,0,1,7,0,1,5,0,0,\"Part of Understanding\",\"Understand\"\n" +
            "1,22,0,1,3,0,1,1,0,1,\"Part of Spirit (Day)\",\"SpiritD\"\n" +
            "1,22,0,1,1,0,1,3,0,2,\"Part of Spirit (Night)\",\"SpiritN\"\n" +
            "1,22,0,3,2,0,4,2,0,0,\"Part of Goods\",\"Goods\"\n" +
            "1,22,0,1,8,0,1,9,0,1,\"Part of Brethren (Day)\",\"BrethD\"\n" +
            "1,22,0,1,9,0,1,8,0,2,\"Part of Brethren (Night)\",\"BrethN\"\n" +
            "1,22,0,1,3,0,1,9,0,0,\"Part of the Father\",\"Father\"\n" +
            "1,22,0,1,9,0,1,6,0,0,\"Part of Husbandry\",\"Husband\"\n" +
            "1,22,0,1,1,0,1,9,0,0,\"Part of Inheritances\",\"Inherit\"\n" +
            "1,22,0,1,8,0,1,1,0,0,\"Part of Sons\",\"Sons\"\n" +
            "1,22,0,1,6,0,1,1,0,0,\"Part of Daughters\",\"Daughters\"\n" +
            "1,22,0,1,6,0,1,7,0,0,\"Part of Plays\",\"Plays\"\n" +
            "1,22,0,1,7,0,1,9,0,0,\"Part of Sickness\",\"Sickness\"\n" +
            "1,22,0,1,1,0,2,1,0,0,\"Part of Bondage\",\"Bondage\"\n" +
            "1,22,0,1,1,0,1,5,0,0,\"Part of Servants\",\"Servants\"\n" +
            "1,22,0,3,7,0,1,6,0,0,\"Part of Marriage\",\"Marriage\"\n" +
            "1,22,0,1,8,0,1,7,0,0,\"Part of Discord\",\"Discord\"\n" +
            "1,22,0,3,8,0,1,1,0,0,\"Part of Death\",\"Death\"\n" +
            "1,22,0,4,8,0,1,9,0,0,\"Part of Danger or Peril\",\"Danger\"\n" +
            "1,22,0,1,5,0,1,1,0,0,\"Part of Faith\",\"Faith\"\n" +
            "1,22,0,0,1,105,1,9,0,0,\"Part of Water Journeys\",\"WaterJrny\"\n" +
            "1,22,0,3,9,0,4,9,0,0,\"Part of Land Journeys\",\"LandJrny\"\n" +
            "1,22,0,1,1,0,1,6,0,0,\"Part of the Mother\",\"Mother\"\n" +
            "1,22,0,0,1,19,1,3,0,1,\"Part of Nobility & Honor (Day)\",\"NobilityD\"\n" +
            "1,22,0,0,1,33,1,1,0,2,\"Part of Nobility & Honor (Night)\",\"NobilityN\"\n" +
            "1,22,0,5,1,0,1,9,0,0,\"Part of Sudden Advancement\",\"Advance\"\n" +
            "1,22,0,1,1,0,1,9,0,0,\"Part of Profession\",\"Profession\"\n" +
            "1,22,0,5,1,0,5,13,0,0,\"Part of Merchandise\",\"Merchand\"\n" +
            "1,22,0,1,1,0,1,10,0,0,\"Part of Friends\",\"Friends\"\n" +
            "1,22,0,1,3,0,5,1,0,1,\"Part of Hon. Aquaintance (Day)\",\"HonorD\"\n" +
            "1,22,0,5,2,0,1,3,0,2,\"Part of Hon. Aquaintance (Night)\",\"HonorN\"\n" +
            "1,22,0,1,3,0,1,11,0,0,\"Part of Imprisonment\",\"Imprison\"\n" +
            "1,22,0,3,12,0,4,12,0,0,\"Part of Private Enemies\",\"Enemies\"\n" +
            "1,3,0,0,1,210,0,1,0,0,\"Part of 8th (Sun on Asc)\",\"8thSunAsc\"";

        public TArabicPartsSet() { }

        /// <summary>
        /// The factory creates a fresh instance, so the parts list starts empty; a missing or
        /// unreadable file gives an empty set that keeps the name "New List".
        /// </summary>
        public static TArabicPartsSet FromTextFile(string filename)
        {
            var set = new TArabicPartsSet();
            set.setWithTextFile(filename);
            return set;
        }

        /// <summary>
        /// This is the comma-format counterpart of FromTextFile; here a missing file still gives
        /// the set the file stem as its name.
        /// </summary>
        public static TArabicPartsSet FromSFTextFile(string filename)
        {
            var set = new TArabicPartsSet();
            set.setWithSFTextFile(filename);
            return set;
        }

        /// <summary>
        /// Reads the comma format, where each non-comment line must have exactly 12 comma-separated
        /// fields: three component triples (type, sub-value, fixed longitude) in fields 0–8, a
        /// day/night code in field 9, and quoted strings in fields 10 and 11. Tracing the first
        /// embedded line "1,22,0,1,1,0,1,3,0,1,…": every triple has type 1, so three ChartPoint
        /// components with sub-values 22, 1 and 3 are built, and field 9 = 1 gives DayOnly.
        /// </summary>
        public void setWithSFTextFile(string filename)
        {
            // The name is taken from the combined path's stem before any existence check, so a
            // missing file still renames the set and then returns with no parts.
            string path = Path.Combine(PrivateDocumentsPath, filename);
            name = Path.GetFileNameWithoutExtension(path);
            string data;
            // The comparison is case-sensitive and ignores the extension: any filename whose stem
            // is exactly "solar" uses the preset, and that file need not exist.
            if (name == "solar")
            {
                data = SolarPresetData;
            }
            else if (name == "allparts")
            {
                data = AllPartsPresetData;
            }
            else
            {
                // A missing or unreadable file returns quietly, leaving importErrorCount and the
                // list settings at their previous values.
                if (!File.Exists(path))
                    return;
                try
                {
                    data = File.ReadAllText(path);
                }
                catch (Exception)
                {
                    return;
                }
            }

            // List-level settings are reset only once data is available, because the comma format
            // has no lines for them.
            prefix = "Part of ";
            rulershipTypeDefault = PartRulershipType.PartRulership_Traditional;
            notes = "";
            author = "";
            importErrorCount = 0;

            // Splitting on both '\r' and '\n' and removing empty entries handles Windows and Unix
            // line endings alike.
            foreach (var line in data.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith(";", StringComparison.Ordinal) ||
                    trimmed.StartsWith("//", StringComparison.Ordinal))
                    continue;
                // The untrimmed line is split here. A field count other than 12 counts one error
                // and skips the whole line.
                var t = line.Split(',');
                if (t.Length != 12)
                {
                    importErrorCount++;
                    continue;
                }
                // Field 10 goes to prefix and field 11 to nameWithoutPrefix, each with its
                // surrounding quotes removed by TrimQuotes.
                var partDef = new TArabicPartDefinition
                {
                    prefix = TrimQuotes(t[10]),
                    nameWithoutPrefix = TrimQuotes(t[11])
                };
                // The definition is added before its components are built, so an OtherPart
                // reference can index this part as well as every earlier one.
                parts.Add(partDef);

                var componentList = new List<TArabicPartComponent>();
                TArabicPartComponent c = null;
                // Triple i occupies fields 3i, 3i+1 and 3i+2; for example, i = 2 uses fields 6, 7
                // and 8.
                for (int i = 0; i < 3; i++)
                {
                    c = null;
                    // Parse failures are ignored and leave 0, so a non-numeric type field becomes
                    // FixedPos and a non-numeric longitude becomes 0.
                    int.TryParse(t[i * 3].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var ptType);
                    int.TryParse(t[1 + i * 3].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var ptSub);
                    double.TryParse(t[2 + i * 3].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var ptFixed);
                    switch ((SFPartType)ptType)
                    {
                        case SFPartType.FixedPos:
                            c = new TArabicPartComponent(TChartPointDefinition.AsFixedPos(ptFixed));
                            break;
                        case SFPartType.ChartPoint:
                            c = TArabicPartComponent.componentWithPointID(ptSub);
                            break;
                        case SFPartType.PointDispositor:
                            c = TArabicPartComponent.componentWithPointIDRuler(ptSub);
                            break;
                        case SFPartType.HouseCusp:
                            c = TArabicPartComponent.componentWithHouseCusp(ptSub);
                            break;
                        case SFPartType.CuspRuler:
                            c = TArabicPartComponent.componentWithHouseCuspRuler(ptSub);
                            break;
                        case SFPartType.OtherPart:
                            // The sub-value is a zero-based index into parts as loaded so far. An
                            // out-of-range index adds an error and no component.
                            if (ptSub >= 0 && ptSub < parts.Count)
                                c = TArabicPartComponent.componentWithPart(parts[ptSub]);
                            else
                                importErrorCount++;
                            break;
                        case SFPartType.PreNatal:
                            // Only sub-values 1 and 5 are recognised. Any other value counts an
                            // error but still falls back to the new moon component, so the part
                            // keeps its component.
                            switch (ptSub)
                            {
                                case 1: c = TArabicPartComponent.componentWithPrenatalNewMoon(); break;
                                case 5: c = TArabicPartComponent.componentWithPrenatalSyzygy(); break;
                            }
                            if (c == null)
                            {
                                importErrorCount++;
                                c = TArabicPartComponent.componentWithPrenatalNewMoon();
                            }
                            break;
                    }
                    // A null component (from an unknown type or a bad part index) is left out, so
                    // the definition ends with fewer than three components.
                    if (c != null)
                        componentList.Add(c);
                }

                partDef.components = componentList;

                // Codes 0, 1 and 2 map to Same, DayOnly and NightOnly; anything else, including
                // text that fails to parse (which reads as 0), ends as Same.
                int.TryParse(t[9].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var dayNightInt);
                partDef.dayNightType = dayNightInt switch
                {
                    0 => DayNightType.DayNight_Same,
                    1 => DayNightType.DayNight_DayOnly,
                    2 => DayNightType.DayNight_NightOnly,
                    _ => DayNightType.DayNight_Same
                };
            }
        }

        /// <summary>
        /// When the string begins with a quote, the first and last characters are removed; for
        /// example, "\"Love\"" becomes "Love". A string that does not start with a quote is
        /// returned unchanged.
        /// </summary>
        private static string TrimQuotes(string s)
        {
            if (s.StartsWith("\"", StringComparison.Ordinal))
            {
                s = s.Substring(0, s.Length - 1).Substring(1);
            }
            return s;
        }

        /// <summary>
        /// Reads the keyword format, where each line starts with a bracketed keyword, a space and a
        /// value. List keywords set properties on the set. [Name] starts a new part, and later
        /// [Points], [DayNight] and [Interpretation] lines apply to the most recent part. Unlike
        /// the comma reader, the set's name stays as it is unless [ListTitle] appears.
        /// </summary>
        public void setWithTextFile(string filename)
        {
            string path = Path.Combine(PrivateDocumentsPath, filename);
            if (!File.Exists(path))
                return;

            string data;
            try
            {
                data = File.ReadAllText(path);
            }
            catch (Exception)
            {
                return;
            }

            // Maps keywords to the numeric tags used by the switch below. Matching is ordinal, so
            // keyword case must be exact; tags 0–4 are list settings and 10–13 are per-part.
            var keywords = new Dictionary<string, int>(StringComparer.Ordinal)
            {
                ["[ListTitle]"] = 0,
                ["[Prefix]"] = 1,
                ["[Rulerships]"] = 2,
                ["[Notes]"] = 3,
                ["[Author]"] = 4,
                ["[Name]"] = 10,
                ["[Points]"] = 11,
                ["[DayNight]"] = 12,
                ["[Interpretation]"] = 13
            };

            // The position of a [DayNight] value in this array is cast to DayNightType, e.g.
            // "NightOnly" gives 2. Matching is exact and case-sensitive.
            var dayNightValues = new[] { "Same", "DayOnly", "NightOnly", "NightReverse", "ShortestArc" };

            importErrorCount = 0;
            // Tracks the part that per-part keywords modify; it stays null until the first [Name]
            // line.
            TArabicPartDefinition? part = null;

            foreach (var line in data.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string current = line.Trim();
                if (current.Length == 0 || current.StartsWith(";", StringComparison.Ordinal) ||
                    current.StartsWith("//", StringComparison.Ordinal))
                    continue;

                // A line with no ']' anywhere counts as an error before keyword lookup is tried.
                int bABFound = current.IndexOf(']');
                if (bABFound < 0)
                {
                    importErrorCount++;
                    continue;
                }

                // The keyword is the text up to the first space, so "[Name]Fortune" without a
                // space forms an unknown keyword and counts an error.
                string keyword = current.Split(' ')[0];
                if (!keywords.TryGetValue(keyword, out var kwTag))
                {
                    importErrorCount++;
                    continue;
                }

                // Skips, without counting an error, lines whose value is empty or one character
                // long: for "[Prefix] X" the length is 10, and keyword.Length + 2 is also 10.
                if (current.Length <= keyword.Length + 2)
                    continue;

                // The value is everything after the keyword and its single following space; the
                // line was already trimmed, so only inner spaces remain.
                string after = current.Substring(keyword.Length + 1);

                switch (kwTag)
                {
                    case 0:      // [ListTitle]
                        name = after;
                        break;
                    case 1:      // [Prefix]
                        prefix = after;
                        break;
                    case 2:      // [Rulerships]
                        // Rulership names match ignoring case. Any other text counts an error and
                        // keeps the previous default.
                        if (string.Equals(after, "Traditional", StringComparison.OrdinalIgnoreCase))
                            rulershipTypeDefault = PartRulershipType.PartRulership_Traditional;
                        else if (string.Equals(after, "Modern", StringComparison.OrdinalIgnoreCase))
                            rulershipTypeDefault = PartRulershipType.PartRulership_Modern;
                        else
                            importErrorCount++;
                        break;
                    case 3:      // [Notes]
                        notes = after;
                        break;
                    case 4:      // [Author]
                        author = after;
                        break;
                    case 10:     // [Name] — start a new part definition
                        // The part's prefix copies the list prefix at this moment plus a space, so
                        // a [Prefix] line only affects [Name] lines that come after it.
                        part = new TArabicPartDefinition
                        {
                            prefix = prefix + " ",
                            nameWithoutPrefix = after
                        };
                        parts.Add(part);
                        break;
                    case 11:     // [Points]
                        // A [Points] line before any [Name] counts an error. A second [Points]
                        // line for the same part replaces its components.
                        if (part == null) { importErrorCount++; break; }
                        // The whole parts list is passed, so a formula can name any part defined
                        // so far, including the current one.
                        var (components, extraErrors) = ParsePointsLine(after, parts);
                        part.components = components;
                        importErrorCount += extraErrors;
                        break;
                    case 12:     // [DayNight]
                        // Unlike [Points], a [DayNight] or [Interpretation] line before any part
                        // is ignored without counting an error.
                        if (part == null) break;
                        int dnIndex = Array.IndexOf(dayNightValues, after);
                        if (dnIndex >= 0)
                            part.dayNightType = (DayNightType)dnIndex;
                        else
                            importErrorCount++;
                        break;
                    case 13:     // [Interpretation]
                        if (part != null)
                            part.interpretation = after;
                        break;
                }
            }
        }

        /// <summary>Parse "[Points] A+B-C" — returns components + count of unknown entries.</summary>
        private static (List<TArabicPartComponent> components, int extraErrors)
            ParsePointsLine(string lineRemainder, IReadOnlyList<TArabicPartDefinition> knownParts)
        {
            int errors = 0;
            // Splitting on both operators drops them: "A+B-C" and "A-B+C" both give tokens A, B
            // and C, and the components record only their order. Any token count other than three
            // adds a single error, and tokens after the third are ignored.
            var rawParts = lineRemainder.Split('+', '-');
            if (rawParts.Length != 3) errors++;

            var comps = new List<TArabicPartComponent>();
            for (int i = 0; i < Math.Min(3, rawParts.Length); i++)
            {
                var token = rawParts[i].Trim();
                bool ruler = false;
                // The "Ruler " marker must match exact case and be followed by a space; the rest
                // of the token is then resolved like any other.
                if (token.StartsWith("Ruler ", StringComparison.Ordinal))
                {
                    ruler = true;
                    token = token.Substring(6);
                }

                TArabicPartComponent? c = null;

                // Tokens are tried in this order: point abbreviation, house cusp "H1"–"H12", fixed
                // longitude in [0, 360), an earlier part's name, then "NewMoon" and "Syzygy". The
                // first match wins, so "H10+120-Syzygy" gives house cusp 10, fixed position 120
                // and the prenatal syzygy, unless an abbreviation in the point table equals one of
                // those tokens.
                int pointID = PointIDWithAbbr(token);
                if (pointID > 0)
                {
                    c = TArabicPartComponent.componentWithPointID(pointID);
                    if (ruler)
                        c.componentType = ArabicPartComponentType.ArabicPartComponent_PointsRuler;
                }

                // A house outside 1–12, such as "H13", falls through to the later checks and ends
                // as an error unless a part has that name.
                if (c == null && token.StartsWith("H", StringComparison.Ordinal) && token.Length > 1
                    && int.TryParse(token.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int hNum)
                    && hNum >= 1 && hNum <= 12)
                {
                    c = TArabicPartComponent.componentWithHouseCusp(hNum);
                    if (ruler)
                        c.componentType = ArabicPartComponentType.ArabicPartComponent_PointsRuler;
                }

                // A number below 0 or at least 360 is not accepted as a longitude.
                if (c == null && double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var fixedPos)
                    && fixedPos >= 0 && fixedPos < 360)
                {
                    c = new TArabicPartComponent(TChartPointDefinition.AsFixedPos(fixedPos));
                    if (ruler)
                        c.componentType = ArabicPartComponentType.ArabicPartComponent_PointsRuler;
                }

                // Part names are compared exactly and case-sensitively against nameWithoutPrefix,
                // and the first match in list order is used.
                if (c == null)
                {
                    foreach (var prevPart in knownParts)
                    {
                        if (string.Equals(prevPart.nameWithoutPrefix, token, StringComparison.Ordinal))
                        {
                            c = TArabicPartComponent.componentWithPart(prevPart);
                            // The part is still added as an ordinary component; only the error
                            // count records the "Ruler" marker that was not applied.
                            if (ruler)
                                errors++; // a part is not valid as ruler
                            break;
                        }
                    }
                }

                if (c == null && token == "NewMoon")
                {
                    c = TArabicPartComponent.componentWithPrenatalNewMoon();
                    if (ruler)
                        c.componentType = ArabicPartComponentType.ArabicPartComponent_PointsRuler;
                }

                if (c == null && token == "Syzygy")
                {
                    c = TArabicPartComponent.componentWithPrenatalSyzygy();
                    if (ruler)
                        c.componentType = ArabicPartComponentType.ArabicPartComponent_PointsRuler;
                }

                // An unresolved token adds an error and no component, so the returned list can
                // hold fewer than three entries.
                if (c == null)
                    errors++;
                else
                    comps.Add(c);
            }

            return (comps, errors);
        }

        /// <summary>
        /// Scans table indices 1 through 50, ignoring case, and returns the first matching index or
        /// -1. Index 0 is never matched, which is why callers test for a result above 0.
        /// </summary>
        public static int PointIDWithAbbr(string text)
        {
            for (int p = 1; p <= 50; p++)
            {
                if (string.Equals(text, PointTables.PointAbbr[p], StringComparison.OrdinalIgnoreCase))
                    return p;
            }
            return -1;
        }

        /// <summary>
        /// Reads only the first non-comment line. If it is "[ListTitle]" followed by a value, that
        /// value is the title; any other first line, a missing file or a read failure returns the
        /// filename itself.
        /// </summary>
        public static string titleFromFilename(string filename)
        {
            string title = filename;
            string path = Path.Combine(PrivateDocumentsPath, filename);
            if (!File.Exists(path))
                return title;

            string contents;
            try
            {
                contents = File.ReadAllText(path);
            }
            catch
            {
                return title;
            }

            foreach (var line in contents.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith(";", StringComparison.Ordinal) ||
                    trimmed.StartsWith("//", StringComparison.Ordinal))
                    continue;
                string keyword = trimmed.Split(' ')[0];
                // "[ListTitle]" with nothing after it ends the scan here and keeps the filename as
                // the title.
                if (keyword != "[ListTitle]" || trimmed.Length <= keyword.Length + 1)
                    break;
                title = trimmed.Substring(keyword.Length + 1);
                break;
            }

            if (title.Length == 0)
                title = filename;

            return title;
        }

        /// <summary>
        /// Builds the text shown for one part: its formula from textDescription, then a Notes
        /// section only when interpretation is non-empty, then the list's author on the last line.
        /// </summary>
        public string interpretationBodyForPart(TArabicPartDefinition partDef)
        {
            if (partDef.interpretation.Length > 0)
                return $"Formula:\n{partDef.textDescription()}\n\nNotes:\n{partDef.interpretation}\n\n{author}";
            return $"Formula:\n{partDef.textDescription()}\n\n{author}";
        }
    }
}
