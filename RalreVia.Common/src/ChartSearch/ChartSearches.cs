/*
 * Keeps a capped, newest-first list of chart search criteria groups and a separate single "last
 * search" slot, both written through AppSettings. It also runs a search over every .SFcht file at
 * a file or directory path, collecting each matching chart with per-file counts, and can reorder
 * the results. findChartsWithSearchCriteriaGroup resets the result state, reads file headers to
 * get expected totals, then hands each file to searchSingleChartFile. That method tests each chart
 * either on its stored data or after calculating it. The internal DTO classes flatten groups,
 * criteria, nesting entries and typed parameter objects into plain, Kind-tagged records for
 * saving, and rebuild them on load.
 */
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RalreVia.Common.ChartSearch
{
    /// <summary>
    /// Holds searches newest first, never more than maxCount after loading or adding, and every
    /// method that changes the list writes the whole list back to the searches file at once.
    /// </summary>
    public class ChartSearchesList
    {
        // Max count of saved searches list
        public int maxCount { get; private set; }

        // Searches in memory
        public List<ChartSearchCriteriaGroup> items { get; private set; } = new List<ChartSearchCriteriaGroup>();

        public ChartSearchesList()
        {
		    int defMax = AppDefaults.shared.searchesMaxCount;
		    // A zero or negative setting falls back to 10, so a setting of 0 gives a cap of 10.
		    maxCount = defMax > 0 ? defMax : 10;
            // load runs after maxCount is set because it trims the loaded list to that cap.
            load();
        }

        public void setAsLatestUsedItem(ChartSearchCriteriaGroup item)
        {
            // If this item is alreay present in the saved list, then move it to the beginning of the list unless it's
            // already there. If it's not already in the the list, add a copy at the beginning of the list.
            int index = indexOfItemAlreadyInList(item);
            // A group not yet in the list is stored as item.Copy() rather than as the caller's
            // instance, and goes at the front.
            if (index < 0)
            {
                // Not in the list
                items.Insert(0, item.Copy());
                // Trimming drops entries from the end, which are the least recently used; with
                // maxCount 10 and 10 entries, the insert makes 11 and the last one is removed.
                while (items.Count > maxCount)
                    items.RemoveAt(items.Count - 1);

                // Saving happens only when the list changed; selecting the group that is already
                // first writes nothing.
                save();
            }
            else if (index != 0)
            {
                // It is in the list, but not at the first item. Make a new list with it as first
                var temp = items[index];
                // Remove before insert: a group at index 3 moves to 0 and the groups at 0 to 2
                // shift to 1 to 3.
                items.RemoveAt(index);
                items.Insert(0, temp);

                save();
            }

            // Otherwise it's already the first item
        }

        // Return the index of the first item of the same type. If none, it returns -1
        public int indexOfItemAlreadyInList(ChartSearchCriteriaGroup item)
        {
            // Matching uses isEqual and the first match wins; an empty list or no match gives -1.
            for (int i = 0; i < items.Count; i++)
                if (items[i].isEqual(item))
                    return i;

            return -1;
        }

        public ChartSearchCriteriaGroup itemAtIndex(int index)
        {
            // List indexing throws ArgumentOutOfRangeException for an index outside 0 to Count-1.
            return items[index];
        }

        public void deleteItemAtIndex(int index)
        {
            // The list is saved after the removal; an index that is out of range throws before
            // save is reached.
            items.RemoveAt(index);
            save();
        }

        public void clear()
        {
            items.Clear();
            save();
        }

        // Save all the items in the 'savedSearches' file
        public void save()
        {
            // Each group is flattened by ChartSearchDto.FromGroup, keeping the list order, so
            // newest stays first in the file.
            var store = new ChartSearchesStore
            {
                Version = 1,
                Items = items.Select(ChartSearchDto.FromGroup).ToList(),
            };
            AppSettings.Save(SettingsPaths.ChartSearchesFile, store);
        }

        // Save a single search as a 'last search'
        public static void saveLastSearch(ChartSearchCriteriaGroup group)
        {
            // Uses the same store shape as the searches list, but with one entry and its own file.
            var store = new ChartSearchesStore
            {
                Version = 1,
                Items = new List<ChartSearchDto> { ChartSearchDto.FromGroup(group) },
            };
            AppSettings.Save(SettingsPaths.LastChartSearchFile, store);
        }

        // Load the 'last search' and return it as a ChartSearchCriteriaGroup
        public static ChartSearchCriteriaGroup restoreLastSearch()
        {
            // A null store makes the comparison false, so a missing store and an empty Items list
            // both fall through to the default group.
            var store = AppSettings.Load<ChartSearchesStore>(SettingsPaths.LastChartSearchFile);
            if (store?.Items.Count > 0)
                return store.Items[0].ToGroup();

            // No 'last search' - return an empty search group
            var group = new ChartSearchCriteriaGroup();
            // The default group has one details criterion whose single parameter is an empty
            // string, joined with a default nesting entry.
            var initCriterion = new ChartDetailsSearchCriterion
            {
                searchParameters = new List<object> { "" }  // Empty name (search all)
            };
            group.addCriterion(initCriterion, new ChartSearchNestingAndBooleanType());
            return group;
        }

        // Load the searches from the 'savedSearches' file
        private void load()
        {
            // The result is used without a null check, unlike restoreLastSearch; the trim below
            // also caps a file saved under a larger maxCount.
            var store = AppSettings.LoadOrDefault<ChartSearchesStore>(SettingsPaths.ChartSearchesFile);
            items = store.Items.Select(dto => dto.ToGroup()).ToList();
            while (items.Count > maxCount)
                items.RemoveAt(items.Count - 1);
        }

        /// <summary>
        /// Private root object for both files; Version is written as 1 and is not read back
        /// anywhere in this code.
        /// </summary>
        private class ChartSearchesStore
        {
            public int Version { get; set; } = 1;
            public List<ChartSearchDto> Items { get; set; } = new List<ChartSearchDto>();
        }
    }

    /// <summary>
    /// One matching chart, with its source file and its position within that file's SF6Charts list.
    /// </summary>
    public class FoundChart
    {
        public FoundChart() {}
        public String fileWithPath { get; set; } = "";

        public int indexOfChartInFile { get; set; }
        public TSF6Chart SF6Chart { get; set; } = new TSF6Chart();
    }

    /// <summary>
    /// Result holder for one search at a time; each call to findChartsWithSearchCriteriaGroup
    /// clears the previous results before filling them.
    /// </summary>
    public class FoundCharts
    {
        public FoundCharts()
        {
		    // Restore last used order field, sort order and reverse order settings
		    int defaultOrder = AppDefaults.shared.foundSortOrder;
		    // Stored setting 0, 2, 3 and 4 map to specific orders; 1 and any other value give
		    // alphabetical.
		    sortOrder = defaultOrder switch
		    {
			    0 => FoundChartsSortOrder.SortOrder_Unsorted,
			    2 => FoundChartsSortOrder.SortOrder_Date,
			    3 => FoundChartsSortOrder.SortOrder_Type,
			    4 => FoundChartsSortOrder.SortOrder_Filename,
			    _ => FoundChartsSortOrder.SortOrder_Alphabetical,
		    };
		    reverseOrder = AppDefaults.shared.foundReverseOrder;
        }

        /// <summary>
        /// Counts only files that had at least one match.
        /// </summary>
        public int numFilesWithFoundCharts { get; set; }
        public List<FoundChart> foundCharts { get; set; } = new List<FoundChart>();
        /// <summary>
        /// One entry per file with matches, in search order.
        /// </summary>
        public List<int> numChartsPerFile { get; set; } = new List<int>();
        /// <summary>
        /// Running total parallel to numChartsPerFile; files with 2, 0 and 3 matches give
        /// numChartsPerFile [2, 3] and cumChartsPerFile [2, 5].
        /// </summary>
        public List<int> cumChartsPerFile { get; set; } = new List<int>();

        public String searchString { get; private set; } = "";
        public ChartSearchCriteriaGroup searchCriteria { get; private set; }

        public FoundChartsSortOrder sortOrder { get; set; }
        public bool reverseOrder { get; set; }
        /// <summary>
        /// Checked after each chart and after each file, so setting it stops the search at the next
        /// check. It is cleared at the start and end of a full search.
        /// </summary>
        public bool abort { get; set; }

        // Expected file and chart counts for the last search path
        public int numFilesExpected { get; private set; }
        /// <summary>
        /// Taken from file headers before searching, so a progress handler can compare
        /// numChartsSearched against it.
        /// </summary>
        public int numChartsExpected { get; private set; }

        // Actual counts for the last search
        public int numChartsFound { get; private set; }
        public int numChartsSearched { get; private set; }

        /// <summary>
        /// cumChartsFound is passed by ref so the running total carries across files. This method
        /// adds to the result lists without clearing them, which findChartsWithSearchCriteriaGroup
        /// does first.
        /// </summary>
        public void searchSingleChartFile(ref int cumChartsFound, String fileWithPath, Action progressBlock)
        {
            var chartCollection = TSF6ChartCollection.FromFile(fileWithPath);
            int numChartsFoundInFile = 0;
            int numChartsInFile = chartCollection.SF6Charts.Count;

            for (int chartIndex = 0; chartIndex < numChartsInFile; chartIndex++)
            {
                var masterChart = chartCollection.SF6Charts[chartIndex];
                bool searchResult;

                // Only a group that asks for calculation pays for it. A null searchCriteria takes
                // the stored-data branch and yields false for every chart.
                if (searchCriteria?.requiresChartCalculation ?? false)
                {
                    // Calculate the chart, so we can use calculated chart search criteria
                    var calculatedChart = new CalculatedChart();
                    // The group's required point definitions and aspect set are passed in so the
                    // calculated chart contains what its criteria test.
                    calculatedChart.calculateChart(masterChart, AppDefaults.shared.defPlanetOptions, pointDefinitions: searchCriteria.requiredPointDefinitions, searchCriteria.aspectSet);
                    searchResult = searchCriteria.resultForCalculatedChart(calculatedChart);
                }
                else
                {
                    // Only test stored chart data
                    searchResult = searchCriteria?.resultForStoredChart(masterChart) ?? false;
                }

                // Counts every chart tested, whether or not it matched.
                numChartsSearched++;
                if (searchResult)
                {
                    var foundChart = new FoundChart
                    {
                        SF6Chart = masterChart,
                        fileWithPath = fileWithPath,
                        indexOfChartInFile = chartIndex,
                    };
                    foundCharts.Add(foundChart);

                    numChartsFoundInFile += 1;
                    numChartsFound += 1;
                }

                // Progress fires once per chart, after the counters are updated, so a handler sees
                // current numbers.
                progressBlock?.Invoke();

                // The chart being processed is fully recorded before the abort check, so stopping
                // never loses it.
                if (abort)
                    break;
            }

            // A file with no matches adds nothing, keeping the two per-file lists aligned with
            // files that contributed matches. After an abort, the file's partial count is still
            // recorded.
            if (numChartsFoundInFile > 0)
            {
                numFilesWithFoundCharts += 1;
                numChartsPerFile.Add(numChartsFoundInFile);
                cumChartsFound += numChartsFoundInFile;
                cumChartsPerFile.Add(cumChartsFound);
            }
        }

        // Count the expected files and charts in the 'path'
        public void countExpectedFilesAndChartsInPath(String path)
        {
            // A file whose header cannot be read is skipped entirely and adds nothing to either
            // count.
            int cnt = 0;
            int totCnt = 0;

            // Go through all .SFcht
            foreach (var chartCollectionPath in EnumerateChartFiles(path))
            {
                try
                {
                    // Reads only the header, enough for the chart count, without loading the
                    // charts.
                    TSF6ChartCollection chartCollection = TSF6ChartCollection.FromFileHeaderOnly(chartCollectionPath);
                    ++cnt;
                    totCnt += chartCollection.Header.NumCharts;
                }
                catch
                {
                    // Ignore invalid chart collections
                }
            }

            numFilesExpected = cnt;
            numChartsExpected = totCnt;
        }

        public void findChartsWithSearchCriteriaGroup(ChartSearchCriteriaGroup searchCriteriaGroup, String path, Action progressBlock, Action completionBlock)
        {
            abort = false;
            // Counting walks the path once before the search walks it again, so the expected
            // totals exist before the first progress call.
            countExpectedFilesAndChartsInPath(path);

            // Set before the loop because searchSingleChartFile reads searchCriteria for every
            // chart.
            searchCriteria = searchCriteriaGroup;
            numFilesWithFoundCharts = 0;
            foundCharts.Clear();
            numChartsPerFile.Clear();
            cumChartsPerFile.Clear();
            numChartsFound = 0;
            numChartsSearched = 0;

            // The running total for cumChartsPerFile starts at zero for each search.
            int cumChartsFound = 0;
            foreach (var chartCollectionPath in EnumerateChartFiles(path))
            {
                searchSingleChartFile(ref cumChartsFound, chartCollectionPath, progressBlock);
                if (abort)
                    break;
            }

            // Completion is invoked even when the search was aborted, with whatever results were
            // gathered.
            completionBlock?.Invoke();

            abort = false;
        }

        public void sort()
        {
            // Chooses between ChartName and ChartNameReversed for every name-based ordering.
            bool reverseNames = AppDefaults.shared.chartOpenReverseNames;

            // LINQ OrderBy is stable, so charts with equal keys keep their search order. Names
            // compare ordinally, ignoring case. Unsorted leaves the found order as it is.
            IEnumerable<FoundChart> foundChartsSorted = sortOrder switch
            {
                FoundChartsSortOrder.SortOrder_Alphabetical => foundCharts
                    .OrderBy(chart => reverseNames
                        ? chart.SF6Chart.StoredChart.EventDetails.ChartNameReversed
                        : chart.SF6Chart.StoredChart.EventDetails.ChartName,
                        StringComparer.OrdinalIgnoreCase),
                FoundChartsSortOrder.SortOrder_Date => foundCharts
                    .OrderBy(chart => chart.SF6Chart.StoredChart.EventDetails.JDUT),
                FoundChartsSortOrder.SortOrder_Type => foundCharts
                    .OrderBy(chart => chart.SF6Chart.StoredChart.EventType)
                    .ThenBy(chart => reverseNames
                        ? chart.SF6Chart.StoredChart.EventDetails.ChartNameReversed
                        : chart.SF6Chart.StoredChart.EventDetails.ChartName,
                        StringComparer.OrdinalIgnoreCase),
                FoundChartsSortOrder.SortOrder_Filename => foundCharts
                    .OrderBy(chart => chart.fileWithPath, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(chart => reverseNames
                        ? chart.SF6Chart.StoredChart.EventDetails.ChartNameReversed
                        : chart.SF6Chart.StoredChart.EventDetails.ChartName,
                        StringComparer.OrdinalIgnoreCase),
                _ => foundCharts,
            };

            // Reversal applies after sorting, so alphabetical becomes Z to A; with Unsorted it
            // reverses the discovery order. foundCharts is replaced by a new list.
            foundCharts = reverseOrder
                ? foundChartsSorted.Reverse().ToList()
                : foundChartsSorted.ToList();

		    // Save the field type, sort order and reverse order as default values in settings
		    AppDefaults.shared.foundSortOrder = (int)sortOrder;
		    // The chosen order and reverse flag become the defaults read by the constructor next
		    // time.
		    AppDefaults.shared.foundReverseOrder = reverseOrder;
            // The write is debounced, so several sorts in quick succession can share one save.
            AppDefaults.shared.SaveDebounced(250);
        }

        /// <summary>
        /// Lazy iterator that accepts either a single file or a directory; a blank path yields
        /// nothing.
        /// </summary>
        private static IEnumerable<string> EnumerateChartFiles(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                yield break;

            if (File.Exists(path))
            {
                // A direct file path must have the SFcht extension, compared without the dot and
                // ignoring case. A file named this way is not checked for the hidden attribute.
                if (string.Equals(Path.GetExtension(path).TrimStart('.'), "SFcht", StringComparison.OrdinalIgnoreCase))
                    yield return path;
                yield break;
            }

            if (!Directory.Exists(path))
                yield break;

            // Directories are searched recursively, and files marked hidden are left out.
            foreach (var file in Directory.EnumerateFiles(path, "*.SFcht", SearchOption.AllDirectories))
            {
                if ((File.GetAttributes(file) & FileAttributes.Hidden) != FileAttributes.Hidden)
                    yield return file;
            }
        }
    }

    // Serialization DTOs

    internal class ChartSearchDto
    {
        /// <summary>
        /// Criteria and nesting entries are parallel lists matched by index.
        /// </summary>
        public List<ChartCriterionDto> Criteria { get; set; } = new();
        public List<ChartNestingDto> NestingAndBooleanTypes { get; set; } = new();

        /// <summary>
        /// Copies both lists in order without checking that their lengths agree.
        /// </summary>
        public static ChartSearchDto FromGroup(ChartSearchCriteriaGroup group) => new()
        {
            Criteria = group.criteria.Select(ChartCriterionDto.FromCriterion).ToList(),
            NestingAndBooleanTypes = group.nestingAndBooleanTypes.Select(ChartNestingDto.FromNesting).ToList(),
        };

        public ChartSearchCriteriaGroup ToGroup()
        {
            // Nesting entries beyond the criteria count are kept; only a shortfall is padded, so 3
            // criteria with 1 nesting entry get 2 default entries appended.
            var group = new ChartSearchCriteriaGroup
            {
                criteria = Criteria.Select(dto => dto.ToCriterion()).ToList(),
                nestingAndBooleanTypes = NestingAndBooleanTypes.Select(dto => dto.ToNesting()).ToList(),
            };
            // Ensure nesting count matches criteria count
            while (group.nestingAndBooleanTypes.Count < group.criteria.Count)
                group.nestingAndBooleanTypes.Add(new ChartSearchNestingAndBooleanType());
            // Called after padding so the group is prepared with aligned lists before it is
            // returned.
            group.prepareForSearch();
            return group;
        }
    }

    /// <summary>
    /// Enum values are stored as plain ints.
    /// </summary>
    internal class ChartCriterionDto
    {
        public int SearchType { get; set; }
        public int CriterionType { get; set; }
        public List<ChartParameterDto> Parameters { get; set; } = new();

        public static ChartCriterionDto FromCriterion(ChartGenericSearchCriterion criterion) => new()
        {
            SearchType = (int)criterion.searchType,
            CriterionType = criterion.criterionType,
            Parameters = criterion.searchParameters.Select(ChartParameterDto.FromParameter).ToList(),
        };

        public ChartGenericSearchCriterion ToCriterion()
        {
            // Only the details search type gives a details criterion; every other stored value,
            // including unknown ones, becomes an astro criterion.
            ChartGenericSearchCriterion criterion = SearchType == (int)ChartSearchType.ChartSearchType_Details
                ? new ChartDetailsSearchCriterion()
                : new ChartAstroSearchCriterion();

            // The criterion type is copied back unchanged and never checked against the search
            // type.
            criterion.criterionType = CriterionType;
            criterion.searchParameters = Parameters.Select(parameter => parameter.ToParameter()).ToList();
            return criterion;
        }
    }

    internal class ChartNestingDto
    {
        /// <summary>
        /// Nesting level, boolean operator and negation are stored as plain values, with the
        /// operator cast to and from int.
        /// </summary>
        public int NestingLevel { get; set; }
        public int BooleanType { get; set; }
        public bool Negate { get; set; }

        public static ChartNestingDto FromNesting(ChartSearchNestingAndBooleanType nesting) => new()
        {
            NestingLevel = nesting.nestingLevel,
            BooleanType = (int)nesting.booleanType,
            Negate = nesting.negate,
        };

        public ChartSearchNestingAndBooleanType ToNesting() => new()
        {
            nestingLevel = NestingLevel,
            booleanType = (ChartSearchCriteriaBooleanType)BooleanType,
            negate = Negate,
        };
    }

    /// <summary>
    /// Kind names which value field holds the data; for an aspect, IntValue, StringValue and
    /// DoubleValue hold ID, abbreviation and angle together.
    /// </summary>
    internal class ChartParameterDto
    {
        public string Kind { get; set; } = "";
        public string? StringValue { get; set; }
        public int IntValue { get; set; }
        public double DoubleValue { get; set; }
        public List<int>? IntValues { get; set; }
        public ETDateTime? DateValue { get; set; }
        public ChartPointDto? PointValue { get; set; }

        // Converts a typed parameter to a DTO: string, int, double/float, int list, ETDateTime,
        // TChartPointDefinition or TAspectDefn
        public static ChartParameterDto FromParameter(object parameter) => parameter switch
        {
            string s => new ChartParameterDto { Kind = "String", StringValue = s },
            int i => new ChartParameterDto { Kind = "Int", IntValue = i },
            double d => new ChartParameterDto { Kind = "Double", DoubleValue = d },
            float f => new ChartParameterDto { Kind = "Double", DoubleValue = f },
            List<int> list => new ChartParameterDto { Kind = "IntList", IntValues = new List<int>(list) },
            IEnumerable<int> seq => new ChartParameterDto { Kind = "IntList", IntValues = seq.ToList() },
            ETDateTime dt => new ChartParameterDto { Kind = "Date", DateValue = dt },
            TChartPointDefinition point => new ChartParameterDto { Kind = "Point", PointValue = ChartPointDto.FromPoint(point) },
            TAspectDefn aspect => new ChartParameterDto { Kind = "Aspect", IntValue = (int)aspect.AspectID, StringValue = aspect.Abbr, DoubleValue = aspect.Angle },
            _ => new ChartParameterDto { Kind = "String", StringValue = parameter.ToString() ?? "" },
        };

        /// <summary>
        /// Round trips change some types: a float comes back as double, and any int sequence comes
        /// back as a List&lt;int&gt;. An unknown type is saved through ToString and comes back as a
        /// string. Missing values give an empty string, an empty list, a new ETDateTime or a
        /// default point from AsPoint. An unknown Kind reads StringValue.
        /// </summary>
        public object ToParameter() => Kind switch
        {
            "String" => StringValue ?? "",
            "Int" => IntValue,
            "Double" => DoubleValue,
            "IntList" => IntValues ?? new List<int>(),
            "Date" => DateValue ?? new ETDateTime(),
            "Point" => PointValue?.ToPoint() ?? TChartPointDefinition.AsPoint(3),
            "Aspect" => AspectForId(IntValue, StringValue, DoubleValue),
            _ => StringValue ?? "",
        };

        // Resolves a TAspectDefn from aspect ID, restoring from standard aspect defaults or reconstructing custom ones
        private static TAspectDefn AspectForId(int aspectId, string? abbr, double angle)
        {
            // A fresh aspect set with minor aspects is built on every call. When the ID is found
            // there, the saved angle and abbreviation are ignored.
            var set = new RalreVia.Common.Aspects.TAspectSet();
            set.addMinorAspectsFromDicts(RalreVia.Common.Aspects.TAspectSet.minorAspectDicts);
            var match = set.aspectDefnForID((RalreVia.Common.Aspects.TAspectID)aspectId);
            if (match != null) return match;
            // Fallback: reconstruct with saved angle
            var custom = new TAspectDefn { AspectID = (RalreVia.Common.Aspects.TAspectID)aspectId, Angle = angle, };
            if (!string.IsNullOrEmpty(abbr))
                custom.Abbr = abbr;
            return custom;
        }
    }

    /// <summary>
    /// Stores every field of a point regardless of type; ToPoint decides which fields are used.
    /// </summary>
    internal class ChartPointDto
    {
        public int PointType { get; set; }
        public int PointID1 { get; set; }
        public int PointID2 { get; set; }
        public double FixedPos { get; set; }
        public string Filename { get; set; } = "";
        public string NameFull { get; set; } = "";
        public string NameFullNoThe { get; set; } = "";
        public string AbbrFull { get; set; } = "";
        public string GlyphAsString { get; set; } = "";
        public FixedStarDefinitionDto? FixedStar { get; set; }
        public ArabicPartDefinitionDto? ArabicPart { get; set; }
        public bool IsAspectedExtraPoint { get; set; }

        /// <summary>
        /// Names, glyph and file name are saved for every point type, even those whose factory
        /// methods rebuild them.
        /// </summary>
        public static ChartPointDto FromPoint(TChartPointDefinition point) => new()
        {
            PointType = (int)point.pointType,
            PointID1 = point.pointID1,
            PointID2 = point.pointID2,
            FixedPos = point.fixedPos,
            Filename = point.filename,
            NameFull = point.nameFull,
            NameFullNoThe = point.nameFullNoThe,
            AbbrFull = point.abbrFull,
            GlyphAsString = point.glyphAsString,
            FixedStar = FixedStarDefinitionDto.FromFixedStarDefinition(point.fixedStar),
            ArabicPart = ArabicPartDefinitionDto.FromArabicPartDefinition(point.arabicPart),
            IsAspectedExtraPoint = point.isAspectedExtraPoint,
        };

        // Reconstructs a TChartPointDefinition via its factory methods,
        // then patches the stored fields for point types not covered by them
        public TChartPointDefinition ToPoint()
        {
            // Known types are rebuilt through their factory methods from the IDs or position, so
            // the saved name fields are not used for them.
            var point = new TChartPointDefinition();
            switch ((TChartPointType)PointType)
            {
                case TChartPointType.CP_Point:
                    point.setAsPoint(PointID1);
                    break;
                case TChartPointType.CP_MidPoint:
                    point.setAsMidpoint(PointID1, PointID2);
                    break;
                case TChartPointType.CP_SwissEphBody:
                    point.setAsSwissEphBody(PointID1);
                    break;
                case TChartPointType.CP_FixedPoint:
                    point.setAsFixedPos(FixedPos);
                    break;
                case TChartPointType.CP_SignBoundary:
                    // setAsSignBoundary gets one less than the stored pointID1, so a stored 5 is
                    // passed as 4.
                    point.setAsSignBoundary(PointID1 - 1);
                    break;
                case TChartPointType.CP_HouseCusp:
                    point.setAsHouseCusp(PointID1);
                    break;
                case TChartPointType.CP_NodeApside:
                    point.setAsNodeApside(PointID1, (TNodeApsideType)PointID2);
                    break;
                // A star or part whose sub-record is null skips its case and falls to the default
                // branch, restoring scalar fields only.
                case TChartPointType.CP_Star when FixedStar != null:
                    point.setAsFixedStar(FixedStar.ToFixedStarDefinition());
                    break;
                case TChartPointType.CP_Part when ArabicPart != null:
                    point.setAsArabicPart(ArabicPart.ToArabicPartDefinition());
                    break;
                default:
                    // Patch scalar fields only for point types not covered by factory methods
                    point.pointType = (TChartPointType)PointType;
                    point.pointID1 = PointID1;
                    point.pointID2 = PointID2;
                    point.fixedPos = FixedPos;
                    point.filename = Filename;
                    point.nameFull = NameFull;
                    point.nameFullNoThe = NameFullNoThe;
                    point.abbrFull = AbbrFull;
                    point.glyphAsString = GlyphAsString;
                    break;
            }
            // Restored for every type, after any factory call.
            point.isAspectedExtraPoint = IsAspectedExtraPoint;
            return point;
        }
    }
}
