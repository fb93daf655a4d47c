/*
 * Shows the planetary day and hour rulers of the first page chart as a single five-cell row, with
 * the ordinal hour text in the last cell instead of a footer. It reuses PlanetGlyph and HourText
 * from AGPageObjectListPlanetaryHourDay, so glyph checks and hour numbering match that list.
 */
using System.Collections.Generic;
using System.Linq;

using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartDignities;

namespace RalreVia.Rendering.Pages
{
    // Alternative to `AGPageObjectListPlanetaryHourDay`: one row of five cells — Day of, day glyph,
    // Hour of, hour glyph, then the ordinal hour text in its own last cell.
    public class AGPageObjectListPlanetaryHourDaySingleLine : AGPageObjectList
    {
        public AGPageObjectListPlanetaryHourDaySingleLine()
        {
            pageObjectCategory = PageObjectCategory.PageObject_AspectsList;
            includeColumnHeaders = false;
            // The wide last column holds the full ordinal text, for example the third night hour
            // with "hour of Night". includeColumnHeaders is false, so these header strings are not
            // drawn as column headers.
            columns = new List<AGPageObjectColumn>
            {
                AGPageObjectColumn.columnOfType(0, 2.4, "Day of"),
                AGPageObjectColumn.columnOfType(1, 1.3, "P", System.Windows.TextAlignment.Left),
                AGPageObjectColumn.columnOfType(2, 2.7, "Hour of"),
                AGPageObjectColumn.columnOfType(3, 1.3, "P", System.Windows.TextAlignment.Left),
                AGPageObjectColumn.columnOfType(4, 6.0, "Hr No.")
            };
            // No right divider on the "Day of" or "Hour of" word-phrase columns
            columns[0].drawRHColumnDivider = false;
            columns[2].drawRHColumnDivider = false;
        }

        /// <summary>
        /// With no chart, or an invalid planetary-hour result, the table is empty. Unlike the
        /// four-column list, there is no footer to clear.
        /// </summary>
        protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts(IList<CalculatedChart> pageCharts)
        {
            var calcd = pageCharts.FirstOrDefault();
            if (calcd == null) return new List<IList<AGPageObjectDataItem>>();
            var phr = ChartDignities.calcPlanetaryHourForChart(calcd);
            if (!phr.isValid) return new List<IList<AGPageObjectDataItem>>();

            return new List<IList<AGPageObjectDataItem>>
            {
                new List<AGPageObjectDataItem>
                {
                    AGPageObjectDataItem.Text("Day of"),
                    AGPageObjectListPlanetaryHourDay.PlanetGlyph(phr.planetOfDayID),
                    AGPageObjectDataItem.Text("Hour of"),
                    AGPageObjectListPlanetaryHourDay.PlanetGlyph(phr.planetOfHourID),
                    AGPageObjectDataItem.Text(AGPageObjectListPlanetaryHourDay.HourText(phr))
                }
            };
        }
    }
}
