/*
 * Builds the rows of an almuten list and answers clicks and right-clicks on them.
 * dataItemsForPageCharts picks the daytime or nighttime definitions from a cached Dignities set
 * and computes each definition's results. It stores each definition and its results in two
 * parallel lists, indexed by row. dataWasClickedForColumnIndex reads those lists to build its
 * popup, so a click reflects the last rebuild. The configuration menu writes almutenIndex and then
 * calls applyConfigurationChanges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

using RalreVia.Common;
using RalreVia.Common.Colors;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartDignities;
using RalreVia.Common.Dignities;
using RalreVia.Common.Planets;

namespace RalreVia.Rendering.Pages
{
    // Almuten list object: each row shows the definition's brief label, then the winning point's glyph
    // in the middle column, or the two top glyphs in the outer columns when the top scores tie.
    public class AGPageObjectAlmutenBrief : AGPageObjectList
    {
        /// <summary>
        /// Zero or more selects one definition to show as a single row. Any negative value shows
        /// every definition, one per row, and also stops the configuration menu from opening.
        /// </summary>
        public int almutenIndex { get; set; }

        public AlmutensListType almutensListType { get; set; }

        /// <summary>
        /// Cached definition set, shared by every row and changed for each row by the rulership
        /// step in dataItemsForPageCharts.
        /// </summary>
        private Dignities _almutenSet;
        /// <summary>
        /// List type the cache was built for. It is null until the first build, so the first call
        /// always builds the set.
        /// </summary>
        private AlmutensListType? _loadedListType;

        /// <summary>
        /// _rowDefns[i] and _rowResults[i] describe output row i. Both lists are cleared and filled
        /// together, so their counts stay equal.
        /// </summary>
        private readonly List<AlmutenDefn> _rowDefns = new List<AlmutenDefn>();
        private readonly List<AlmutenResults> _rowResults = new List<AlmutenResults>();

        // Last defn/results drawn (fallback for clicks if row index out of range).
        private AlmutenDefn _lastDefn;
        private AlmutenResults _lastResults;

        public AGPageObjectAlmutenBrief()
        {
            pageObjectCategory = PageObjectCategory.PageObject_PointsList;
            columns = new List<AGPageObjectColumn>
            {
                AGPageObjectColumn.columnOfType(0, 6.0, ""),
                AGPageObjectColumn.columnOfType(1, 1.0, ""),
                AGPageObjectColumn.columnOfType(2, 0.0, ""),
                AGPageObjectColumn.columnOfType(3, 1.0, "")
            };
            // Columns 1 and 2 get no right divider; only the label column and column 3 keep
            // theirs.
            columns[1].drawRHColumnDivider = false;
            columns[2].drawRHColumnDivider = false;
            includeColumnHeaders = false;
            autoShrinkHeightToDataLines = true;
            drawColumnDividers = true;
            almutenIndex = 0;
        }

        /// <summary>
        /// Returns no rows and forgets all click state when there is no first chart, no chart
        /// points, or no definitions for the chart's day or night side.
        /// </summary>
        protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts(IList<CalculatedChart> pageCharts)
        {
            var calcd = pageCharts.FirstOrDefault();
            if (calcd?.chartPoints == null)
            {
                _lastDefn = null;
                _lastResults = null;
                _rowDefns.Clear();
                _rowResults.Clear();
                return new List<IList<AGPageObjectDataItem>>();
            }

            var set = EnsureAlmutenSet();
            var defns = calcd.chartPoints.isDaytimeChart
                ? set.almutenDefinitionsForDaytimeChart
                : set.almutenDefinitionsForNighttimeChart;
            if (defns.Count == 0)
            {
                _lastDefn = null;
                _lastResults = null;
                _rowDefns.Clear();
                _rowResults.Clear();
                return new List<IList<AGPageObjectDataItem>>();
            }

            // Example with five definitions: almutenIndex 2 gives one row for definition 2;
            // almutenIndex 7 gives no rows, because the range check below skips it; almutenIndex
            // -1 gives five rows.
            var showSingle = almutenIndex >= 0;
            int rows = showSingle ? 1 : defns.Count;
            var rowsOut = new List<IList<AGPageObjectDataItem>>(rows);
            _rowDefns.Clear();
            _rowResults.Clear();

            for (int row = 0; row < rows; row++)
            {
                int defnIndex = showSingle ? almutenIndex : row;
                if (defnIndex < 0 || defnIndex >= defns.Count) continue;
                var defn = defns[defnIndex];
                // The shared set's rulership level must be switched to this definition's level
                // before calcAlmuten runs, because the same set is reused for every row.
                set.rulerships.rulershipLevel = (int)defn.almutenStruct.Rulerships;
                var results = ChartDignities.calcAlmuten(defn, calcd, set, -1.0);

                // These are overwritten on each row, so after the loop they hold the last row's
                // pair, which clicks use as a fallback.
                _lastDefn = defn;
                _lastResults = results;
                _rowDefns.Add(defn);
                _rowResults.Add(results);

                rowsOut.Add(BriefRowFor(defn, results));
            }

            return rowsOut;
        }

        /// <summary>
        /// Right-click opens the configuration menu at the item's position, measured from the drawn
        /// frame. Left-click shows a popup with the definition name, the winning point names, the
        /// component points and any description.
        /// </summary>
        protected override void dataWasClickedForColumnIndex(int columnIndex, int itemIndex, Rect itemRect, bool rightButton)
        {
            if (rightButton)
            {
                presentConfigurationOptionsFromPoint(new Point(itemRect.Left - frameDrawn.Left,
                    itemRect.Top - frameDrawn.Top));
                return;
            }

            AlmutenDefn defn = null;
            AlmutenResults results = null;
            // An index outside the current rows falls back to the last pair drawn. If nothing was
            // drawn, the click does nothing.
            if (itemIndex >= 0 && itemIndex < _rowDefns.Count)
            {
                defn = _rowDefns[itemIndex];
                results = _rowResults[itemIndex];
            }
            else
            {
                defn = _lastDefn;
                results = _lastResults;
            }

            if (defn == null || results == null) return;

            var mainInfo = new StringBuilder();
            mainInfo.Append(defn.fullName);
            mainInfo.Append("\n\n");

            var sorted = results.almutenPointResultsSorted;
            if (sorted.Count == 0)
            {
                mainInfo.Append("There were no points with any diginity for this Almuten.");
                mainInfo.Append("\n\n");
            }
            else
            {
                var top = sorted[0];
                var point1 = top.almutenPointScore.point;
                mainInfo.Append(PointNameNoThe(point1));
                // Appends every point tied for the top score, bounded by the sorted count. With
                // highestScoreCount 3 the text reads "A / B / C", while the row itself shows only
                // the first two glyphs.
                for (int i = 1; i < results.highestScoreCount && i < sorted.Count; i++)
                {
                    var pointX = sorted[i].almutenPointScore.point;
                    mainInfo.AppendFormat(System.Globalization.CultureInfo.CurrentCulture,
                        " / {0}", PointNameNoThe(pointX));
                }
                mainInfo.Append("\n\n");
            }

            var subInfo = new StringBuilder();
            subInfo.Append("Components: ");
            var parts = defn.summationPointNames();
            for (int i = 0; i < parts.Count; i++)
            {
                string name = parts[i];
                subInfo.Append(name);
                if (i < parts.Count - 1) subInfo.Append(", ");
            }
            // The description section is left out when the description is empty.
            if (defn.description.Length > 0)
            {
                subInfo.Append("\n\nDescription: ");
                subInfo.Append(defn.description);
            }

            showPopupInterpsWithMainHeader("", mainInfo.ToString(), subInfo.ToString());
        }

        /// <summary>
        /// Menu items come from the daytime definition list whatever the chart, and each item's Tag
        /// holds its index in that list.
        /// </summary>
        protected override void presentConfigurationOptionsFromPoint(Point point)
        {
            if (almutenIndex < 0) return;
            var menu = new ContextMenu();
            var set = EnsureAlmutenSet();
            var defns = set.almutenDefinitionsForDaytimeChart;
            for (int i = 0; i < defns.Count; i++)
            {
                var defn = defns[i];
                var item = new MenuItem {
                    Header = defn.fullName,
                    Tag = i,
                    IsCheckable = true,
                    IsChecked = almutenIndex == i
                };
                var subItem = item;
                item.Click += (sender, e) => actionConfigureForMenuItem(subItem);
                menu.Items.Add(item);
            }

            addSaveFullListAsPDFItemIfScrolling(menu);
            OpenConfigurationMenu(menu, point);
        }

        /// <summary>
        /// Items whose Tag is not an int are ignored. Otherwise the item selects that definition
        /// and applyConfigurationChanges is called.
        /// </summary>
        private void actionConfigureForMenuItem(MenuItem menuItem)
        {
            int val;
            if (menuItem.Tag is int i)
                val = i;
            else
                return;
            almutenIndex = val;
            applyConfigurationChanges();
        }

        /// <summary>
        /// A point id outside the name table comes back as its number in invariant-culture digits,
        /// so 99 becomes "99".
        /// </summary>
        private static string PointNameNoThe(int point)
        {
            if (point < 0 || point >= PointTables.NoThePointName.Length)
                return point.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return PointTables.NoThePointName[point];
        }

        /// <summary>
        /// Rebuilds the set only when there is none or almutensListType has changed since the last
        /// build. A new set is always loaded with setAlmutenPredefinedListA and gets its own
        /// almutenIndex set to 0.
        /// </summary>
        private Dignities EnsureAlmutenSet()
        {
            if (_almutenSet != null && _loadedListType == almutensListType) return _almutenSet;
            var set = new Dignities { almutenIndex = 0 };
            set.setAlmutenPredefinedListA();
            _almutenSet = set;
            _loadedListType = almutensListType;
            return set;
        }

        /// <summary>
        /// Always returns four items, one per column: the brief label, then three glyph cells.
        /// </summary>
        private static IList<AGPageObjectDataItem> BriefRowFor(AlmutenDefn defn, AlmutenResults results)
        {
            var sorted = results.almutenPointResultsSorted;
            var list = new List<AGPageObjectDataItem> { AGPageObjectDataItem.Text(defn.brief) };
            if (sorted.Count == 0)
            {
                list.Add(AGPageObjectDataItem.Text(""));
                list.Add(AGPageObjectDataItem.Text(""));
                list.Add(AGPageObjectDataItem.Text(""));
            }
            else if (results.highestScoreCount == 1 || sorted.Count == 1)
            {
                // With a single winner, or only one scored point, the glyph goes in column 2 with
                // blanks on either side.
                list.Add(AGPageObjectDataItem.Text(""));
                list.Add(AGPageObject.PointGlyphDataItem(sorted[0].almutenPointScore.point));
                list.Add(AGPageObjectDataItem.Text(""));
            }
            else
            {
                // When the top score is tied, the first two sorted points go in columns 1 and 3.
                // Any further tied points are left out of the row.
                list.Add(AGPageObject.PointGlyphDataItem(sorted[0].almutenPointScore.point));
                list.Add(AGPageObjectDataItem.Text(""));
                list.Add(AGPageObject.PointGlyphDataItem(sorted[1].almutenPointScore.point));
            }

            return list;
        }
    }
}
