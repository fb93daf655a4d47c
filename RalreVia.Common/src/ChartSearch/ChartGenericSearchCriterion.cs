/*
 * Holds one chart search criterion as an integer kind plus a positional list of parameters, and
 * lets callers copy it, compare it and render it as text. The base class reports an astro search
 * type and a placeholder description. The details subclass reports a details search type and turns
 * its parameters into a sentence according to the criterion kind. Comparison walks both parameter
 * lists in step, using type-specific equality for chart points, aspects, dates and integer
 * sequences and falling back to Equals.
 */
using System;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Planets;

namespace RalreVia.Common.ChartSearch;

public class ChartGenericSearchCriterion {
    public int criterionType { get; set; }

    public List<object> searchParameters { get; set; } = new();

    public virtual ChartSearchType searchType { get { return ChartSearchType.ChartSearchType_Astro; } }

    public virtual string criterionAsText { get { return "Not defined - superclass"; } }

    public virtual Exception? errorInCriterion { get { return null; } }

    /// <summary>
    /// The list is new, so adding or removing parameters on the copy leaves the original alone, but
    /// the parameter objects themselves are shared by both.
    /// </summary>
    public virtual ChartGenericSearchCriterion Copy() {
        var newCrit = new ChartGenericSearchCriterion {
            criterionType = criterionType,
            searchParameters = new List<object>(searchParameters),
        };
        return newCrit;
    }

    /// <summary>
    /// Kind, search type, parameter count and each parameter pair must all agree. Because
    /// searchType is virtual, a base instance and a details instance with equal parameters still
    /// compare unequal.
    /// </summary>
    public bool isEqual(ChartGenericSearchCriterion? other) {
        if (other is null) return false;
        if (criterionType != other.criterionType) return false;
        if (searchType != other.searchType) return false;
        if (searchParameters.Count != other.searchParameters.Count) return false;
        for (int i = 0; i < searchParameters.Count; i += 1) {
            if (!ParameterEquals(searchParameters[i], other.searchParameters[i])) {
                return false;
            }
        }

        return true;
    }

    private static bool ParameterEquals(object? a, object? b) {
        if (ReferenceEquals(a, b)) return true;
        if (a is null || b is null) return false;
        if (a is TChartPointDefinition pa && b is TChartPointDefinition pb) {
            return pa.isSamePoint(pb);
        }
        // Aspects match by AspectID alone, so two definitions with the same ID are equal even if
        // their other fields differ.
        if (a is TAspectDefn da && b is TAspectDefn db) {
            return da.AspectID == db.AspectID;
        }
        if (a is ETDateTime ha && b is ETDateTime hb) {
            return ha.isEqual(hb);
        }
        // Integer sequences match by order and content: {1, 3} equals {1, 3} in any collection
        // type, but not {3, 1}.
        if (a is IEnumerable<int> e1 && b is IEnumerable<int> e2) {
            return e1.SequenceEqual(e2);
        }

        return a.Equals(b);
    }
}

/// <summary>
/// Chart details search criterion.
/// </summary>
public class ChartDetailsSearchCriterion : ChartGenericSearchCriterion {
    /// <summary>
    /// A new details criterion starts as a name search with one empty-string parameter, so its text
    /// reads Name contains ''.
    /// </summary>
    public ChartDetailsSearchCriterion() : base() {
        criterionType = (int)ChartDetailsSearchCriterionType.ChartDetailsCriterion_Name;
        searchParameters = new List<object> { "" };
    }

    public override ChartSearchType searchType { get { return ChartSearchType.ChartSearchType_Details; } }

    /// <summary>
    /// Overridden so the copy keeps the details type; the base Copy would return a plain criterion
    /// whose searchType is astro.
    /// </summary>
    public override ChartGenericSearchCriterion Copy() {
        var newCrit = new ChartDetailsSearchCriterion {
            criterionType = criterionType,
            searchParameters = new List<object>(searchParameters),
        };
        return newCrit;
    }

    /// <summary>
    /// Multi Line text summarising the criterion.
    /// </summary>
    public override string criterionAsText {
        get {
            var tempString = "";
            var cType = (ChartDetailsSearchCriterionType)criterionType;
            // A criterionType that matches none of these cases returns an empty string.
            switch (cType) {
                case ChartDetailsSearchCriterionType.ChartDetailsCriterion_Name:
                    tempString = $"Name contains '{StringParam(0)}'";
                    break;
                case ChartDetailsSearchCriterionType.ChartDetailsCriterion_Date:
                    // Date, latitude and longitude kinds read parameter 0 as the lower bound and
                    // parameter 1 as the upper bound.
                    tempString = $"Date from {DateParam(0).dateAsString()} to {DateParam(1).dateAsString()}";
                    break;
                case ChartDetailsSearchCriterionType.ChartDetailsCriterion_Place:
                    tempString = $"Place contains '{StringParam(0)}'";
                    break;
                case ChartDetailsSearchCriterionType.ChartDetailsCriterion_Lat:
                    tempString = $"Latitude from {ETPlace.stringFromLat((float)DoubleParam(0))} to {ETPlace.stringFromLat((float)DoubleParam(1))}";
                    break;
                case ChartDetailsSearchCriterionType.ChartDetailsCriterion_Lon:
                    tempString = $"Longitude from {ETPlace.stringFromLon((float)DoubleParam(0))} to {ETPlace.stringFromLon((float)DoubleParam(1))}";
                    break;
                case ChartDetailsSearchCriterionType.ChartDetailsCriterion_Type: {
                        var idxSet = IntListParam(0);
                        tempString = "Type is ";
                        var types = new List<string>();
                        // Only indices 0 to 4 are checked, in ascending order. A set {3, 1} gives
                        // EventTypeName[1] or EventTypeName[3], and an empty or missing set leaves
                        // just "Type is ".
                        for (int i = 0; i <= 4; i += 1) {
                            if (idxSet.Contains(i)) types.Add(PointTables.EventTypeName[i]);
                        }

                        tempString += string.Join(" or ", types);
                        break;
                    }
                case ChartDetailsSearchCriterionType.ChartDetailsCriterion_Comments:
                    tempString = $"Comment contains '{StringParam(0)}'";
                    break;
            }

            return tempString;
        }
    }

    /// <summary>
    /// Returns an empty string when the index is past the end of the list or the entry is null.
    /// </summary>
    private string StringParam(int index) {
        if (index >= searchParameters.Count)
            return "";
        return searchParameters[index]?.ToString() ?? "";
    }

    /// <summary>
    /// A missing entry, or one of another type, yields a fresh ETDateTime instead of an error.
    /// </summary>
    private ETDateTime DateParam(int index) {
        return index < searchParameters.Count && searchParameters[index] is ETDateTime d
            ? d
            : new ETDateTime();
    }

    private double DoubleParam(int index) {
        if (index >= searchParameters.Count)
            return 0;
        return Convert.ToDouble(searchParameters[index]);
    }

    /// <summary>
    /// Copies the sequence into a new list; a missing entry, or one that is not an integer
    /// sequence, gives an empty list.
    /// </summary>
    private List<int> IntListParam(int index) {
        return index < searchParameters.Count && searchParameters[index] is IEnumerable<int> list
            ? list.ToList()
            : new List<int>();
    }
}
