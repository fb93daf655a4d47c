/*
 * Holds the application's persisted preferences and the rules that keep them in range. The shared
 * getter builds one process-wide instance on first read: it loads it through
 * AppSettings.LoadOrDefault, runs NormalizeAfterLoad to reset out-of-range or empty values, and
 * writes it back when no preferences file existed or something was reset. Several setters act at
 * once. The chart-file and home-place setters write to disk, but only when their instance is the
 * cached shared one. The aspect and monochrome setters push colour modes into static state on
 * Aspects.Aspects and Colors.TColorsGenericSet. Static helpers derive chart background and
 * foreground colours from the shared instance. All disk writes go through SaveSync under one
 * static lock, either directly or after a debounce timer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Dynamic;
using RalreVia.Common.Planets;

namespace RalreVia.Common.Settings;

/// <summary>
/// Default values used by a number of pieces of the APP, persisted as JSON.
/// </summary>
public class AppDefaults
{
    /// <summary>
    /// Cache behind shared. It stays null until the first read of shared and is cleared by
    /// ResetForTesting. Setters that persist compare themselves against it to learn whether they
    /// belong to the loaded instance.
    /// </summary>
    private static AppDefaults? _shared;

    /// <summary>
    /// Process-wide defaults instance. Lazy-loaded on first access from
    /// <see cref="SettingsPaths.PreferencesFile"/>.
    /// </summary>
    public static AppDefaults shared
    {
        get
        {
            // Once loaded, later reads return the same object without touching the disk again.
            if (_shared is not null) return _shared;
            // This is checked before loading so that a first run, where no preferences file exists
            // yet, still writes the defaults out below.
            bool existed = File.Exists(SettingsPaths.PreferencesFile);
            // _shared is assigned only after LoadOrDefault returns. Any setter run while the
            // instance is being built therefore sees _shared as null and does not save.
            _shared = AppSettings.LoadOrDefault<AppDefaults>(SettingsPaths.PreferencesFile);
            // Normalize ranges; if anything was clamped, persist.
            bool wasDirty = _shared.NormalizeAfterLoad();
            // Writes only when the file was missing or NormalizeAfterLoad changed a value, so the
            // disk matches memory afterwards. An unchanged, valid file is not rewritten.
            if (!existed || wasDirty) _shared.SaveSync();
            return _shared;
        }
    }

    /// <summary>
    /// Test affordance: forget the cached shared instance so the next
    /// <c>AppDefaults.shared</c> access re-reads from disk.
    /// </summary>
    public static void ResetForTesting() => _shared = null;

    /// <summary>
    /// NormalizeAfterLoad lowers any stored Version above this back to it. Lower values are kept as
    /// read, and no data migration is done here.
    /// </summary>
    public const int kCurrentSchemaVersion = 1;

    public int Version { get; set; } = kCurrentSchemaVersion;

    public WheelWizardState? wheelWizardState { get; set; }

    // ---------------------------------------------------------------- window geometries
    public double mainWindowWidth { get; set; } = 1024;
    /// <summary>
    /// None of the window width/height pairs are range-checked on load. A stored zero or negative
    /// size comes back exactly as stored.
    /// </summary>
    public double mainWindowHeight { get; set; } = 768;
    public double interpsWindowWidth { get; set; } = 760;
    public double interpsWindowHeight { get; set; } = 520;
    public double astroMapWindowWidth { get; set; } = 980;
    public double astroMapWindowHeight { get; set; } = 620;
    public double chartOpenWindowWidth { get; set; } = 1000;
    public double chartOpenWindowHeight { get; set; } = 750;
    public double dynamicWindowWidth { get; set; } = 760;
    public double dynamicWindowHeight { get; set; } = 620;
    public double gEphemWindowWidth { get; set; } = 800;
    public double gEphemWindowHeight { get; set; } = 640;
    public double tEphemWindowWidth { get; set; } = 486;
    public double tEphemWindowHeight { get; set; } = 472;
    public double reportsWindowWidth { get; set; } = 530;
    public double reportsWindowHeight { get; set; } = 530;
    public double wheelEditorWindowWidth { get; set; } = 900;
    public double wheelEditorWindowHeight { get; set; } = 640;
    public double interpsEditorWindowWidth { get; set; } = 800;
    public double interpsEditorWindowHeight { get; set; } = 500;
    public double chartsFoundWindowWidth { get; set; } = 800;
    public double chartsFoundWindowHeight { get; set; } = 360;
    public double pagesWindowWidth { get; set; } = 1120;
    public double pagesWindowHeight { get; set; } = 760;
    public double sheetsManagerWindowWidth { get; set; } = 620;
    public double sheetsManagerWindowHeight { get; set; } = 360;
    public double chartEditWindowWidth { get; set; } = 652;
    public double chartEditWindowHeight { get; set; } = 440;

    // ---------------------------------------------------------------- prefs UI state
    public string prefsSelectedTab { get; set; } = "home";

    // ---------------------------------------------------------------- chart open / search UI state
    public bool chartOpenReverseNames { get; set; } = true;
    /// <summary>
    /// The sort-order, search-tag and search-type values in this group are not checked by
    /// NormalizeAfterLoad and are kept as stored.
    /// </summary>
    public int chartOpenSortOrder { get; set; } = 1;
    public bool chartOpenReverseOrder { get; set; }
    public int foundSortOrder { get; set; } = 1;
    public bool foundReverseOrder { get; set; }
    public string chartSearchName { get; set; } = "";
    public string chartSearchPlace { get; set; } = "";
    public string chartSearchComments { get; set; } = "";
    public string chartSearchFromDate { get; set; } = "";
    public string chartSearchToDate { get; set; } = "";
    public string chartSearchFromLat { get; set; } = "";
    public string chartSearchToLat { get; set; } = "";
    public string chartSearchFromLon { get; set; } = "";
    public string chartSearchToLon { get; set; } = "";
    public int chartSearchSignTag { get; set; } = 1;
    public int chartSearchHouseTag { get; set; } = 1;
    public int chartSearchAspectTag { get; set; } = 1;
    public int chartSearchAspectPoints2Tag { get; set; } = 1;
    public int chartSearchType { get; set; }
    public int chartDetailsSearchCriterionType { get; set; }
    public int chartAstroSearchCriterionType { get; set; }

    // -------- Tester payload: (for automatic reporting of crashes, etc)
    /// <summary>Master switch for the crash-report feedback payload.</summary>
    public bool defSendCrashReports { get; set; } = true;
    public bool defCheckForUpdatesAutomatically { get; set; } = true;
    /// <summary>
    /// Human-readable version of an already-downloaded update. Empty = no staged update.
    /// </summary>
    public string pendingUpdateVersion { get; set; } = "";
    /// <summary>
    /// Build number paired with <see cref="pendingUpdateVersion"/>.
    /// </summary>
    public int pendingUpdateBuild { get; set; } = 0;
    /// <summary>UTC time of the last automatic update check; null = never.</summary>
    public DateTime? lastAutomaticUpdateCheckUtc { get; set; }

    /// <summary>
    /// Dynamic event search sort order.
    /// </summary>
    public TSortOrder dynamicSortOrder { get; set; } = TSortOrder.Sort_Date;
    public bool dynamicSortDescending { get; set; }
    public bool dynamicIncludeSectionBreaks { get; set; } = true;
    /// <summary>
    /// Index of the highlighted job row; values &lt; 0 are reset on load.
    /// </summary>
    public int dynamicSelectedJobIndex { get; set; } = 0;
    /// <summary>
    /// 0 = full per-match listing, 1 = collapsed listing.
    /// </summary>
    public int dynamicListingMode { get; set; } = 0;
    public bool dynamicTimemapShowDates { get; set; }

    /// <summary>
    /// Plain string default, used as given; it is not validated on load.
    /// </summary>
    public string calendarEventTitleText { get; set; } = "Astro Event";

    /// <summary>
    /// Default event-calendar export options.
    /// </summary>
    public bool calendarIncludeInterps { get; set; } = false;
    public bool calendarIncludeAlarms { get; set; } = false;
    public int calendarAlarmInterval { get; set; } = 0;
    public int calendarAlarmUnits { get; set; }
    public int calendarEventTitleType { get; set; } = 0;

    // ---------------------------------------------------------------- chart info / event popups
    public int chartInfoType { get; set; }
    /// <summary>
    /// NormalizeAfterLoad checks only some popup fields. eventSelectorType must be 0..6,
    /// popupPAspPType and popupHouseType 0..1, and popupLunEclType 0..7, each reset to 0 otherwise.
    /// The remaining popup indices are kept as stored.
    /// </summary>
    public int eventSelectorType { get; set; }
    public int popupAspectP1 { get; set; }
    public int popupAspectAsp { get; set; }
    public int popupAspectP2 { get; set; }
    public int popupPAspPType { get; set; }
    public int popupStationP1 { get; set; }
    public int popupSignP1 { get; set; }
    public int popupSignCusp { get; set; }
    public int popupPositionP1 { get; set; }
    public int popupHouseP1 { get; set; }
    public int popupHouseCusp { get; set; }
    public int popupHouseType { get; set; }
    public int popupReturnP1 { get; set; }
    public int popupLunEclType { get; set; }
    /// <summary>
    /// On load, NaN or infinity is reset to 0. Any finite value, however large or negative, is
    /// kept.
    /// </summary>
    public double positionToFind { get; set; }

    /// <summary>
    /// Default ephemeris page options.
    /// </summary>
    public bool defEphemShowRadixPositions { get; set; } = true;
    public bool defEphemShowRadixAspects { get; set; } = true;
    public bool defEphemShowLunations { get; set; } = false;
    public bool defEphemUseUT { get; set; }

    // ---------------------------------------------------------------- eclipses
    public int eclipseTypeOption { get; set; }
    /// <summary>
    /// A start and end of both 0 means no saved range and is left alone. Otherwise both are clamped
    /// into TEclipses.yearMin..yearMax and the end is raised to the start if it falls below it.
    /// eclipseTypeOption must be 0..6 and eclipsesSortOrder 0..5.
    /// </summary>
    public int eclipseYearStart { get; set; }
    public int eclipseYearEnd { get; set; }
    public bool useMaxEclipseTime { get; set; }
    public int eclipsesSortOrder { get; set; }
    public bool eclipsesReverseOrder { get; set; }

    public bool lifetimearcsShowMonthOnly { get; set; } = true;
    public bool lifetimearcsShowLessDetailPrenatal { get; set; } = true;

    // ---------------------------------------------------------------- astro map
    public int astroMapType { get; set; } = 1;
    /// <summary>
    /// On load, astroMapType outside 0..1 and astroMapAnnotationType outside 0..2 are both reset to
    /// 1, matching their initializers, not to 0.
    /// </summary>
    public int astroMapAnnotationType { get; set; } = 1;
    public int astroMapLineSystem { get; set; }
    public int astroMapZodiacType { get; set; }
    public bool astroMapPreferOfflineMaps { get; set; }
    public double astroMapGeodeticStartPoint { get; set; }
    public bool astroMapGeodeticReversed { get; set; }
    public double astroMapMruGeodeticOffset { get; set; }
    public bool astroMapShowMcLines { get; set; } = true;
    public bool astroMapShowIcLines { get; set; } = true;
    public bool astroMapShowAscLines { get; set; } = true;
    public bool astroMapShowDscLines { get; set; } = true;
    public bool astroMapShowChartLines { get; set; } = true;
    public bool astroMapShowLocalDirectionsLines { get; set; }
    public bool astroMapShowEquatorLines { get; set; }
    public bool astroMapShowTropicsLines { get; set; }
    public bool astroMapShowEclipticLines { get; set; }
    public bool astroMapShowSignsCulminatingLines { get; set; }
    public bool astroMapShowSignsRisingLines { get; set; }
    public bool astroMapShowParanRiseSetToRiseSetLines { get; set; }
    public bool astroMapShowParanRiseSetToMcIcLines { get; set; }
    public bool astroMapShowAspectLines { get; set; }
    public bool astroMapShowMidpointLines { get; set; }
    public bool astroMapShowEclipseLines { get; set; }
    public bool astroMapParanRSRSOnly { get; set; }
    public bool astroMapParanRSCAOnly { get; set; }
    public bool astroMapParanToPointOnly { get; set; }
    public long astroMapParansToPointSortIndex { get; set; }
    /// <summary>
    /// Valid range is 0..90 degrees. A stored value outside it is replaced by 60 on load.
    /// </summary>
    public double astroMapParanLimitOfLatitude { get; set; } = 60d;
    /// <summary>
    /// A null or empty list read from disk is replaced by a new list holding only 1, so readers can
    /// count on at least one id.
    /// </summary>
    public List<int> astroMapAspectIds { get; set; } = new() { 1 };
    /// <summary>
    /// Must be 0..3 after load, otherwise reset to 0.
    /// </summary>
    public int astroMapLineSettingsTabIndex { get; set; }
    public double astroMapSelectedEclipseJD { get; set; }
    public int astroMapEclipsePathTypeOption { get; set; }
    public int astroMapEclipsePathSortOrder { get; set; }
    public bool astroMapEclipsePathReverseOrder { get; set; }

    public RalreVia.Common.Dignities.RulershipType defaultRulershipType { get; set; }

    /// <summary>
    /// Active firdaria sequence.
    /// </summary>
    public RalreVia.Common.ChartCalcs.FirdariaType firdariaType { get; set; }
    public double dialPointerPos { get; set; } = 0d;

    // ---------------------------------------------------------------- chart colours & backgrounds
    public bool defApplyChartTypeColors { get; set; } = true;

    /// <summary>
    /// Background colours keyed by chart type.
    /// </summary>
    [JsonIgnore]
    public int[] defChartTypeColors { get; set; } = {
        15727359, 16252919, 16775159, 16250879, 15727359, 15727359, 15727359,
    };

    /// <summary>
    /// Reads the shared instance, so the first call can trigger the preferences load. With the
    /// monochrome override on, the result is always white 0xFFFFFF. A null chart wrapper or null
    /// inner chart yields entry 0.
    /// </summary>
    public static int backgroundColorForChartType(CalculatedChart? cht)
    {
        if (shared.monochromeOverrideIsOn) return 0xFFFFFF;
        // cht?.chart == null is true both when cht itself is null and when its chart is null.
        if (cht?.chart == null) return shared.defChartTypeColors[0];
        // The chart type's numeric value selects the table entry. defChartTypeColors is marked
        // JsonIgnore, so System.Text.Json serialization skips it and the table comes from its
        // initializer.
        int index = (int)cht.chart.getChartTypeMethod();
        // Any type value outside the table falls back to entry 0 instead of throwing.
        if (index < 0 || index >= shared.defChartTypeColors.Length) index = 0;
        return shared.defChartTypeColors[index];
    }

    /// <summary>
    /// Black (0) under the monochrome override. Otherwise the chart's background colour is passed
    /// through darkenedLongInt at ratio 0.5.
    /// </summary>
    public static int foregroundColorForChartType(CalculatedChart? cht)
    {
        if (shared.monochromeOverrideIsOn) return 0;
        return darkenedLongInt(backgroundColorForChartType(cht), 0.5);
    }

    /// <summary>
    /// Returns a darker, more saturated variant of a 0x00BBGGRR colour. Greys are
    /// simply scaled by <paramref name="darkenRatio"/>.
    /// </summary>
    public static int darkenedLongInt(int longInt, double darkenRatio)
    {
        // Unpacks the 0x00BBGGRR layout: red is the low byte and blue is bits 16..23.
        byte red = (byte)(longInt & 0xFF);
        byte green = (byte)((longInt >> 8) & 0xFF);
        byte blue = (byte)((longInt >> 16) & 0xFF);
        // Equal channels have no hue, so they skip the HSV path. Example: 0x808080 at ratio 0.5
        // gives grey 64, returned as 0x404040.
        if (red == green && green == blue)
        {
            // The clamp keeps ratios above 1 from overflowing the byte. For example, 200 at ratio
            // 2 gives 255, not a wrapped value.
            byte grey = (byte)Math.Round(Math.Clamp(red * darkenRatio, 0d, 255d));
            return grey << 16 | grey << 8 | grey;
        }

        // Converts the channels to 0..1 and derives HSV saturation (delta/max) and hue in degrees.
        // Only the hue and saturation are used later; the input brightness is discarded.
        double r = red / 255d;
        double g = green / 255d;
        double b = blue / 255d;
        double max = Math.Max(r, Math.Max(g, b));
        double min = Math.Min(r, Math.Min(g, b));
        double delta = max - min;
        double saturation = max == 0d ? 0d : delta / max;
        double hue = 0d;
        if (delta > 0d)
        {
            if (max == r) hue = (g - b) / delta % 6d;
            else if (max == g) hue = (b - r) / delta + 2d;
            else hue = (r - g) / delta + 4d;
            hue *= 60d;
            if (hue < 0d) hue += 360d;
        }

        // Output brightness is set to darkenRatio itself, whatever the input's brightness was.
        double value = darkenRatio;
        // Chroma uses (1 − saturation). A pale input, with low saturation, therefore comes out
        // strongly saturated, and a vivid input comes out greyer. Example: R255 G204 B204 gives
        // saturation 0.2 and hue 0. At ratio 0.5, chroma is 0.4 and offset is 0.1.
        double chroma = value * (1d - saturation);
        // Standard HSV second-largest component. At hue 0 the factor is 1 − |0 − 1| = 0, so
        // secondary is 0 in the example.
        double secondary = chroma * (1d - Math.Abs(hue / 60d % 2d - 1d));
        double offset = value - chroma;
        double outR, outG, outB;
        // hue is in 0..360, so the floor gives sector 0..5. The default branch covers sector 5,
        // from 300 up to 360 degrees.
        switch ((int)Math.Floor(hue / 60d))
        {
            case 0: outR = chroma; outG = secondary; outB = 0d; break;
            case 1: outR = secondary; outG = chroma; outB = 0d; break;
            case 2: outR = 0d; outG = chroma; outB = secondary; break;
            case 3: outR = 0d; outG = secondary; outB = chroma; break;
            case 4: outR = secondary; outG = 0d; outB = chroma; break;
            default: outR = chroma; outG = 0d; outB = secondary; break;
        }

        // The offset lifts all three channels to the brightness floor. In the example, red is
        // (0.4+0.1)·255 = 127.5, which rounds to 128 under Math.Round's round-half-to-even. Green
        // and blue are 25.5, which rounds to 26.
        byte newR = (byte)Math.Round(Math.Clamp((outR + offset) * 255d, 0d, 255d));
        byte newG = (byte)Math.Round(Math.Clamp((outG + offset) * 255d, 0d, 255d));
        byte newB = (byte)Math.Round(Math.Clamp((outB + offset) * 255d, 0d, 255d));
        // Repacks in the same 0x00BBGGRR order as the input. The example returns blue 26, green
        // 26, red 128.
        return newB << 16 | newG << 8 | newR;
    }

    // ---------------------------------------------------------------- colour catalog shortcuts
    [JsonIgnore]
    public Colors.TColorsChartPointSets pointColorSets => Colors.ColorCatalog.shared.pointColorSets;
    /// <summary>
    /// These shortcuts read straight through to ColorCatalog.shared each time. They are JsonIgnore,
    /// so they are not stored with the preferences.
    /// </summary>
    [JsonIgnore]
    public Colors.TColorsSignSets signColorSets => Colors.ColorCatalog.shared.signColorSets;
    [JsonIgnore]
    public Colors.TColorsSignFillSets signFillColorSets => Colors.ColorCatalog.shared.signFillColorSets;
    [JsonIgnore]
    public Colors.TColorsAspectSets aspectColorSets => Colors.ColorCatalog.shared.aspectColorSets;
    [JsonIgnore]
    public Colors.TColorsChartPointSet currentPointColors => Colors.ColorCatalog.shared.currentPointColors;
    [JsonIgnore]
    public Colors.TColorsSignSet currentSignColors => Colors.ColorCatalog.shared.currentSignColors;
    [JsonIgnore]
    public Colors.TColorsSignFillSet currentSignFillColors => Colors.ColorCatalog.shared.currentSignFillColors;
    [JsonIgnore]
    public Colors.TColorsAspectSet currentAspectColors => Colors.ColorCatalog.shared.currentAspectColors;

    // ---------------------------------------------------------------- aspect lines / glyphs
    private bool _defShowAspectColors = true;
    /// <summary>
    /// The setter writes the global Aspects.Aspects.aspectColorsMode immediately, without looking
    /// at monochromeOverrideIsOn. ApplyMonochromeColorsMode reads this flag when the override is
    /// switched off.
    /// </summary>
    public bool defShowAspectColors
    {
        get => _defShowAspectColors;
        set
        {
            _defShowAspectColors = value;
            Aspects.Aspects.aspectColorsMode = value
                ? Aspects.AspectColorsMode.AspectColors_FromAspectFile
                : Aspects.AspectColorsMode.AspectColors_AllBlack;
        }
    }

    public AspectHighlightingOptionFlags defAspectHighlightingFlags { get; set; }

    /// <summary>
    /// Named appearance preset (light, dark, automatic).
    /// </summary>
    public AppearanceMode defAppearanceMode { get; set; }

    public bool defShadowedGlyphs { get; set; }
    public bool defWheelWholeSignsAnchorOnAsc { get; set; }

    // ---------------------------------------------------------------- date order
    private bool? _dateOrderMonthFirst;
    /// <summary>
    /// Whether dates are shown month before day. Unless set explicitly, this
    /// follows the current culture's long date pattern.
    /// </summary>
    [JsonIgnore]
    public bool dateOrderMonthFirst
    {
        // While no value has been set, every read re-derives the answer from the current culture,
        // so a culture change shows up immediately. The property is JsonIgnore, so an explicit
        // choice lasts only for the session.
        get => _dateOrderMonthFirst ?? DateOrderMonthFirstFromCulture();
        set => _dateOrderMonthFirst = value;
    }

    /// <summary>
    /// Scans the long date pattern left to right and lets the first month token, year token or
    /// day-number token decide. For a pattern like "dddd, MMMM d, yyyy", the weekday run is skipped
    /// and M is met first, giving true. For "dddd, d MMMM yyyy", the single d gives false.
    /// </summary>
    private static bool DateOrderMonthFirstFromCulture()
    {
        string pattern = CultureInfo.CurrentCulture.DateTimeFormat.LongDatePattern;
        int i = 0;
        while (i < pattern.Length)
        {
            char ch = pattern[i];
            // Steps past the opening quote, runs to the closing one, then steps past it. An
            // unterminated quote consumes the rest of the pattern, and the method falls through to
            // false.
            if (ch == '\'')
            {
                // Skip quoted literal text.
                i++;
                while (i < pattern.Length && pattern[i] != '\'') i++;
                i++;
            }
            else if (ch == 'M')
            {
                return true;
            }
            else if (ch == 'y')
            {
                // A year before any month or day, as in "yyyy MMMM d", is treated as
                // day-before-month order and gives false.
                return false;
            }
            else if (ch == 'd')
            {
                // Counts the whole run of d characters. Only runs of one or two decide the answer;
                // longer runs are skipped as a block.
                int run = 0;
                while (i + run < pattern.Length && pattern[i + run] == 'd') run++;
                // "ddd"/"dddd" is the weekday name, not the day number.
                if (run <= 2) return false;
                i += run;
            }
            else
            {
                i++;
            }
        }
        // A pattern with no M, no y and no day-number run defaults to day-first.
        return false;
    }

    /// <summary>
    /// Monochrome view toggle; display only, not the main app theme.
    /// </summary>
    private bool _displayWithMonochrome;
    /// <summary>
    /// monochromeOverrideIsOn is not persisted, so this persisted flag carries the choice between
    /// sessions. Assigning it also sets the override, which re-applies the global colour modes.
    /// </summary>
    public bool displayWithMonochrome
    {
        get => _displayWithMonochrome;
        set
        {
            _displayWithMonochrome = value;
            monochromeOverrideIsOn = value;
        }
    }

    /// <summary>
    /// Force all black glyphs for printing only (not the main app theme).
    /// </summary>
    public bool printWithMonochrome { get; set; } = false;

    /// <summary>
    /// Cached OS dark-mode state (not persisted).
    /// </summary>
    [JsonIgnore]
    public bool osIsDarkCached { get; set; } = false;

    /// <summary>
    /// Effective dark UI: explicit Dark, or Automatic when the OS theme is dark.
    /// </summary>
    [JsonIgnore]
    public bool defReverseVideo =>
        defAppearanceMode == AppearanceMode.AppearanceMode_Dark
        || (defAppearanceMode == AppearanceMode.AppearanceMode_Automatic && osIsDarkCached);

    /// <summary>
    /// Session-only: true when the display monochrome override is active (all-black colour sets).
    /// </summary>
    private bool _monochromeOverrideIsOn;
    [JsonIgnore]
    public bool monochromeOverrideIsOn
    {
        // The backing field is set before ApplyMonochromeColorsMode runs, because that method
        // reads the property to decide which modes to apply.
        get => _monochromeOverrideIsOn;
        set
        {
            _monochromeOverrideIsOn = value;
            ApplyMonochromeColorsMode();
        }
    }

    /// <summary>
    /// When the override is on, both aspect and general colours switch to all-black. When it is
    /// off, general colours return to file mode, but aspect colours do so only if
    /// defShowAspectColors is true. If it is false, the aspect mode is left as it was.
    /// </summary>
    private void ApplyMonochromeColorsMode()
    {
        if (monochromeOverrideIsOn)
        {
            Aspects.Aspects.aspectColorsMode = Aspects.AspectColorsMode.AspectColors_AllBlack;
            Colors.TColorsGenericSet.colorsMode = Colors.ColorsMode.Colors_AllBlack;
        }
        else
        {
            if (defShowAspectColors)
                Aspects.Aspects.aspectColorsMode = Aspects.AspectColorsMode.AspectColors_FromAspectFile;
            Colors.TColorsGenericSet.colorsMode = Colors.ColorsMode.Colors_FromFile;
        }
    }

    // ---------------------------------------------------------------- font file references
    public AstroSymbolsType defAstroSymbolsFontType { get; set; }
    /// <summary>
    /// Derived and JsonIgnore. The default AstroSymbolsType selects RalreVia.ttf, and any other
    /// value selects RalreVia2.ttf.
    /// </summary>
    [JsonIgnore]
    public string defAstroSymbolsFontFile =>
        defAstroSymbolsFontType == default(AstroSymbolsType)
            ? "RalreVia.ttf"
            : "RalreVia2.ttf";

    // ---------------------------------------------------------------- wheel + dial style file selection
    public string defWheelStyleUni { get; set; } = "RalreVia.wh1";
    public string defWheelStyleBi { get; set; } = "RalreVia.wh2";
    public string defWheelStyleTri { get; set; } = "RalreVia.wh3";
    /// <summary>
    /// settingsAsText reports the uni, bi and tri wheel styles but not this quad style.
    /// </summary>
    public string defWheelStyleQuad { get; set; } = "RalreVia.wh4";

    public string defDialStyleUni { get; set; } = "RalreVia.di1";
    public string defDialStyleBi { get; set; } = "RalreVia.di2";
    public string defDialStyleTri { get; set; } = "RalreVia.di3";
    public string defDialStyleQuad { get; set; } = "RalreVia.di4";

    /// <summary>
    /// settingsAsText resolves this name through Aspects.shared.aspectSetForFilename. If no set
    /// matches, the orb section of that report is omitted.
    /// </summary>
    public string defAspectFile { get; set; } = "Standard.asp";

    public double defWheelTintSchemeHue240 { get; set; } = 30d;
    public double defWheelTintSchemeIntensity { get; set; } = 1d;

    /// <summary>
    /// Dial parameters — modulus (degrees) and max orb.
    /// </summary>
    public double defDialModulus { get; set; } = 90d;
    public double defDialMaxOrb { get; set; } = 1d;

    public bool defShowAspectLines { get; set; } = true;
    public bool defShowAspectGlyphs { get; set; } = true;
    public bool defUseProportionalHouses { get; set; } = true;
    public bool defUseExpandingHouses { get; set; } = true;
    public bool defIncludeNatalAspectsWithNoInterps { get; set; } = true;
    public bool defIncludeSynAspectsWithNoInterps { get; set; } = true;

    public bool planetBarVisible { get; set; }

    public bool defWheelCuspLinesUseAngularColor { get; set; } = true;

    public int sunSignSingleWheelOffsetIndex { get; set; }

    // ---------------------------------------------------------------- hardware UI settings
    public int bodiesListSelectedIndex { get; set; } = 0;
    public StepSingleNatal stepSingleNatal { get; set; }

    public bool Stars_Paran_Rise { get; set; } = true;
    public bool Stars_Paran_Culm { get; set; } = true;
    public bool Stars_Paran_Set { get; set; } = true;
    public bool Stars_Paran_ACulm { get; set; } = false;

    // ---------------------------------------------------------------- star list files (ephemeris stars)
    public string defStarListFileForAspects { get; set; } = DefaultStarListFileForAspects;
    /// <summary>
    /// The constants below serve both as the initializers and as the replacements
    /// NormalizeAfterLoad uses when a stored name is null, empty or whitespace.
    /// </summary>
    public string defStarListFileForParans { get; set; } = DefaultStarListFileForParans;
    /// <summary>
    /// Maximum orb for parans to a chart point (degrees).
    /// </summary>
    public float defStarParanMaxOrbDegs { get; set; } = 3.0f;
    public const string DefaultStarListFileForAspects = "sefstars_ecliptic.txt";
    public const string DefaultStarListFileForParans = "sefstars_bright.txt";

    // ---------------------------------------------------------------- parts list (Arabic 'Lot') file
    public const string DefaultPartsListFile = "aglots_AlBiruniHoulding.txt";
    /// <summary>
    /// Blank names are reset on load in the same way as the star lists. partsListSortType must be
    /// 0..4, otherwise it is reset to 0.
    /// </summary>
    public string defPartsListFile { get; set; } = DefaultPartsListFile;
    public int partsListSortType { get; set; } = 0;
    public bool setPartLatsToZero { get; set; }

    // ---------------------------------------------------------------- default times for step update
    public StepUnit defStepUnit { get; set; } = StepUnit.StepUnit_Day;
    public int defStepNumber { get; set; } = 1;

    // ---------------------------------------------------------------- additional bodies list
    public bool extraBodyListIncludeDisplayedPoints { get; set; } = false;
    public bool starListIncludeDisplayedPoints { get; set; } = false;
    /// <summary>
    /// One flag per node/apside type. The list's length and contents are not checked on load.
    /// </summary>
    public List<bool> nodeApsideTypesEnabled { get; set; } = new() { true, true, true, true };

    // ---------------------------------------------------------------- chart search filters
    public int chartSearchSpeedTag { get; set; }
    public int chartSearchSignPointsTag { get; set; }
    public int chartSearchHousePointsTag { get; set; }
    public int chartSearchAspectPoints1Tag { get; set; }
    public int chartSearchSpeedPointsTag { get; set; } = 0;

    /// <summary>
    /// Must be 0..2 after load, otherwise reset to 0. chartInfoType follows the same range.
    /// </summary>
    public int pageType { get; set; } = 0;
    public int searchesMaxCount { get; set; }
    public int placesMaxCount { get; set; }
    public int printPaperSizeTag { get; set; }

    /// <summary>
    /// Chart types covered by the chart search.
    /// </summary>
    public List<int> chartSearchChartTypes { get; set; }

    // ---------------------------------------------------------------- default save filename (when user saves a fresh unsaved chart)
    public string defSaveFilename { get; set; } = "";
    public string defAppDocumentsPath { get; set; } = "";

    // ---------------------------------------------------------------- preferred chart file
    private string _defChartFilePath = "";
    /// <summary>
    /// Folder path of the preferred chart file.
    /// </summary>
    public string defChartFilePath
    {
        // These three chart-recall setters normalize the incoming value first and return early
        // when it is unchanged. That way, re-assigning the same value causes no disk write.
        get => _defChartFilePath;
        set
        {
            // A null assignment is stored as the empty string, so readers never see null here.
            string clean = value ?? "";
            // The comparison is ordinal, so a change only in letter case still counts as a change
            // and is saved.
            if (string.Equals(_defChartFilePath, clean, StringComparison.Ordinal)) return;
            _defChartFilePath = clean;
            SaveChartFileRecallDefaultIfLoaded();
        }
    }

    private string _defChartFileName = "Samples.SFcht";
    /// <summary>
    /// Name of the preferred chart file; blank values fall back to <c>Samples.SFcht</c>.
    /// </summary>
    public string defChartFileName
    {
        get => _defChartFileName;
        set
        {
            // Whitespace-only or null names fall back to Samples.SFcht, the same value as the
            // initializer.
            string clean = string.IsNullOrWhiteSpace(value) ? "Samples.SFcht" : value;
            if (string.Equals(_defChartFileName, clean, StringComparison.Ordinal)) return;
            _defChartFileName = clean;
            SaveChartFileRecallDefaultIfLoaded();
        }
    }

    private int _defChartIndexInFile;
    /// <summary>
    /// 0-based index of the selected chart within that file.
    /// </summary>
    public int defChartIndexInFile
    {
        get => _defChartIndexInFile;
        set
        {
            // Negative indices clamp to 0. Setting -3 when the stored index is already 0 is
            // therefore a no-op with no save.
            int clean = Math.Max(0, value);
            if (_defChartIndexInFile == clean) return;
            _defChartIndexInFile = clean;
            SaveChartFileRecallDefaultIfLoaded();
        }
    }

    /// <summary>
    /// The atlas flags are JsonIgnore, so each session starts from the initializers shown here.
    /// </summary>
    [JsonIgnore]
    public bool hasAWAtlas { get; set; } = false;

    [JsonIgnore]
    public bool hasACSAtlas { get; set; } = true;

    public string alternativeSEPath { get; set; } = "";

    public int selectedNumCharts { get; set; } = 1;

    public int selChartsMaxCount { get; set; }

    /// <summary>Cap for MRU rows stored in the Chart Files sheets manager.</summary>
    public int mruChartFilesMaxCount { get; set; }

    public bool haveReinstalledBundleCharts { get; set; } = false;

    // ---------------------------------------------------------------- home place
    private ETPlace _defPlaceHome = new ETPlace("Melbourne", "Australia", -144.96667f, -37.81667f);

    /// <summary>
    /// Default home place; reads return a copy, writes are persisted when this is the shared instance.
    /// </summary>
    public ETPlace defPlaceHome
    {
        // Reads hand out Clone(), so changing the returned place does not alter the stored one.
        get => _defPlaceHome.Clone();
        set
        {
            _defPlaceHome = value;
            // RecomputeIsNullPlace runs on the stored value before any save, so the persisted
            // place carries a recomputed null-place state.
            _defPlaceHome.RecomputeIsNullPlace();
            // Same rule as the chart-recall setters: only the loaded shared instance writes to
            // disk.
            if (ReferenceEquals(_shared, this)) SaveSync();
        }
    }

    // ---------------------------------------------------------------- calculation options
    public TPlanetOptions defPlanetOptions { get; set; } = CreateDefaultPlanetOptions();

    public TStationCalcOptions defStationCalcOptions { get; set; } = TStationCalcOptions.CreateDefault();

    /// <summary>
    /// Builds a new options value on every call. It serves as the property initializer and as the
    /// source of per-field replacements in NormalizeAfterLoad.
    /// </summary>
    private static TPlanetOptions CreateDefaultPlanetOptions() => new()
    {
        Coords = ChartCoords.coordsGeocentric,
        Zodiac = TZodiacType.zodTropical,
        UserSVP1900 = 0.0,
        HSystem = THouseSystem.PlacidusHouses,
        HEqualCuspOffset = 0,
        UseTrueNode = true,
        UseVulcWeston = true,
        OldPartFortune = false,
        parallaxMoon = false,
        UseTrueBlackMoon = true,
        MCAlwaysAbove = true,
        applyDefaultZodiacOnOpen = false,
        applyDefaultHousesOnOpen = false,
        progAnglesType = ProgAngType.ProgAng_SALong,
        progDayType = ProgDayType.ProgDay_Q2,
        compositeAnchorType = CompositeHousesAnchorType.CompositeHousesAnchor_Auto,
    };

    /// <summary>
    /// Repairs a freshly loaded instance in place and returns true when anything was reset, which
    /// makes the shared getter save. The checks are independent, so one bad field is fixed without
    /// disturbing the others.
    /// </summary>
    private bool NormalizeAfterLoad()
    {
        bool dirty = false;
        TPlanetOptions defaults = CreateDefaultPlanetOptions();
        // Options whose fields are all zero or false, with the composite anchor at Auto, are
        // treated as never written and replaced wholesale by the defaults.
        if (LooksLikeEmptySerializedPlanetOptions(defPlanetOptions))
        {
            defPlanetOptions = defaults;
            dirty = true;
        }
        else
        {
            var po = defPlanetOptions;
            // Each enum field is checked against a fixed numeric range. A field outside it takes
            // only that field's value from the defaults.
            if (po.Coords != ChartCoords.coordsGeocentric && po.Coords != ChartCoords.coordsHeliocentric)
            { po.Coords = defaults.Coords; dirty = true; }
            if ((int)po.Zodiac < 0 || (int)po.Zodiac > 9)
            { po.Zodiac = defaults.Zodiac; dirty = true; }
            if ((int)po.HSystem < 1 || (int)po.HSystem > 30)
            { po.HSystem = defaults.HSystem; dirty = true; }
            if ((int)po.progAnglesType < 0 || (int)po.progAnglesType > 4)
            { po.progAnglesType = defaults.progAnglesType; dirty = true; }
            if ((int)po.progDayType < 0 || (int)po.progDayType > 1)
            { po.progDayType = defaults.progDayType; dirty = true; }
            if ((int)po.compositeAnchorType < 0 || (int)po.compositeAnchorType > 2)
            { po.compositeAnchorType = defaults.compositeAnchorType; dirty = true; }

            // These three are forced whenever any one differs: Vulcan/Weston and MC-always-above
            // on, equal-cusp offset 0. A stored file cannot change them.
            if (!po.UseVulcWeston || !po.MCAlwaysAbove || po.HEqualCuspOffset != 0)
            {
                po.UseVulcWeston = true;
                po.MCAlwaysAbove = true;
                po.HEqualCuspOffset = 0;
                dirty = true;
            }
            // dirty is still false here unless an options field changed, so po is written back
            // only when a correction was made.
            if (dirty) defPlanetOptions = po;
        }

        // The all-zero station options test works like the planet-options one and replaces the
        // whole value with TStationCalcOptions.CreateDefault().
        if (LooksLikeEmptySerializedStationOptions(defStationCalcOptions))
        {
            defStationCalcOptions = Planets.TStationCalcOptions.CreateDefault();
            dirty = true;
        }

        // Firdaria sequence
        if ((int)firdariaType is < 0 or > 1)
        {
            // firdariaType values other than 0 or 1 fall back to the normal sequence.
            firdariaType = FirdariaType.FirdariaType_Normal;
            dirty = true;
        }

        // Schema version
        if (Version > kCurrentSchemaVersion)
        {
            // A file written with a newer schema number is relabelled to the current one. Its
            // other fields are still read as they are.
            Version = kCurrentSchemaVersion;
            dirty = true;
        }

        // Uses Enum.IsDefined rather than a numeric range, so any defined TSortOrder member is
        // accepted, even if the members are not contiguous.
        if (!Enum.IsDefined(typeof(TSortOrder), dynamicSortOrder))
        { dynamicSortOrder = TSortOrder.Sort_Date; dirty = true; }
        if (dynamicSelectedJobIndex < 0)
        { dynamicSelectedJobIndex = 0; dirty = true; }
        if (dynamicListingMode is < 0 or > 1)
        { dynamicListingMode = 0; dirty = true; }
        if (chartInfoType is < 0 or > 2)
        { chartInfoType = 0; dirty = true; }
        if (pageType is < 0 or > 2)
        { pageType = 0; dirty = true; }

        // Event selector popups.
        if (eventSelectorType is < 0 or > 6)
        { eventSelectorType = 0; dirty = true; }
        if (popupPAspPType is < 0 or > 1)
        { popupPAspPType = 0; dirty = true; }
        if (popupHouseType is < 0 or > 1)
        { popupHouseType = 0; dirty = true; }
        if (popupLunEclType is < 0 or > 7)
        { popupLunEclType = 0; dirty = true; }
        // This check rejects only non-finite values. No range is imposed on finite ones.
        if (double.IsNaN(positionToFind) || double.IsInfinity(positionToFind))
        { positionToFind = 0d; dirty = true; }

        // Eclipse options (popup index + year range).
        if (eclipseTypeOption is < 0 or > 6)
        { eclipseTypeOption = 0; dirty = true; }
        // 0,0 means no saved range; leave it alone.
        if (eclipseYearStart != 0 || eclipseYearEnd != 0)
        {
            // Example: with a stored start of 2000 and end of 1990, both inside the limits,
            // clamping leaves them as they are, and then the end is raised to 2000.
            int clampedStart = Math.Clamp(eclipseYearStart,
                                          Planets.TEclipses.yearMin, Planets.TEclipses.yearMax);
            int clampedEnd = Math.Clamp(eclipseYearEnd,
                                        Planets.TEclipses.yearMin, Planets.TEclipses.yearMax);
            if (clampedEnd < clampedStart)
                clampedEnd = clampedStart;
            // Marks dirty only when clamping or reordering actually changed a stored year.
            if (clampedStart != eclipseYearStart || clampedEnd != eclipseYearEnd)
            {
                eclipseYearStart = clampedStart;
                eclipseYearEnd = clampedEnd;
                dirty = true;
            }
        }
        if (eclipsesSortOrder is < 0 or > 5)
        { eclipsesSortOrder = 0; dirty = true; }

        // Type and annotation are reset to 1, not 0, matching their property initializers.
        if (astroMapType is < 0 or > 1)
        { astroMapType = 1; dirty = true; }
        if (astroMapAnnotationType is < 0 or > 2)
        { astroMapAnnotationType = 1; dirty = true; }

        // Eclipse Paths panel — path-type option and sort order.
        if (astroMapEclipsePathTypeOption is < 0 or > 2)
        { astroMapEclipsePathTypeOption = 0; dirty = true; }
        if (astroMapEclipsePathSortOrder is < 0 or > 5)
        { astroMapEclipsePathSortOrder = 0; dirty = true; }

        // Parans limit of latitude — default 60°, valid 0..90.
        if (astroMapParanLimitOfLatitude < 0 || astroMapParanLimitOfLatitude > 90)
        { astroMapParanLimitOfLatitude = 60.0; dirty = true; }
        // Null and empty are both replaced, so one rule covers a missing JSON value and an
        // explicit empty list.
        if (astroMapAspectIds == null || astroMapAspectIds.Count == 0)
        { astroMapAspectIds = new List<int> { 1 }; dirty = true; }

        if (astroMapLineSettingsTabIndex is < 0 or > 3)
        { astroMapLineSettingsTabIndex = 0; dirty = true; }

        // Parts list sort-type radio.
        if (partsListSortType is < 0 or > 4)
        { partsListSortType = 0; dirty = true; }
        // IsNullOrWhiteSpace also catches null, which a file could supply despite the non-null
        // initializer.
        if (string.IsNullOrWhiteSpace(defStarListFileForAspects))
        {
            defStarListFileForAspects = DefaultStarListFileForAspects;
            dirty = true;
        }
        if (string.IsNullOrWhiteSpace(defStarListFileForParans))
        {
            defStarListFileForParans = DefaultStarListFileForParans;
            dirty = true;
        }
        if (string.IsNullOrWhiteSpace(defPartsListFile))
        {
            defPartsListFile = DefaultPartsListFile;
            dirty = true;
        }

        // true if at least one check above replaced a value.
        return dirty;
    }

    /// <summary>
    /// Setters run while the shared getter is still loading an instance find _shared null, so
    /// deserializing a preferences file does not trigger saves of its own.
    /// </summary>
    private void SaveChartFileRecallDefaultIfLoaded()
    {
        // Only persist when this is the loaded singleton, so fresh instances
        // do not write to disk.
        if (ReferenceEquals(_shared, this)) SaveSync();
    }

    /// <summary>
    /// Heuristic for options that were never written. Every field must sit at zero, false or its
    /// enum default, and the anchor must be Auto. A real configuration that happens to match this
    /// would also be replaced by the defaults.
    /// </summary>
    private static bool LooksLikeEmptySerializedPlanetOptions(TPlanetOptions options) =>
        options.Coords == default &&
        options.Zodiac == default &&
        options.UserSVP1900 == 0.0 &&
        options.HSystem == default &&
        options.HEqualCuspOffset == 0 &&
        options.UseTrueNode == false &&
        options.UseVulcWeston == false &&
        options.OldPartFortune == false &&
        options.parallaxMoon == false &&
        options.UseTrueBlackMoon == false &&
        options.MCAlwaysAbove == false &&
        options.applyDefaultZodiacOnOpen == false &&
        options.applyDefaultHousesOnOpen == false &&
        options.progAnglesType == default &&
        options.progDayType == default &&
        options.compositeAnchorType == CompositeHousesAnchorType.CompositeHousesAnchor_Auto;

    /// <summary>
    /// An all-zero station configuration with stations disabled counts as empty. Any single
    /// non-zero field keeps the stored options.
    /// </summary>
    private static bool LooksLikeEmptySerializedStationOptions(Planets.TStationCalcOptions options) =>
        options.stationsEnabled == false &&
        options.stationMethod == default &&
        options.timeOrbHours == 0 &&
        options.angleOrbDegs == 0.0 &&
        options.minAbsDailyRate == 0.0 &&
        options.proportionOfAvgSpeed == 0.0;

    /// <summary>
    /// Builds a newline-separated plain-text summary of the key settings. Booleans are written as 1
    /// or 0, and numbers use the invariant culture so the decimal separator does not vary by
    /// locale. Chart captions are added only when includeCharts is true and a list is supplied.
    /// Aspect orbs are added only when defAspectFile resolves to a loaded aspect set.
    /// </summary>
    public string settingsAsText(
        bool includeCharts,
        IReadOnlyList<TSF6Chart>? selectedCharts = null)
    {
        var inv = CultureInfo.InvariantCulture;
        String s = "";
        String lb = "\n";
        // Names come from PointTables lookups indexed by the enum's numeric value.
        s += "Zodiac: " + Planets.PointTables.ZodiacNameFor((int)defPlanetOptions.Zodiac) + lb;
        s += string.Format(inv, "SVP: {0:G6}{1}", defPlanetOptions.UserSVP1900, lb);
        s += "Houses: " + Planets.PointTables.HouseSystemName[(int)defPlanetOptions.HSystem] + lb;
        s += $"True Node: {(defPlanetOptions.UseTrueNode ? 1 : 0)}{lb}";
        s += $"Old PoF: {(defPlanetOptions.OldPartFortune ? 1 : 0)}{lb}";
        s += $"Parallax Moon: {(defPlanetOptions.parallaxMoon ? 1 : 0)}{lb}";
        s += $"True Black Moon: {(defPlanetOptions.UseTrueBlackMoon ? 1 : 0)}{lb}";
        s += "Prog Angles: " + RalreVia.Common.Planets.PointTables.ProgAngTypeName[(int)defPlanetOptions.progAnglesType] + lb;
        s += "Prog Day Type: " + RalreVia.Common.Planets.PointTables.ProgDayTypeName[(int)defPlanetOptions.progDayType] + lb;
        // Reads the backing field directly, so building the report does not clone the home place.
        s += string.Format(inv, "Home: {0}, {1} {2:0.0000} {3:0.0000}{4}",
            _defPlaceHome.Placename, _defPlaceHome.Country, _defPlaceHome.Lati, _defPlaceHome.Longi, lb);
        // These three names go through the catalog shortcut properties, so they reflect
        // ColorCatalog.shared at call time.
        s += "Point Colors: " + pointColorSets.nameOfSetDefault + lb;
        s += "Sign Colors: " + signColorSets.nameOfSetDefault + lb;
        s += "Aspect Colors: " + aspectColorSets.nameOfSetDefault + lb;
        s += "UniWheel: " + defWheelStyleUni + lb;
        s += "BiWheel: " + defWheelStyleBi + lb;
        s += "TriWheel: " + defWheelStyleTri + lb;
        s += "Aspects: " + defAspectFile + lb;
        s += $"Prop House: {(defUseProportionalHouses ? 1 : 0)}{lb}";
        s += $"Exp House: {(defUseExpandingHouses ? 1 : 0)}{lb}";
        s += $"Show Aspects: {(defShowAspectLines ? 1 : 0)}{lb}";
        s += $"Show Glyphs: {(defShowAspectGlyphs ? 1 : 0)}{lb}";
        s += $"Show Aspect Colors: {(defShowAspectColors ? 1 : 0)}{lb}";
        s += $"Reverse Video: {(defReverseVideo ? 1 : 0)}{lb}";

        if (includeCharts && selectedCharts is not null)
        {
            for (int i = 0; i < selectedCharts.Count; i++)
            {
                var chart = selectedCharts[i];
                // Null entries are skipped but the numbering follows list position. A null second
                // entry yields Chart 1 then Chart 3.
                if (chart is null) continue;
                var caption = ChartInterps.ChartInterps.CaptionForChartReport(chart);
                s += $"{lb}Chart {i + 1}:{lb}{caption}{lb}";
            }
        }

        TAspectSet? as_ = Aspects.Aspects.shared.aspectSetForFilename(defAspectFile);
        if (as_ is not null)
        {
            AspectOptionsAG ao = as_.aspectOptions;
            s += lb + "Aspect File: " + defAspectFile;
            s += lb + "Aspects Type: " + TAspectSet.aspectSetOptionNames[(int)ao];
            s += lb + "Aspect Orbs (Natal - AppLum/SepLum/AppOth/SepOth): ";
            // Walks the first 26 entries of AspectRecs, so the set must hold at least that many.
            // Records that are switched off produce no line.
            for (int i = 1; i <= 26; i++)
            {
                var rec = as_.AspectRecs[i - 1];
                if (!rec.IsOn) continue;
                // Each line gives the aspect abbreviation and four natal orbs to two decimals. The
                // order is applying-luminary, separating-luminary, applying-other, then
                // separating-other.
                s += string.Format(inv, "{0}{1} {2:0.00}/{3:0.00}/{4:0.00}/{5:0.00}",
                    lb, rec.Abbr,
                    rec.AspectDefn.Orb[TSFAspectDefn.OrbIndex(TAspMotion.AS_Applying, TAspPlanetType.AS_Luminary, TAspChartType.AS_Natal)],
                    rec.AspectDefn.Orb[TSFAspectDefn.OrbIndex(TAspMotion.AS_Separating, TAspPlanetType.AS_Luminary, TAspChartType.AS_Natal)],
                    rec.AspectDefn.Orb[TSFAspectDefn.OrbIndex(TAspMotion.AS_Applying, TAspPlanetType.AS_Other, TAspChartType.AS_Natal)],
                    rec.AspectDefn.Orb[TSFAspectDefn.OrbIndex(TAspMotion.AS_Separating, TAspPlanetType.AS_Other, TAspChartType.AS_Natal)]);
            }
        }

        return s;
    }

    // ---------------------------------------------------------------- Save / Load

    /// <summary>
    /// Cancels any pending debounced save and flushes the current state to disk synchronously.
    /// </summary>
    public void Save()
    {
        // Disposing the pending timer under the lock keeps a queued debounced save from firing
        // after this write.
        lock (_saveLock) { _saveTimer?.Dispose(); _saveTimer = null; }
        SaveSync();
    }

    /// <summary>
    /// The lock is static and shared by every instance. It guards both the timer field and each
    /// write of the preferences file.
    /// </summary>
    private static readonly object _saveLock = new object();
    /// <summary>
    /// There is one timer for the whole process, so a debounced save from any instance replaces
    /// another's pending one.
    /// </summary>
    private static Timer? _saveTimer;

    private void SaveSync()
    {
        // Holding the lock keeps a timer-thread save and a direct save from writing the
        // preferences file at the same time.
        lock (_saveLock) AppSettings.Save(SettingsPaths.PreferencesFile, this);
    }

    /// <summary>
    /// Debounced flush: schedules a save <paramref name="delayMs"/> ms from now,
    /// resetting if another change lands inside the window.
    /// </summary>
    public void SaveDebounced(int delayMs = 250)
    {
        // Each call disposes the previous timer and starts a new one. A burst of changes therefore
        // produces one write, delayMs after the last call. Example: calls at 0 ms and 100 ms with
        // the default 250 give a single save at about 350 ms.
        lock (_saveLock)
        {
            _saveTimer?.Dispose();
            // Timeout.Infinite as the period makes the timer fire once. The callback runs on a
            // thread-pool thread and takes the same lock inside SaveSync.
            _saveTimer = new Timer(_ => SaveSync(), null, delayMs, Timeout.Infinite);
        }
    }
}
