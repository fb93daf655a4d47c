/*
 * Lists the twelve signs, each row holding the sign glyph and the sign name, both in that sign's
 * current catalog colour. The rows do not depend on the page charts passed in.
 */
using System.Collections.Generic;
using RalreVia.Common;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Colors;
using RalreVia.Common.Planets;

namespace RalreVia.Rendering.Pages;

public class AGPageObjectListSigns : AGPageObjectList
{
    public AGPageObjectListSigns()
    {
        pageObjectCategory = PageObjectCategory.PageObject_HousesList;
        columns =
        [
            AGPageObjectColumn.columnOfType(0, 2.0, "Sg"),
            AGPageObjectColumn.columnOfType(1, 4.0, "Name")
        ];
    }

    protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts(IList<CalculatedChart> pageCharts)
    {
        var items = new List<IList<AGPageObjectDataItem>>();
        // Signs are numbered 1 to 12 here and index SignGlyph, SignName and colorForSign directly,
        // so those tables are read from entry 1 upward.
        for (var signIndex = 1; signIndex <= 12; signIndex++)
        {
            items.Add(
            [
                AGPageObjectDataItem.Glyph(
                    GlyphHelper.StringFromGlyphAsChar(PointTables.SignGlyph[signIndex]),
                    ColorFromLongInt(ColorCatalog.shared.currentSignColors.colorForSign(signIndex))),
                AGPageObjectDataItem.Text(
                    PointTables.SignName[signIndex],
                    ColorFromLongInt(ColorCatalog.shared.currentSignColors.colorForSign(signIndex)))
            ]);
        }

        return items;
    }
}
