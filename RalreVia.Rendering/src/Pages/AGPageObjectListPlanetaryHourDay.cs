/*
 * Shows the planetary day ruler and hour ruler of the first page chart in one four-cell row, and
 * writes the ordinal hour text into the footer. Every call either sets or clears footer.text, so
 * old hour text is removed when there is no chart or the planetary-hour result is invalid. The two
 * static helpers are also used by the single-line variant.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using RalreVia.Common;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartDignities;
using RalreVia.Common.Colors;
using RalreVia.Common.Planets;

namespace RalreVia.Rendering.Pages
{
    // Planetary day and hour: a single 4-col row (Day / P(glyph) / Hour / P(glyph)); the ordinal
    // hour text is written into footer.text.
    public class AGPageObjectListPlanetaryHourDay : AGPageObjectList
    {
        public AGPageObjectListPlanetaryHourDay()
        {
            pageObjectCategory = PageObjectCategory.PageObject_AspectsList;
            includeColumnHeaders = false;
            columns = new List<AGPageObjectColumn>
            {
                AGPageObjectColumn.columnOfType(0, 1.6, "Day"),
                AGPageObjectColumn.columnOfType(1, 1.4, "P", TextAlignment.Left),
                AGPageObjectColumn.columnOfType(2, 1.8, "Hour"),
                AGPageObjectColumn.columnOfType(3, 1.2, "P", TextAlignment.Left)
            };
            // No divider on the left column's right edge.
            columns[0].drawRHColumnDivider = false;
            // No divider on the "Hour" label column's right edge.
            columns[2].drawRHColumnDivider = false;
        }

        /// <summary>
        /// The row's cells map one to one onto the four columns: label, glyph, label, glyph.
        /// </summary>
        protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts(IList<CalculatedChart> pageCharts)
        {
            var calcd = pageCharts.FirstOrDefault();
            if (calcd == null)
            {
                footer.text = "";
                return new List<IList<AGPageObjectDataItem>>();
            }
            var phr = ChartDignities.calcPlanetaryHourForChart(calcd);
            if (!phr.isValid)
            {
                footer.text = "";
                return new List<IList<AGPageObjectDataItem>>();
            }

            footer.text = HourText(phr);
            return new List<IList<AGPageObjectDataItem>>
            {
                new List<AGPageObjectDataItem>
                {
                    AGPageObjectDataItem.Text("Day"),
                    PlanetGlyph(phr.planetOfDayID),
                    AGPageObjectDataItem.Text("Hour"),
                    PlanetGlyph(phr.planetOfHourID)
                }
            };
        }

        // A planet's glyph in its own color; blank when the id is not a valid chart point.
        internal static AGPageObjectDataItem PlanetGlyph(int pointId)
        {
            // Id 0 is turned away even if it is a defined ChartPoint. Undefined ids never reach
            // the glyph table lookup.
            if (System.Enum.IsDefined(typeof(ChartPoint), pointId) && pointId > 0)
            {
                var g = GlyphHelper.StringFromGlyphAsChar(PointTables.BasicPointGlyph[pointId]);
                var color = ColorCatalog.shared.currentPointColors.colorForPoint((ChartPoint)pointId);
                return AGPageObjectDataItem.Glyph(g, AGPageObject.ColorFromLongInt(color));
            }
            return AGPageObjectDataItem.Text("");
        }

        /// <summary>
        /// hourNoOfDay 0 to 11 are day hours and 12 onward are night hours, each counted again from
        /// 1. So 0 gives OrdinalString(1) with "hour of Day", and 14 gives OrdinalString(3) with
        /// "hour of Night".
        /// </summary>
        internal static string HourText(PlanetaryHourResults phr)
        {
            if (phr.hourNoOfDay < 12)
                return GlyphHelper.OrdinalString(phr.hourNoOfDay + 1) + " hour of Day";
            return GlyphHelper.OrdinalString(phr.hourNoOfDay - 12 + 1) + " hour of Night";
        }
    }
}
