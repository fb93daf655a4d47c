/*
 * Lists aspects between one page chart and the bodies of the chosen extra-body list, one row per
 * found aspect. dataItemsForPageCharts calculates a second chart holding only those bodies, using
 * the page chart's data, options and aspect set. It then runs a synastry aspect grid between the
 * two charts and keeps both cached until the chart, options, aspects or chosen list change. Rows
 * follow grid order, and the aspects behind them are kept in a parallel list that the click
 * handler indexes to show the extra body's interpretation. The configuration menu switches the
 * list and writes the choice back to the shared SEExtraBodies selection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalreVia.Common;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartInterps;
using RalreVia.Common.Colors;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;
using System.Windows.Media;
using AGPageObject = RalreVia.Rendering.Pages.AGPageObject;

namespace RalreVia.Rendering.Pages;

/// <summary>
/// Aspects pairing the primary chart's points against ephemeris extra bodies (asteroids, dwarf planets, planetary moons).
/// Uses Swiss Ephemeris bundles from <see cref="SEExtraBodies"/>.
/// </summary>
public class AGPageObjectListAsteroidAspects : AGPageObjectList
{
    /// <summary>
    /// Chart of the chosen list's bodies, cached between builds; null means the next build
    /// recalculates it.
    /// </summary>
    CalculatedChart extraBodiesChart;
    /// <summary>
    /// The page chart the current rows were built from; the click handler reads the source-chart
    /// point from it using the grid's first point index.
    /// </summary>
    CalculatedChart sourceChart;
    /// <summary>
    /// Longitude aspect grid between the page chart and extraBodiesChart, rebuilt together with
    /// extraBodiesChart.
    /// </summary>
    TAspectInfoGridSynastry aspectInfoGrid;

    int _selectedListIndex;

    public int selectedListIndex
    {
        get => _selectedListIndex;
        set
        {
            // Clamps to the range of lists: with 3 lists, 5 becomes 2 and -1 becomes 0. With no
            // lists, Math.Max keeps the upper bound at 0. Any change drops cached calculations so
            // the next build uses the new list.
            _selectedListIndex = Math.Clamp(value, 0, Math.Max(0, SEExtraBodies.listsCount - 1));
            invalidateData();
            setHeaderText();
        }
    }

    /// <summary>
    /// Aspects behind the rows that were actually emitted, in row order; skipped grid entries are
    /// left out, so a clicked row index maps straight into this list.
    /// </summary>
    readonly List<TFoundAspectWithPoints> foundAspectsForDisplay = new();

    public AGPageObjectListAsteroidAspects()
    {
        pageObjectCategory = PageObjectCategory.PageObject_AspectsList;

        // The column type id picks the cell built in dataItemsForPageCharts: 2 the page chart
        // point's glyph, 1 the aspect glyph, 4 the extra body's glyph, 0 the extra body's name, 3
        // the orb.
        columns = new List<AGPageObjectColumn>
        {
            AGPageObjectColumn.columnOfType(2, 2, "P1"),
            AGPageObjectColumn.columnOfType(1, 2, "Asp"),
            AGPageObjectColumn.columnOfType(4, 2, "P2"),
            AGPageObjectColumn.columnOfType(0, 6, "Name"),
            AGPageObjectColumn.columnOfType(3, 4, "Orb")
        };

        // Starts from the shared list selection; going through the property clamps it and sets the
        // header text.
        selectedListIndex = SEExtraBodies.selectedListIndex;
        header.showConfigurationIcon = true;
    }

    /// <summary>
    /// Drops the cached chart, grid, rows and scroll position so the next build recalculates
    /// everything.
    /// </summary>
    public void invalidateData()
    {
        extraBodiesChart = null;
        aspectInfoGrid = null;
        foundAspectsForDisplay.Clear();
        dataItems = new List<IList<AGPageObjectDataItem>>();
        itemStartIndex = 0;
    }

    public void setHeaderText()
    {
        // Element 1 of a list entry is shown as the list's name; an out-of-range index gives an
        // empty name.
        string listName = selectedListIndex >= 0 && selectedListIndex < SEExtraBodies.lists.Count
            ? SEExtraBodies.lists[selectedListIndex][1]
            : "";

        header.text = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} - Nearest Aspects", listName);
    }

    protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts(IList<CalculatedChart> pageCharts)
    {
        // Only the first requested chart index is used, clamped into the page chart range; with no
        // indexes the first chart is used.
        int chartIndex = chartIndexesToUse.Count > 0
            ? Math.Clamp(chartIndexesToUse[0], 0, Math.Max(0, pageCharts.Count - 1))
            : 0;
        var chart = pageCharts.Count > 0 ? pageCharts[chartIndex] : null;
        // Without a chart, its points or an aspect set there is nothing to pair, so the shown
        // aspects are cleared and no rows are returned.
        if (chart?.chart == null || chart.chartPoints == null || chart.aspectSet == null)
        {
            foundAspectsForDisplay.Clear();
            return new List<IList<AGPageObjectDataItem>>();
        }

        sourceChart = chart;

        // Recalculates only when nothing is cached or when chart data, options or aspect set
        // differ from the cached chart's; otherwise the cached grid is reused.
        if (extraBodiesChart?.chart == null ||
            !chart.hasSameChartAndOptions(extraBodiesChart) ||
            !chart.hasSameAspectsAsCalcChart(extraBodiesChart))
        {
            var extraBodiesDefs = new TChartPoints();

            // Each list item becomes a Swiss Ephemeris body number and a point definition, so the
            // extra chart holds only the list's bodies.
            var bodies = SEExtraBodies.listBodies(_selectedListIndex);
            for (int i = 0; i < bodies.Count; i++)
            {
                int bodyNumber = SEExtraBodies.bodyNumberFromListItem(bodies[i]);
                extraBodiesDefs.addPointDefinition(TChartPointDefinition.AsSwissEphBody(bodyNumber));
            }

            extraBodiesChart = new CalculatedChart();
            extraBodiesChart.calculateChart(chart.chart, chart.options, extraBodiesDefs, chart.aspectSet);

            // The extra chart is appended after the page charts rather than replacing one, and
            // only when it is recalculated.
            var modifiedCharts = new List<CalculatedChart>(pageCharts) { extraBodiesChart };
            calculatedCharts = modifiedCharts;

            var grid = new CalculatedSynastryGrid();
            // The page chart is passed first, so pointIndex1 of each found aspect refers to the
            // page chart and pointIndex2 to the extra-body chart, which the row loop and click
            // handler rely on.
            grid.calculateAspects(chart.aspectSet, chart, extraBodiesChart, 999.9f, false);
            aspectInfoGrid = grid.aspectInfoGridLongitude;
            aspectInfoGrid?.sortIntoOrder(AspectSortOrder.AspectSort_Unsorted);
        }

        foundAspectsForDisplay.Clear();
        var dataItems = new List<IList<AGPageObjectDataItem>>();
        int aspectCount = aspectInfoGrid?.numAspectsOfLongitude ?? 0;
        for (int i = 0; i < aspectCount; i++)
        {
            var foundAspect = aspectInfoGrid.foundSortedAspectOfLongitudeForIndex(i);
            // Grid entries whose points can't be found in either chart, or that have no aspect
            // definition, produce no row.
            var point1 = extraBodiesChart?.chartPoints?.points.ElementAtOrDefault(foundAspect.pointIndex2);
            var point2 = chart.chartPoints.points.ElementAtOrDefault(foundAspect.pointIndex1);
            if (point1 == null || point2 == null || foundAspect.aspectDefn == null)
            {
                continue;
            }

            foundAspectsForDisplay.Add(foundAspect);
            var items = new List<AGPageObjectDataItem>();
            foreach (var column in columns)
            {
                // Point and name cells carry the grid index i as rawValue, which differs from the
                // row index once entries are skipped. The orb cell uses the absolute orb, so orbs
                // of -1.5 and 1.5 both give 1.5.
                AGPageObjectDataItem item = column.columnTypeId switch
                {
                    0 => new AGPageObjectDataItem { text = point1.nameFull, rawValue = i },
                    1 => new AGPageObjectDataItem
                    {
                        glyph = GlyphHelper.StringFromGlyphAsChar(foundAspect.aspectDefn.Glyph),
                        text = GlyphHelper.StringFromGlyphAsChar(foundAspect.aspectDefn.Glyph),
                        dataType = PageObjectDataType.PageObjectDataType_TextGlyph,
                        color = AspectColor(foundAspect.aspectDefn),
                        rawValue = foundAspect.aspectID
                    },
                    2 => PointGlyphDataItem(point2, i),
                    3 => new AGPageObjectDataItem
                    {
                        text = Aspects.orbAsText(foundAspect, false, true),
                        rawValue = Math.Abs(foundAspect.orbDegs)
                    },
                    4 => PointGlyphDataItem(point1, i),
                    _ => new AGPageObjectDataItem()
                };
                items.Add(item);
            }

            dataItems.Add(items);
        }

        return dataItems;
    }

    protected override void dataWasClickedForColumnIndex(int columnIndex, int itemIndex, Rect itemRect, bool rightButton)
    {
        // Only left clicks open the interpretation popup.
        if (rightButton)
        {
            return;
        }

        // Bounds are checked against the shown aspects, not the grid, since row and grid indexes
        // diverge when entries are skipped.
        if (sourceChart?.chartPoints == null || extraBodiesChart?.chartPoints == null || itemIndex < 0 || itemIndex >= foundAspectsForDisplay.Count)
        {
            return;
        }

        var foundAspect = foundAspectsForDisplay[itemIndex];
        if (foundAspect.aspectDefn == null)
        {
            return;
        }

        // Points are resolved as when rows were built: pointIndex1 in the page chart, pointIndex2
        // in the extra-body chart.
        var point2 = sourceChart.chartPoints.points.ElementAtOrDefault(foundAspect.pointIndex1);
        var point1 = extraBodiesChart.chartPoints.points.ElementAtOrDefault(foundAspect.pointIndex2);
        if (point1 == null || point2 == null)
        {
            return;
        }

        string aspectName = Aspects.aspectNameAsVerb(foundAspect.aspectDefn.Name);
        string infoText = string.Format(CultureInfo.CurrentCulture, "{0} {1} {2}\nOrb {3}",
            point2.nameFull,
            aspectName,
            point1.nameFull,
            Aspects.orbAsText(foundAspect, false, true));

        string interpRootPath = Path.Combine(SettingsPaths.Root, "Interpretations");
        // Interpretations are looked up by the extra body's pointID1, from the application
        // directory and the Interpretations folder under the settings root.
        var interpsWithUserEdits = new InterpsWithUserEdits(AppContext.BaseDirectory, interpRootPath).extraBodyInterpsForBodyNumber(point1.pointID1);
        showPopupInterpsWithMainHeader("", infoText, interpsWithUserEdits);
    }

    protected override void presentConfigurationOptionsFromPoint(Point point)
    {
        ContextMenu popup = new();

        // Only lists flagged as available get an item, and a missing flag counts as unavailable.
        // The check mark follows the shared selection, which actionConfigureForMenuItem keeps in
        // step with this object.
        for (int listIndex = 0; listIndex < SEExtraBodies.listsCount; listIndex++)
        {
            var list = SEExtraBodies.lists[listIndex];
            bool available = listIndex < SEExtraBodies.listsAvailableFlag.Count &&
                             SEExtraBodies.listsAvailableFlag[listIndex];
            if (!available)
            {
                continue;
            }

            var subItem = new MenuItem
            {
                Header = list[1],
                Tag = listIndex,
                IsCheckable = true,
                IsChecked = listIndex == SEExtraBodies.selectedListIndex
            };
            subItem.Click += (_, _) => actionConfigureForMenuItem(subItem);
            popup.Items.Add(subItem);
        }

        addExtraBodyDownloadItemIfNeeded(popup);

        // Adds a separator only if the menu doesn't already end with one, so two never sit
        // together before the tabulation item.
        if (popup.Items.Count > 0 && popup.Items[^1] is not Separator)
        {
            popup.Items.Add(new Separator());
        }

        addTabulationModeItem(popup);
        addSaveFullListAsPDFItemIfScrolling(popup);
        OpenConfigurationMenu(popup, point);
    }

    void actionConfigureForMenuItem(MenuItem menuItem)
    {
        if (menuItem.Tag is not int listIndex)
        {
            return;
        }

        // The property clamps and invalidates; the clamped value is then stored as the shared
        // selection before the change is applied.
        selectedListIndex = listIndex;
        SEExtraBodies.selectedListIndex = _selectedListIndex;
        applyConfigurationChanges();
    }

    AGPageObjectDataItem PointGlyphDataItem(TChartPoint point, int rawValue)
    {
        // Prefers the point's square image, passing its reversed variant too; otherwise falls back
        // to the point's glyph and colour.
        if (TChartPointDefinitionImages.imageSquare(point) is { } pointImageSquare)
        {
            return AGPageObjectDataItem.Image(
                pointImageSquare,
                TChartPointDefinitionImages.imageSquareReversed(point),
                rawValue,
                1.4);
        }

        var glyphItem = AGPageObjectDataItem.Glyph(point.getGlyphFull(), TChartPointDefinitionImages.getColorFull(point));
        glyphItem.rawValue = rawValue;
        return glyphItem;
    }

    static Color PointColor(TChartPoint point)
    {
        // Only CP_Point points with pointID1 from 1 to 50 take a colour from the current point
        // colours; all others are black.
        if (point.pointType == TChartPointType.CP_Point)
        {
            if (point.pointID1 >= 1 && point.pointID1 <= 50)
            {
                return ColorFromLongInt(ColorCatalog.shared.currentPointColors.colorForPoint((ChartPoint)point.pointID1));
            }
        }

        return Colors.Black;
    }

    static Color AspectColor(TAspectDefn aspectDefn)
    {
        // Converts the aspect definition's ARGB integer colour into a WPF Color.
        return ColorFromArgbInt(Aspects.colorForAspectDefn(aspectDefn));
    }
}
