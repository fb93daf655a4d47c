/*
 * Lists the aspects that the points of one page chart make to that chart's twelve house cusps,
 * closest orb first, and opens an interpretation popup when a row is left-clicked.
 * dataItemsForPageCharts calculates a second chart holding only the cusps, runs a synastry aspect
 * grid between the two charts, and keeps the grid and both charts in fields.
 * dataWasClickedForColumnIndex reads those same fields, so a click acts only after a list has been
 * built and refers to the latest build. The configuration menu offers tabulation mode and saving
 * the full list as a PDF.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalreVia.Common;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartInterps;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;

namespace RalreVia.Rendering.Pages;

public class AGPageObjectListHouseAspects : AGPageObjectList
{
    /// <summary>
    /// The orb-sorted grid from the last build; the click handler indexes into it by row.
    /// </summary>
    private TAspectInfoGridSynastry _aspectInfoGrid;
    /// <summary>
    /// The cusp-only chart whose point list is indexed by pointIndex2 of each found aspect.
    /// </summary>
    private CalculatedChart _extraBodiesChart;
    /// <summary>
    /// The chart whose point list is indexed by pointIndex1 of each found aspect.
    /// </summary>
    private CalculatedChart _sourceChart;

    public AGPageObjectListHouseAspects()
    {
        pageObjectCategory = PageObjectCategory.PageObject_AspectsList;
        // Column type ids 1 to 4 are matched by the switch in dataItemsForPageCharts, and any
        // other id yields an empty cell.
        columns =
        [
            AGPageObjectColumn.columnOfType(1, 2.0, "Pnt"),
            AGPageObjectColumn.columnOfType(2, 2.0, "Asp"),
            AGPageObjectColumn.columnOfType(3, 2.0, "Csp"),
            AGPageObjectColumn.columnOfType(4, 4.0, "Orb")
        ];
        header.text = "Nearest Aspects - Cusps";
        header.showConfigurationIcon = true;
    }

    protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts(IList<CalculatedChart> pageCharts)
    {
        // The first configured chart index is clamped into range, so index 5 with two charts
        // becomes 1. With no charts, Math.Max keeps the upper bound at 0, and the null check below
        // then returns an empty list.
        var chartIndex = chartIndexesToUse.Count > 0
            ? Math.Clamp(chartIndexesToUse[0], 0, Math.Max(0, pageCharts.Count - 1))
            : 0;
        var sourceChart = pageCharts.Count > 0 ? pageCharts[chartIndex] : null;
        if (sourceChart?.chart == null || sourceChart.chartPoints == null || sourceChart.aspectSet == null)
            return new List<IList<AGPageObjectDataItem>>();

        // The extra chart uses the same chart data, options and aspect set but has only house
        // cusps 1 to 12 as points, so each aspect found pairs a source point with a cusp.
        var extraChartPoints = new TChartPoints();
        for (var house = 1; house <= 12; house++)
            extraChartPoints.addPointDefinition(TChartPointDefinition.AsHouseCusp(house));

        var extraBodiesChart = new CalculatedChart();
        extraBodiesChart.calculateChart(sourceChart.chart, sourceChart.options, extraChartPoints, sourceChart.aspectSet);
        _extraBodiesChart = extraBodiesChart;
        _sourceChart = sourceChart;

        var calcs = new CalculatedSynastryGrid();
        calcs.calculateAspects(
            sourceChart.aspectSet,
            sourceChart,
            extraBodiesChart,
            999.9f,
            false);

        // Only the longitude results of the grid are used.
        _aspectInfoGrid = calcs.aspectInfoGridLongitude;
        // The click handler reads this same sorted order, so a row index there means a position in
        // the orb order.
        _aspectInfoGrid?.sortIntoOrder(AspectSortOrder.AspectSort_ByOrb);

        var rows = new List<IList<AGPageObjectDataItem>>();
        var aspectCount = _aspectInfoGrid?.numAspectsOfLongitude ?? 0;

        for (var rowIndex = 0; rowIndex < aspectCount; rowIndex++)
        {
            // Sorted entries without an aspect are skipped, as are entries whose point index lies
            // outside either chart's point list, and such entries add no row.
            var found = _aspectInfoGrid!.foundSortedAspectOfLongitudeForIndex(rowIndex);
            if (!found.anAspectWasFound)
                continue;

            var firstPoint = sourceChart.chartPoints.points.ElementAtOrDefault(found.pointIndex1);
            var secondPoint = extraBodiesChart.chartPoints?.points.ElementAtOrDefault(found.pointIndex2);
            if (firstPoint == null || secondPoint == null || found.aspectDefn == null)
                continue;

            var rowItems = new List<AGPageObjectDataItem>();
            foreach (var column in columns)
            {
                // The orb column stores the absolute orb as its raw value, so orbs of -2.5 and 2.5
                // both carry 2.5.
                rowItems.Add(column.columnTypeId switch
                {
                    1 => new AGPageObjectDataItem
                    {
                        glyph = firstPoint.getGlyphFull(),
                        text = firstPoint.getGlyphFull(),
                        dataType = PageObjectDataType.PageObjectDataType_TextGlyph,
                        color = PointColor(firstPoint),
                        rawValue = rowIndex
                    },
                    2 => new AGPageObjectDataItem
                    {
                        glyph = GlyphHelper.StringFromGlyphAsChar((int)found.aspectDefn.Glyph),
                        text = GlyphHelper.StringFromGlyphAsChar((int)found.aspectDefn.Glyph),
                        dataType = PageObjectDataType.PageObjectDataType_TextGlyph,
                        color = AspectColor(found.aspectDefn),
                        rawValue = found.aspectID
                    },
                    3 => new AGPageObjectDataItem
                    {
                        glyph = secondPoint.getAbbrFull(),
                        text = secondPoint.getAbbrFull(),
                        dataType = PageObjectDataType.PageObjectDataType_TextGlyph,
                        color = PointColor(secondPoint),
                        rawValue = rowIndex
                    },
                    4 => new AGPageObjectDataItem
                    {
                        text = Aspects.orbAsText(found, false, true),
                        rawValue = Math.Abs(found.orbDegs)
                    },
                    _ => new AGPageObjectDataItem()
                });
            }

            rows.Add(rowItems);
        }

        return rows;
    }

    protected override void dataWasClickedForColumnIndex(int columnIndex, int itemIndex, Rect itemRect, bool rightButton)
    {
        // Right clicks do nothing. A left click needs the state saved by the last build and an
        // index inside the sorted grid.
        if (rightButton)
            return;

        if (_aspectInfoGrid == null ||
            _sourceChart?.chartPoints == null ||
            _extraBodiesChart?.chartPoints == null ||
            itemIndex < 0 ||
            itemIndex >= _aspectInfoGrid.numAspectsOfLongitude)
        {
            return;
        }

        var foundAspect = _aspectInfoGrid.foundSortedAspectOfLongitudeForIndex(itemIndex);
        if (!foundAspect.anAspectWasFound || foundAspect.aspectDefn == null)
            return;

        var firstPoint = _sourceChart.chartPoints.points.ElementAtOrDefault(foundAspect.pointIndex1);
        var secondPoint = _extraBodiesChart.chartPoints.points.ElementAtOrDefault(foundAspect.pointIndex2);
        if (firstPoint == null || secondPoint == null)
            return;

        var verb = Aspects.aspectNameAsVerb(foundAspect.aspectDefn.Name);
        // The title reads as first point, aspect verb and second point, with the orb on a new
        // line.
        var title = string.Format(
            CultureInfo.CurrentCulture,
            "{0} {1} {2}\nOrb {3}",
            firstPoint.nameFull,
            verb,
            secondPoint.nameFull,
            Aspects.orbAsText(foundAspect, false, true));

        // Both interpretation sources read the application folder plus an Interpretations folder
        // under the settings root. They differ only in interpsType: natal for the first and
        // midpoint definitions for the second.
        var customInterpsFolder = Path.Combine(SettingsPaths.Root, "Interpretations");
        var adminInterps = new InterpsWithUserEdits(AppContext.BaseDirectory, customInterpsFolder);
        var userInterps = new InterpsWithUserEdits(AppContext.BaseDirectory, customInterpsFolder);
        adminInterps.interpsType = InterpsType.InterpsType_Natal;
        userInterps.interpsType = InterpsType.InterpsType_MidpointDefinitions;
        var firstInterp = ChartInterps.pointDefInterpForAnyPoint(firstPoint, adminInterps, userInterps);
        var secondInterp = ChartInterps.pointDefInterpForAnyPoint(secondPoint, adminInterps, userInterps);
        // The popup body is each point's interpretation, looked up separately and joined by a
        // blank line.
        var body = string.Format(
            CultureInfo.CurrentCulture,
            "{0}\n\n{1}",
            firstInterp,
            secondInterp);

        showPopupInterpsWithMainHeader("", title, body);
    }

    protected override void presentConfigurationOptionsFromPoint(Point point)
    {
        var contextMenu = new ContextMenu();
        addTabulationModeItem(contextMenu);
        addSaveFullListAsPDFItemIfScrolling(contextMenu);
        OpenConfigurationMenu(contextMenu, point);
    }

    private static Color PointColor(TChartPoint point)
    {
        // Only CP_Point entries whose id lies in the catalog's range get a catalog colour. Every
        // other point type or id falls back to black.
        if (point.pointType == TChartPointType.CP_Point && point.pointID1 >= (int)ChartPoint.FirstChartPoint && point.pointID1 <= (int)ChartPoint.MaxChartPointsSF7)
        {
            return ColorFromLongInt(RalreVia.Common.Colors.ColorCatalog.shared.currentPointColors.colorForPoint((ChartPoint)point.pointID1));
        }

        return Colors.Black;
    }

    private static Color AspectColor(TAspectDefn aspectDefn)
    {
        var argb = Aspects.colorForAspectDefn(aspectDefn);
        // The 32-bit value is unpacked as alpha, red, green and blue from the high byte down, so
        // 0xFF00FF00 gives opaque green.
        return Color.FromArgb(
            (byte)((argb >> 24) & 0xFF),
            (byte)((argb >> 16) & 0xFF),
            (byte)((argb >> 8) & 0xFF),
            (byte)(argb & 0xFF));
    }
}
