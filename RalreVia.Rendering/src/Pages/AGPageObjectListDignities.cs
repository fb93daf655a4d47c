/*
 * Builds two dignity tables for the first page chart. AGPageObjectListDignities calculates almuten
 * results with the shared essential dignities settings. It gives one row per planet-type point,
 * showing the point glyph, the point found in each dignity table slot and a signed score.
 * AGPageObjectAlmutenFull picks one almuten definition by almutenIndex from a day or a night list
 * and shows its top seven points as a glyph row above a score row. It also keeps the definition
 * and results, so a click can open a popup describing the winner and the definition's components.
 */
using RalreVia.Common;
using RalreVia.Common.Dignities;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartDignities;
using RalreVia.Common.Planets;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace RalreVia.Rendering.Pages
{
    public class AGPageObjectListDignities : AGPageObjectList
    {
        public AGPageObjectListDignities()
        {
            pageObjectCategory = PageObjectCategory.PageObject_AspectsList;

            // Each column's columnTypeId selects the cell that DignityItemForColumn builds, so the
            // order here is the on-screen order.
            columns = new List<AGPageObjectColumn>
            {
                AGPageObjectColumn.columnOfType(0, 2, "Point"),
                AGPageObjectColumn.columnOfType(1, 2, "Ruler"),
                AGPageObjectColumn.columnOfType(2, 2, "Exalt"),
                AGPageObjectColumn.columnOfType(3, 2, "Trip"),
                AGPageObjectColumn.columnOfType(4, 2, "Term"),
                AGPageObjectColumn.columnOfType(5, 2, "Face"),
                AGPageObjectColumn.columnOfType(6, 2, "Detri"),
                AGPageObjectColumn.columnOfType(7, 2, "Fall"),
                AGPageObjectColumn.columnOfType(8, 2, "Score")
            };
        }

        protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts(IList<CalculatedChart> pageCharts)
        {
            // Only the first page chart is used; chartIndexesToUse is not consulted.
            var chart = pageCharts.FirstOrDefault();
            if (chart?.chartPoints is null)
            {
                return new List<IList<AGPageObjectDataItem>>();
            }

            Dignities essDig = Dignities.essDig;
            AlmutenDefn? almDefn = essDig.almutenDefinition;
            // Without an almuten definition on the shared settings nothing can be calculated, so
            // no rows are returned.
            if (almDefn is null)
            {
                return new List<IList<AGPageObjectDataItem>>();
            }

            AlmutenResults essDigResults = ChartDignities.calcAlmuten(almDefn, chart, essDig, -1);
            // The saved report preference decides the ordering: a SortOrderEssDig of 1 sets
            // sortByScore, and this is set before pointIndexForChartSorted is read below.
            ReportSortPrefs savedSettings = RalreVia.Common.Settings.AppSettings.LoadOrDefault<ReportSortPrefs>(RalreVia.Common.Settings.SettingsPaths.ReportsFile);
            essDigResults.sortByScore = savedSettings.SortOrderEssDig == 1;

            var result = new List<IList<AGPageObjectDataItem>>();
            foreach (int pointIndex in essDigResults.pointIndexForChartSorted)
            {
                // Sorted chart indexes are checked against the point list, and points that are not
                // CP_Point are dropped before any result lookup.
                if (pointIndex < 0 || pointIndex >= chart.chartPoints.points.Count)
                {
                    continue;
                }
                if (chart.chartPoints.points[pointIndex].pointType != TChartPointType.CP_Point)
                {
                    continue;
                }

                int pointId = chart.chartPoints.points[pointIndex].pointID1;
                // almutenPointResults is indexed by point ID minus one, so pointID1 3 reads entry
                // 2; IDs without an entry are skipped.
                int resultIndex = pointId - 1;
                if (resultIndex < 0 || resultIndex >= essDigResults.almutenPointResults.Count)
                {
                    continue;
                }

                var almutenPointResult = essDigResults.almutenPointResults[resultIndex];
                var chartPoint = chart.chartPoints.points[pointIndex];
                var row = new List<AGPageObjectDataItem>();
                // One cell is built per column, in column order.
                foreach (var column in columns)
                {
                    row.Add(DignityItemForColumn(column.columnTypeId, chartPoint, almutenPointResult));
                }
                result.Add(row);
            }
            return result;
        }

        /// <summary>
        /// Column 0 is the point glyph, and 8 or above is the score. Columns 1 to 7 show the glyph
        /// of the point stored in a dignity table slot, with any special text appended.
        /// </summary>
        private static AGPageObjectDataItem DignityItemForColumn(int columnType, TChartPoint chartPoint, AlmutenPointResult result)
        {
            if (columnType == 0)
            {
                return AGPageObjectDataItem.Glyph(chartPoint.getGlyphFull(), PointColor(chartPoint.pointID1));
            }
            if (columnType >= 8)
            {
                // A score of -99 is shown blank; otherwise non-zero scores carry a sign, so 3
                // gives "+3", -2 gives "-2" and 0 gives "0".
                string scoreText = result.almutenPointScore.score != -99
                    ? result.almutenPointScore.score.ToString("+0;-0;0", CultureInfo.InvariantCulture)
                    : "";
                // Special text for the score sits at slot 9 of specialItems and is appended after
                // a space when present.
                string scoreSpecial = 9 < result.specialItems.Count ? result.specialItems[9] : "";
                if (!string.IsNullOrWhiteSpace(scoreSpecial))
                {
                    scoreText += " " + scoreSpecial;
                }
                return AGPageObjectDataItem.Text(scoreText);
            }
            // Columns 1 to 7 map to table slots 0, 1, 2, 5, 6, 7 and 8, so slots 3 and 4 are never
            // shown; for example, the Term column reads tableItems[5] and specialItems[5].
            int tableIndex = columnType switch
            {
                1 => 0,
                2 => 1,
                3 => 2,
                4 => 5,
                5 => 6,
                6 => 7,
                7 => 8,
                _ => -1,
            };
            // Unmapped columns or missing slots give an empty text cell.
            if (tableIndex < 0 || tableIndex >= result.tableItems.Count)
            {
                return AGPageObjectDataItem.Text("");
            }
            int scoreItem = result.tableItems[tableIndex];
            string specialItem = tableIndex < result.specialItems.Count ? result.specialItems[tableIndex] : "";
            // A slot holding a defined ChartPoint value above zero is drawn as that point's glyph
            // and colour; zero, negative or undefined values show a light grey dash.
            if (System.Enum.IsDefined(typeof(ChartPoint), scoreItem) && scoreItem > 0)
            {
                string glyphAsString = GlyphHelper.StringFromGlyphAsChar(PointTables.BasicPointGlyph[scoreItem]);
                if (!string.IsNullOrWhiteSpace(specialItem))
                {
                    glyphAsString += " " + specialItem;
                }
                return AGPageObjectDataItem.Glyph(glyphAsString, PointColor(scoreItem));
            }
            return AGPageObjectDataItem.Glyph("-", System.Windows.Media.Colors.LightGray);
        }

        /// <summary>
        /// IDs that are defined ChartPoint values above zero use the current catalogue colour;
        /// anything else is black.
        /// </summary>
        private static System.Windows.Media.Color PointColor(int pointId)
        {
            if (System.Enum.IsDefined(typeof(ChartPoint), pointId) && pointId > 0)
            {
                return AGPageObject.ColorFromLongInt(RalreVia.Common.Colors.ColorCatalog.shared.currentPointColors.colorForPoint((ChartPoint)pointId));
            }
            return System.Windows.Media.Colors.Black;
        }
    }

    /// <summary>
    /// Shows a single almuten as a strip with no column headers, whose height shrinks to its two
    /// data lines.
    /// </summary>
    public class AGPageObjectAlmutenFull : AGPageObjectList
    {
        /// <summary>
        /// Position in the day or night definition list, which is chosen per chart; a value out of
        /// range blanks the display.
        /// </summary>
        public int almutenIndex { get; set; }
        public AlmutensListType almutensListType { get; set; }

        /// <summary>
        /// Definition and results of the last successful build, read by the click handler; both
        /// become null when a build produces no rows, so clicks then do nothing.
        /// </summary>
        private AlmutenDefn? defn = null;
        private AlmutenResults? results = null;

        public AGPageObjectAlmutenFull()
        {
            pageObjectCategory = PageObjectCategory.PageObject_PointsList;

            // Seven identical columns, one per top-ranked point; the column count also caps how
            // many points are shown.
            columns = Enumerable.Range(0, 7).Select(_ =>
                AGPageObjectColumn.columnOfType(0, 1.6, "")).ToList();
            includeColumnHeaders = false;
            autoShrinkHeightToDataLines = true;
            almutenIndex = 0;
        }

        protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts(IList<CalculatedChart> pageCharts)
        {
            CalculatedChart? chart = pageCharts.FirstOrDefault();
            if (chart?.chartPoints is null)
            {
                header.text = "";
                defn = null;
                results = null;
                return new List<IList<AGPageObjectDataItem>>();
            }

            // A new Dignities loaded with predefined list A supplies the definitions, and whether
            // the chart is a daytime chart picks which list is used.
            Dignities localDig = new Dignities { almutenIndex = 0 };
            localDig.setAlmutenPredefinedListA();
            IReadOnlyList<AlmutenDefn> allDefns = chart.chartPoints.isDaytimeChart ? localDig.almutenDefinitionsForDaytimeChart : localDig.almutenDefinitionsForNighttimeChart;
            if (almutenIndex < 0 || almutenIndex >= allDefns.Count)
            {
                header.text = "";
                defn = null;
                results = null;
                return new List<IList<AGPageObjectDataItem>>();
            }

            defn = allDefns[almutenIndex];
            // The definition's own rulership setting is applied to localDig before calcAlmuten
            // receives it.
            localDig.rulerships.rulershipLevel = (int)defn.almutenStruct.Rulerships;
            results = ChartDignities.calcAlmuten(defn, chart, localDig, -1);

            var sortedItems = results.almutenPointResultsSorted;
            header.text = defn.fullName;
            var glyphItems = new List<AGPageObjectDataItem>();
            var scoreItems = new List<AGPageObjectDataItem>();

            // Missing places are padded with "-" in both rows, so three results give three glyphs
            // followed by four dashes.
            for (int i = 0; i < columns.Count; i++)
            {
                if (i >= sortedItems.Count)
                {
                    glyphItems.Add(AGPageObjectDataItem.Text("-"));
                    scoreItems.Add(AGPageObjectDataItem.Text("-"));
                    continue;
                }

                var almutenPointResult = sortedItems[i].almutenPointScore;
                glyphItems.Add(PointGlyphDataItem(almutenPointResult.point));
                scoreItems.Add(AGPageObjectDataItem.Text(almutenPointResult.score.ToString(CultureInfo.InvariantCulture)));
            }

            // Row 0 holds the glyphs and row 1 the matching scores, column by column.
            return new List<IList<AGPageObjectDataItem>> { glyphItems, scoreItems };
        }

        /// <summary>
        /// Any left click, on whatever cell, opens the same popup for the whole definition.
        /// </summary>
        protected override void dataWasClickedForColumnIndex(int columnIndex, int itemIndex, Rect itemRect, bool rightButton)
        {
            if (rightButton)
            {
                return;
            }
            if (defn is null || results is null)
            {
                return;
            }

            var sb = new System.Text.StringBuilder();
            sb.Append(defn.fullName);
            sb.Append("\n\n");

            var sorted = results.almutenPointResultsSorted;
            if (sorted.Count == 0)
            {
                sb.Append("There were no points with any diginity for this Almuten.");
                sb.Append("\n\n");
            }
            else
            {
                // Names the top point, then the following ones up to highestScoreCount, joined
                // with " / "; a count of 2 names sorted[0] / sorted[1], and a count of 1 names
                // only sorted[0].
                int topPoint = sorted[0].almutenPointScore.point;
                sb.Append(PointNameNoThe(topPoint));

                int count = results.highestScoreCount;
                for (int i = 1; i < count && i < sorted.Count; i++)
                {
                    topPoint = sorted[i].almutenPointScore.point;
                    sb.AppendFormat(CultureInfo.CurrentCulture, " / {0}", PointNameNoThe(topPoint));
                }

                sb.Append("\n\n");
            }

            var componentsBuilder = new System.Text.StringBuilder();
            componentsBuilder.Append("Components: ");
            // The components are the definition's summation point names, separated by commas.
            var names = defn.summationPointNames();
            for (int i = 0; i < names.Count; i++)
            {
                string pointName = names[i];
                componentsBuilder.Append(pointName);
                if (i < names.Count - 1)
                {
                    componentsBuilder.Append(", ");
                }
            }

            // The description is appended only when it is not empty.
            if (defn.description.Length > 0)
            {
                componentsBuilder.Append("\n\nDescription: ");
                componentsBuilder.Append(defn.description);
            }

            showPopupInterpsWithMainHeader("", sb.ToString(), componentsBuilder.ToString());
        }

        protected override void presentConfigurationOptionsFromPoint(System.Windows.Point point)
        {
            // Configuration requests show the same popup as a left click.
            dataWasClickedForColumnIndex(0, 0, Rect.Empty, false);
        }

        private static string PointNameNoThe(int point)
        {
            // Points outside the name table fall back to their number as text, so an out-of-range
            // 99 becomes "99".
            if (point < 0 || point >= PointTables.NoThePointName.Length)
            {
                return point.ToString(CultureInfo.InvariantCulture);
            }
            return PointTables.NoThePointName[point];
        }
    }
}
