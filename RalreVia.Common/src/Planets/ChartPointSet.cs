/*
 * Keeps named lists of chart point definitions and per-chart-method default point lists, and
 * persists them all through one settings store. TChartPointSets builds its state in the
 * constructor through setup(). That step reads the displayed and aspected sets and a defaults set
 * from the cached PointSetsStore, falls back to built-in sets or per-point default tables, and
 * then loads the three follow-default flags. Each public setter writes the whole state back
 * through save(), which also replaces the static store cache, and then raises the matching change
 * event. PointSetDto converts between in-memory sets and the stored form, and sorts sets into the
 * default point order when loading them.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalreVia.Common.Settings;
using RalreVia.Common.ChartSearch;

namespace RalreVia.Common.Planets;

/// <summary>
/// A named list of point definitions. The two-argument constructor keeps the caller's list object
/// and sorts it in place, so the caller sees the new order.
/// </summary>
public class TChartPointSet
{
    public string name { get; set; } = "";
    public List<TChartPointDefinition> pointDefinitions { get; set; } = new();

    public TChartPointSet()
    {
    }

    public TChartPointSet(List<TChartPointDefinition> pointDefinitions, string name)
    {
        this.name = name;
        this.pointDefinitions = pointDefinitions;
        sortIntoDefaultPointOrder();
    }

    /// <summary>
    /// Builds a new list on each read. It keeps points that are valid heliocentrically and puts
    /// point 2 in the place of a CP_Point with ID 3 that is not itself valid. Every other point is
    /// dropped.
    /// </summary>
    public List<TChartPointDefinition> pointDefinitionsHelio
    {
        get
        {
            var pointsHelio = new List<TChartPointDefinition>();
            foreach (var p in pointDefinitions)
            {
                if (p.isValidHelioPoint)
                    pointsHelio.Add(p);
                else if (p.pointType == TChartPointType.CP_Point &&
                         p.pointID1 == 3)
                    pointsHelio.Add(TChartPointDefinition.AsPoint(2));
            }

            return pointsHelio;
        }
    }

    /// <summary>
    /// Builds a summary label. An empty list gives "None selected", one to three points are listed
    /// by abbreviation, and four or more show only the first and last entries in list order. For
    /// example, one point A gives "1 selected point (A)" and two points A and B give "2 selected
    /// points (A B)".
    /// </summary>
    public static string pointsDescription(List<TChartPointDefinition> pointDefinitions)
    {
        var pCount = pointDefinitions.Count;
        if (pCount == 0)
            return "None selected";

        if (pCount < 4)
        {
            var sb = new StringBuilder();
            for (var i = 0; i < pCount; i++)
                sb.Append(pointDefinitions[i].getAbbrFull()).Append(' ');
            var list = sb.ToString().TrimEnd();
            var s = pCount == 1 ? "" : "s";
            return $"{pCount} selected point{s} ({list})";
        }

        return
            $"{pCount} selected points ({pointDefinitions[0].getAbbrFull()} to {pointDefinitions[pCount - 1].getAbbrFull()})";
    }

    /// <summary>
    /// Linear search for a point's position in PointTables.PointOrderDefault. A point missing from
    /// the table gets int.MaxValue, so it sorts after every listed point.
    /// </summary>
    private static int indexInPointOrderDefault(ChartPoint pointID)
    {
        for (var i = 0; i < PointTables.PointOrderDefault.Length; i++)
            if (PointTables.PointOrderDefault[i] == pointID)
                return i;
        return int.MaxValue;
    }

    /// <summary>
    /// Orders entries by pointType first, and CP_Point entries by their position in the default
    /// order table. Other entries of the same type compare equal, and since Enumerable.OrderBy is
    /// stable they keep their relative order.
    /// </summary>
    public void sortIntoDefaultPointOrder()
    {
        var comparer = Comparer<TChartPointDefinition>.Create((a, b) =>
        {
            var cmpType = ((int)a.pointType).CompareTo((int)b.pointType);
            if (cmpType != 0) return cmpType;
            if (a.pointType == TChartPointType.CP_Point)
            {
                var idxA = indexInPointOrderDefault((ChartPoint)a.pointID1);
                var idxB = indexInPointOrderDefault((ChartPoint)b.pointID1);
                return idxA.CompareTo(idxB);
            }

            return 0;
        });

        // ToList materializes the sorted copy before Clear, because OrderBy is deferred and would
        // otherwise read the list after it was emptied. Refilling the same list object means every
        // holder of the reference sees the new order.
        var orderedPointDefinitions = pointDefinitions.OrderBy(p => p, comparer).ToList();
        pointDefinitions.Clear();
        pointDefinitions.AddRange(orderedPointDefinitions);
    }
}

/// <summary>
/// Owns the saved point sets and default point lists. A process-wide instance is kept in shared.
/// </summary>
public class TChartPointSets
{
    /// <summary>
    /// Logical names used only as keys in pointSetArrayFromFilenameNoPath to pick a list from the
    /// store. The following name maps to no list.
    /// </summary>
    private const string kChartPointSetFileDisplayed = "displayed.pointSets";
    private const string kChartPointSetFileFollowing = "following.pointSets";
    private const string kChartPointSetFileAspected = "aspected.pointSets";
    private const string kChartPointSetFileDefaults = "default.pointSets";

    /// <summary>
    /// Inclusive range of point IDs walked by the built-in set builders, pointsDisplayableBasic and
    /// getDefPoints.
    /// </summary>
    private const int FirstPoint = 1;
    private const int LastPoint = 50;

    /// <summary>
    /// When one of these flags is true, the matching transiting, progressing or directing getter
    /// returns the displayed default list instead of its own list.
    /// </summary>
    private bool _pointsTransitingFollowDefault;

    private bool _pointsProgressingFollowDefault;

    private bool _pointsDirectingFollowDefault;
    /// <summary>
    /// A null value means no own list was loaded or set, and the getter then falls back to the
    /// displayed default.
    /// </summary>
    private List<TChartPointDefinition> _pointsDefaultTransiting;
    private List<TChartPointDefinition> _pointsDefaultProgressing;
    private List<TChartPointDefinition> _pointsDefaultDirecting;
    private List<TChartPointDefinition> _pointsDefaultAspected = new();
    private List<TChartPointDefinition> _pointsDefaultDisplayed = new();
    /// <summary>
    /// Lazy caches. The basic list is built once. The non-angle and retrograding lists are derived
    /// from the displayed default and are cleared only when that list is replaced through its
    /// setter.
    /// </summary>
    private List<TChartPointDefinition> _pointsDisplayableBasic;
    private List<TChartPointDefinition> _pointsNonAngle;
    private List<TChartPointDefinition> _pointsRetrograding;

    public event Action? pointListDisplayedChanged;
    public event Action? pointListAspectedChanged;
    public event Action? pointListTransitingChanged;
    public event Action? pointListProgressingChanged;
    public event Action? pointListDirectingChanged;

    public TChartPointSets()
    {
        setup();
    }

    /// <summary>
    /// Per-point dictionaries with keys "id", "displayed" and "aspected". getDefPoints builds them
    /// and setDefaultsFromDefPoints reads them; the property is null until getDefPoints runs.
    /// </summary>
    public List<Dictionary<string, object>> defPointDicts { get; set; }

    /// <summary>
    /// Each flag setter saves the whole store and then raises the matching change event, even when
    /// the value is unchanged.
    /// </summary>
    public bool pointsTransitingFollowDefault
    {
        get => _pointsTransitingFollowDefault;
        set
        {
            _pointsTransitingFollowDefault = value;

            save();
            pointListTransitingChanged?.Invoke();
        }
    }

    public bool pointsProgressingFollowDefault
    {
        get => _pointsProgressingFollowDefault;
        set
        {
            _pointsProgressingFollowDefault = value;

            save();
            pointListProgressingChanged?.Invoke();
        }
    }

    public bool pointsDirectingFollowDefault
    {
        get => _pointsDirectingFollowDefault;
        set
        {
            _pointsDirectingFollowDefault = value;

            save();
            pointListDirectingChanged?.Invoke();
        }
    }

    public List<TChartPointDefinition> pointsDefaultAspected
    {
        get => _pointsDefaultAspected;
        set
        {
            _pointsDefaultAspected = value;
            save();
            pointListAspectedChanged?.Invoke();
        }
    }

    /// <summary>
    /// Replacing the list clears both derived caches so they are rebuilt from the new list on the
    /// next read. Changing the existing list in place does not clear them.
    /// </summary>
    public List<TChartPointDefinition> pointsDefaultDisplayed
    {
        get => _pointsDefaultDisplayed;
        set
        {
            _pointsDefaultDisplayed = value;
            _pointsNonAngle = null;
            _pointsRetrograding = null;
            save();
            pointListDisplayedChanged?.Invoke();
        }
    }

    /// <summary>
    /// Returns the displayed default when no own list exists or the follow flag is set, so the
    /// result can be the very list object of pointsDefaultDisplayed. The progressing and directing
    /// getters below follow the same rule.
    /// </summary>
    public List<TChartPointDefinition> pointsDefaultTransiting
    {
        get
        {
            if (_pointsDefaultTransiting == null || _pointsTransitingFollowDefault)
                return pointsDefaultDisplayed;
            return _pointsDefaultTransiting;
        }
        set
        {
            // Setting a list does not clear the follow flag, so while the flag is true the getter
            // keeps returning the displayed list.
            _pointsDefaultTransiting = value;

            save();
            pointListTransitingChanged?.Invoke();
        }
    }

    public List<TChartPointDefinition> pointsDefaultProgressing
    {
        get
        {
            if (_pointsDefaultProgressing == null || _pointsProgressingFollowDefault)
                return pointsDefaultDisplayed;
            return _pointsDefaultProgressing;
        }
        set
        {
            _pointsDefaultProgressing = value;

            save();
            pointListProgressingChanged?.Invoke();
        }
    }

    public List<TChartPointDefinition> pointsDefaultDirecting
    {
        get
        {
            if (_pointsDefaultDirecting == null || _pointsDirectingFollowDefault)
                return pointsDefaultDisplayed;
            return _pointsDefaultDirecting;
        }
        set
        {
            _pointsDefaultDirecting = value;

            save();
            pointListDirectingChanged?.Invoke();
        }
    }

    /// <summary>
    /// Built on first read: every ID from FirstPoint to LastPoint in ascending order, minus any ID
    /// in excludedSF7RalreViaPoints.
    /// </summary>
    public List<TChartPointDefinition> pointsDisplayableBasic
    {
        get
        {
            if (_pointsDisplayableBasic == null)
            {
                _pointsDisplayableBasic = new List<TChartPointDefinition>();
                var excludedSF7RalreViaPoints = TChartPointSets.excludedSF7RalreViaPoints;
                for (var pid = FirstPoint; pid <= LastPoint; pid++)
                    if (Array.IndexOf(excludedSF7RalreViaPoints, (ChartPoint)pid) < 0)
                        _pointsDisplayableBasic.Add(TChartPointDefinition.AsPoint(pid));
            }

            return _pointsDisplayableBasic;
        }
    }

    /// <summary>
    /// Filled on first read from the current displayed default, and rebuilt only after the
    /// displayed setter clears it.
    /// </summary>
    public List<TChartPointDefinition> pointsNonAngle
    {
        get
        {
            if (_pointsNonAngle == null)
            {
                _pointsNonAngle = new List<TChartPointDefinition>();
                foreach (var pdefn in pointsDefaultDisplayed)
                    if (!pdefn.isChartAngle)
                        _pointsNonAngle.Add(pdefn);
            }

            return _pointsNonAngle;
        }
    }

    /// <summary>
    /// Same caching as pointsNonAngle, keeping only points whose isRetrograding is true.
    /// </summary>
    public List<TChartPointDefinition> pointsRetrograding
    {
        get
        {
            if (_pointsRetrograding == null)
            {
                _pointsRetrograding = new List<TChartPointDefinition>();
                foreach (var pdefn in pointsDefaultDisplayed)
                    if (pdefn.isRetrograding)
                        _pointsRetrograding.Add(pdefn);
            }

            return _pointsRetrograding;
        }
    }

    /// <summary>
    /// Sets offered for display. setup fills this list from the store or, when the store has none,
    /// with the four built-in sets.
    /// </summary>
    public List<TChartPointSet> pointSetsDisplayed { get; set; } = new();

    public List<TChartPointSet> pointSetsAspected { get; set; } = new();

    /// <summary>
    /// Order matters here. The displayed and aspected sets are loaded first, so their first sets
    /// can serve as defaults when nothing else supplies them. The follow flags are loaded last,
    /// once the per-method lists are known.
    /// </summary>
    private void setup()
    {
        pointSetsDisplayed = pointSetArrayFromFilenameNoPath(kChartPointSetFileDisplayed) ?? new List<TChartPointSet>();
        if (pointSetsDisplayed.Count == 0)
            BuildDefaultDisplayedSets();

        pointSetsAspected = pointSetArrayFromFilenameNoPath(kChartPointSetFileAspected) ?? new List<TChartPointSet>();
        if (pointSetsAspected.Count == 0) BuildDefaultAspectedSets();

        // These record whether the stored defaults named a Displayed or Aspected list, so a stored
        // empty list is kept instead of being replaced by the first set.
        var hasDisplayed = false;
        var hasAspected = false;
        var setFromFile = pointSetArrayFromFilenameNoPath(kChartPointSetFileDefaults);

        if (setFromFile != null)
        {
            foreach (var pointSet in setFromFile)
                switch (pointSet.name)
                {
                    case "Displayed":
                        _pointsDefaultDisplayed = pointSet.pointDefinitions;
                        hasDisplayed = true;
                        break;
                    case "Aspected":
                        _pointsDefaultAspected = pointSet.pointDefinitions;
                        hasAspected = true;
                        break;
                    case "Transiting":
                        _pointsDefaultTransiting = pointSet.pointDefinitions;
                        break;
                    case "Progressing":
                        _pointsDefaultProgressing = pointSet.pointDefinitions;
                        break;
                    case "Directing":
                        _pointsDefaultDirecting = pointSet.pointDefinitions;
                        break;
                }
        }
        else
        {
            // Reached only when the store has no defaults set. The displayed and aspected defaults
            // are seeded from the point tables and written back, so later starts take the stored
            // path.
            getDefPoints();
            if (defPointDicts != null && defPointDicts.Count > 0)
            {
                setDefaultsFromDefPoints();
                save();
            }
        }

        if (!hasDisplayed && _pointsDefaultDisplayed.Count == 0 && pointSetsDisplayed.Count > 0)
            _pointsDefaultDisplayed = pointSetsDisplayed[0].pointDefinitions;
        if (!hasAspected && _pointsDefaultAspected.Count == 0 && pointSetsAspected.Count > 0)
            _pointsDefaultAspected = pointSetsAspected[0].pointDefinitions;

        // When the store holds any non-empty list, the flags come from the store. Otherwise each
        // flag is set to whether that method's own list was loaded above.
        var store = loadStore();
        if (store.HasFollowsField)
        {
            _pointsTransitingFollowDefault = store.PointsTransitingFollowDefault;
            _pointsProgressingFollowDefault = store.PointsProgressingFollowDefault;
            _pointsDirectingFollowDefault = store.PointsDirectingFollowDefault;
        }
        else
        {
            _pointsTransitingFollowDefault = _pointsDefaultTransiting != null;
            _pointsProgressingFollowDefault = _pointsDefaultProgressing != null;
            _pointsDirectingFollowDefault = _pointsDefaultDirecting != null;
        }
    }

    /// <summary>
    /// Appends four fixed sets. Set 1 is IDs 1–13 and 20–23 without 2 and 4. Set 2 is IDs 1–23
    /// without 2 and 4. Set 3 is IDs 8–13, 20 and 21. Set 4 is IDs 1–7 without 2 and 4, then 22 and
    /// 39. These sets are built with object initializers, so they are not sorted here.
    /// </summary>
    private void BuildDefaultDisplayedSets()
    {
        var set1 = new TChartPointSet { name = "Planets & Chiron (+Nod/Asc/MC)" };
        for (var i = 1; i <= 50; i++)
        {
            switch (i)
            {
                case 2:
                case 4:
                    continue;
            }

            if (i <= 13 || i == 20 || i == 21 ||
                i == 22 || i == 23)
                set1.pointDefinitions.Add(TChartPointDefinition.AsPoint(i));
        }

        pointSetsDisplayed.Add(set1);

        var set2 = new TChartPointSet { name = "Planets & Asteroids (+Nod/Asc/MC)" };
        for (var i = 1; i <= 50; i++)
        {
            switch (i)
            {
                case 2:
                case 4:
                    continue;
            }

            if (i <= 19 || i == 20 || i == 21 ||
                i == 22 || i == 23)
                set2.pointDefinitions.Add(TChartPointDefinition.AsPoint(i));
        }

        pointSetsDisplayed.Add(set2);

        var set3 = new TChartPointSet { name = "Outers/Slow" };
        for (var i = 8; i <= 13; i++)
            set3.pointDefinitions.Add(TChartPointDefinition.AsPoint(i));

        set3.pointDefinitions.Add(TChartPointDefinition.AsPoint(20));
        set3.pointDefinitions.Add(TChartPointDefinition.AsPoint(21));
        pointSetsDisplayed.Add(set3);

        var set4 = new TChartPointSet { name = "Inners/Fast" };
        for (var i = 1; i <= 7; i++)
        {
            switch (i)
            {
                case 2:
                case 4:
                    continue;
            }

            set4.pointDefinitions.Add(TChartPointDefinition.AsPoint(i));
        }

        set4.pointDefinitions.Add(TChartPointDefinition.AsPoint(22));
        set4.pointDefinitions.Add(TChartPointDefinition.AsPoint(39));
        pointSetsDisplayed.Add(set4);
    }

    /// <summary>
    /// Appends two sets. "All" is IDs 1–50 without 2, 39–44 and 47. "No Angles" also drops 22–26,
    /// 37 and 38.
    /// </summary>
    private void BuildDefaultAspectedSets()
    {
        var set1 = new TChartPointSet { name = "All" };
        for (var i = FirstPoint; i <= LastPoint; i++)
        {
            switch (i)
            {
                case 2:
                    continue;
            }

            if (i >= 39 && i <= 44
                || i == 47)
                continue;
            set1.pointDefinitions.Add(TChartPointDefinition.AsPoint(i));
        }

        pointSetsAspected.Add(set1);

        var set2 = new TChartPointSet { name = "No Angles" };
        for (var i = FirstPoint; i <= LastPoint; i++)
        {
            switch (i)
            {
                case 2:
                    continue;
            }

            if (i >= 22 && i <= 26
                || i >= 37 && i <= 44
                || i == 47)
                continue;
            set2.pointDefinitions.Add(TChartPointDefinition.AsPoint(i));
        }

        pointSetsAspected.Add(set2);
    }

    // ReSharper disable once MemberCanBePrivate.Global
    public static ChartPoint[] excludedSF7RalreViaPoints { get; } =
    {
        ChartPoint.EqDsc, ChartPoint.CoDescendant, ChartPoint.PolarDescendant, ChartPoint.VernalPoint
    };

    /// <summary>
    /// Static cache shared by all instances. loadStore reads the settings file only while the cache
    /// is empty, and save replaces the cache with the store it writes.
    /// </summary>
    private static PointSetsStore? sCachedStore;

    private static PointSetsStore loadStore()
    {
        sCachedStore ??= AppSettings.LoadOrDefault<PointSetsStore>(SettingsPaths.PointSetsFile);
        return sCachedStore;
    }

    private static void clearCachedStore()
    {
        sCachedStore = null;
    }

    /// <summary>
    /// Clears the cache before constructing, so the new shared instance reads the settings file
    /// again.
    /// </summary>
    public static void ResetSharedForTesting()
    {
        clearCachedStore();
        shared = new TChartPointSets();
    }

    /// <summary>
    /// Built during static initialization, so the first use of the type loads the settings.
    /// </summary>
    public static TChartPointSets shared { get; set; } = new();

    /// <summary>
    /// Picks the stored list for a logical name and converts each entry. A missing or empty list
    /// gives null rather than an empty list, and setup treats that the same as "no stored sets".
    /// </summary>
    private static List<TChartPointSet>? pointSetArrayFromFilenameNoPath(string filename)
    {
        var store = loadStore();
        var dtos = filename switch
        {
            kChartPointSetFileDisplayed => store.PointSetsDisplayed,
            kChartPointSetFileAspected => store.PointSetsAspected,
            kChartPointSetFileDefaults => store.DefaultsSet,
            kChartPointSetFileFollowing => null,
            _ => null
        };

        if (dtos == null || dtos.Count == 0)
            return null;

        var result = new List<TChartPointSet>();
        foreach (var dto in dtos)
            result.Add(dto.ToPointSet());
        return result;
    }

    /// <summary>
    /// Rebuilds a complete store from the current state on each call. The displayed and aspected
    /// defaults are always written, even when empty. Each per-method list is written only when it
    /// is non-empty, so an empty one reads back as null and falls back to the displayed list.
    /// Wrapping each list in TChartPointSet sorts the live default lists in place. Returns the
    /// result of AppSettings.Save.
    /// </summary>
    public bool save()
    {
        var store = new PointSetsStore();
        store.PointSetsDisplayed = PointSetDto.FromList(pointSetsDisplayed);
        store.PointSetsAspected = PointSetDto.FromList(pointSetsAspected);
        store.DefaultsSet = new List<PointSetDto>();
        store.DefaultsSet.Add(PointSetDto.From(new TChartPointSet(_pointsDefaultDisplayed, "Displayed")));
        store.DefaultsSet.Add(PointSetDto.From(new TChartPointSet(_pointsDefaultAspected, "Aspected")));
        if (_pointsDefaultTransiting is { Count: > 0 })
            store.DefaultsSet.Add(PointSetDto.From(new TChartPointSet(_pointsDefaultTransiting, "Transiting")));
        if (_pointsDefaultProgressing is { Count: > 0 })
            store.DefaultsSet.Add(PointSetDto.From(new TChartPointSet(_pointsDefaultProgressing, "Progressing")));
        if (_pointsDefaultDirecting is { Count: > 0 })
            store.DefaultsSet.Add(PointSetDto.From(new TChartPointSet(_pointsDefaultDirecting, "Directing")));

        store.PointsTransitingFollowDefault = _pointsTransitingFollowDefault;
        store.PointsProgressingFollowDefault = _pointsProgressingFollowDefault;
        store.PointsDirectingFollowDefault = _pointsDirectingFollowDefault;

        // The cache is replaced before writing, so later loads in this process see this state even
        // when Save returns false.
        sCachedStore = store;
        return AppSettings.Save(SettingsPaths.PointSetsFile, store);
    }

    /// <summary>
    /// Builds one dictionary per ID from FirstPoint to LastPoint that is not in the excluded array.
    /// Its flags come from the default tables, indexed directly by ID, and an entry with the same
    /// id in defPointDicts overrides them.
    /// </summary>
    private void getDefPoints()
    {
        var excludedSF7RalreViaPoints = TChartPointSets.excludedSF7RalreViaPoints;
        defPointDicts = null;
        defPointDicts ??= new List<Dictionary<string, object>>();
        var numPoints = 50 - excludedSF7RalreViaPoints.Length;
        if (defPointDicts.Count == numPoints) return;

        var lNewPointDicts = new List<Dictionary<string, object>>();
        for (var pid = FirstPoint; pid <= LastPoint; pid++)
        {
            if (Array.IndexOf(excludedSF7RalreViaPoints, (ChartPoint)pid) >= 0)
                continue;
            // The tables are indexed by point ID, so each must have at least LastPoint + 1
            // entries.
            var isDisplayed = PointTables.DefDisplayedPoint[pid];
            var isAspected = PointTables.DefAspectedPoint[pid];
            foreach (var dictPoint in defPointDicts)
            {
                var defPointId = Convert.ToInt32(dictPoint["id"]);
                if (defPointId != pid) continue;
                isDisplayed = Convert.ToBoolean(dictPoint["displayed"]);
                isAspected = Convert.ToBoolean(dictPoint["aspected"]);
                break;
            }

            lNewPointDicts.Add(new Dictionary<string, object>
            {
                ["id"] = pid,
                ["displayed"] = isDisplayed,
                ["aspected"] = isAspected
            });
        }

        defPointDicts = lNewPointDicts;
    }

    /// <summary>
    /// Splits defPointDicts into displayed and aspected default lists in dictionary order, which is
    /// ascending ID when getDefPoints built them. The lists are not sorted into default point order
    /// here.
    /// </summary>
    private void setDefaultsFromDefPoints()
    {
        if (defPointDicts == null) return;

        var tempArray = new List<TChartPointDefinition>();

        foreach (var dictPoint in defPointDicts)
        {
            if (!Convert.ToBoolean(dictPoint["displayed"])) continue;
            var pointDefn = TChartPointDefinition.AsPoint(Convert.ToInt32(dictPoint["id"]));
            tempArray.Add(pointDefn);
        }

        _pointsDefaultDisplayed = tempArray;
        tempArray = new List<TChartPointDefinition>();

        foreach (var dictPoint in defPointDicts)
        {
            if (!Convert.ToBoolean(dictPoint["aspected"])) continue;
            var pointDefn = TChartPointDefinition.AsPoint(Convert.ToInt32(dictPoint["id"]));
            tempArray.Add(pointDefn);
        }

        _pointsDefaultAspected = tempArray;
    }

    /// <summary>
    /// Returns the default list for each chart method. Any other method gets the displayed list.
    /// </summary>
    public List<TChartPointDefinition> pointsDefaultForChartMethod(ChartTypeMethod ctm)
    {
        return ctm switch
        {
            ChartTypeMethod.ChartTypeMethod_Static => pointsDefaultDisplayed,
            ChartTypeMethod.ChartTypeMethod_Transits => pointsDefaultTransiting,
            ChartTypeMethod.ChartTypeMethod_Progressions => pointsDefaultProgressing,
            ChartTypeMethod.ChartTypeMethod_Directions => pointsDefaultDirecting,
            _ => pointsDefaultDisplayed
        };
    }

    /// <summary>
    /// Extra aspected points always count as aspected. Other points count only if isSamePoint finds
    /// them in the aspected default list.
    /// </summary>
    public bool pointDefinitionIsAspected(TChartPointDefinition pointDefn)
    {
        if (pointDefn.isAspectedExtraPoint)
            return true;
        foreach (var aspectedPointDefn in pointsDefaultAspected)
            if (aspectedPointDefn.isSamePoint(pointDefn))
                return true;
        return false;
    }

    /// <summary>
    /// Returns the index of the first displayed set holding the same points in the same order. It
    /// returns -1 when the points equal only the displayed default, and int.MaxValue for any other
    /// selection. A null input also returns -1.
    /// </summary>
    public int indexOfSelectedPointsInDisplayedPointSets(List<TChartPointDefinition> pointsCurrent)
    {
        if (pointsCurrent == null) return -1;
        for (var setNo = 0; setNo < pointSetsDisplayed.Count; setNo++)
        {
            var pointSet = pointSetsDisplayed[setNo];
            if (ListsEqualByPoint(pointSet.pointDefinitions, pointsCurrent))
                return setNo;
        }

        if (ListsEqualByPoint(_pointsDefaultDisplayed, pointsCurrent))
            return -1;
        return int.MaxValue;
    }

    /// <summary>
    /// Compares position by position, so the same points in a different order are not equal.
    /// </summary>
    private static bool ListsEqualByPoint(List<TChartPointDefinition> a, List<TChartPointDefinition> b)
    {
        if (a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++)
            if (!a[i].isSamePoint(b[i]))
                return false;
        return true;
    }
}

/// <summary>
/// The serialized settings shape. Version is always written as 1, and this code never reads it.
/// </summary>
internal class PointSetsStore
{
    public int Version { get; set; } = 1;
    public List<PointSetDto> PointSetsDisplayed { get; set; } = new();
    public List<PointSetDto> PointSetsAspected { get; set; } = new();
    public List<PointSetDto> DefaultsSet { get; set; } = new();

    /// <summary>
    /// Computed, not stored: true when any stored list is non-empty. setup takes this to mean the
    /// follow flags were saved along with the lists.
    /// </summary>
    [JsonIgnore]
    public bool HasFollowsField => PointSetsDisplayed.Count > 0 || PointSetsAspected.Count > 0 || DefaultsSet.Count > 0;

    public bool PointsTransitingFollowDefault { get; set; }
    public bool PointsProgressingFollowDefault { get; set; }
    public bool PointsDirectingFollowDefault { get; set; }
}

/// <summary>
/// Converts between TChartPointSet and its stored form. From writes entries in the current list
/// order.
/// </summary>
internal class PointSetDto
{
    public string Name { get; set; } = "";
    public List<ChartPointDto> PointDefinitions { get; set; } = new();

    public static PointSetDto From(TChartPointSet set)
    {
        var dto = new PointSetDto { Name = set.name };
        foreach (var d in set.pointDefinitions)
            dto.PointDefinitions.Add(ChartPointDto.FromPoint(d));
        return dto;
    }

    public static List<PointSetDto> FromList(List<TChartPointSet> sets)
    {
        var list = new List<PointSetDto>();
        foreach (var s in sets)
            list.Add(From(s));
        return list;
    }

    public TChartPointSet ToPointSet()
    {
        var set = new TChartPointSet { name = Name };
        foreach (var d in PointDefinitions)
            set.pointDefinitions.Add(d.ToPoint());
        // Sorting on load means the stored order of points is not kept.
        set.sortIntoDefaultPointOrder();
        return set;
    }
}
