/*
 * Lists aspects between the points of one page chart and the Arabic parts calculated for that same
 * chart, with one row per aspect. Setting partsListFilename loads a parts set, updates the header
 * and the stored default, then clears all cached state through invalidateData.
 * dataItemsForPageCharts builds a second chart that holds only the parts fitting the chart's day
 * or night state. It then finds aspects between the two charts and records each shown aspect in
 * foundAspectsForDisplay, so a clicked row index leads back to its aspect. The configuration menu
 * swaps the parts file and reapplies the configuration.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;
using RalreVia.Common;

namespace RalreVia.Rendering.Pages
{
    public class AGPageObjectListPartAspects : AGPageObjectList
    {
        /// <summary>
        /// Rows from the last build. They are returned unchanged while the parts chart still
        /// matches the main chart's chart, options and aspects; null forces a rebuild.
        /// </summary>
        private IList<IList<AGPageObjectDataItem>>? dataItemsCache;

        /// <summary>
        /// Chart holding only the Arabic parts, calculated from the main chart's data. The
        /// pointIndex2 of each found aspect indexes its points.
        /// </summary>
        private CalculatedChart? extraBodiesChart;
        /// <summary>
        /// Main chart from the latest build, kept so clicks can resolve pointIndex1 against its
        /// points.
        /// </summary>
        private CalculatedChart? sourceChart;
        private TAspectInfoGridSynastry? aspectInfoGrid;
        /// <summary>
        /// Aspects in the same order as the returned rows, so the clicked item index i selects
        /// entry i here.
        /// </summary>
        private readonly List<TFoundAspectWithPoints> foundAspectsForDisplay = new List<TFoundAspectWithPoints>();

        private string _partsListFilename = "";
        private TArabicPartsSet _partsSet;


        public string partsListFilename { get { return _partsListFilename; }
            // A blank or whitespace value falls back to the default parts file. The header then
            // takes the loaded set's name, the filename becomes the stored default with a
            // debounced save, and cached rows are cleared.
            set { 
                _partsListFilename = string.IsNullOrWhiteSpace(value) ? "aglots_AlBiruniHoulding.txt" : value;
                partsSet = TArabicPartsSet.FromTextFile(_partsListFilename);
                header!.text = string.Format(CultureInfo.CurrentCulture, "{0} - Aspects", partsSet?.name ?? "");
                AppDefaults.shared.defPartsListFile = _partsListFilename;
                AppDefaults.shared.SaveDebounced(250);
                invalidateData();
            } }
        public TArabicPartsSet partsSet { get { return _partsSet; } set { _partsSet = value; } }

        /// <summary>
        /// The column type ids 2, 1, 0 and 3 choose each cell's content in dataItemsForPageCharts:
        /// point glyph, aspect glyph, part name and orb. Assigning partsListFilename loads the
        /// saved parts file and sets the header text.
        /// </summary>
        public AGPageObjectListPartAspects()
        {
            pageObjectCategory = PageObjectCategory.PageObject_PeriodsList;
            columns = [
                AGPageObjectColumn.columnOfType(2, 2.0f, "P"),
                AGPageObjectColumn.columnOfType(1, 2.0f, "Asp"),
                AGPageObjectColumn.columnOfType(0, 12.0f, "Name"),
                AGPageObjectColumn.columnOfType(3, 4.0f, "Orb")
            ];
            partsListFilename = AppDefaults.shared.defPartsListFile;
            header.showConfigurationIcon = true;
        }

        /// <summary>
        /// Drops the cached rows and the parts chart so the next dataItemsForPageCharts
        /// recalculates everything, and scrolls back to the first item.
        /// </summary>
        public void invalidateData()
        {
            dataItemsCache = null;
            extraBodiesChart = null;
            aspectInfoGrid = null;
            foundAspectsForDisplay.Clear();
            dataItems = new List<IList<AGPageObjectDataItem>>();
            itemStartIndex = 0;
        }

        protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts(IList<CalculatedChart>? pageCharts)
        {
            // Takes the first requested chart index clamped into range; for example, index 5 with
            // 3 page charts gives 2.
            int chartIndex = chartIndexesToUse.Count > 0
                ? Math.Clamp(chartIndexesToUse[0], 0, Math.Max(0, pageCharts!.Count - 1))
                : 0;
            CalculatedChart? mainChart = pageCharts != null && pageCharts.Count > 0 ? pageCharts[chartIndex] : null;
            // Without a chart, its points, an aspect set or a parts set there is nothing to
            // compare. An empty list is cached, and the parts chart is dropped so a later call
            // rebuilds.
            if (mainChart?.chart == null || mainChart.chartPoints == null || mainChart.aspectSet == null || partsSet == null)
            {
                dataItemsCache = [];
                extraBodiesChart = null;
                return dataItemsCache;
            }

            sourceChart = mainChart;
            // The cache is reused only when the parts chart was built from the same chart, options
            // and aspects as the current main chart.
            if (dataItemsCache != null && extraBodiesChart?.chart != null && mainChart.hasSameChartAndOptions(extraBodiesChart)
                && mainChart.hasSameAspectsAsCalcChart(extraBodiesChart)) {
                return dataItemsCache;
            }

            TChartPoints points = new TChartPoints();
            bool isDaytimeChart = mainChart.chartPoints!.isDaytimeChart;

            // Day-only parts are skipped for night charts and night-only parts for day charts;
            // every other part is kept.
            for (int ix = 0; ix < partsSet.parts!.Count; ix++) {
                TArabicPartDefinition arabicPart = partsSet.parts![ix];
                if (arabicPart.dayNightType == DayNightType.DayNight_DayOnly && !isDaytimeChart)
                    continue;
                if (arabicPart.dayNightType == DayNightType.DayNight_NightOnly && isDaytimeChart)
                    continue;
                points.addPointDefinition(TChartPointDefinition.AsArabicPart(arabicPart));
            }

            extraBodiesChart = new CalculatedChart();
            extraBodiesChart.calculateChart(mainChart.chart, mainChart.options!, points, mainChart.aspectSet);

            // The page charts with the parts chart appended are published as calculatedCharts.
            List<CalculatedChart> updatedCharts = [..pageCharts!, extraBodiesChart];
            calculatedCharts = updatedCharts;

            CalculatedSynastryGrid synastryGrid = new CalculatedSynastryGrid();
            // Aspects are found between the main chart's points and the parts chart's points, and
            // only the longitude grid is used.
            synastryGrid.calculateAspects(mainChart.aspectSet, mainChart, extraBodiesChart, 999.9f, false);
            aspectInfoGrid = synastryGrid.aspectInfoGridLongitude;
            // Left unsorted, so rows follow the grid's own order.
            aspectInfoGrid?.sortIntoOrder(AspectSortOrder.AspectSort_Unsorted);

            int numAspects = aspectInfoGrid?.numAspectsOfLongitude ?? 0;

            // Cleared along with result so that row i and foundAspectsForDisplay[i] stay aligned.
            foundAspectsForDisplay.Clear();
            IList<IList<AGPageObjectDataItem>> result = [];

            for (int aspectIx = 0; aspectIx < numAspects; aspectIx++)
            {
                TFoundAspectWithPoints? foundAspect = aspectInfoGrid!.foundSortedAspectOfLongitudeForIndex(aspectIx);
                // If thing on one side of aspect is a part.
                TArabicPartDefinition? arabicPart = extraBodiesChart.chartPoints?.points?.ElementAtOrDefault(foundAspect.pointIndex2)?.arabicPart;
                // ElementAtOrDefault yields null for an index out of range. Any aspect whose main
                // point or part cannot be resolved, or which has no definition, gets no row.
                TChartPoint? pointForAspect = mainChart.chartPoints!.points!.ElementAtOrDefault(foundAspect.pointIndex1);
                if (arabicPart != null && pointForAspect != null && foundAspect.aspectDefn != null)
                {
                    foundAspectsForDisplay.Add(foundAspect);
                    List<AGPageObjectDataItem> dataItemsForAspect = [];
                    // Each column type needs its own content.
                    foreach (AGPageObjectColumn? column in columns!)
                    {
                        // The column type id decides the cell content, and unknown ids get an
                        // empty item.
                        AGPageObjectDataItem dataItem = column.columnTypeId switch
                        {
                            // PageObjectColumn_Text
                            0 => new AGPageObjectDataItem
                            {
                                text = arabicPart.name,
                                rawValue = aspectIx
                            },
                            // PageObjectColumn_Glyph (aspect)
                            1 => new AGPageObjectDataItem
                            {
                                glyph = GlyphHelper.StringFromGlyphAsChar((int)foundAspect.aspectDefn.Glyph),
                                text = GlyphHelper.StringFromGlyphAsChar((int)foundAspect.aspectDefn.Glyph),
                                dataType = PageObjectDataType.PageObjectDataType_TextGlyph,
                                color = AGPageObject.ColorFromArgbInt(RalreVia.Common.Aspects.Aspects.colorForAspectDefn(foundAspect.aspectDefn)),
                                rawValue = foundAspect.aspectID
                            },
                            // PageObjectColumn_Glyph (chart point)
                            2 => AGPageObject.PointGlyphDataItem(pointForAspect),
                            // PageObjectColumn_Degs
                            3 => new AGPageObjectDataItem
                            {
                                text = RalreVia.Common.Aspects.Aspects.orbAsText(foundAspect, false, true),
                                rawValue = Math.Abs(foundAspect.orbDegs)
                            },
                            _ => new AGPageObjectDataItem()
                        };
                        // The point-glyph cell carries the aspect index as its raw value, the same
                        // as the name cell.
                        if (column.columnTypeId == 2)
                            dataItem.rawValue = aspectIx;
                        dataItemsForAspect.Add(dataItem);
                    }
                    result.Add(dataItemsForAspect);
                }
            }

            dataItemsCache = result;
            return dataItemsCache;
        }

        /// <summary>
        /// Right clicks are ignored. A left click re-resolves the row's aspect points in
        /// sourceChart and the parts chart, then shows a popup reading "point, is verb, part" with
        /// the part's interpretation from the parts set.
        /// </summary>
        protected override void dataWasClickedForColumnIndex(int columnIndex, int itemIndex, Rect itemRect, bool rightButton) {
            if (rightButton)
                return;
            // Bounds are checked against foundAspectsForDisplay, the list that matches the
            // displayed rows.
            if (sourceChart?.chartPoints == null || extraBodiesChart?.chartPoints == null || partsSet == null || itemIndex < 0 || itemIndex >= foundAspectsForDisplay.Count)
                return;
            TFoundAspectWithPoints ourFoundAspect = foundAspectsForDisplay![itemIndex];
            if (ourFoundAspect.aspectDefn == null)
                return;
            TChartPoint? sourcePoint = sourceChart.chartPoints.points.ElementAtOrDefault(ourFoundAspect.pointIndex1);
            TChartPoint? arabicPoint = extraBodiesChart.chartPoints.points.ElementAtOrDefault(ourFoundAspect.pointIndex2);
            if (sourcePoint == null || arabicPoint?.arabicPart == null)
                return;

            string aspectName = RalreVia.Common.Aspects.Aspects.aspectNameAsVerb(ourFoundAspect.aspectDefn.Name!);
            string orbText = string.Format(CultureInfo.CurrentCulture, "{0}\nis {1}\n{2}", sourcePoint.nameFull, aspectName, arabicPoint.nameFull);
            string interpText = partsSet.interpretationBodyForPart(arabicPoint.arabicPart);
            showPopupInterpsWithMainHeader("", orbText, interpText);
        }

        /// <summary>
        /// Offers one checkable item for each parts file found next to the application, checked
        /// when its filename equals the current one, followed by the tabulation mode item and, when
        /// scrolling, a PDF save item.
        /// </summary>
        protected override void presentConfigurationOptionsFromPoint(Point point) {
            ContextMenu menu = new ContextMenu();

            List<(string title, string filenameOrEmpty)> partsSetTitlesAndFilenames = AGPageObjectListParts.PartsSetTitlesAndFilenames();
            foreach ((string title, string filenameOrEmpty) in partsSetTitlesAndFilenames)
            {
                MenuItem subItem = new MenuItem { Header = title, Tag = filenameOrEmpty, IsCheckable = true, IsChecked = string.Equals(filenameOrEmpty, partsListFilename, StringComparison.Ordinal) };
                subItem.Click += (_, _) => { actionConfigureForMenuItem(subItem); };
                menu.Items.Add(subItem);
            }

            menu.Items.Add(new Separator());

            addTabulationModeItem(menu);

            addSaveFullListAsPDFItemIfScrolling(menu);
            OpenConfigurationMenu(menu, point);
        }

        /// <summary>
        /// A Tag that is not a string is ignored. Setting the filename reloads the set and clears
        /// the cache before the configuration is reapplied.
        /// </summary>
        private void actionConfigureForMenuItem(MenuItem menuItem) {
            if (menuItem.Tag is not string tag) {
                return;
            }

            partsListFilename = tag;
            applyConfigurationChanges();
        }
    }
}
