/*
 * Shows Arabic parts as chart points by running the point-list base class on a chart calculated
 * from a parts set. dataItemsForPageCharts builds or reuses a parts-only chart and puts it in the
 * chosen chart's slot in calculatedCharts. The base then produces the rows, and the parts are
 * cached in display order so a click index maps to the right part. The header shows the set's name
 * and the sort column. The menu switches the parts file or the sort column, and
 * PartsSetTitlesAndFilenames, also used by the aspects list, finds the parts files in the
 * application directory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;
using RalreVia.Common;

namespace RalreVia.Rendering.Pages
{
    public class AGPageObjectListParts : AGPageObjectListPoints
    {
        /// <summary>
        /// Parts-only chart; null until the first build and again after invalidateData.
        /// </summary>
        private CalculatedChart extraBodiesChart;
        private string _partsListFilename = "";
        public string partsListFilename { get { return _partsListFilename; } 
            // A blank value falls back to the default file. The setter loads the set, refreshes
            // the header, stores the default with a debounced save and clears cached state.
            set { 
                _partsListFilename = string.IsNullOrWhiteSpace(value) ? "aglots_AlBiruniHoulding.txt" : value;
                partsSet = TArabicPartsSet.FromTextFile(_partsListFilename);
                setHeaderText();
                AppDefaults.shared.defPartsListFile = _partsListFilename;
                AppDefaults.shared.SaveDebounced(250);
                invalidateData();
            } }
        /// <summary>
        /// Parts in the order the list shows them, rebuilt on each dataItemsForPageCharts call and
        /// indexed by the clicked item index.
        /// </summary>
        private readonly List<TChartPoint> pointsSortedForDisplay = new List<TChartPoint>();
        private TArabicPartsSet _partsSet;
        public TArabicPartsSet partsSet { get { return _partsSet; } set { _partsSet = value; } }

        /// <summary>
        /// Column definition 3 is centred before the filename setter loads the stored default parts
        /// file, or the built-in one when the stored name is blank.
        /// </summary>
        public AGPageObjectListParts()
        {
            listItemColumnDefinitions![3].alignment = TextAlignment.Center;
            partsListFilename = AppDefaults.shared.defPartsListFile;
            header.showConfigurationIcon = true;
        }

        /// <summary>
        /// No row cache is kept here, so dropping the chart is enough to force a rebuild on the
        /// next call.
        /// </summary>
        public void invalidateData()
        {
            extraBodiesChart = null;
            dataItems = new List<IList<AGPageObjectDataItem>>();
            pointsSortedForDisplay.Clear();
            itemStartIndex = 0;
        }

        /// <summary>
        /// The base click can change the sort column, so the header text is refreshed afterwards.
        /// </summary>
        public override void headerWasClickedForColumnIndex(int columnIndex, bool rightButton)
        {
            base.headerWasClickedForColumnIndex(columnIndex, rightButton);
            setHeaderText();
        }

        /// <summary>
        /// Produces "&lt;set name&gt; - In File Order" unless the sorted column is in range and
        /// shows a sort indicator. In that case it produces "&lt;set name&gt; - By &lt;header
        /// text&gt;", where the header text comes from the column definition at the clamped type
        /// id.
        /// </summary>
        public void setHeaderText()
        {
            string sortDesc = " - In File Order";
            if (sortedByColumnIndex >= 0 && sortedByColumnIndex < columns!.Count) {
                AGPageObjectColumn ourColumn = columns![sortedByColumnIndex];
                if (ourColumn.sortIndicatorType != ColumnSortIndicatorType.ColumnSortIndicator_None) {
                    AGPageObjectColumnDefinition columnDefinition = listItemColumnDefinitions![Math.Clamp(ourColumn.columnTypeId, 0, listItemColumnDefinitions!.Count - 1)];
                    sortDesc = string.Format(CultureInfo.CurrentCulture, " - By {0}", columnDefinition.headerText);
                }
            }
            header!.text = string.Format(CultureInfo.CurrentCulture, "{0}{1}", partsSet?.name ?? "", sortDesc);
        }

        protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts(IList<CalculatedChart>? pageCharts)
        {
            // The first requested chart index, clamped into range of the page charts.
            int chartIndex = chartIndexesToUse.Count > 0
                ? Math.Clamp(chartIndexesToUse[0], 0, Math.Max(0, pageCharts!.Count - 1))
                : 0;
            CalculatedChart? mainChart = pageCharts!.Count > 0 ? pageCharts[chartIndex] : null;
            // With no usable chart or parts set, no rows are returned and the cached display order
            // is emptied, so clicks do nothing.
            if (mainChart?.chart == null || mainChart.chartPoints == null || mainChart.aspectSet == null || partsSet == null)
            {
                pointsSortedForDisplay.Clear();
                return [];
            }

            // If don't have the extra bodies chart or don't have the same options, then create it.
            if (extraBodiesChart?.chart == null || !mainChart.hasSameChartAndOptions(extraBodiesChart) || !mainChart.hasSameAspectsAsCalcChart(extraBodiesChart))
            {
                TChartPoints points = new TChartPoints();
                bool isDaytimeChart = mainChart.chartPoints!.isDaytimeChart;

                // Day-only parts are dropped for night charts and night-only parts for day charts.
                for (int ix = 0; ix < partsSet.parts!.Count; ix++)
                {
                    TArabicPartDefinition arabicPart = partsSet.parts![ix];
                    if (arabicPart.dayNightType == DayNightType.DayNight_DayOnly && !isDaytimeChart)
                        continue;
                    if (arabicPart.dayNightType == DayNightType.DayNight_NightOnly && isDaytimeChart)
                        continue;
                    points.addPointDefinition(TChartPointDefinition.AsArabicPart(arabicPart));
                }

                extraBodiesChart = new CalculatedChart();
                extraBodiesChart.calculateChart(mainChart.chart, mainChart.options!, points, mainChart.aspectSet);

                // The parts chart takes the main chart's slot in a copy of the page charts, which
                // becomes calculatedCharts.
                List<CalculatedChart> updatedCharts = [..pageCharts!];
                while (updatedCharts.Count <= chartIndex)
                    updatedCharts.Add(extraBodiesChart);
                updatedCharts[chartIndex] = extraBodiesChart;
                calculatedCharts = updatedCharts;
            }

            // The base builds rows from the parts chart alone. The display order is then cached
            // from the current sort column and direction for click lookup.
            IList<IList<AGPageObjectDataItem>> result = base.dataItemsForPageCharts([extraBodiesChart]);
            CachePointsSortedForDisplay(extraBodiesChart);
            setHeaderText();
            return result;
        }

        /// <summary>
        /// Right clicks are ignored. A left click shows the part's full name, its sign and its
        /// house in the parts chart, along with its interpretation.
        /// </summary>
        protected override void dataWasClickedForColumnIndex(int columnIndex, int itemIndex, Rect itemRect, bool rightButton) {
            if (rightButton)
                return;
            if (extraBodiesChart?.chartPoints == null || partsSet == null || itemIndex < 0 || itemIndex >= pointsSortedForDisplay.Count)
                return;
            TChartPoint p = pointsSortedForDisplay[itemIndex];
            if (p.arabicPart == null)
                return;

            // The sign index comes from the celestial longitude; an index outside the sign-name
            // table gives an empty name.
            int sign = AngleMath.InSign(p.positionCelestial.longitude);
            string signName = sign >= 0 && sign < PointTables.SignName.Length ? PointTables.SignName[sign] : "";
            // The house number comes from the parts chart's house lookup for that longitude and is
            // shown as an ordinal.
            string houseNo = GlyphHelper.OrdinalString(extraBodiesChart.chartPoints!.isInHouse(p.positionCelestial.longitude));
            string orbText = string.Format(CultureInfo.CurrentCulture, "{0}\nIn {1}\nIn {2} House", p.nameFull, signName, houseNo);
            string interpText = partsSet.interpretationBodyForPart(p.arabicPart);
            showPopupInterpsWithMainHeader("", orbText, interpText);
        }

        /// <summary>
        /// Parts files come first, then a "Sort By" submenu with one item per column whose
        /// definition has a sort order other than PSO_None. Each item's Tag is that column's index.
        /// </summary>
        protected override void presentConfigurationOptionsFromPoint(Point point) {
            ContextMenu menu = new ContextMenu();

            List<(string title, string filenameOrEmpty)> partsSetTitlesAndFilenames = PartsSetTitlesAndFilenames();
            foreach ((string title, string filenameOrEmpty) in partsSetTitlesAndFilenames)
            {
                MenuItem subItem = new MenuItem { Header = title, Tag = filenameOrEmpty, IsCheckable = true, IsChecked = string.Equals(filenameOrEmpty, partsListFilename, StringComparison.Ordinal) };
                subItem.Click += (_, _) => { actionConfigureForMenuItem(subItem); };
                menu.Items.Add(subItem);
            }

            menu.Items.Add(new Separator());

            MenuItem sortBySubMenu = new MenuItem { Header = "Sort By" };
            for (int ix = 0; ix < columns!.Count; ix++)
            {
                AGPageObjectColumn column = columns![ix];
                AGPageObjectColumnDefinition columnDefinition = listItemColumnDefinitions![Math.Clamp(column.columnTypeId, 0, listItemColumnDefinitions!.Count - 1)];
                if ((columnDefinition.sortOrder ?? PointSortOrder.PSO_None) == PointSortOrder.PSO_None)
                    continue;
                MenuItem subItem = new MenuItem { Header = columnDefinition.headerText, Tag = ix, IsCheckable = true, IsChecked = sortedByColumnIndex == ix };
                subItem.Click += (_, _) => { actionConfigureSortOrderForMenuItem(subItem); };
                sortBySubMenu.Items.Add(subItem);
            }
            menu.Items.Add(sortBySubMenu);

            addSaveFullListAsPDFItemIfScrolling(menu);
            OpenConfigurationMenu(menu, point);
        }

        private void actionConfigureForMenuItem(MenuItem menuItem) {
            if (menuItem.Tag is not string tag) {
                return;
            }

            partsListFilename = tag;
            applyConfigurationChanges();
        }

        /// <summary>
        /// Choosing the current sort column turns sorting off (index -1, file order); any other
        /// column sorts ascending. For example, with column 2 sorted, choosing 2 gives -1 and
        /// choosing 1 gives 1.
        /// </summary>
        private void actionConfigureSortOrderForMenuItem(MenuItem menuItem) {
            if (menuItem.Tag is not int columnIndex) {
                return;
            }

            if (sortedByColumnIndex == columnIndex) {
                sortedByColumnIndex = -1;
                sortedInReverseOrder = false;
            } else {
                sortedByColumnIndex = columnIndex;
                sortedInReverseOrder = false;
            }

            // Only the sorted column shows the downward indicator, and all the others show none.
            for (int ix = 0; ix < columns!.Count; ix++) {
                columns![ix].sortIndicatorType = ix == sortedByColumnIndex ? ColumnSortIndicatorType.ColumnSortIndicator_Downwards : ColumnSortIndicatorType.ColumnSortIndicator_None;
            }
            setHeaderText();

            applyConfigurationChanges();
        }

        /// <summary>
        /// Builds the display order for click lookup. It sorts the points by the selected column's
        /// definition, reading pointsSorted under temporary sort options. With no sort column or
        /// PSO_None, the points keep their calculated order.
        /// </summary>
        private void CachePointsSortedForDisplay(CalculatedChart chart)
        {
            pointsSortedForDisplay.Clear();
            TChartPoints? points = chart.chartPoints;
            if (points == null)
                return;

            TPointSortOptions saved = points.sortOptions;
            IReadOnlyList<TChartPoint> sorted = points.points;

            if (sortedByColumnIndex >= 0 && sortedByColumnIndex < columns!.Count)
            {
                AGPageObjectColumn ourColumn = columns![sortedByColumnIndex];
                AGPageObjectColumnDefinition columnDefinition = listItemColumnDefinitions![Math.Clamp(ourColumn.columnTypeId, 0, listItemColumnDefinitions!.Count - 1)];
                PointSortOrder sortOrder = columnDefinition.sortOrder ?? PointSortOrder.PSO_None;
                if (sortOrder != PointSortOrder.PSO_None)
                {
                    // The coordinate defaults to longitude, sorting runs in the ascending or
                    // reverse direction, and the modulus is 360 degrees.
                    points.sortOptions = new TPointSortOptions
                    {
                        sortOrder = sortOrder,
                        sortCoordinate = columnDefinition.sortCoordinate ?? TPositionCoordinate.PC_Long,
                        sortAscending = !sortedInReverseOrder,
                        modulusDegs = 360
                    };
                    sorted = points.pointsSorted;
                    // The chart's own sort options are restored, so the temporary sort does not
                    // persist.
                    points.sortOptions = saved;
                }
            }

            pointsSortedForDisplay.AddRange(sorted);
        }

        /// <summary>Titles and filenames of the parts list files. Filename is relative path.</summary>
        public static List<(string title, string filename)> PartsSetTitlesAndFilenames()
        {
            // The result is empty when the base directory does not exist.
            List<(string title, string filename)> result = new List<(string title, string filename)>();

            string? appBase = AppContext.BaseDirectory;
            if (!Directory.Exists(appBase))
                return result;

            // Only files matching aglots_*.txt directly in the application directory are listed,
            // each stored by bare filename.
            foreach (string path in Directory.EnumerateFiles(appBase, "aglots_*.txt"))
            {
                string fileName = Path.GetFileName(path);
                string title = TArabicPartsSet.titleFromFilename(fileName);
                result.Add((title, fileName));
            }
            // Sorted by title using current-culture comparison, which gives the menu its order.
            result.Sort((a, b) => string.Compare(a.title, b.title, StringComparison.CurrentCulture));
            return result;
        }
    }
}
