/*
 * Lists the aspects of one chart, or the cross-chart aspects between two charts, as rows of point
 * glyph, aspect glyph, point glyph and orb. With one chart it reads that chart's own aspect grid.
 * When chartCount is two or more, it builds a CalculatedSynastryGrid from the second chosen chart
 * against the first and uses that grid's longitude grid. The grid is sorted by first point before
 * rows are read by sorted index, and a missing chart, point list or aspect set yields an empty
 * list.
 */
using RalreVia.Common;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Planets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace RalreVia.Rendering.Pages
{
    public class AGPageObjectListAspects : AGPageObjectList
    {
        /// <summary>
        /// Grid read by the row loop; it is replaced on every call and sorted in place.
        /// </summary>
        TAspectInfoGrid? _aspectInfoGrid = null;

        public AGPageObjectListAspects()
        {
            pageObjectCategory = PageObjectCategory.PageObject_AspectsList;

            columns = new List<AGPageObjectColumn>
            {
                AGPageObjectColumn.columnOfType(0, 2, "P1"),
                AGPageObjectColumn.columnOfType(1, 2, "Asp"),
                AGPageObjectColumn.columnOfType(2, 2, "P2"),
                AGPageObjectColumn.columnOfType(3, 4, "Orb")
            };
        }

        protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts(IList<CalculatedChart> pageCharts)
        {
            CalculatedChart? firstCalculatedChart, aspectForChartCalc;

            // This early return also keeps the Math.Clamp bounds below valid, since a maximum of
            // -1 would make Clamp throw.
            if (pageCharts.Count == 0)
            {
                return new List<IList<AGPageObjectDataItem>>();
            }

            int index0 = chartIndexesToUse.Count > 0 ? Math.Clamp(chartIndexesToUse[0], 0, pageCharts.Count - 1) : 0;
            firstCalculatedChart = pageCharts.ElementAtOrDefault(index0);

            aspectForChartCalc = firstCalculatedChart;

            if (firstCalculatedChart?.chartPoints is null || 
                firstCalculatedChart?.aspectSet is null)
            {
                return new List<IList<AGPageObjectDataItem>>();
            }

            if (chartCount >= 2)
            {
                // Without a second configured index the second page chart is used; an index beyond
                // the list gives null from ElementAtOrDefault and so an empty result.
                var index1 = chartIndexesToUse.Count > 1 ? Math.Clamp(chartIndexesToUse[1], 0, pageCharts.Count - 1) : 1;
                aspectForChartCalc = pageCharts.ElementAtOrDefault(index1);
                if (aspectForChartCalc?.chartPoints is null || aspectForChartCalc?.aspectSet is null)
                {
                    return new List<IList<AGPageObjectDataItem>>();
                }

                var aspectInfoGrid = new CalculatedSynastryGrid();
                // The aspect set passed here is the second chart's, not the first's.
                aspectInfoGrid.calculateAspects(
                    aspectForChartCalc.aspectSet,
                    firstCalculatedChart,
                    aspectForChartCalc,
                    999,
                    true);
                _aspectInfoGrid = aspectInfoGrid.aspectInfoGridLongitude;

                // In two-chart mode the header names the second chart as P1 and the sub-header
                // names the first chart as P2, matching the row columns below.
                header.text = aspectForChartCalc.chart?.StoredChart.NatalDetails.ChartName + " (P1)";
                subHeader.text = firstCalculatedChart.chart?.StoredChart.NatalDetails.ChartName + " (P2)";
            }
            else
            {
                _aspectInfoGrid = firstCalculatedChart.aspectInfoGrid;
            }

            _aspectInfoGrid?.sortIntoOrder(AspectSortOrder.AspectSort_ByPoint1);

            // A null grid gives zero rows, so the loop below never dereferences a null grid.
            int itemCount = _aspectInfoGrid?.numAspectsOfLongitude ?? 0;

            var result = new List<IList<AGPageObjectDataItem>>();
            for (int i = 0; i < itemCount; i++)
            {
                var foundSortedAspectArray = _aspectInfoGrid.foundSortedAspectOfLongitudeForIndex(i);
                // Entries without a found aspect or a definition are skipped, so the row count can
                // be lower than numAspectsOfLongitude.
                if (foundSortedAspectArray.anAspectWasFound && foundSortedAspectArray.aspectDefn != null)
                {
                    // pointIndex2 is looked up in the second chart and pointIndex1 in the first,
                    // so the P1 column holds the second chart's point; in single-chart mode both
                    // look-ups use the same chart.
                    var pt1 = aspectForChartCalc?.chartPoints?.points.ElementAtOrDefault(foundSortedAspectArray.pointIndex2);
                    var pt2 = firstCalculatedChart.chartPoints.points.ElementAtOrDefault(foundSortedAspectArray.pointIndex1);
                    if (pt1 != null && pt2 != null)
                    {
                        result.Add(new List<AGPageObjectDataItem>
                    {
                        AGPageObjectDataItem.Glyph(pt1.getGlyphFull(), PointColor(pt1)),
                        AGPageObjectDataItem.Glyph(GlyphHelper.StringFromGlyphAsChar((int)foundSortedAspectArray.aspectDefn.Glyph), AspectColor(foundSortedAspectArray.aspectDefn)),
                        AGPageObjectDataItem.Glyph(pt2.getGlyphFull(), PointColor(pt2)),
                        AGPageObjectDataItem.Text(RalreVia.Common.Aspects.Aspects.orbAsText(foundSortedAspectArray, false, true))
                    });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Points of type CP_Point with IDs from 1 to 50 use catalogue colours; anything else is
        /// black.
        /// </summary>
        private static System.Windows.Media.Color PointColor(TChartPoint point)
        {
            if (point.pointType == TChartPointType.CP_Point && point.pointID1 >= 1 && point.pointID1 <= 50)
            {
                return AGPageObject.ColorFromLongInt(RalreVia.Common.Colors.ColorCatalog.shared.currentPointColors.colorForPoint((ChartPoint)point.pointID1));
            }
            return System.Windows.Media.Colors.Black;
        }

        /// <summary>
        /// Converts the ARGB colour returned by Aspects.colorForAspectDefn into a WPF colour.
        /// </summary>
        private static System.Windows.Media.Color AspectColor(TAspectDefn aspectDefn)
        {
            return AGPageObject.ColorFromArgbInt(RalreVia.Common.Aspects.Aspects.colorForAspectDefn(aspectDefn));
        }
    }
}
