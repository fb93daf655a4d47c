/*
 * Describes chart-search criteria, holds them in an ordered group, and tests stored or calculated
 * charts against that group. ChartAstroSearchCriterion keeps a criterion type plus a positional
 * parameter list, turns it into text, and checks it for invalid combinations; its static helpers
 * map signs, elements, modes, houses and hemispheres to integer tags and back.
 * ChartSearchCriteriaGroup keeps criteria and their boolean/negation settings in two parallel
 * lists that must stay index-aligned. Callers run prepareForSearch before evaluating so that
 * requiresChartCalculation is set, then use resultForStoredChart or resultForCalculatedChart to
 * get each chart's result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using RalreVia.Common.Aspects;
using RalreVia.Common.Planets;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Settings;

namespace RalreVia.Common.ChartSearch
{
    // ====================
    //  Criterion for searching charts by astrological values.
    //  Each chart is searched by calculating the chart.
    public class ChartAstroSearchCriterion : ChartGenericSearchCriterion
    {
        /// <summary>
        /// The default criterion is "point in sign 1", with parameter layout [point, tag]. The
        /// point is the first default-displayed point, or point 3 when that set is empty.
        /// </summary>
        public ChartAstroSearchCriterion() : base()
        {
            criterionType = (int) ChartAstroSearchCriterionType.ChartAstroCriterion_Placement_Sign;
            var point = TChartPointSets.shared.pointsDefaultDisplayed.FirstOrDefault() ?? TChartPointDefinition.AsPoint(3);
            // The point is cloned so that this criterion never shares a mutable definition with
            // the shared point set.
            searchParameters = [point.Clone(), tagForSign(1)];
        }

        public override ChartSearchType searchType => ChartSearchType.ChartSearchType_Astro;

        /// <summary>
        /// Makes a deep copy through CopyParameter, so editing the copy's point, aspect, date or
        /// list parameters leaves this criterion unchanged.
        /// </summary>
        public override ChartGenericSearchCriterion Copy()
        {
            var copy = new ChartAstroSearchCriterion
            {
                criterionType = criterionType,
                searchParameters = searchParameters.Select(CopyParameter).ToList()
            };
            return copy;
        }

        /// <summary>
        /// Builds the display text from the parameter layout of each type: sign and house use
        /// [point, tag], aspect uses [point1, aspect, point2], and speed uses [point, category
        /// index]; unknown types give "???".
        /// </summary>
        public override string criterionAsText
        {
            get
            {
                ChartAstroSearchCriterionType type = (ChartAstroSearchCriterionType)criterionType;
                switch (type)
                {
                    case ChartAstroSearchCriterionType.ChartAstroCriterion_Placement_Sign:
                    {
                        TChartPointDefinition pointDefn = PointParam(0);
                        // If no tag matches, FirstOrDefault returns the default tuple, whose name
                        // is null, so the text shows "???" and nothing throws.
                        string signName = signNamesAndTags().FirstOrDefault(item => item.tag == IntParam(1)).name ?? "???";
                        return $"{pointDefn.nameFullNoThe} in {signName}";
                    }
                    case ChartAstroSearchCriterionType.ChartAstroCriterion_Placement_House:
                    {
                        TChartPointDefinition pointDefn = PointParam(0);
                        string houseName = houseNamesAndTags().FirstOrDefault(item => item.tag == IntParam(1)).name ?? "???";
                        return $"{pointDefn.nameFullNoThe} in {houseName}";
                    }
                    case ChartAstroSearchCriterionType.ChartAstroCriterion_Aspect:
                    {
                        // In an aspect criterion the aspect sits between the two points, at index
                        // 1, so the second point is read from index 2.
                        TChartPointDefinition pointDefn1 = PointParam(0), pointDefn2 = PointParam(2);
                        TAspectDefn aspectDefn = AspectParam(1);
                        return $"{pointDefn1.nameFullNoThe} {aspectDefn.Abbr} {pointDefn2.nameFullNoThe}";
                    }
                    case ChartAstroSearchCriterionType.ChartAstroCriterion_Speed_Category:
                    {
                        TChartPointDefinition pointDefn = PointParam(0);
                        int categoryIndex = IntParam(1);
                        // The clamp keeps an out-of-range stored index from throwing; for example,
                        // 7 shows as "Stationary" and -1 shows as "Direct".
                        string categoryName = speedCategoryNames[Math.Clamp(categoryIndex, 0, speedCategoryNames.Length - 1)];
                        return $"{pointDefn.nameFullNoThe} is {categoryName}";
                    }
                }

                return "???";
            }
        }

        /// <summary>
        /// Returns null when the criterion can be searched, or an exception whose message explains
        /// the problem to the user. Only aspect and speed criteria are checked; sign and house
        /// placements always pass.
        /// </summary>
        public override Exception? errorInCriterion
        {
            get
            {
                ChartAstroSearchCriterionType type = (ChartAstroSearchCriterionType)criterionType;
                switch (type)
                {
                    case ChartAstroSearchCriterionType.ChartAstroCriterion_Aspect:
                        TChartPointDefinition pointDefn1 = PointParam(0), pointDefn2 = PointParam(2);
                        // The same point on both sides is rejected, because an aspect needs two
                        // distinct points.
                        if (pointDefn1.isSamePoint(pointDefn2))
                            return new InvalidOperationException("Cannot search for aspects of a point to itself.");
                        break;
                    case ChartAstroSearchCriterionType.ChartAstroCriterion_Speed_Category:
                        int category = IntParam(1);
                        // Categories 0 (Direct), 1 (Retrograde) and 4 (Stationary) only mean
                        // something for a point that can retrograde. Fast (2) and Slow (3) are
                        // allowed for any point.
                        bool directOnly = (category == 0 || category == 1 || category == 4);
                        if (directOnly)
                        {
                            TChartPointDefinition pointDefn = PointParam(0);
                            bool retroPoint = pointDefn.isRetrograding;
                            if (!retroPoint)
                                return new InvalidOperationException(category == 4 ? "Cannot search for stationary status of this point as it is always direct." : "Cannot search for D/R status of this point as it is always direct.");
                            // Stationary status also needs station calculations, because
                            // evaluation relies on the point's speedStatus reporting a stationary
                            // state.
                            if (category == 4 && AppDefaults.shared.defStationCalcOptions.stationsEnabled is false)
                                return new InvalidOperationException("Cannot search for stationary status of this point because station calculations are disabled in the app's settings.\n\nYou can enable station calculations in Prefs / Wheels / Station Options, if you wish.");
                        }
                        break;
                }

                return null;
            }
        }
        
        /// <summary>
        /// The array index is the category number stored at parameter 1 and matched in
        /// evaluateAstroCriterion. A new array is built on each access, so callers cannot change
        /// the shared names.
        /// </summary>
        public static string[] speedCategoryNames => ["Direct", "Retrograde", "Fast", "Slow", "Stationary"];
        
        // House parameters are given as integers
        //  1-12 for specific houses
        //  21-23 for house modes (angular, succedent, cadent)
        //  31-32 for day/night houses
        
        public static List<(int tag, string name)> houseNamesAndTags()
        {
            // Lists tags 1-12 for single houses, 21-23 for angular/succedent/cadent, and 31-32 for
            // below and above the horizon, in that order, for pickers and text lookup.
            var result = new List<(int, string)>();
            for (int i = 1; i <= 12; i++)
                result.Add((tagForHouse(i), GlyphHelper.OrdinalString(i) + " House"));
            var modes = new [] { "Angular House", "Succedent House", "Cadent House" };
            for (int i = 1; i <= 3; i++)
                result.Add((tagForHouseMode(i), modes[i - 1]));
            var hemispheres = new[]{ "Below Horizon", "Above Horizon" };
            for (int i = 1; i <= 2; i++)
                result.Add((tagForHouseHemisphere(i), hemispheres[i - 1]));
            return result;
        }
        
        /// <summary>
        /// Matches a house number from 1 to 12 against any house tag. Tags up to 12 are compared
        /// directly; tags up to 23 and tags up to 32 are first reduced to a mode or hemisphere
        /// index. Tags 13-20 reach the mode branch but can never match, and tags above 32 return
        /// false.
        /// </summary>
        public static bool houseIsInHouseMode(int house, int houseModeTag)
        {
            bool criterionHandled = false;
            if (houseModeTag <= 12)
            {
                criterionHandled = house == houseModeTag;
            }
            else if (houseModeTag <= 23)
            {
                // Folds houses onto 1-3 in repeating groups of three: house 1 gives 1, house 5
                // gives 2 and house 12 gives 3, so house 5 matches tag 22 (Succedent).
                house = (house - 1) % 3 + 1;
                criterionHandled = house == houseModeTag - 20;
            }
            else if (houseModeTag <= 32)
            {
                // Houses 1-6 give 1 (tag 31, Below Horizon) and houses 7-12 give 2 (tag 32, Above
                // Horizon); for example, house 7 gives (6/6)+1 = 2.
                house = (int)Math.Truncate((double)(house - 1) / 6) + 1;
                criterionHandled = house == houseModeTag - 30;
            }

            return criterionHandled;
        }
        
        /// <summary>
        /// Single houses and single signs use their own number as the tag, which keeps them apart
        /// from the offset ranges at 20+ and 30+.
        /// </summary>
        public static int tagForHouse(int item)
        {
            return item;
        }

        public static int tagForHouseMode(int item)
        {
            return item + 20;
        }

        public static int tagForHouseHemisphere(int item)
        {
            return item + 30;
        }

        // Sign parameters are given as integers
        //   1-12 for specific signs
        //   21-24 for sign elements
        //   31-33 for sign modes
        
        public static List<(int tag, string name)> signNamesAndTags()
        {
            // Lists tags 1-12 for signs, 21-24 for the Fire/Earth/Air/Water elements, and 31-33
            // for the Cardinal/Fixed/Mutable modes. The element and mode order matches the folding
            // in positionIsInSignModeElement.
            var result = new List<(int, string)>();
            for (int i = 1; i <= 12; i++)
                result.Add((tagForSign(i), PointTables.SignName[i]));
            var elements = new [] { "Fire Sign", "Earth Sign", "Air Sign", "Water Sign" };
            for (int i = 1; i <= 4; i++)
                result.Add((tagForSignElement(i), elements[i - 1]));
            var modes = new [] { "Cardinal Sign", "Fixed Sign", "Mutable Sign" };
            for (int i = 1; i <= 3; i++)
                result.Add((tagForSignMode(i), modes[i - 1]));
            return result;
        }

        /// <summary>
        /// Tests an ecliptic longitude against a sign, element or mode tag. Element and mode tags
        /// fold the longitude so that every sign lands on one of the first four or three 30-degree
        /// signs, then compare that sign with the tag minus its offset; tags above 33 return false.
        /// </summary>
        public static bool positionIsInSignModeElement(double pos, int signModeElementTag)
        {
            bool criterionHandled = false;
            if (signModeElementTag <= 12)
            {
                criterionHandled = AngleMath.InSign(pos) == signModeElementTag;
            }
            else if (signModeElementTag <= 24)
            {
                // Longitude 250 gives 250 mod 120 = 10, which falls in the first 30-degree sign,
                // so it matches tag 21 (Fire Sign).
                pos = AngleMath.modulus(pos, 120f);
                criterionHandled = AngleMath.InSign(pos) == signModeElementTag - 20;
            }
            else if (signModeElementTag <= 33)
            {
                // Longitude 250 gives 250 mod 90 = 70, which falls in the third 30-degree sign, so
                // it matches tag 33 (Mutable Sign).
                pos = AngleMath.modulus(pos, 90f);
                criterionHandled = AngleMath.InSign(pos) == signModeElementTag - 30;
            }

            return criterionHandled;
        }

        public static int tagForSign(int item)
        {
            return item;
        }

        public static int tagForSignElement(int item)
        {
            return item + 20;
        }

        public static int tagForSignMode(int item)
        {
            return item + 30;
        }

        // Point: index or custom point, along with chart context.
        private TChartPointDefinition PointParam(int index)
        {
            // A missing index or a wrong-typed parameter falls back to point 3, so text and
            // validation still work on incomplete parameter lists.
            if (index >= searchParameters.Count || searchParameters[index] is not TChartPointDefinition result)
                return TChartPointDefinition.AsPoint(3);
            return result;
        }

        private TAspectDefn AspectParam(int index)
        {
            // The fallback is the first longitude aspect of a newly built aspect set.
            if (index >= searchParameters.Count || searchParameters[index] is not TAspectDefn result)
                return new TAspectSet().AspectRecsLongitude.First();
            return result;
        }

        private int IntParam(int index)
        {
            // A missing parameter reads as 0, which is sign/house tag 0 (no match) or speed
            // category 0 (Direct).
            if (index >= searchParameters.Count)
                return 0;
            return Convert.ToInt32(searchParameters[index]);
        }

        private static object CopyParameter(object? parameter)
        {
            // Point, aspect, date and integer-list parameters are rebuilt so that the copy owns
            // them. Any other value, such as a boxed int or a string, is passed through unchanged.
            object copy = parameter switch
            {
                TChartPointDefinition defn => defn.Clone(),
                TAspectDefn aspect => new TAspectDefn(aspect.AspectDefn),
                ETDateTime dateTime => new ETDateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second),
                List<int> items => new List<int>(items),
                _ => parameter!
            };
            return copy;
        }
    }

    // ===============
    //  Boolean nesting plus boolean type plus negation as a tuple.
    public class ChartSearchNestingAndBooleanType
    {
        /// <summary>
        /// Kept and compared with the boolean settings, but evaluation and text building never read
        /// it.
        /// </summary>
        public int nestingLevel { get; set; }
        /// <summary>
        /// The operator that joins this criterion to the result of all criteria before it. The
        /// first criterion's operator is not applied.
        /// </summary>
        public ChartSearchCriteriaBooleanType booleanType { get; set; }
        /// <summary>
        /// When true, the criterion's own result is inverted before it is combined.
        /// </summary>
        public bool negate { get; set; }

        public ChartSearchNestingAndBooleanType Copy()
        {
            return new ChartSearchNestingAndBooleanType
            {
                nestingLevel = nestingLevel,
                booleanType = booleanType,
                negate = negate
            };
        }

        /// <summary>
        /// Compares all three fields by value; null is never equal.
        /// </summary>
        public bool isEqual(ChartSearchNestingAndBooleanType? other)
        {
            return other != null &&
                   nestingLevel == other.nestingLevel &&
                   booleanType == other.booleanType && 
                   negate == other.negate;
        }
    }

    // ============

    public class ChartSearchCriteriaGroup
    {
        // Derived during preperation for search
        public bool requiresChartCalculation { get; private set; }
        
        // ===

        // Persisted state
        public List<ChartGenericSearchCriterion> criteria { get; set; } = new();
        /// <summary>
        /// Parallel to criteria: entry i holds the operator and negation for criteria[i]. Every
        /// method here indexes both lists with the same i, so any change must keep their counts
        /// equal.
        /// </summary>
        public List<ChartSearchNestingAndBooleanType> nestingAndBooleanTypes { get; set; } = new();

        public int criteriaCount => criteria.Count;

        /// <summary>
        /// Deep-copies both lists and also carries over requiresChartCalculation, so a prepared
        /// group stays prepared after copying.
        /// </summary>
        public ChartSearchCriteriaGroup Copy()
        {
            return new ChartSearchCriteriaGroup
            {
                criteria = criteria.Select(criterion => criterion.Copy()).ToList(),
                nestingAndBooleanTypes = nestingAndBooleanTypes.Select(type => type.Copy()).ToList(),
                requiresChartCalculation = requiresChartCalculation
            };
        }

        /// <summary>
        /// Equality depends on order: criteria and settings are compared position by position.
        /// </summary>
        public bool isEqual(ChartSearchCriteriaGroup? other)
        {
            if (other == null) return false;
            if (criteria.Count != other.criteria.Count) return false;
            if (nestingAndBooleanTypes.Count != other.nestingAndBooleanTypes.Count) return false;
            for (int i = 0; i < criteria.Count; i++)
            {
                if (!criteria[i].isEqual(other.criteria[i])) return false;
                if (!nestingAndBooleanTypes[i].isEqual(other.nestingAndBooleanTypes[i])) return false;
            }
            return true;
        }

        /// <summary>
        /// Replaces every criterion and resets all boolean settings to default-constructed entries,
        /// so any earlier AND/OR/NOT choices are dropped.
        /// </summary>
        public void setCriteria(IEnumerable<ChartGenericSearchCriterion> newCriteria)
        {
            criteria = newCriteria.ToList();
            nestingAndBooleanTypes = criteria.Select(_ => new ChartSearchNestingAndBooleanType()).ToList();
        }

        /// <summary>
        /// Must run before evaluation. Without it, requiresChartCalculation stays false, and astro
        /// criteria then just evaluate to false on a stored chart with no calculation.
        /// </summary>
        public void prepareForSearch()
        {
            requiresChartCalculation = criteria.Any(criterion => criterion.searchType == ChartSearchType.ChartSearchType_Astro );
        }

        /// <summary>
        /// Collects the distinct points, using isSamePoint, that astro criteria need computed:
        /// index 0 for sign, house and speed criteria, and indexes 0 and 2 for aspect criteria.
        /// </summary>
        public List<TChartPointDefinition> requiredPointDefinitions
        {
            get
            {
                List<TChartPointDefinition> result = new();
                foreach (ChartGenericSearchCriterion criterion in criteria)
                {
                    if (criterion.searchType != ChartSearchType.ChartSearchType_Astro) continue;
                    switch ((ChartAstroSearchCriterionType)criterion.criterionType)
                    {
                        case ChartAstroSearchCriterionType.ChartAstroCriterion_Placement_Sign:
                        case ChartAstroSearchCriterionType.ChartAstroCriterion_Placement_House:
                        case ChartAstroSearchCriterionType.ChartAstroCriterion_Speed_Category:
                            AddPointDefinition(result, criterion.searchParameters[0]);
                            break;
                        case ChartAstroSearchCriterionType.ChartAstroCriterion_Aspect:
                            AddPointDefinition(result, criterion.searchParameters[0]);
                            AddPointDefinition(result, criterion.searchParameters[2]);
                            break;
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Gathers the aspect definition at index 1 of each aspect criterion, skipping any whose
        /// parameter there is missing or of another type. Duplicates are kept.
        /// </summary>
        public List<TAspectDefn> requiredAspectDefns
        {
            get
            {
                var result = new List<TAspectDefn>();
                foreach (ChartGenericSearchCriterion criterion in criteria)
                {
                    if (criterion.searchType != ChartSearchType.ChartSearchType_Astro ||
                        (ChartAstroSearchCriterionType)criterion.criterionType != ChartAstroSearchCriterionType.ChartAstroCriterion_Aspect ||
                        criterion.searchParameters.Count < 2 ||
                        criterion.searchParameters[1] is not TAspectDefn defn)
                        continue;
                    result.Add(defn);
                }

                return result;
            }
        }
        
        /// <summary>
        /// Returns null when no aspect criteria exist. Otherwise it returns a full set, minor
        /// aspects included, in which only the aspects named by criteria are switched on.
        /// </summary>
        public TAspectSet? aspectSet
        {
            get
            {
                List<TAspectDefn> defns = requiredAspectDefns;
                if (defns.Count == 0) return null;
                TAspectSet result = new TAspectSet();
                result.addMinorAspectsFromDicts(TAspectSet.minorAspectDicts);
                // Every aspect is switched off first, so the only aspects left on are those
                // enabled by the loop below, matched by AspectID.
                foreach (TAspectDefn defn in result.AspectRecsLongitude)
                    defn.setIsOn(false);
                foreach (TAspectDefn defn in defns)
                    result.aspectDefnForID(defn.AspectID)?.setIsOn(true);
                return result;
            }
        }

        /// <summary>
        /// Builds a readable query such as "FIND (Sun in Aries) AND ( NOT(Moon in 1st House) )".
        /// The operator is written before each criterion except the first, matching how evaluation
        /// combines them.
        /// </summary>
        public string criteriaAsText
        {
            get
            {
                var result = new StringBuilder("FIND ");
                for (int index = 0; index < criteria.Count; index++)
                {
                    ChartGenericSearchCriterion criterion = criteria[index];
                    ChartSearchNestingAndBooleanType nestingAndBooleanType = nestingAndBooleanTypes[index];
                    if (index > 0)
                    {
                        switch (nestingAndBooleanType.booleanType)
                        {
                            case ChartSearchCriteriaBooleanType.ChartSearchCriteriaOperator_AND:
                                result.Append(" AND ");
                                break;
                            case ChartSearchCriteriaBooleanType.ChartSearchCriteriaOperator_OR:
                                result.Append(" OR ");
                                break;
                        }
                    }
                    // Negated criteria get an extra wrapper around their usual parentheses.
                    if (nestingAndBooleanType.negate)
                        result.Append("( NOT");
                    result.Append('(');
                    result.Append(criterion.criterionAsText);
                    result.Append(')');
                    if (nestingAndBooleanType.negate)
                        result.Append(" )");
                }

                return result.ToString();
            }
        }

        public ChartGenericSearchCriterion criterionAtIndex(int index)
        {
            return criteria[index];
        }
        
        /// <summary>
        /// Appends to both parallel lists together so that their indexes stay aligned.
        /// </summary>
        public void addCriterion(ChartGenericSearchCriterion criterion, ChartSearchNestingAndBooleanType nestingType)
        {
            criteria.Add(criterion);
            nestingAndBooleanTypes.Add(nestingType);
        }

        /// <summary>
        /// Removes the same index from both lists. An index out of range throws from the first list
        /// before either list changes.
        /// </summary>
        public void removeCriterionAtIndex(int index)
        {
            criteria.RemoveAt(index);
            nestingAndBooleanTypes.RemoveAt(index);
        }

        /// <summary>
        /// Returns the index of the first astro criterion that errorInCriterion rejects, or -1 if
        /// none is rejected. Details criteria are never checked.
        /// </summary>
        public int indexOfFirstCriterionWithError ()
        {
            for (var i = 0; i < criteria.Count; i++)
            {
                ChartGenericSearchCriterion criterion = criteria[i];
                if (criterion.searchType == ChartSearchType.ChartSearchType_Astro && criterion.errorInCriterion is not null)
                    return i;
            }

            return -1;
        }

        //   Simple chart details queries - string, date, lat/lon or chart type.
        public bool resultForStoredChart(TSF6Chart chart)
        {
            return resultForStoredChartOrCalculatedChart(chart, null);
        }

        //   Derived queries from calculated chart - aspects, postions
        public bool resultForCalculatedChart(CalculatedChart calculatedChart)
        {
            // A calculated chart with no stored chart never matches.
            return calculatedChart.chart != null && resultForStoredChartOrCalculatedChart(calculatedChart.chart, calculatedChart);
        }
        
        //   During a search, calculation is done only when necessary and then both details and calculations are used to determine the result.
        public bool resultForStoredChartOrCalculatedChart(TSF6Chart chart, CalculatedChart? calculatedChart)
        {
            // Fast-fail cases
            if (requiresChartCalculation && calculatedChart == null) return false;
            // An empty group matches nothing.
            if (criteria.Count == 0) return false;
            // Early exit is allowed only when every entry, the first included, is AND. With any OR
            // present, a false result could still be rescued by a later criterion.
            var allowsFastFail = nestingAndBooleanTypes.All(nesting => nesting.booleanType == ChartSearchCriteriaBooleanType.ChartSearchCriteriaOperator_AND);
            
            // Step through all criteria.
            List<bool> resultCache = new();
            for (var i = 0; i < criteria.Count; i++)
            {
                ChartGenericSearchCriterion criterion = criteria[i];
                ChartSearchNestingAndBooleanType nesting = nestingAndBooleanTypes[i];
                // Details criteria read only the stored chart. Astro criteria need the calculated
                // chart and are false without one.
                bool result = criterion.searchType == ChartSearchType.ChartSearchType_Details
                                  ? evaluateDetailsCriterion((ChartDetailsSearchCriterion)criterion, chart)
                                  : calculatedChart != null && evaluateAstroCriterion((ChartAstroSearchCriterion)criterion, calculatedChart);
                if (nesting.negate) result = !result;
                resultCache.Add(result);
                // Each result is stored after negation, so the combining pass below works on final
                // per-criterion values.
                if (allowsFastFail && !result) return false; // If all statements are AND, then a false statement is an immediate failure.
            }

            // Results are combined strictly left to right with no precedence. For example, with
            // results [true, false, false] and operators OR, AND, the value goes (true OR false) =
            // true, then true AND false = false.
            bool overallResult = resultCache[0];
            for (var i = 1; i < criteria.Count; i++)
            {
                ChartSearchNestingAndBooleanType nesting = nestingAndBooleanTypes[i];
                bool result = resultCache[i];
                switch (nesting.booleanType)
                {
                    case ChartSearchCriteriaBooleanType.ChartSearchCriteriaOperator_AND:
                        overallResult &= result;
                        break;
                    case ChartSearchCriteriaBooleanType.ChartSearchCriteriaOperator_OR:
                        // OR can only raise the running result to true; a false operand leaves the
                        // result as it was.
                        if (result) overallResult = true;
                        break;
                }
            }
            
            return overallResult;
        }

        /// <summary>
        /// Picks one field from the chart according to the criterion type, then tests it against
        /// the parameters in the first branch below whose field is set. An empty or null text field
        /// leaves every value unset, so the result is false.
        /// </summary>
        public bool evaluateDetailsCriterion(ChartDetailsSearchCriterion criterion, TSF6Chart chart)
        {
            string? criterionString = null;
            ETDateTime? criterionDateTime = null;
            double? criterionLon = null, criterionLat = null;
            int? criterionIndex = null;
            switch ((ChartDetailsSearchCriterionType)criterion.criterionType)
            {
                case ChartDetailsSearchCriterionType.ChartDetailsCriterion_Name:
                    criterionString = chart.StoredChart.NatalDetails.ChartName;
                    break;
                case ChartDetailsSearchCriterionType.ChartDetailsCriterion_Place:
                    criterionString = chart.StoredChart.NatalDetails.Place.longName();
                    break;
                case ChartDetailsSearchCriterionType.ChartDetailsCriterion_Comments:
                    criterionString = chart.Comments;
                    break;
                case ChartDetailsSearchCriterionType.ChartDetailsCriterion_Date:
                    criterionDateTime = chart.StoredChart.NatalDetails.DateTime;
                    break;
                case ChartDetailsSearchCriterionType.ChartDetailsCriterion_Lat:
                    criterionLat = chart.StoredChart.NatalDetails.Place.Lati;
                    break;
                case ChartDetailsSearchCriterionType.ChartDetailsCriterion_Lon:
                    criterionLon = chart.StoredChart.NatalDetails.Place.Longi;
                    break;
                case ChartDetailsSearchCriterionType.ChartDetailsCriterion_Type:
                    criterionIndex = (int)chart.StoredChart.EventType;
                    break;
            }

            if (!String.IsNullOrEmpty(criterionString))
            {
                string value = criterion.searchParameters[0]?.ToString() ?? "";
                // Text criteria do a case-insensitive substring match. An empty search string
                // never matches, so it does not select every chart.
                return value.Length > 0 && criterionString.Contains(value, StringComparison.OrdinalIgnoreCase);
            }
            
            if (criterionDateTime != null)
            {
                var start = (ETDateTime)criterion.searchParameters[0];
                var end = (ETDateTime)criterion.searchParameters[1];
                // The date range is half-open: the start is included and the end is excluded,
                // using ETDateTime.compare ordering.
                return criterionDateTime.compare(start) >= 0 && criterionDateTime.compare(end) < 0;
            }

            if (criterionLat != null)
            {
                var start = Convert.ToDouble(criterion.searchParameters[0]);
                var end = Convert.ToDouble(criterion.searchParameters[1]);
                return criterionLat >= start && criterionLat < end;
            }

            if (criterionLon != null)
            {
                var start = Convert.ToDouble(criterion.searchParameters[0]);
                var end = Convert.ToDouble(criterion.searchParameters[1]);
                // The longitude range uses the same half-open rule, so adjacent ranges such as
                // [0,10) and [10,20) never both match one chart.
                return criterionLon >= start && criterionLon < end;
            }

            if (criterionIndex != null)
            {
                // Parameter 0 holds the allowed event-type numbers, and the chart matches if its
                // type is among them.
                IEnumerable<int> items = (IEnumerable<int>)criterion.searchParameters[0];
                return items.ToList().Contains(criterionIndex.Value);
            }

            return false;
        }
        
        public bool evaluateAstroCriterion(ChartAstroSearchCriterion criterion, CalculatedChart calculatedChart) { 
            // Without calculated points, no astro criterion can match. Each case below finds its
            // points through FindPoint and returns false when a point is absent from the chart.
            if (calculatedChart.chartPoints == null) return false;
            ChartAstroSearchCriterionType type = (ChartAstroSearchCriterionType)criterion.criterionType;
            switch (type)
            {
                case ChartAstroSearchCriterionType.ChartAstroCriterion_Placement_Sign:
                    TChartPoint? placementSignPoint = FindPoint(calculatedChart, criterion.searchParameters[0]);
                    if (placementSignPoint == null) return false;
                    double placementSignPos = placementSignPoint.positionCelestial.longitude;
                    return ChartAstroSearchCriterion.positionIsInSignModeElement(placementSignPos, Convert.ToInt32(criterion.searchParameters[1]));

                case ChartAstroSearchCriterionType.ChartAstroCriterion_Placement_House:
                    TChartPoint? placementHousePoint = FindPoint(calculatedChart, criterion.searchParameters[0]);
                    if (placementHousePoint == null) return false;
                    double placementHousePos = placementHousePoint.positionCelestial.longitude;
                    // The point's longitude is turned into a house number by the chart's own house
                    // lookup, then matched against the house tag.
                    return ChartAstroSearchCriterion.houseIsInHouseMode(calculatedChart.chartPoints.isInHouse(placementHousePos), Convert.ToInt32(criterion.searchParameters[1]));

                case ChartAstroSearchCriterionType.ChartAstroCriterion_Aspect:
                    TChartPoint? aspectPoint1 = FindPoint(calculatedChart, criterion.searchParameters[0]), aspectPoint2 = FindPoint(calculatedChart, criterion.searchParameters[2]);
                    if (aspectPoint1 == null || aspectPoint2 == null || calculatedChart.aspectSet == null) return false;
                    // Searches the two points only against the chart's aspect set, as a natal
                    // chart. A result only counts if an aspect was found and its ID equals the
                    // requested aspect's ID.
                    TFoundAspect? foundAspect = Aspects.Aspects.findAspectFromPoint(aspectPoint1, aspectPoint2,aspectPoint1.positionCelestial, aspectPoint2.positionCelestial,
                                                                                    calculatedChart.aspectSet, TAspChartType.AS_Natal, false);
                    if (!foundAspect.anAspectWasFound) return false;
                    TAspectDefn aspectToCheck = (TAspectDefn)criterion.searchParameters[1];
                    return foundAspect.aspectID == aspectToCheck.AspectID;
                                        
                case ChartAstroSearchCriterionType.ChartAstroCriterion_Speed_Category:
                    TChartPoint? speedPoint = FindPoint(calculatedChart, criterion.searchParameters[0]);
                    if (speedPoint == null) return false;
                    int category = Convert.ToInt32(criterion.searchParameters[1]);
                    // Maps the point's speed status onto categories: Fast, Slow and
                    // StationaryDirect also count as Direct (0); StationaryRetro counts as both
                    // Retrograde (1) and Stationary (4); plain Retrograde matches only category 1.
                    switch (speedPoint.speedStatus)
                    {
                        case TChartPointSpeedStatus.SpeedStatus_Fast:
                            return category is 0 or 2;
                        case TChartPointSpeedStatus.SpeedStatus_Slow:
                            return category is 0 or 3;
                        case TChartPointSpeedStatus.SpeedStatus_StationaryDirect:
                            return category is 0 or 4;
                        case TChartPointSpeedStatus.SpeedStatus_StationaryRetro:
                            return category is 1 or 4;
                        case TChartPointSpeedStatus.SpeedStatus_Retrograde:
                            return category == 1;
                        default:
                            return false;
                    }
            }
            
            return false;
        }
        
        // ============
        
        private static void AddPointDefinition(List<TChartPointDefinition> list, object parameter)
        {
            // Skips parameters that are not point definitions, and skips points already listed
            // under isSamePoint, so each point appears once.
            if (parameter is not TChartPointDefinition defn || list.Any(existing => existing.isSamePoint(defn))) return;
            list.Add(defn);
        }
        
        private static TChartPoint? FindPoint(CalculatedChart chart, object parameter)
        {
            // Finds the calculated point that matches the definition through isSamePoint. It
            // returns null when the parameter is not a point definition, when the chart has no
            // points, or when no point matches.
            if (parameter is not TChartPointDefinition defn || chart.chartPoints is not { } points) return null;
            return points.points.FirstOrDefault(point => point.isSamePoint(defn));
        }
    }
}
