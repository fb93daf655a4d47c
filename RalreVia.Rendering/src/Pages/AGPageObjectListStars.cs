/*
 * Lists fixed stars from a chosen star file, optionally together with the page chart's own points.
 * They are computed against the primary page chart into a cached extraBodiesChart, and the
 * inherited points list builds the rows from that chart. The star file, the include-points flag
 * and the sort column are changed from the configuration menu. The file and flag setters persist
 * their choice and clear the cached chart and rows, so the next dataItemsForPageCharts rebuilds
 * them. A copy of the points in display order lets a click on a name row find its point and show
 * its interpretation popup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalreVia.Common;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartInterps;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;

namespace RalreVia.Rendering.Pages
{
    public class AGPageObjectListStars : AGPageObjectListPoints
    {
        private const string AllStarsFilename = "sefstars_all.txt";
        private string _starListFilename = "";
        public string starListFilename
        {
            get => _starListFilename;
            set
            {
                // An empty name or the all-stars file is replaced by "sefstars_ecliptic.txt", so
                // the full catalogue never becomes the active set. The name is then loaded,
                // persisted with a 250 ms debounce, and the cache cleared.
                _starListFilename = (string.IsNullOrWhiteSpace(value) || string.Equals(value, AllStarsFilename, StringComparison.OrdinalIgnoreCase)) ? "sefstars_ecliptic.txt" : value;

                fixedStarSet = TFixedStarSet.createWithFilename(_starListFilename);

                AppDefaults.shared.defStarListFileForAspects = _starListFilename;
                AppDefaults.shared.SaveDebounced(250);

                invalidateData();

                setHeaderText();
            }
        }

        /// <summary>
        /// Setting this only refreshes the header and does not clear the cached chart; the
        /// file-name setter does that separately.
        /// </summary>
        private TFixedStarSet? _fixedStarSet;
        public TFixedStarSet? fixedStarSet
        {
            get => _fixedStarSet;
            set
            {
                _fixedStarSet = value;
                setHeaderText();
            }
        }

        private bool _includeDisplayedPoints;
        public bool includeDisplayedPoints
        {
            get => _includeDisplayedPoints;
            set
            {
                _includeDisplayedPoints = value;

                invalidateData();

                AppDefaults.shared.starListIncludeDisplayedPoints = _includeDisplayedPoints;
                AppDefaults.shared.SaveDebounced(250);
            }
        }

        /// <summary>
        /// Points of extraBodiesChart in display order. dataWasClickedForColumnIndex indexes it by
        /// row number, so its order must match the drawn rows.
        /// </summary>
        private readonly List<TChartPoint> pointsSortedForDisplay = new List<TChartPoint>();

        public AGPageObjectListStars() : base()
        {
            listItemColumnDefinitions[3].alignment = TextAlignment.Center;
            // Assigned through the setter, so the stored name is normalised, its star set is
            // loaded and the value is saved back.
            starListFilename = AppDefaults.shared.defStarListFileForAspects;

            header.showConfigurationIcon = true;

            // Also goes through the setter, which clears the cache and saves the flag again.
            includeDisplayedPoints = AppDefaults.shared.starListIncludeDisplayedPoints;
        }

        /// <summary>
        /// Chart computed from the star definitions, plus the chart's points when included, for the
        /// primary chart. Null forces a rebuild.
        /// </summary>
        CalculatedChart? extraBodiesChart = null;

        /// <summary>
        /// Resets everything derived from the star chart: the cached chart, the rows, the
        /// display-order copy, and itemStartIndex back to 0.
        /// </summary>
        public void invalidateData()
        {
            extraBodiesChart = null;
            dataItems = new List<IList<AGPageObjectDataItem>>();
            pointsSortedForDisplay.Clear();
            itemStartIndex = 0.0;
        }

        public void setHeaderText()
        {
            // With no sorted column carrying an indicator, the header ends in " - In File Order".
            // Otherwise it names that column's header, for example "<set name> - By <header>".
            string subHeader = " - In File Order";
            if (sortedByColumnIndex >= 0 && sortedByColumnIndex < columns.Count)
            {
                var colObject = columns[sortedByColumnIndex];
                if (colObject.sortIndicatorType != ColumnSortIndicatorType.ColumnSortIndicator_None)
                {
                    AGPageObjectColumnDefinition colDef = listItemColumnDefinitions[Math.Clamp(colObject.columnTypeId, 0, listItemColumnDefinitions.Count - 1)];
                    subHeader = string.Format(System.Globalization.CultureInfo.CurrentCulture, " - By {0}", colDef.headerText);
                }
            }
            string starSetName = fixedStarSet?.name ?? "";
            header.text = string.Format(System.Globalization.CultureInfo.CurrentCulture,"{0}{1}",starSetName,subHeader);
        }

        protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts(IList<CalculatedChart> pageCharts)
        {
            // The primary chart is the first entry of chartIndexesToUse, clamped into the page's
            // charts. Index 3 with two charts gives 1; with no indexes it is 0.
            int primaryChartIndex = (chartIndexesToUse.Count > 0)
                ? Math.Clamp(chartIndexesToUse[0], 0, Math.Max(0, pageCharts.Count - 1))
                : 0;
            CalculatedChart? primaryChartForCalc = (pageCharts.Count > 0) ? pageCharts[primaryChartIndex] : null;

            // Nothing can be listed without a chart, its points, an aspect set and a loaded star
            // set. The display-order copy is cleared so clicks find nothing.
            if (primaryChartForCalc?.chart == null || primaryChartForCalc.chartPoints == null || primaryChartForCalc.aspectSet == null || fixedStarSet == null)
            {
                pointsSortedForDisplay.Clear();
                return new List<IList<AGPageObjectDataItem>>();
            }

            // Rebuilt when nothing is cached or the primary chart's chart, options or aspects
            // differ from those used for the cached chart.
            if (extraBodiesChart?.chart == null || !primaryChartForCalc.hasSameChartAndOptions(extraBodiesChart) || !primaryChartForCalc.hasSameAspectsAsCalcChart(extraBodiesChart))
            {
                TChartPoints bodiesToCalc = new TChartPoints();

                for (int i = 0; i < fixedStarSet.starDefinitions.Count; i++)
                {
                    TFixedStarDefinition fixedStar = fixedStarSet.starDefinitions[i];
                    bodiesToCalc.addPointDefinition(TChartPointDefinition.AsFixedStar(fixedStar));
                }

                // When the option is on, the primary chart's own point definitions are added after
                // the stars, so they are listed and sorted among them.
                if (includeDisplayedPoints)
                {
                    bodiesToCalc.addPointDefinitions(primaryChartForCalc.chartPoints.points);
                }

                extraBodiesChart = new CalculatedChart();
                extraBodiesChart.calculateChart(primaryChartForCalc.chart, primaryChartForCalc.options, bodiesToCalc, primaryChartForCalc.aspectSet);
            }

            // The page's chart list is copied with the primary slot replaced by the star chart and
            // stored in calculatedCharts before the base builds rows. The base itself is given
            // only the star chart.
            var chartIOverride = new List<CalculatedChart>(pageCharts);
            while (chartIOverride.Count <= primaryChartIndex)
            {
                chartIOverride.Add(extraBodiesChart);
            }
            chartIOverride[primaryChartIndex] = extraBodiesChart;

            calculatedCharts = chartIOverride;
            IList<IList<AGPageObjectDataItem>> listItemsTextItems = base.dataItemsForPageCharts(new List<CalculatedChart>() { extraBodiesChart });

            // Refreshed after every build so click row numbers follow the current sort.
            CachePointsSortedForDisplay(extraBodiesChart);
            setHeaderText();

            return listItemsTextItems;
        }

        public override void headerWasClickedForColumnIndex(int columnIndex, bool rightButton)
        {
            // After the inherited header handling, the header text is refreshed to name the new
            // sort column.
            base.headerWasClickedForColumnIndex(columnIndex,rightButton);
            setHeaderText();
        }

        /// <summary>
        /// Only left clicks on the name column (type 3) open a popup. The row number indexes
        /// pointsSortedForDisplay, and out-of-range rows are ignored.
        /// </summary>
        protected override void dataWasClickedForColumnIndex(int columnIndex, int itemIndex, Rect itemRect, bool rightButton)
        {
            if (rightButton)
            {
                return;
            }

            if (columnIndex < 0 || columnIndex >= columns.Count)
            {
                return;
            }

            int colTypeId = columns[columnIndex].columnTypeId;

            switch (colTypeId)
            {
                case 3: // body name
                    {
                        if (extraBodiesChart?.chartPoints == null || itemIndex < 0 || itemIndex >= pointsSortedForDisplay.Count)
                        {
                            return;
                        }
                        TChartPoint pt = pointsSortedForDisplay[itemIndex];
                        TFixedStarDefinition? star = pt.fixedStar;
                        // Stars are titled by traditional and nomenclature names on two lines;
                        // other points use their full name.
                        string title = star != null
                            ? string.Format(System.Globalization.CultureInfo.CurrentCulture, "Fixed Star - {0}\n{1}", star.starTraditionalName, star.starNomenclatureName)
                            : pt.getNameFull();

                        string interpFolderPath = Path.Combine(SettingsPaths.Root, "Interpretations");
                        
                        InterpsWithUserEdits intFixedUser = new InterpsWithUserEdits(AppContext.BaseDirectory, interpFolderPath) { interpsType = InterpsType.InterpsType_Natal };
                        InterpsWithUserEdits intOrbUser = new InterpsWithUserEdits(AppContext.BaseDirectory, interpFolderPath) { interpsType = InterpsType.InterpsType_MidpointDefinitions };
                        // ChartInterps chooses the text using the natal and midpoint definition
                        // sets. Both are read from the application folder and the Interpretations
                        // folder under the settings root.
                        string content = ChartInterps.pointDefInterpForAnyPoint(pt, intFixedUser,intOrbUser);
                        showPopupInterpsWithMainHeader("", title, content);
                    }
                    break;
            }
        }

        protected override void presentConfigurationOptionsFromPoint(Point point)
        {
            ContextMenu configurationMenu = new ContextMenu();

            List<(string Name, string File)> menuItems = new List<(string Name, string File)>();
            // Star files are found by the "sefstars_*.txt" pattern in the application folder. The
            // all-stars file is left out, matching the starListFilename setter, which refuses it.
            string folder = AppContext.BaseDirectory;
            if (Directory.Exists(folder))
            {
                foreach (string path in Directory.EnumerateFiles(folder, "sefstars_*.txt"))
                {
                    string file = Path.GetFileName(path);
                    if (string.Equals(file, AllStarsFilename, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    string title = TFixedStarSet.titleFromFilename(file);
                    menuItems.Add((title, file));
                }
            }

            // Entries are sorted by title in the current culture. The active file is checked by
            // exact, case-sensitive comparison.
            menuItems.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));

            for (int i = 0; i < menuItems.Count; i++)
            {
                var menuItem = menuItems[i];
                MenuItem subMenuItemConfigureCalca = new MenuItem()
                    { Header = menuItem.Name, Tag = menuItem.File, IsCheckable = true, IsChecked = string.Equals(menuItem.File, starListFilename, StringComparison.Ordinal) };
                subMenuItemConfigureCalca.Click +=
                    delegate (object _, RoutedEventArgs _)
                    {
                        actionConfigureForMenuItem(subMenuItemConfigureCalca);
                    };
                configurationMenu.Items.Add(subMenuItemConfigureCalca);
            }

            configurationMenu.Items.Add(new Separator());

            MenuItem subMenuItemSortOrder = new MenuItem() { Header = "Sort By" };
            // Only columns whose definition has a non-zero sortOrder are offered. The tag holds
            // the column index, not the column type id.
            for (int sortOrderIndex = 0; sortOrderIndex < columns.Count; sortOrderIndex++)
            {
                AGPageObjectColumn column = columns[sortOrderIndex];
                AGPageObjectColumnDefinition columnDef = listItemColumnDefinitions[Math.Clamp(column.columnTypeId, 0, listItemColumnDefinitions.Count - 1)];
                if ((columnDef.sortOrder ?? 0) != 0)
                {
                    MenuItem subMenuItemSortOrderItem = new MenuItem() { Header = columnDef.headerText, Tag = sortOrderIndex };
                    subMenuItemSortOrderItem.IsCheckable = true;
                    subMenuItemSortOrderItem.IsChecked = (sortedByColumnIndex == sortOrderIndex);
                    subMenuItemSortOrderItem.Click +=
                        delegate (object _, RoutedEventArgs _)
                        {
                            actionConfigureSortOrderForMenuItem(subMenuItemSortOrderItem);
                        };
                    subMenuItemSortOrder.Items.Add(subMenuItemSortOrderItem);
                }
            }
            configurationMenu.Items.Add(subMenuItemSortOrder);

            MenuItem subMenuItemIncludeDisplayedPoints = new MenuItem() { Header = "Include Displayed Points" };
                subMenuItemIncludeDisplayedPoints.IsCheckable = true;
                subMenuItemIncludeDisplayedPoints.IsChecked = (includeDisplayedPoints);
                subMenuItemIncludeDisplayedPoints.Click +=
                    delegate (object _, RoutedEventArgs _)
                    {
                        actionToggleIncludeDisplayedPoints();
                    };
                configurationMenu.Items.Add(subMenuItemIncludeDisplayedPoints);

            addSaveFullListAsPDFItemIfScrolling(configurationMenu);

            OpenConfigurationMenu(configurationMenu, point);
        }

        void actionConfigureForMenuItem(MenuItem menuItem)
        {
            if (menuItem.Tag is not string tag)
            {
                return;
            }

            starListFilename = tag;

            applyConfigurationChanges();
        }

        /// <summary>
        /// Picking the column already sorted turns sorting off (-1, file order); any other column
        /// is sorted ascending. Indicators are reset so only the chosen column shows one.
        /// </summary>
        void actionConfigureSortOrderForMenuItem(MenuItem menuItem)
        {
            int newColumnIndex;
            if (menuItem.Tag is int tag)
            {
                newColumnIndex = tag;
            }
            else
            {
                return;
            }

            if (sortedByColumnIndex == newColumnIndex)
            {
                sortedByColumnIndex = -1;
                sortedInReverseOrder = false;
            }
            else
            {
                sortedByColumnIndex = newColumnIndex;
                sortedInReverseOrder = false;
            }
            for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
            {
                columns[columnIndex].sortIndicatorType = (columnIndex == sortedByColumnIndex)
                    ? ColumnSortIndicatorType.ColumnSortIndicator_Downwards
                    : ColumnSortIndicatorType.ColumnSortIndicator_None;
            }
            setHeaderText();

            applyConfigurationChanges();
        }

        void actionToggleIncludeDisplayedPoints()
        {
            // Toggled through the setter, which clears the cache and saves the flag.
            includeDisplayedPoints = !_includeDisplayedPoints;

            applyConfigurationChanges();
        }

        /// <summary>
        /// Applies the current column's sort by temporarily swapping its options into the chart's
        /// points and reading pointsSorted. With no sort column, or a PSO_None order, the points
        /// stay in file order.
        /// </summary>
        private void CachePointsSortedForDisplay(CalculatedChart chart)
        {
            pointsSortedForDisplay.Clear();
            TChartPoints? pts = chart.chartPoints;
            if (pts == null)
            {
                return;
            }

            TPointSortOptions originalOpts = pts.sortOptions;
            IReadOnlyList<TChartPoint> sorted = pts.points;

            if (sortedByColumnIndex >= 0 && sortedByColumnIndex < columns.Count)
            {
                AGPageObjectColumn colObject = columns[sortedByColumnIndex];
                AGPageObjectColumnDefinition colDef = listItemColumnDefinitions[Math.Clamp(colObject.columnTypeId, 0, listItemColumnDefinitions.Count - 1)];
                PointSortOrder sortOrder = (PointSortOrder)(colDef.sortOrder ?? 0);
                if (sortOrder != PointSortOrder.PSO_None)
                {
                    TPointSortOptions sortOpt = new TPointSortOptions
                    {
                        sortOrder = sortOrder,
                        sortCoordinate = (TPositionCoordinate)(colDef.sortCoordinate ?? 0),
                        sortAscending = !sortedInReverseOrder,
                        modulusDegs = 360.0,
                    };
                    pts.sortOptions = sortOpt;
                    sorted = pts.pointsSorted;
                    // The original options are restored right away, so the temporary order does
                    // not stay on the cached chart.
                    pts.sortOptions = originalOpts;
                }
            }

            pointsSortedForDisplay.AddRange(sorted);
        }
    }
}
