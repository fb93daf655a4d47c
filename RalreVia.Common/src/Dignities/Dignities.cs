/*
 * Holds a list of almuten definitions, day-only and night-only views of that list, and a selected
 * index into the main list. Lists come from a binary .alm file of fixed-size records, from
 * text-based sets, or from a built-in list. Every loader replaces the main list and then rebuilds
 * the day and night views through configureDayNightDefinitionLists. While a binary file loads,
 * summation points that refer to an external Arabic-parts text file are remapped onto parts copied
 * into the definition itself. Two shared instances are created lazily: one loaded from essdig.alm
 * and one left empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalreVia.Common.Planets;

namespace RalreVia.Common.Dignities;

public class Dignities
{
    /// <summary>
    /// Backing field for essDig; it is created and loaded the first time that property is read.
    /// </summary>
    private static Dignities? _essDig;
    private static Dignities? _onTheFly;
    /// <summary>
    /// Only the constructor assigns this, so it is never null once an instance exists.
    /// </summary>
    public Rulerships rulerships { get; private set; }

    public IReadOnlyList<AlmutenDefn> almutenDefinitions => _almutenDefinitions;
    public IReadOnlyList<AlmutenDefn> almutenDefinitionsForDaytimeChart => _almutenDefinitionsForDaytimeChart;
    public IReadOnlyList<AlmutenDefn> almutenDefinitionsForNighttimeChart => _almutenDefinitionsForNighttimeChart;
    /// <summary>
    /// Not validated on set; almutenDefinition returns null for any value outside the main list's
    /// range, so a stale index or -1 yields null rather than an exception.
    /// </summary>
    public int almutenIndex { get; set; }
    /// <summary>
    /// Keeps the last name passed to setAlmutenFile even when no file was found, and is left
    /// unchanged when a predefined list later replaces the definitions.
    /// </summary>
    public string almutenFile { get; private set; } = "";

    public AlmutenDefn? almutenDefinition
    {
        get
        {
            // Example: with 3 definitions, indexes 0 to 2 return an entry, while 3 or -1 return
            // null.
            if (_almutenDefinitions.Count <= 0 || almutenIndex < 0 || almutenIndex >= _almutenDefinitions.Count) return null;
            return _almutenDefinitions[almutenIndex];
        }
    }

    /// <summary>
    /// Main list. The day and night lists hold references to its entries, not copies, so a change
    /// to an entry through one list shows in the others.
    /// </summary>
    private List<AlmutenDefn> _almutenDefinitions = new List<AlmutenDefn>();
    private List<AlmutenDefn> _almutenDefinitionsForDaytimeChart = new List<AlmutenDefn>();
    private List<AlmutenDefn> _almutenDefinitionsForNighttimeChart = new List<AlmutenDefn>();

    public Dignities()
    {
        rulerships = new Rulerships();
    }

    public static Dignities essDig
    {
        get
        {
            if (_essDig != null) return _essDig;
            _essDig = new Dignities();
            // The index is set before loading because setAlmutenFile never changes almutenIndex.
            _essDig.almutenIndex = 0;
            _essDig.setAlmutenFile("essdig.alm");
            return _essDig;
        }
    }

    /// <summary>
    /// Shared instance with no definitions until a caller loads some.
    /// </summary>
    public static Dignities onTheFly => _onTheFly ??= new Dignities();

    /// <summary>
    /// Called at the end of every loader; without it the day and night views would still hold the
    /// previous list's entries.
    /// </summary>
    private void configureDayNightDefinitionLists()
    {
        _almutenDefinitionsForDaytimeChart = new List<AlmutenDefn>();
        _almutenDefinitionsForNighttimeChart = new List<AlmutenDefn>();

        foreach (var item in _almutenDefinitions)
        {
            var diurnalType = item.almutenStruct.DiurnalType;
            // DiurnalType 0 puts a definition in both views and 1 puts it in the daytime view
            // only. Any other value, including 2 or a negative number, puts it in the nighttime
            // view only.
            if (diurnalType == 0)
            {
                _almutenDefinitionsForDaytimeChart.Add(item);
                _almutenDefinitionsForNighttimeChart.Add(item);
            }
            else if (diurnalType == 1)
            {
                _almutenDefinitionsForDaytimeChart.Add(item);
            }
            else
            {
                _almutenDefinitionsForNighttimeChart.Add(item);
            }
        }
    }

    public void setAlmutenFile(string filename)
    {
        almutenFile = filename;
        // The list is cleared before the path check, so a missing file leaves zero definitions
        // rather than the previous ones.
        _almutenDefinitions = new List<AlmutenDefn>();

        string? path = ResolveAlmFilePath(filename);
        if (path == null || !File.Exists(path))
        {
            configureDayNightDefinitionLists();
            return;
        }

        byte[] data = File.ReadAllBytes(path);
        // Records are a fixed 579 bytes, and integer division drops any trailing partial record: a
        // 1200-byte file gives 2 records and ignores the last 42 bytes.
        int count = data.Length / 579;

        for (int i = 0; i < count; i++)
        {
            int offset = i * 579;
            var almutenDefn = AlmutenDefn.FromBytes(new ReadOnlySpan<byte>(data, offset, 579));
            // A non-empty partFile means some summation points index into an external Arabic-parts
            // text file. Those points are rewritten to index into parts copied onto this
            // definition instead.
            if (!string.IsNullOrEmpty(almutenDefn.partFile))
            {
                // Names of the parts copied so far for this definition; a repeated name reuses its
                // earlier slot instead of copying the part again.
                var loadedNamesWithoutPrefix = new List<string>();
                for (int pnt = 0; pnt < 36; pnt++)
                {
                    short s = almutenDefn.almutenStruct.SummationPoints[pnt];
                    // Each point packs a term and a point code as term*1000 + code; for example,
                    // 1305 splits into term 1 and code 305.
                    int term = s / 1000;
                    int pnti = s % 1000;

                    // Codes 300–399 are Arabic-part references with a 1-based part number in the
                    // last two digits, so code 305 means part 5, which is list index 4.
                    if (pnti / 100 == 3)
                    {
                        int index1B = pnti % 100;
                        int index = index1B - 1;

                        // The text file is parsed again for each matching point. A null result or
                        // an index past its parts leaves the point unchanged.
                        var txtpartSet = TArabicPartsSet.FromSFTextFile(almutenDefn.partFile);
                        if (txtpartSet != null && index >= 0 && index < txtpartSet.parts.Count)
                        {
                            var part = txtpartSet.parts[index];
                            int z = loadedNamesWithoutPrefix.IndexOf(part.nameWithoutPrefix);
                            if (z >= 0)
                            {
                                // Part already copied: the point is rewritten to that part's
                                // earlier slot, so with term 1 and z = 0 it becomes 1301.
                                almutenDefn.almutenStruct.SummationPoints[pnt] = (short)(term * 1000 + 300 + z + 1);
                            }
                            else
                            {
                                // First use of this part: it is appended and the point gets the
                                // new part count as its 1-based number. Starting from no parts,
                                // two distinct parts referenced as 305 and 309 end up as 301 and
                                // 302.
                                almutenDefn.arabicPartsSet ??= new TArabicPartsSet();
                                almutenDefn.arabicPartsSet.parts.Add(part);
                                loadedNamesWithoutPrefix.Add(part.nameWithoutPrefix);

                                int z2 = almutenDefn.arabicPartsSet.parts.Count;
                                almutenDefn.almutenStruct.SummationPoints[pnt] = (short)(term * 1000 + 300 + z2);
                            }
                        }
                    }
                }

                // Cleared once the referenced parts have been copied into arabicPartsSet, so the
                // definition no longer names the external file.
                almutenDefn.partFile = string.Empty;
            }
            _almutenDefinitions.Add(almutenDefn);
        }

        configureDayNightDefinitionLists();
    }

    /// <summary>
    /// Returns the first candidate that exists, so a per-user copy in LocalApplicationData, the
    /// folder writeAlmutenFile writes to, takes precedence over the file shipped next to the
    /// application.
    /// </summary>
    private static string? ResolveAlmFilePath(string filename)
    {
        // 1. User-writable AppData location (e.g. where Save writes to)
        var localAppData = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalreVia", "Dignities",
            filename);
        if (System.IO.File.Exists(localAppData)) return localAppData;

        // 2. Bundled with the app
        var bundled = System.IO.Path.Combine(AppContext.BaseDirectory, filename);
        if (System.IO.File.Exists(bundled)) return bundled;

        // 3. Not found — caller should treat as empty list
        return null;
    }

    public void setAlmutenPredefinedListSolarText()
    {
        // A text-based set takes priority. Only when it yields no definitions is the binary
        // ag_solar.alm tried, and if that is also empty the built-in list A is used.
        var without = new AlmutenDefnSet("ag_alms_solar.txt");
        if (without.almutenDefns.Count > 0)
        {
            _almutenDefinitions = without.almutenDefns;
            almutenIndex = 0;
            configureDayNightDefinitionLists();
        }
        else
        {
            // When ag_solar.alm yields entries, almutenIndex keeps its old value; every other
            // branch resets it to 0.
            setAlmutenFile("ag_solar.alm");
            if (_almutenDefinitions.Count == 0) BuildPredefinedListA();
        }
    }

    public void setAlmutenPredefinedListA()
    {
        // Same priority as the solar loader but with no binary fallback: an empty text set goes
        // straight to the built-in list.
        var without = new AlmutenDefnSet("ag_alms_list_a.txt");
        if (without.almutenDefns.Count > 0)
        {
            _almutenDefinitions = without.almutenDefns;
            almutenIndex = 0;
            configureDayNightDefinitionLists();
        }
        else
        {
            BuildPredefinedListA();
        }
    }

    private void BuildPredefinedListA()
    {
        // The local function reads the field at each call, so it appends to the fresh list
        // assigned below rather than to the list that was current when it was declared.
        void add(AlmutenDefn defn) => _almutenDefinitions.Add(defn);

        _almutenDefinitions = new List<AlmutenDefn>();
        almutenIndex = 0;

        // Fourteen definitions follow. Only this first one uses setScoresChartIbnEzra and
        // setCuspOffsetsVariable; all the rest use setScoresStandard without variable cusps.
        add(eg(
            "Chart Almuten",
            "Almuten of Chart (Ibn Ezra)",
            "Your Chart Almuten describes the guides the direction of your life. It is the planet that holds the greatest authority over how your path unfolds. In your chart, this planet acts as an inner compass, showing you the most effective way to respond to life and fulfill your purpose. When you align with its nature, things tend to move with greater coherence and meaning. When you resist it, life can feel misdirected or unnecessarily difficult. In the traditional astrology it is said that this planet reflects your personal 'daemon', a guiding presence that steers you toward your intended path.",
            d => d.setScoresChartIbnEzra(),
            new[] { 22, 3, 1, 26, 105 },
            variableCusps: true));

        add(eg(
            "Almuten Figuris",
            "Almuten of Chart (Figuris)",
            "Your Almuten Figuris describes the guides the direction of your life. It is the planet that holds the greatest authority over how your path unfolds. In your chart, this planet acts as an inner compass, showing you the most effective way to respond to life and fulfill your purpose. When you align with its nature, things tend to move with greater coherence and meaning. When you resist it, life can feel misdirected or unnecessarily difficult. In the traditional astrology it is said that this planet reflects your personal 'daemon', a guiding presence that steers you toward your intended path.",
            d  => d.setScoresStandard(),
            new[] { 22, 3, 1, 26, 105 }));

        // None of the summation arrays in this list has a value whose last three digits fall in
        // 300–399, the range setAlmutenFile treats as Arabic-part references.
        add(eg(
            "Wealth / Substannce",
            "Almuten of Wealth/Substance",
            "The Almuten of Substance and Wealth represents the ruling influence over finances, assets, and material security. It reveals the primary sources of income, attitudes toward wealth, and financial habits. This planet indicates how resources are gained and managed, the stability of earnings, and the overall potential for prosperity and material accumulation.",
            d => d.setScoresStandard(),
            new[] { 202, 1202, 26, 1026 }));

        add(eg(
            "Marriage / Relationships",
            "Almuten of Marriage / Relationships",
            "The Almuten of Marriage and Relationship signifies partnerships, including spouses, business alliances, and contractual bonds. It reflects the qualities, interests, and character of your partners, as well as the dynamics within unions, revealing how you approach commitment, cooperation, shared responsibilities, and the overall tone and purpose of relationships.",
            d => d.setScoresStandard(),
            new[] { 207, 1207, 6, 1 }));

        add(eg(
            "Career / Rank / Authority",
            "Almuten of Career / Rank / Authority",
            "The Almuten of Career, Rank and Authority reveals the dominant influence shaping your life. It symbolizes how authority is expressed, your path to recognition, and professional motivation, indicating strengths, ambitions, and the style through which you gain status, leadership, and worldly achievement.",
            d => d.setScoresStandard(),
            new[] { 23, 210, 1210, 3 }));

        add(eg(
            "Illness / Disease",
            "Almuten of Illness / Disease",
            "The Almuten of Illness and Disease highlights the dominant planetary influence over health and bodily vulnerabilities. It suggests potential areas of weakness, types of ailments that you may be prone to, and overall vitality. This indicator reflects how your body responds to imbalance, revealing patterns in health, susceptibility, and your general strength or fragility of constitution.",
            d => d.setScoresStandard(),
            new[] { 206, 1206, 7, 9 }));

        add(eg(
            "Death",
            "Almuten of Death",
            "The Almuten of Death signifies endings, transitions, and the manner of life's closure. It reflects attitudes toward mortality, potential circumstances surrounding death, and transformative processes. This indicator symbolically points to how you experience changes that are final, emphasizing themes of release, completion, and the deeper meaning of life's inevitable conclusion.",
            d => d.setScoresStandard(),
            new[] { 208, 1208, 7, 9 }));

        add(eg(
            "Friends / Alliances",
            "Almuten of Friends / Alliances",
            "The Almuten of Friends and Alliances depicts social networks, and supportive connections. It reveals how you form bonds, whether through loyalty, protection, or shared purpose. This indicator also reflects the quality of your alliances, the nature of social support, and how cooperation and mutual interests shape your community.",
            d => d.setScoresStandard(),
            new[] { 211, 1211, 8 }));

        add(eg(
            "Enemies",
            "Almuten of Enemies",
            "The Almuten of Enemies reveals the dominant planet connected to adversaries, conflicts, and opposition. It reflects the nature, strength, and tactics of those who may challenge or hinder you. This indicator also suggests how you respond to conflict, offering insight into strategies for overcoming difficulties and reducing the impact of hostile influences.",
            d => d.setScoresStandard(),
            new[] { 212, 1212, 9 }));

        add(eg(
            "Travel / Journeys",
            "Almuten of Travel / Journeys",
            "The Almuten of Travel and Journeys signifies movement, exploration, and experiences far away from home. It reflects the nature and purpose of travel, whether for growth, duty, or discovery. This indicator also reveals how you approach journeys, the opportunities encountered, and the broader impact of travel on your personal development and worldview.",
            d => d.setScoresStandard(),
            new[] { 209, 1209, 8 }));

        add(eg(
            "Children",
            "Almuten of Children",
            "The Almuten of Children represents your offspring including the potential number, nature, and well-being of your children, as well as your approach to nurturing and guiding them. This indicator also speaks to your own experience of children, whether you are joyful, have a strong sense of responsibility, encourage independence etc.",
            d => d.setScoresStandard(),
            new[] { 205, 1205, 8 }));

        add(eg(
            "Family / Roots",
            "Almuten of Family / Roots",
            "The Almuten of Family and Roots signifies heritage, ancestry, and your foundational roots, including ancestral land and inherited property. It reflects the nature of family bonds, upbringing, and emotional grounding. This indicator also reveals how you connect to your lineage, the support or challenges within your home, and the lasting impact of early life experiences.",
            d => d.setScoresStandard(),
            new[] { 204, 1204 }));

        add(eg(
            "Lawsuits / Conflict",
            "Almuten of Lawsuits / Conflict",
            "The Almuten of Lawsuits and Conflict represents disputes, legal matters, and open confrontations. It reflects how you engage with conflict, the likelihood of litigation, and the nature of your opponents in such situations. This indicator also suggests strategies for resolution, revealing whether challenges are met through diplomacy, persistence, or force.",
            d => d.setScoresStandard(),
            new[] { 207, 201, 7 }));

        add(eg(
            "Inheritance / Legacy",
            "Almuten of Inheritance / Legacy",
            "The Almuten of Inheritance and Legacy represents what is passed down through generations, both materially and symbolically. It reflects inheritances, shared resources, and enduring contributions. This indicator reveals how wealth, values, and influence are transmitted, as well as the lasting imprint you leave behind through family, achievements, and legacy.",
            d => d.setScoresStandard(),
            new[] { 208, 1208, 204, 1204 }));

        // Without this call the day and night views would still describe whatever list was loaded
        // before.
        configureDayNightDefinitionLists();
    }

    /// <summary>
    /// Returns false without touching the disk when the list is empty. It also returns false on any
    /// exception from creating the folder, creating the file or writing to it.
    /// </summary>
    public bool writeAlmutenFile(string filename)
    {
        if (_almutenDefinitions.Count == 0) return false;

        try
        {
            var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalreVia", "Dignities");
            System.IO.Directory.CreateDirectory(dir);
            var path = System.IO.Path.Combine(dir, filename);
            // File.Create overwrites any existing file of that name, and the stream is disposed
            // when the method returns.
            using var fs = File.Create(path);

            foreach (var defn in _almutenDefinitions)
            {
                // Definitions are written back to back in list order. setAlmutenFile reads this
                // layout, provided toBytes produces 579-byte records.
                byte[] data = defn.toBytes();
                fs.Write(data, 0, data.Length);
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void copyTraditionalOptionsFrom(TAlmutenDefn alm)
    {
        // Does nothing when almutenIndex does not select a definition.
        if (almutenDefinition == null) return;
        // The value is read into a local, changed and assigned back, which makes the change stick
        // even if almutenStruct is a value type. Only the term and triplicity types are copied.
        var dcs = almutenDefinition.almutenStruct;
        dcs.TermType = alm.TermType;
        dcs.TriplicityType = alm.TriplicityType;
        almutenDefinition.almutenStruct = dcs;
    }

    /// <summary>
    /// Builds one predefined definition in a fixed order: names and description, then the score
    /// preset, then optional variable cusps, then setTripsDoro_TermsEgyp, then the summation
    /// points. Because setTripsDoro_TermsEgyp runs after the preset, its settings take precedence
    /// if the preset also sets those options.
    /// </summary>
    internal static AlmutenDefn eg(string brief, string fullName, string description, Action<AlmutenDefn> scorePreset, int[] summationPoints, bool variableCusps = false)
    {
        var def = new AlmutenDefn();
        def.brief = brief;
        def.fullName = fullName;
        def.description = description;

        scorePreset.Invoke(def);

        if (variableCusps) def.setCuspOffsetsVariable();

        def.setTripsDoro_TermsEgyp();
        def.setSummationPoints(summationPoints);

        return def;
    }
}
