/*
 * A single-cell list object headed "Sun Sign Chart" that shows which sign the page's first wheel
 * uses as its sun-sign cusp offset and lets the user change it from a context menu. The selection
 * is stored on the wheel in sunSignCuspOffsetIndex, not in this object. selectedSunSignIndex reads
 * it back each time and falls back to 0 when there is no page, no wheel, or an index outside 0–11.
 * Picking a menu item writes the index to the wheel and to the shared app defaults, asks for a
 * debounced save, then calls applyConfigurationChanges.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalreVia.Common;
using RalreVia.Common.Settings;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Planets;
using PdfSharp.Drawing;
using System.Runtime.InteropServices;

namespace RalreVia.Rendering.Pages
{
    public class AGPageObjectSunSignSelector : AGPageObjectList
    {
        public AGPageObjectSunSignSelector()
        {
            pageObjectCategory = PageObjectCategory.PageObject_ChartCaption;
            includeColumnHeaders = false;
            drawColumnDividers = false;
            blockCount = 1;
            fontSizeNominal = 10.0;
            fontSizeMinimum = 6.0;
            fontSizeMaximum = 14.0;
            columns = new List<AGPageObjectColumn>
            {
                AGPageObjectColumn.columnOfType( 0, 8.0, "Item", TextAlignment.Center )
            };
            header.text = "Sun Sign Chart";
            header.showConfigurationIcon = true;
        }

        private AGPageObjectWheel targetWheelObject()
        {
            var page = parentPage;
            if ( page == null )
            {
                return null;
            }

            return page.allWheelObjects().FirstOrDefault();
        }

        private int selectedSunSignIndex()
        {
            // A missing page or wheel yields 0, as does an out-of-range stored value, so the
            // SignName lookup below stays within 1 to 12.
            var index = targetWheelObject()?.sunSignCuspOffsetIndex ?? 0;
            if ( index < 0 || index > 11 )
            {
                index = 0;
            }

            return index;
        }

        protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts( IList<CalculatedChart> pageCharts )
        {
            // The index is zero-based and SignName is 1-based, hence the +1. The caption text is
            // also copied into rawValue.
            var item = AGPageObjectDataItem.Text( "For sign - " + PointTables.SignName[ selectedSunSignIndex() + 1 ] );
            item.rawValue = item.text;
            return new List<IList<AGPageObjectDataItem>> { new List<AGPageObjectDataItem> { item } };
        }

        protected override void presentConfigurationOptionsFromPoint( Point point )
        {
            var contextMenu = new ContextMenu();
            int selectedIndex = selectedSunSignIndex();
            // Each Tag holds the zero-based index written back to the wheel. Only the current
            // selection shows a check mark.
            for ( int i = 0; i < 12; i++ )
            {
                var item = new MenuItem
                {
                    Header = PointTables.SignName[ i + 1 ],
                    Tag = i,
                    IsCheckable = true,
                    IsChecked = ( i == selectedIndex )
                };
                // item is declared inside the loop body, so each handler captures its own menu
                // item.
                item.Click += ( _, _ ) => actionSelectSunSignForMenuItem( item );
                contextMenu.Items.Add( item );
            }

            OpenConfigurationMenu( contextMenu, point );
        }

        private void actionSelectSunSignForMenuItem( MenuItem menuItem )
        {
            int index;
            // An item without an int Tag is ignored and nothing changes.
            if ( menuItem.Tag is int i )
            {
                index = i;
            }
            else
            {
                return;
            }

            var targetWheel = targetWheelObject();
            if ( targetWheel == null )
            {
                return;
            }

            targetWheel.sunSignCuspOffsetIndex = index;
            // The choice is also stored in the shared defaults. SaveDebounced(250) is called
            // rather than an immediate save, so repeated picks can be coalesced into one write.
            AppDefaults.shared.sunSignSingleWheelOffsetIndex = index;
            AppDefaults.shared.SaveDebounced( 250 );
            applyConfigurationChanges();
        }
    }
}
