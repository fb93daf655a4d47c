/*
 * Lists the bodies of the chosen extra-body list, optionally joined by the displayed chart's own
 * points, as rows built by the base point list. dataItemsForPageCharts calculates and caches a
 * chart of these points from the page chart's data, options and aspect set. It puts that chart in
 * the page chart's place and lets the base class build rows from it alone. Each build also caches
 * the points sorted by the current sort column, so a clicked row can be matched to its point for
 * the sign, house and interpretation popup. The configuration menu picks the list, the sort column
 * and whether displayed points are included, and the inclusion choice is saved to the app
 * defaults.
 */
using RalreVia.Common;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartInterps;
using RalreVia.Common.Colors;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace RalreVia.Rendering.Pages;

/// <summary>
/// Ephemeris listing of asteroids / dwarf planets / planetary moons from Swiss Ephemeris extra-body bundles.
/// </summary>
public class AGPageObjectListAsteroids : AGPageObjectListPoints
{
    /// <summary>
    /// Chart of the list's bodies, plus the displayed points when included; cached until a
    /// recalculation is needed or invalidateData clears it.
    /// </summary>
    CalculatedChart extraBodiesChart;
    int _selectedListIndex;
    bool _includeDisplayedPoints;

    public int selectedListIndex
    {
        get => _selectedListIndex;
        set
        {
            // With 4 lists, 9 becomes 3; with none the index stays 0. Cached data is dropped and
            // the header rebuilt.
            _selectedListIndex = Math.Clamp(value, 0, Math.Max(0, SEExtraBodies.listsCount - 1));
            invalidateData();
            setHeaderText();
        }
    }

    public bool includeDisplayedPoints
    {
        get => _includeDisplayedPoints;
        set
        {
            // Inclusion changes the point set, so cached data is dropped; the value is also
            // written to the shared defaults with a debounced save.
            _includeDisplayedPoints = value;
            invalidateData();
            var settings = AppDefaults.shared;
            settings.extraBodyListIncludeDisplayedPoints = _includeDisplayedPoints;
            settings.SaveDebounced(250);
        }
    }

    /// <summary>
    /// Points of the last built chart in the order their rows are shown, used to map a clicked row
    /// index back to its point.
    /// </summary>
    readonly List<TChartPoint> pointsSortedForDisplay = new();

    public AGPageObjectListAsteroids()
    {
        // Enables sorting from column headers and turns off the unsorted state.
        allowsColumnHeaderSorting = true;
        allowsUnsortedState = false;

        listItemColumnDefinitions[3].alignment = TextAlignment.Center;

        // The list is set before includeDisplayedPoints. Both setters invalidate, and the second
        // writes back to the defaults the value it just read from them.
        selectedListIndex = SEExtraBodies.selectedListIndex;
        header.showConfigurationIcon = true;
        includeDisplayedPoints = AppDefaults.shared.extraBodyListIncludeDisplayedPoints;
    }

    public void invalidateData()
    {
        extraBodiesChart = null;
        dataItems = new List<IList<AGPageObjectDataItem>>();
        pointsSortedForDisplay.Clear();
        itemStartIndex = 0;
    }

