/*
 * Lists the aspect definitions of the first page chart's aspect set, one row per aspect that is
 * switched on. Each row shows the aspect's glyph, name and angle, all in the aspect's own colour.
 * Any other charts on the page are not read.
 */
using System.Collections.Generic;
using System.Linq;
using RalreVia.Common;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Planets;

namespace RalreVia.Rendering.Pages;

public class AGPageObjectListAspectTypes : AGPageObjectList
{
    public AGPageObjectListAspectTypes()
    {
        pageObjectCategory = PageObjectCategory.PageObject_AspectsList;
        columns =
        [
            AGPageObjectColumn.columnOfType(0, 2.0, "Asp"),
            AGPageObjectColumn.columnOfType(1, 6.0, "Name"),
            AGPageObjectColumn.columnOfType(2, 4.0, "Angle")
        ];
    }

    protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts(IList<CalculatedChart> pageCharts)
    {
        // With no charts, or a first chart that has no aspect set, the list is simply empty.
        var aspectSet = pageCharts.FirstOrDefault()?.aspectSet;
        if (aspectSet == null)
            return new List<IList<AGPageObjectDataItem>>();

        var items = new List<IList<AGPageObjectDataItem>>();
        foreach (var aspectDefn in aspectSet.AspectRecsLongitude)
        {
            // Aspects switched off in the set get no row, so the rows keep the order of
            // AspectRecsLongitude with those entries dropped.
            if (!aspectDefn.IsOn)
                continue;

            var colorArgb = Aspects.colorForAspectDefn(aspectDefn);
            var color = ColorFromArgbInt(colorArgb);
            items.Add(
            [
                AGPageObjectDataItem.Glyph(GlyphHelper.StringFromGlyphAsChar(aspectDefn.Glyph), color),
                AGPageObjectDataItem.Text(aspectDefn.Name, color),
                AGPageObjectDataItem.Text(TChartPoint.angleAsText(aspectDefn.Angle, AngleType.Angle_General, false, true, false), color)
            ]);
        }

        return items;
    }
}
