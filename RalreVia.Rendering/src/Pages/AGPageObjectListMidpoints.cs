/*
 * Builds a midpoint list for the first chart on the page. Every pair of ordinary chart points
 * becomes a midpoint definition, including each point paired with itself. A second CalculatedChart
 * is computed from those definitions and cached in calcChartWithCustomPoints. The modulus and
 * sort-type setters clear that cache, so the next dataItemsForPageCharts call recomputes and
 * re-sorts it, and the click handler and configuration menu read the same cache. Each row shows
 * the pair's glyphs, or one glyph for a self-pair, then mode, sign, longitude, position within the
 * chosen modulus, and house.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using RalreVia.Common;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartInterps;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;

namespace RalreVia.Rendering.Pages
{
    public class AGPageObjectListMidpoints : AGPageObjectList
    {
        /// <summary>
        /// Cached chart holding only the generated midpoints, with sort options already applied.
        /// Null means it must be rebuilt on the next data request.
        /// </summary>
        private CalculatedChart? calcChartWithCustomPoints;

        /// <summary>
        /// Modulus in degrees used by the Point and Modulus sort orders and by the Mod column.
        /// Sign, Mode and Mode &amp; Sign sorting use 30° instead.
        /// </summary>
        double _modulusDegs;
        public double modulusDegs
        {
            get => _modulusDegs;
            set
            {
                // The value is not range-checked. Clearing the cache makes the new modulus take
                // effect on the next data request.
                _modulusDegs = value;
                invalidateData();
            }
        }

        MidpointsSortType _sortType;
        public MidpointsSortType sortType
        {
            get => _sortType;
            set
            {
                // Out-of-range values fall back to sorting by point before anything else reads
                // them. The choice is then persisted with a save debounced by 250 ms and shown in
                // the header.
                _sortType = ConstrainSortType(value);
                invalidateData();

                AppDefaults.shared.partsListSortType = (int)_sortType;
                AppDefaults.shared.SaveDebounced(250);

                setHeaderText();
            }
        }

        /// <summary>
        /// Indexed by MidpointsSortType value, both in setHeaderText and in the configuration menu,
        /// so its order has to follow the enum's order.
        /// </summary>
        readonly string[] sortOrderNames = new[] { "Point", "Sign", "Mode", "Mode & Sign", "Modulus" };

        public AGPageObjectListMidpoints() : base()
        {
            pageObjectCategory = PageObjectCategory.PageObject_PointsList;

            // Backing fields are set directly, so loading the stored defaults neither clears the
            // cache nor saves them again. The stored sort type is still constrained, so an
            // out-of-range stored integer becomes sort by point.
            _modulusDegs = AppDefaults.shared.defDialModulus;
            _sortType = ConstrainSortType((MidpointsSortType)AppDefaults.shared.partsListSortType);

            // Column type ids select the cell content in dataItemsForPageCharts. Type 99 is the
            // narrow middle cell between the two point-glyph columns.
            columns = new List<AGPageObjectColumn>()
            {
                AGPageObjectColumn.columnOfType(0,1.2,"",TextAlignment.Center),
                AGPageObjectColumn.columnOfType(99,.2,"MP"),
                AGPageObjectColumn.columnOfType(1,1.2,"",TextAlignment.Center),
                AGPageObjectColumn.columnOfType(2,2.5,"Mode"),
                AGPageObjectColumn.columnOfType(3,2.0,"Sg"),
                AGPageObjectColumn.columnOfType(4,5.0,"Long"),
                AGPageObjectColumn.columnOfType(5,4.0,"Mod"),
                AGPageObjectColumn.columnOfType(6,2.5,"Hs"),
            };
            // The two glyph columns sit against the middle "MP" cell without edge padding or
            // dividers. The middle cell is allowed to overflow its narrow width.
            columns[0].addEdgePaddingLeftRight = false;
            columns[0].drawRHColumnDivider = false;
            columns[1].allowTextOverflow = true;
            columns[1].drawRHColumnDivider = false;
            columns[2].addEdgePaddingLeftRight = false;

            header.showConfigurationIcon = true;

            setHeaderText();
        }

        void setHeaderText()
        {
            // Clamping keeps the lookup inside the five names even if the field holds an
            // unexpected value.
            int sortOrderNamesIndex = Math.Clamp((int)_sortType, 0, 4);
            header.text = string.Format(System.Globalization.CultureInfo.CurrentCulture,"Midpoints List - By {0}", sortOrderNames[sortOrderNamesIndex]);
        }

        /// <summary>
        /// Only clears the midpoint cache. Rows are rebuilt on the next call to
        /// dataItemsForPageCharts.
        /// </summary>
        void invalidateData()
        {
            calcChartWithCustomPoints = null;
        }

        protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts(IList<CalculatedChart> pageCharts)
        {
            CalculatedChart? cChart = pageCharts.FirstOrDefault();
            // Without a chart, its points or an aspect set there is nothing to pair, so the cache
            // is cleared and an empty list is returned.
            if (cChart?.chart == null || cChart.chartPoints == null || cChart.aspectSet == null)
            {
                calcChartWithCustomPoints = null;
                return new List<IList<AGPageObjectDataItem>>();
            }

            // The midpoint chart is rebuilt only when nothing is cached or the page's chart no
            // longer equals the one it was built from. Modulus and sort changes force a rebuild by
            // clearing the cache.
            if (calcChartWithCustomPoints?.chart == null || !cChart.chart.isEqual(calcChartWithCustomPoints.chart))
            {
                // recalculate the chart to add midpoints
                List<TChartPointDefinition> chartPointsWithMidpoints = new List<TChartPointDefinition>();

                // The inner loop starts at indexA, so each unordered pair appears once and each
                // point is also paired with itself. Only CP_Point entries take part; 10 such
                // points yield 10·11/2 = 55 definitions.
                for (int indexA = 0; indexA < cChart.chartPoints.points.Count; indexA++)
                {
                    TChartPointDefinition pointDefA = cChart.chartPoints.points[indexA];
                    for (int indexB = indexA; indexB < cChart.chartPoints.points.Count; indexB++)
                    {
                        TChartPointDefinition pointDefB = cChart.chartPoints.points[indexB];
                        if (pointDefA.pointType == TChartPointType.CP_Point && pointDefB.pointType == TChartPointType.CP_Point)
                        {
                            TChartPointDefinition pointDef = TChartPointDefinition.AsMidpoint(pointDefA.pointID1,pointDefB.pointID1);
                            chartPointsWithMidpoints.Add(pointDef);
                        }
                    }
                }

                calcChartWithCustomPoints = new CalculatedChart();
                // Uses the source chart's options and aspect set, so the midpoints are computed
                // under the same chart settings.
                calcChartWithCustomPoints.calculateChart(cChart.chart, cChart.options, chartPointsWithMidpoints, cChart.aspectSet);

                // Defaults sort ascending by longitude over a full 360° circle. A sort type not
                // handled by the switch keeps these defaults.
                TPointSortOptions chartPointsSortOptions = new TPointSortOptions()
                {
                    sortAscending = true,
                    modulusDegs = 360.0,
                    sortCoordinate = TPositionCoordinate.PC_Long,
                };
                
                // Sign, Mode and Mode & Sign work on 30° segments. Point and Modulus carry the
                // user's modulus, which the Mod column reads back from these sort options.
                switch (_sortType)
                {
                    case MidpointsSortType.MidPointsSort_ByPoint:
                        chartPointsSortOptions.sortOrder = PointSortOrder.PSO_None;
                        chartPointsSortOptions.modulusDegs = modulusDegs;
                        break;
                    case MidpointsSortType.MidPointsSort_ByModulus:
                        chartPointsSortOptions.sortOrder = PointSortOrder.PSO_Modulus;
                        chartPointsSortOptions.modulusDegs = modulusDegs;
                        break;
                    case MidpointsSortType.MidPointsSort_BySign:
                        chartPointsSortOptions.sortOrder = PointSortOrder.PSO_PositionCoordinate;
                        chartPointsSortOptions.modulusDegs = 30.0;
                        break;
                    case MidpointsSortType.MidPointsSort_ByMode:
                        chartPointsSortOptions.sortOrder = PointSortOrder.PSO_ModeModulus;
                        chartPointsSortOptions.modulusDegs = 30.0;
                        break;
                    case MidpointsSortType.MidPointsSort_ByModeSign:
                        chartPointsSortOptions.sortOrder = PointSortOrder.PSO_ModeSign;
                        chartPointsSortOptions.modulusDegs = 30.0;
                        break;
                    default:
                        break;
                }
                calcChartWithCustomPoints.chartPoints.sortOptions = chartPointsSortOptions;

                // Index 6 is the "Mod" column (type 5). Its header shows the modulus now in
                // effect: 22.5 gives "Mod 22.5°", and the Sign sort gives "Mod 30°".
                columns[6].columnHeader = string.Format(System.Globalization.CultureInfo.CurrentCulture,"Mod {0:g}°", chartPointsSortOptions.modulusDegs);
            }

            TChartPoints? chartPointsCust = calcChartWithCustomPoints?.chartPoints;
            if (chartPointsCust == null)
            {
                return new List<IList<AGPageObjectDataItem>>();
            }

            List<IList<AGPageObjectDataItem>> listItemsDataItems = new List<IList<AGPageObjectDataItem>>();

            // Points with negative longitude are skipped. dataWasClickedForColumnIndex applies the
            // same filter, so row indexes in both places stay in step.
            foreach (TChartPoint pt in chartPointsCust.pointsSorted)
            {
                double ptDegs = pt.positionCelestial.longitude;
                if (ptDegs < 0.0)
                {
                    continue;
                }
                List<AGPageObjectDataItem> itemDataItems = new List<AGPageObjectDataItem>();
                foreach (AGPageObjectColumn col in columns)
                {
                    AGPageObjectDataItem itemDataItem = new AGPageObjectDataItem();
                    // Equal ids mean a point paired with itself. It is shown as one glyph in the
                    // middle cell instead of two glyphs joined by "+".
                    bool isMidpointResult = pt.pointID1 == pt.pointID2;
                    switch (col.columnTypeId)
                    {
                        case 99: // "plus or times"
                            {
                                if (isMidpointResult)
                                {
                                    itemDataItem = AGPageObject.PointGlyphDataItem(pt.pointID1);
                                }
                                else
                                {
                                    itemDataItem.text = "+";
                                }
                                // Every middle cell keeps the point as its raw value, even when
                                // only "+" is shown.
                                itemDataItem.rawValue = pt;
                            }
                            break;
                        case 0: // point 1
                            {
                                if (!isMidpointResult)
                                {
                                    itemDataItem = AGPageObject.PointGlyphDataItem(pt.pointID1);
                                    itemDataItem.rawValue = pt;
                                }
                                else
                                {
                                    itemDataItem.text = "";
                                }
                            }
                            break;
                        case 1: // point 2
                            {
                                if (!isMidpointResult)
                                {
                                    itemDataItem = AGPageObject.PointGlyphDataItem(pt.pointID2);
                                    itemDataItem.rawValue = pt;
                                }
                                else
                                {
                                    itemDataItem.text = "";
                                }
                            }
                            break;
                        case 2: // Mode
                            {
                                // Takes the position within its 90° quadrant in thirds. 135° gives
                                // 45° and mode 1, "Fix"; 200° gives 20° and mode 0, "Crd". The
                                // clamp keeps the index within the three names.
                                int mode = (int)(AngleMath.modulus(ptDegs, 90) / 30);
                                string[] modeStrings = new[] { "Crd", "Fix", "Mut" };
                                itemDataItem.text = modeStrings[Math.Clamp(mode, 0, modeStrings.Length - 1)];
                                itemDataItem.rawValue = mode;
                            }
                            break;
                        case 3: // Sign
                            {
                                // One is subtracted from AngleMath.InSign's result before it is
                                // passed as the sign index to the glyph helper.
                                itemDataItem = AGPageObject.SignGlyphDataItem(AngleMath.InSign(ptDegs) - 1);
                                itemDataItem.rawValue = ptDegs;
                            }
                            break;
                        case 4: // Longitude
                            {
                                itemDataItem.text = pt.longitudeAsTextWithSignGlyph(useSignGlyph:false,minutesOnly:false, true);
                                itemDataItem.rawValue = ptDegs;
                            }
                            break;
                        case 5: // Modulus
                            {
                                // Position within the modulus stored in the cached sort options.
                                // With 30°, a point at 135° shows 15°.
                                double ptModulus = AngleMath.modulus(ptDegs,chartPointsCust.sortOptions.modulusDegs);
                                itemDataItem.text = TChartPoint.angleAsText(ptModulus,AngleType.Angle_Longitude,false,true,false);
                                itemDataItem.rawValue = ptModulus;
                            }
                            break;
                        case 6: // House
                            {
                                // The house comes from the midpoint chart's own house lookup on
                                // the midpoint longitude.
                                int house = chartPointsCust.isInHouse(ptDegs);
                                itemDataItem.text = GlyphHelper.OrdinalString(house);
                                itemDataItem.rawValue = house;
                            }
                            break;
                    }
                    itemDataItems.Add(itemDataItem);
                }
                listItemsDataItems.Add(itemDataItems);
            }
            return listItemsDataItems;
        }

        /// <summary>
        /// Left clicks on either glyph column or the middle cell open the midpoint's
        /// interpretation. Other columns and right clicks do nothing.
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
                case 0: // point 1
                case 1: // point 2
                case 99: // "plus or times"
                    {
                        // Re-applies the non-negative longitude filter so itemIndex picks the same
                        // point as the displayed row. An index past the end gives null and the
                        // click is ignored.
                        TChartPoint? pt = calcChartWithCustomPoints?.chartPoints?.pointsSorted.Where(p => p.positionCelestial.longitude >= 0.0).ElementAtOrDefault(itemIndex);
                        if (pt == null)
                        {
                            return;
                        }
                        // Only points of midpoint type open a popup; others are ignored.
                        if (pt.pointType == TChartPointType.CP_MidPoint)
                        {
                            string title = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0}\n at {1}", pt.nameFull, pt.longitudeAsTextWithSignGlyph(false, false, true));

                            string interpFolderPath = Path.Combine(SettingsPaths.Root, "Interpretations");
                            // Built from the application folder and the Interpretations folder
                            // under the settings root, reading the midpoint definition set.
                            InterpsWithUserEdits intFixed = new InterpsWithUserEdits(AppContext.BaseDirectory, interpFolderPath) { interpsType = InterpsType.InterpsType_MidpointDefinitions };

                            StringBuilder content = new StringBuilder();
                            // The key combines both point ids of the pair, with the third item set
                            // to 0.
                            intFixed.getInterpText(TInterpKey300.MidPointKey,pt.pointID1,pt.pointID2,item3:0,content);
                            showPopupInterpsWithMainHeader("", title, content.ToString());
                        }
                    }
                    break;
            }
        }

        protected override void presentConfigurationOptionsFromPoint(Point point)
        {
            ContextMenu configurationMenu = new ContextMenu();

            MenuItem subMenuItemSortBy = new MenuItem() { Header = "Sort By" };

            MenuItem subMenuItemSortByModulus = new MenuItem() { Header = sortOrderNames[4] };

            // Modulus choices are kept as invariant-culture strings. A choice is checked when it
            // equals the current modulus formatted with "g", so 22.5 matches "22.5" and 30 matches
            // "30".
            string[] modulusOptions = ["22.5", "30", "45", "60", "90", "120", "180", "360"];
            foreach (string modulusOption in modulusOptions)
            {
                MenuItem subMenuItemModulusOption = new MenuItem() { Header = string.Format(System.Globalization.CultureInfo.CurrentCulture,"Modulus {0}º",modulusOption), Tag = modulusOption };
                subMenuItemModulusOption.IsCheckable = true;
                subMenuItemModulusOption.IsChecked = string.Equals(modulusOption,modulusDegs.ToString("g",System.Globalization.CultureInfo.InvariantCulture),StringComparison.Ordinal);
                subMenuItemModulusOption.Click += delegate(object sender, RoutedEventArgs _)
                {
                    actionConfigureModulusForMenuItem((MenuItem)sender);
                };
                subMenuItemSortByModulus.Items.Add(subMenuItemModulusOption);
            }

            // Enum values up to Modulus map onto sortOrderNames. The Modulus slot gets the submenu
            // of modulus values instead of a plain checkable item.
            for (int sortOrderNamesIndex = 0; sortOrderNamesIndex <= (int)MidpointsSortType.MidPointsSort_ByModulus; sortOrderNamesIndex++)
            {
                if (sortOrderNamesIndex == (int)MidpointsSortType.MidPointsSort_ByModulus)
                {
                    subMenuItemSortBy.Items.Add(subMenuItemSortByModulus);
                    continue;
                }
                MenuItem subMenuItemSortOrderItem = new MenuItem() { Header = sortOrderNames[sortOrderNamesIndex], Tag = (MidpointsSortType)sortOrderNamesIndex};
                subMenuItemSortOrderItem.IsCheckable = true;
                subMenuItemSortOrderItem.IsChecked = (int)sortType == sortOrderNamesIndex;
                subMenuItemSortOrderItem.Click += delegate (object sender, RoutedEventArgs _)
                {
                    actionConfigureSortOrderForMenuItem((MenuItem)sender);
                };
                subMenuItemSortBy.Items.Add(subMenuItemSortOrderItem);
            }
            configurationMenu.Items.Add(subMenuItemSortBy);

            addSaveFullListAsPDFItemIfScrolling(configurationMenu);

            OpenConfigurationMenu(configurationMenu, point);
        }

        /// <summary>
        /// Picking a modulus sets it and also switches sorting to Modulus, each setter clearing the
        /// cache, before applyConfigurationChanges is called. A tag that is not a number in
        /// invariant format is ignored.
        /// </summary>
        void actionConfigureModulusForMenuItem(MenuItem menuItem)
        {
            if (menuItem.Tag is not string tag)
            {
                return;
            }

            if (!double.TryParse(tag, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double newModulusDegs))
            {
                return;
            }

            modulusDegs = newModulusDegs;
            sortType = MidpointsSortType.MidPointsSort_ByModulus;

            applyConfigurationChanges();
        }

        /// <summary>
        /// The tag holds the enum value stored when the menu was built; any other tag is ignored.
        /// </summary>
        void actionConfigureSortOrderForMenuItem(MenuItem menuItem)
        {
            MidpointsSortType sort;
            if (menuItem.Tag is MidpointsSortType tag)
            {
                sort = tag;
            }
            else
            {
                return;
            }
            sortType = sort;
            applyConfigurationChanges();
        }

        /// <summary>
        /// Accepts values from 0 through MidPointsSort_ByModulus. Anything else, such as an
        /// out-of-range stored value, becomes sort by point.
        /// </summary>
        private static MidpointsSortType ConstrainSortType(MidpointsSortType sort)
        {
            return ((int)sort >= 0 && (int)sort <= (int)MidpointsSortType.MidPointsSort_ByModulus)
                ? sort
                : MidpointsSortType.MidPointsSort_ByPoint;
        }
    }
}
