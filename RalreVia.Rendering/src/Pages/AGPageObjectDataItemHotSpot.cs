/*
 * Records the rectangle of a clickable area in a table, tied to a column and to either its header
 * or a data item; dataItemIndex stays -1 until set.
 */
using System.Windows;

namespace RalreVia.Rendering.Pages;

public class AGPageObjectDataItemHotSpot
{
    public AGPageObjectHotSpotType type { get; set; }
    public int column { get; set; }
    public int dataItemIndex { get; set; } = -1;
    public bool isColumnHeader => type == AGPageObjectHotSpotType.AGPageObjectHotSpot_ColumnHeader;
    public Rect rect { get; set; }
}
