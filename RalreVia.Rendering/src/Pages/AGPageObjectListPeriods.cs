/*
 * Lists the firdaria periods of the first page chart, one row per period, with the ruler glyphs,
 * start date and age. The row whose period contains selectedJDUT is highlighted.
 * dataItemsForPageCharts works out the periods and the highlighted index again on each call. A
 * left-click moves selectedJDUT into the clicked period and the configuration menu switches
 * periodsType; both then call applyConfigurationChanges.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using RalreVia.Common;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Planets;

namespace RalreVia.Rendering.Pages
{
    // Firdaria periods list: period ruler glyphs, start date and age; the period holding the
    // selected date is highlighted.

    public class AGPageObjectListPeriods : AGPageObjectList
    {
        private List<PlanetaryPeriod> planetaryPeriods = new List<PlanetaryPeriod>();
        /// <summary>
        /// Starts at the current UTC moment, so before any click the period running now is the one
        /// highlighted.
        /// </summary>
        private double selectedJDUT = ETEventDetails.jdFromDateTimeUtc(System.DateTime.UtcNow);
        /// <summary>
        /// -1 means no row is highlighted.
        /// </summary>
        private int indexOfSelectedPeriod = -1;

        private PeriodsType _periodsType;
        public PeriodsType periodsType
        {
            get => _periodsType;
            // Setting the type also retitles the header. A value outside the two named cases
            // leaves the header text empty.
            set { _periodsType = value; header.text = value switch { PeriodsType.PeriodsType_Firdaria => "Firdaria", PeriodsType.PeriodsType_FirdariaNodalVariation => "Firdaria - Nodal Variation", _ => "" }; }
        }

        public AGPageObjectListPeriods()
        {
            pageObjectCategory = PageObjectCategory.PageObject_PeriodsList;
            periodsType = PeriodsType.PeriodsType_Firdaria;
            columns = new List<AGPageObjectColumn>
            {
                AGPageObjectColumn.columnOfType(0, 3.0, "Period"),
                AGPageObjectColumn.columnOfType(1, 5.0, "Begins"),
                AGPageObjectColumn.columnOfType(2, 2.0, "Age"),
            };
            header.showConfigurationIcon = true;
        }

        protected override void dataWasClickedForColumnIndex(int columnIndex, int itemIndex, Rect itemRect, bool rightButton)
        {
            if (rightButton) return;
            if (itemIndex >= 0 && itemIndex < planetaryPeriods.Count)
            {
                var p = planetaryPeriods[itemIndex];
                selectedJDUT = p.jdStart + 0.1; // avoid boundary pick the previous row
                applyConfigurationChanges();
            }
        }

        protected override void presentConfigurationOptionsFromPoint(Point point)
        {
            var menu = new ContextMenu();
            // Each menu item's Tag carries a FirdariaType value. The chosen tag is cast straight
            // to PeriodsType, and in dataItemsForPageCharts periodsType is cast back, so the two
            // enums' numeric values must line up.
            var standard = new MenuItem {
                Header = "Firdaria - Standard",
                Tag = FirdariaType.FirdariaType_Normal,
                IsCheckable = true,
                IsChecked = periodsType == PeriodsType.PeriodsType_Firdaria
            };
            var standardItem = standard;
            standard.Click += (sender, e) => actionConfigureForMenuItem(standardItem);

            var nodal = new MenuItem {
                Header = "Firdaria - Nodal Variant",
                Tag = FirdariaType.FirdariaType_NodalVariation,
                IsCheckable = true,
                IsChecked = periodsType == PeriodsType.PeriodsType_FirdariaNodalVariation
            };
            var nodalItem = nodal;
            nodal.Click += (sender, e) => actionConfigureForMenuItem(nodalItem);

            menu.Items.Add(standard);
            menu.Items.Add(nodal);
            addSaveFullListAsPDFItemIfScrolling(menu);
            OpenConfigurationMenu(menu, point);
        }

        /// <summary>
        /// An item whose Tag is not a FirdariaType is ignored.
        /// </summary>
        private void actionConfigureForMenuItem(MenuItem menuItem)
        {
            FirdariaType val;
            if (menuItem.Tag is FirdariaType ft)
                val = ft;
            else
                return;
            periodsType = (PeriodsType)val;
            applyConfigurationChanges();
        }

        protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts(IList<CalculatedChart> pageCharts)
        {
            var calcd = pageCharts.FirstOrDefault();
            // Without natal details no periods are computed: the list empties and the highlight
            // resets.
            if (calcd?.chart?.StoredChart.NatalDetails == null)
            {
                planetaryPeriods = new List<PlanetaryPeriod>();
                indexOfSelectedPeriod = -1;
                return new List<IList<AGPageObjectDataItem>>();
            }
            var type = (FirdariaType)periodsType;
            // maxDataItems caps how many periods are asked for.
            planetaryPeriods = ChartCalcs.periodsForFirdariaType(type, calcd, maxDataItems);
            indexOfSelectedPeriod = -1;
            // The first period with jdStart <= selectedJDUT < jdEnd wins. A date before the first
            // period or at or after the last end leaves the index at -1.
            for (int i = 0; i < planetaryPeriods.Count; i++)
            {
                if (planetaryPeriods[i].jdStart <= selectedJDUT && planetaryPeriods[i].jdEnd > selectedJDUT)
                {
                    indexOfSelectedPeriod = i;
                    break;
                }
            }

            if (planetaryPeriods.Count == 0) return new List<IList<AGPageObjectDataItem>>();
            // t0 anchors the Age column, so ages count from the start of the first listed period.
            double t0 = planetaryPeriods[0].jdStart;
            var tableData = new List<IList<AGPageObjectDataItem>>();
            // If selectedJDUT isn't in planetaryPeriods, then indexOfSelectedPeriod should be -1, and no line is highlighted

            for (int i = 0; i < planetaryPeriods.Count; i++)
            {
                var period = planetaryPeriods[i];
                var rowV = new List<AGPageObjectDataItem>();
                // Cells are built by column type id, so reordering the columns reorders the cells
                // with them. An unknown id yields an empty item.
                foreach (var ch in columns)
                {
                    var item = ch.columnTypeId switch
                    {
                        0 => PeriodGlyphItem(period),
                        1 => new AGPageObjectDataItem { text = AGPageObject.DateTextFromJdUt(period.jdStart, calcd.chart.StoredChart.NatalDetails), rawValue = period.jdStart },
                        2 => new AGPageObjectDataItem { text = ((period.jdStart - t0) / PlanetConstants.YearTropical).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture), rawValue = period.jdEnd },
                        _ => new AGPageObjectDataItem(),
                    };
                    // Every cell of the selected row is highlighted.
                    if (i == indexOfSelectedPeriod)
                        item.highlight = true;
                    rowV.Add(item);
                }
                tableData.Add(rowV);
            }
            return tableData;
        }

        /// <summary>
        /// When both rulers are the same point, one glyph is shown; otherwise the text is "g1 /
        /// g2". The color and rawValue always follow the first ruler.
        /// </summary>
        private static AGPageObjectDataItem PeriodGlyphItem(PlanetaryPeriod period)
        {
            int p1 = period.pointID1;
            int p2 = period.pointID2;
            string g1 = GlyphForChartPoint(p1);
            string g2 = GlyphForChartPoint(p2);
            string display = p1 == p2 ? g1 : g1 + " / " + g2;

            return new AGPageObjectDataItem
            {
                dataType = PageObjectDataType.PageObjectDataType_TextGlyph,
                glyph = display,
                text = display,
                color = AGPageObject.PointColorForPointId(p1),
                rawValue = p1
            };
        }

        /// <summary>
        /// Out-of-range ids give an empty string instead of indexing past the glyph table.
        /// </summary>
        private static string GlyphForChartPoint(int pointId)
        {
            if (pointId < 0 || pointId >= PointTables.BasicPointGlyph.Length) return "";
            return GlyphHelper.StringFromGlyphAsChar(PointTables.BasicPointGlyph[pointId]);
        }
    }
}