    public void setHeaderText()
    {
        string extraText = "";
        // A sort suffix is added only when the sorted column index is valid and that column shows
        // an indicator, giving "<list name> - By <column header>".
        if (sortedByColumnIndex >= 0 && sortedByColumnIndex < columns.Count)
        {
            var column = columns[sortedByColumnIndex];
            if (column.sortIndicatorType != ColumnSortIndicatorType.ColumnSortIndicator_None)
            {
                // The column type id is clamped, so an out-of-range id picks the first or last
                // column definition.
                AGPageObjectColumnDefinition columnDefn = listItemColumnDefinitions[Math.Clamp(column.columnTypeId, 0, listItemColumnDefinitions.Count - 1)];
                extraText = string.Format(System.Globalization.CultureInfo.CurrentCulture, " - By {0}", columnDefn.headerText);
            }
        }

        string listName = selectedListIndex >= 0 && selectedListIndex < SEExtraBodies.lists.Count
            ? SEExtraBodies.lists[selectedListIndex][1]
            : "";
        header.text = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0}{1}", listName, extraText);
    }

    protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts(IList<CalculatedChart> pageCharts)
    {
        int chartIndex = chartIndexesToUse.Count > 0
            ? Math.Clamp(chartIndexesToUse[0], 0, Math.Max(0, pageCharts.Count - 1))
            : 0;
        var chart = pageCharts.Count > 0 ? pageCharts[chartIndex] : null;
        // Without a chart, its points or an aspect set, the cached order is cleared and no rows
        // are returned.
        if (chart?.chart == null || chart.chartPoints == null || chart.aspectSet == null)
        {
            pointsSortedForDisplay.Clear();
            return new List<IList<AGPageObjectDataItem>>();
        }

        // Recalculates only when nothing is cached or when chart data, options or aspect set
        // differ; list and inclusion changes reach here through invalidateData clearing the cache.
        if (extraBodiesChart?.chart == null ||
            !chart.hasSameChartAndOptions(extraBodiesChart) ||
            !chart.hasSameAspectsAsCalcChart(extraBodiesChart))
        {
            var extraBodiesDefs = new TChartPoints();
            var bodies = SEExtraBodies.listBodies(selectedListIndex);
            for (int i = 0; i < bodies.Count; i++)
            {
                int bodyNumber = SEExtraBodies.bodyNumberFromListItem(bodies[i]);
                extraBodiesDefs.addPointDefinition(TChartPointDefinition.AsSwissEphBody(bodyNumber));
            }

            if (includeDisplayedPoints)
            {
                // Adds the displayed chart's points as further definitions, so they are calculated
                // and listed alongside the extra bodies.
                extraBodiesDefs.addPointDefinitions(chart.chartPoints.points);
            }

            extraBodiesChart = new CalculatedChart();
            extraBodiesChart.calculateChart(chart.chart, chart.options, extraBodiesDefs, chart.aspectSet);
        }

        // In a copy of the page charts, the chart at chartIndex is replaced by the extra-body
        // chart, and the base class builds rows from the extra-body chart alone.
        var modifiedCharts = new List<CalculatedChart>(pageCharts);
        while (modifiedCharts.Count <= chartIndex)
        {
            modifiedCharts.Add(extraBodiesChart);
        }
        modifiedCharts[chartIndex] = extraBodiesChart;

        calculatedCharts = modifiedCharts;
        var dataItems = base.dataItemsForPageCharts(new List<CalculatedChart> { extraBodiesChart });

        // Runs after the rows are built so the cached order reflects the current sort column; the
        // header is then refreshed for that sort.
        CachePointsSortedForDisplay(extraBodiesChart);
        setHeaderText();
        return dataItems;
    }

    public override void headerWasClickedForColumnIndex(int columnIndex, bool rightButton)
    {
        // The base class applies the sort change, and the header is refreshed afterwards so its
        // "By" suffix matches.
        base.headerWasClickedForColumnIndex(columnIndex, rightButton);
        setHeaderText();
    }

    protected override void dataWasClickedForColumnIndex(int columnIndex, int itemIndex, Rect itemRect, bool rightButton)
    {
        if (rightButton)
        {
            return;
        }

        if (columnIndex < 0 || columnIndex >= columns.Count)
        {
            return;
        }

        var columnTypeId = (ListPointItemTypeId)columns[columnIndex].columnTypeId;
        // Only name, glyph, longitude, unsortable-glyph and asteroid-number columns open the info
        // popup; clicks on other columns do nothing.
        bool showPointInfo =
            columnTypeId == ListPointItemTypeId.ListPointItem_Name ||
            columnTypeId == ListPointItemTypeId.ListPointItem_Glyph ||
            columnTypeId == ListPointItemTypeId.ListPointItem_LonMins ||
            columnTypeId == ListPointItemTypeId.ListPointItem_GlyphUnsortable ||
            columnTypeId == ListPointItemTypeId.ListPointItem_AsteroidNumber;

        if (!showPointInfo)
        {
            return;
        }

        // itemIndex is a row index, resolved through the sorted cache so it gives the point that
        // row shows.
        if (extraBodiesChart?.chartPoints == null || itemIndex < 0 || itemIndex >= pointsSortedForDisplay.Count)
        {
            return;
        }

        var point = pointsSortedForDisplay[itemIndex];
        var chartPoints = extraBodiesChart.chartPoints;

        // The sign name comes from the longitude's sign index and stays empty if the index falls
        // outside the sign table. The house comes from the extra-body chart's house lookup for the
        // same longitude.
        int signIndex = AngleMath.InSign(point.positionCelestial.longitude);
        string signName = string.Empty;
        if (signIndex >= 0 && signIndex < PointTables.SignName.Length)
        {
            signName = PointTables.SignName[signIndex];
        }

        string houseText = GlyphHelper.OrdinalString(chartPoints.isInHouse(point.positionCelestial.longitude));
        string infoText = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            "{0}\nIn {1}\nIn {2} House",
            point.nameFull,
            signName,
            houseText);

        string interpRootPath = System.IO.Path.Combine(SettingsPaths.Root, "Interpretations");
        // Two natal interpretation sources are made from the same folders, one passed as point
        // interpretations and one as Sabian interpretations.
        var pointInterps = new InterpsWithUserEdits(AppContext.BaseDirectory, interpRootPath)
        {
            interpsType = InterpsType.InterpsType_Natal
        };
        var sabianInterps = new InterpsWithUserEdits(AppContext.BaseDirectory, interpRootPath)
        {
            interpsType = InterpsType.InterpsType_Natal
        };
        string interpString = ChartInterps.pointDefInterpForAnyPoint(point, pointInterps, sabianInterps);
        showPopupInterpsWithMainHeader("", infoText, interpString);
    }

    protected override void presentConfigurationOptionsFromPoint(Point point)
    {
        ContextMenu popup = new();

        // Only available lists are offered, each labelled with its body count, e.g. "<list name>
        // [12]" for 12 bodies; the check mark follows the shared selection.
        for (int listIndex = 0; listIndex < SEExtraBodies.listsCount; listIndex++)
        {
            var list = SEExtraBodies.lists[listIndex];
            bool available = listIndex < SEExtraBodies.listsAvailableFlag.Count &&
                             SEExtraBodies.listsAvailableFlag[listIndex];
            if (!available)
            {
                continue;
            }

            int bodiesCount = SEExtraBodies.listBodies(listIndex).Count;
            var subItem = new MenuItem
            {
                Header = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} [{1}]", list[1], bodiesCount),
                Tag = listIndex,
                IsCheckable = true,
                IsChecked = listIndex == SEExtraBodies.selectedListIndex
            };
            subItem.Click += (_, _) => actionConfigureForMenuItem(subItem);
            popup.Items.Add(subItem);
        }

        addExtraBodyDownloadItemIfNeeded(popup);
        if (popup.Items.Count > 0 && popup.Items[^1] is not Separator)
        {
            popup.Items.Add(new Separator());
        }

        var sortMenu = new MenuItem { Header = "Sort By" };
        // The Sort By submenu lists each column whose definition has a sort order other than
        // PSO_None, tagged with the column index and checked for the current sort column.
        for (int i = 0; i < columns.Count; i++)
        {
            var column = columns[i];
            var columnDefn = listItemColumnDefinitions[Math.Clamp(column.columnTypeId, 0, listItemColumnDefinitions.Count - 1)];
            if ((PointSortOrder)columnDefn.sortOrder.GetValueOrDefault() == PointSortOrder.PSO_None)
            {
                continue;
            }

            var subItem = new MenuItem
            {
                Header = columnDefn.headerText,
                Tag = i,
                IsCheckable = true,
                IsChecked = sortedByColumnIndex == i
            };
            subItem.Click += (_, _) => actionConfigureSortOrderForMenuItem(subItem);
            sortMenu.Items.Add(subItem);
        }
        popup.Items.Add(sortMenu);

        var includeDisplayedPointsItem = new MenuItem
        {
            Header = "Include Displayed Points",
            IsCheckable = true,
            IsChecked = includeDisplayedPoints
        };
        includeDisplayedPointsItem.Click += (_, _) => actionToggleIncludeDisplayedPoints();
        popup.Items.Add(includeDisplayedPointsItem);

        addSaveFullListAsPDFItemIfScrolling(popup);
        OpenConfigurationMenu(popup, point);
    }

    void actionConfigureSortOrderForMenuItem(MenuItem menuItem)
    {
        if (menuItem.Tag is not int columnIndex)
        {
            return;
        }

        // Choosing the current sort column again clears sorting (index -1), and choosing another
        // sorts by it. Either way the order is forward, and only the chosen column shows the
        // downward indicator.
        if (sortedByColumnIndex == columnIndex)
        {
            sortedByColumnIndex = -1;
            sortedInReverseOrder = false;
        }
        else
        {
            sortedByColumnIndex = columnIndex;
            sortedInReverseOrder = false;
        }

        for (int i = 0; i < columns.Count; i++)
        {
            columns[i].sortIndicatorType = i == sortedByColumnIndex
                ? ColumnSortIndicatorType.ColumnSortIndicator_Downwards
                : ColumnSortIndicatorType.ColumnSortIndicator_None;
        }

        setHeaderText();
        applyConfigurationChanges();
    }

    void actionConfigureForMenuItem(MenuItem menuItem)
    {
        if (menuItem.Tag is not int listIndex)
        {
            return;
        }

        selectedListIndex = listIndex;
        // The clamped value becomes the shared selection, which later instances start from and the
        // menu's check mark follows.
        SEExtraBodies.selectedListIndex = _selectedListIndex;
        applyConfigurationChanges();
    }

    void actionToggleIncludeDisplayedPoints()
    {
        // The setter invalidates and saves the new value before the configuration change is
        // applied.
        includeDisplayedPoints = !_includeDisplayedPoints;
        applyConfigurationChanges();
    }

    void CachePointsSortedForDisplay(CalculatedChart chart)
    {
        pointsSortedForDisplay.Clear();
        var chartPoints = chart.chartPoints;
        if (chartPoints == null)
        {
            return;
        }

        // Sort options are set on the chart's points only long enough to read pointsSorted, then
        // restored, so the chart keeps its own settings. Without a valid sorted column, or when
        // its definition has no sort order, points keep their stored order.
        var originalSortOptions = chartPoints.sortOptions;
        var sortedPoints = chartPoints.points;
        if (sortedByColumnIndex >= 0 && sortedByColumnIndex < columns.Count)
        {
            var column = columns[sortedByColumnIndex];
            var columnDefn = listItemColumnDefinitions[Math.Clamp(column.columnTypeId, 0, listItemColumnDefinitions.Count - 1)];
            var sortOrder = (PointSortOrder?)columnDefn.sortOrder;
            if (sortOrder != null && sortOrder != PointSortOrder.PSO_None)
            {
                // Ascending unless reversed, using the definition's coordinate (the default when
                // it has none) and a modulus of 360 degrees.
                chartPoints.sortOptions = new TPointSortOptions
                {
                    sortOrder = sortOrder!.Value,
                    sortCoordinate = (TPositionCoordinate)(columnDefn.sortCoordinate ?? default),
                    sortAscending = !sortedInReverseOrder,
                    modulusDegs = 360d
                };

                sortedPoints = chartPoints.pointsSorted;
                chartPoints.sortOptions = originalSortOptions;
            }
        }

        pointsSortedForDisplay.AddRange(sortedPoints);
    }
}
