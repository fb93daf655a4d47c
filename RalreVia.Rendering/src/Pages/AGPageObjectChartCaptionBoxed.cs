/*
 * Builds a three-by-three grid of caption text for the first chart on a page, shown as three
 * columns aligned left, centre and right with no headers or dividers. dataItemsForPageCharts takes
 * the stored chart of the first calculated chart and asks it for one caption string per cell, row
 * by row: date, time and zodiac; place, houses and node; latitude/longitude, coordinates and chart
 * type. Without a chart it returns no rows, so nothing is drawn.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using RalreVia.Common;
using RalreVia.Common.Settings;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Planets;
using PdfSharp.Drawing;
using System.Windows.Controls;

namespace RalreVia.Rendering.Pages
{
    public class AGPageObjectChartCaptionBoxed : AGPageObjectList
    {
        public ChartCaptionType chartCaptionType { get; set; }

        public AGPageObjectChartCaptionBoxed()
        {
            pageObjectCategory = PageObjectCategory.PageObject_ChartCaption;
            includeColumnHeaders = false;
            drawColumnDividers = false;
            blockCount = 1;
            // Three columns with indices 0 to 2 and the same 8.0 width. Titles are empty because
            // headers are off.
            columns = new List<AGPageObjectColumn>
            {
                AGPageObjectColumn.columnOfType( 0, 8.0, "", TextAlignment.Left ),
                AGPageObjectColumn.columnOfType( 1, 8.0, "", TextAlignment.Center ),
                AGPageObjectColumn.columnOfType( 2, 8.0, "", TextAlignment.Right )
            };
        }

        protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts( IList<CalculatedChart> pageCharts )
        {
            // The null-conditional chain turns an empty page list, a missing chart or a missing
            // StoredChart into null. Each of these ends in the empty result below.
            var chart = pageCharts.FirstOrDefault()?.chart?.StoredChart;
            if ( chart == null )
            {
                return new List<IList<AGPageObjectDataItem>>();
            }

            // Each inner list is one row and each entry one column, so an entry's position sets
            // its alignment. The coordinates cell is left blank when chart.Coords equals 1.
            return new List<IList<AGPageObjectDataItem>>
            {
                new List<AGPageObjectDataItem>
                {
                    text( chart.captionStringForItem( ChartCaptionItemType.ccDate ) ),
                    text( chart.captionStringForItem( ChartCaptionItemType.ccTime ) ),
                    text( chart.captionStringForItem( ChartCaptionItemType.ccZodiac ) )
                },
                new List<AGPageObjectDataItem>
                {
                    text( chart.captionStringForItem( ChartCaptionItemType.ccPlace ) ),
                    text( chart.captionStringForItem( ChartCaptionItemType.ccHouses ) ),
                    text( chart.captionStringForItem( ChartCaptionItemType.ccNode ) )
                },
                new List<AGPageObjectDataItem>
                {
                    text( chart.captionStringForItem( ChartCaptionItemType.ccLatLong ) ),
                    text( chart.Coords == 1 ? "" : chart.captionStringForItem( ChartCaptionItemType.ccCoords ) ),
                    text( chart.captionStringForItem( ChartCaptionItemType.ccChartType ) )
                }
            };
        }

        /// <summary>
        /// Shorthand for AGPageObjectDataItem.Text that keeps the row lists above compact.
        /// </summary>
        internal static AGPageObjectDataItem text( string text )
        {
            return AGPageObjectDataItem.Text( text );
        }
    }
}
