/*
 * Builds a midpoint tree for each aspected point with a non-negative longitude in the first page
 * chart. Each tree is a header row with the point's glyph and longitude, followed by the pairs of
 * other points whose midpoint, or the point opposite it, falls within the dial orb of that point
 * on the default dial modulus. dataItemsForPageCharts fills treeRows in step with the rows it
 * returns, one entry per row. That lets dataWasClickedForColumnIndex map a clicked row back to its
 * focus and pair and open the midpoint interpretation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using RalreVia.Common;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartInterps;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;

namespace RalreVia.Rendering.Pages;

/// <summary>
/// Midpoint trees: under each chart point, the midpoints of pairs of the other points that fall on it,
/// or on it plus a multiple of the dial modulus, within the dial orb; closest first.
/// </summary>
public class AGPageObjectListMidpointTrees : AGPageObjectList
{
    // per data item: the tree's point, and the pair whose midpoint is on it (null on the tree's first row)
    private readonly List<(TChartPoint focus, TChartPoint? point1, TChartPoint? point2)> treeRows = new();

    public AGPageObjectListMidpointTrees()
    {
        pageObjectCategory = PageObjectCategory.PageObject_MidpointsList;
        includeColumnHeaders = false;
        // Column 0 shows the focus glyph or "=", columns 1 and 3 show the pair's glyphs with "/"
        // in column 2 between them, and column 4 shows the longitude or orb.
        columns = new List<AGPageObjectColumn>
        {
            AGPageObjectColumn.columnOfType(0, 1.2, ""),
            AGPageObjectColumn.columnOfType(1, 1.2, ""),
            AGPageObjectColumn.columnOfType(2, 0.4, ""),
            AGPageObjectColumn.columnOfType(3, 1.2, ""),
            AGPageObjectColumn.columnOfType(4, 3.0, "", TextAlignment.Right),
        };
        // Columns 1 to 3 have no left or right edge padding, and only column 3 draws a right-hand
        // divider.
        for (int i = 1; i <= 3; i++)
        {
            columns[i].addEdgePaddingLeftRight = false;
            columns[i].drawRHColumnDivider = i == 3;
        }

        columns[4].allowTextOverflow = true;
    }

    protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts(IList<CalculatedChart> pageCharts)
    {
        double modulus = AppDefaults.shared.defDialModulus;
        double orb = AppDefaults.shared.defDialMaxOrb;
        header.text = string.Format(CultureInfo.CurrentCulture, "Midpoint Trees - Modulus {0:g}°, Orb {1:g}°", modulus, orb);
        // Both lists start empty on every call, so treeRows stays one-to-one with the rows in
        // result, which the click handler indexes into.
        treeRows.Clear();
        rowDividerIndexes.Clear();
        var result = new List<IList<AGPageObjectDataItem>>();
        // With no page chart or no points, nothing is listed. Points with a negative longitude are
        // excluded both as foci and as pair members.
        List<TChartPoint> points = pageCharts.FirstOrDefault()?.chartPoints?.points
            .Where(p => p.isAspected && p.positionCelestial.longitude >= 0).ToList() ?? new List<TChartPoint>();
        foreach (TChartPoint focus in points)
        {
            // A divider goes above each tree's header row, at the index that row is about to take.
            rowDividerIndexes.Add(result.Count);
            treeRows.Add((focus, null, null));
            string longitude = TChartPoint.angleAsText(focus.positionCelestial.longitude, AngleType.Angle_Longitude, false, true, false);
            result.Add(new List<AGPageObjectDataItem> { PointGlyphDataItem(focus), AGPageObjectDataItem.Text(""), AGPageObjectDataItem.Text(""), AGPageObjectDataItem.Text(""), AGPageObjectDataItem.Text(longitude) });
            var others = points.Where(p => p != focus).ToList();
            // Taking i < j counts each unordered pair once. The distance is the smaller of the
            // midpoint's and its opposite's wrapped arc from the focus. For example, with modulus
            // 360, focus 10 and midpoint 188, the arc is 178, giving min(178, 182) = 178. The
            // opposite arc is 358, giving min(358, 2) = 2, so the distance is 2.
            var midpointsOnFocus =
                from i in Enumerable.Range(0, others.Count)
                from j in Enumerable.Range(i + 1, others.Count - i - 1)
                let midpoint = TChartPoint.positionCelestialAsMidpointOfPoint1_point2(others[i].positionCelestial, others[j].positionCelestial).longitude
                let arc = AngleMath.modulus(midpoint - focus.positionCelestial.longitude, modulus)
                let distance = new[] { arc, AngleMath.modulus(arc + 180, modulus) }.Min(a => Math.Min(a, modulus - a))
                where distance <= orb
                orderby distance
                select (point1: others[i], point2: others[j], distance);
            // LINQ orderby is stable, so pairs at equal distance keep their i, j order.
            foreach (var (point1, point2, distance) in midpointsOnFocus)
            {
                treeRows.Add((focus, point1, point2));
                string orbText = TChartPoint.angleAsText(distance, AngleType.Angle_General, false, true, false);
                result.Add(new List<AGPageObjectDataItem> { AGPageObjectDataItem.Text("="), PointGlyphDataItem(point1), AGPageObjectDataItem.Text("/"), PointGlyphDataItem(point2), AGPageObjectDataItem.Text(orbText) });
            }
        }

        return result;
    }

    protected override void dataWasClickedForColumnIndex(int columnIndex, int itemIndex, Rect itemRect, bool rightButton)
    {
        // Right clicks and indexes outside the rows built by the last layout do nothing.
        if (rightButton || itemIndex < 0 || itemIndex >= treeRows.Count)
        {
            return;
        }

        var (focus, point1, point2) = treeRows[itemIndex];
        // A tree's header row has no pair and opens no popup.
        if (point1 == null || point2 == null)
        {
            return;
        }

        // Interpretations come from the application folder together with the user's edits under
        // the settings root.
        var interps = new InterpsWithUserEdits(AppContext.BaseDirectory, Path.Combine(SettingsPaths.Root, "Interpretations"))
        {
            interpsType = InterpsType.InterpsType_MidpointDefinitions
        };
        var content = new StringBuilder();
        // The midpoint definition text is keyed by the focus ID and the IDs of both pair points.
        interps.getInterpText(TInterpKey300.PointOnMidpointKey, focus.pointID1, point1.pointID1, point2.pointID1, content);
        showPopupInterpsWithMainHeader("", string.Format(CultureInfo.CurrentCulture, "{0} = {1}/{2}", focus.nameFull, point1.nameFull, point2.nameFull), content.ToString());
    }
}
