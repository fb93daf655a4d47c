/*
 * Shows one row per house, with columns chosen from seven item types: house number, cusp longitude
 * to minutes or to seconds, the dispositor of the cusp's sign, and up to two almutens of the cusp
 * degree. The chosen columns decide the header: the title and configuration icon appear only when
 * a column of type id 3 is present, and the menu opens only while the title is set. That menu
 * picks the rulership table used for dispositors, stores it in rulershipType, saves it as the
 * default and rebuilds. Each cell comes from HouseItemForColumn, and the almuten results are
 * calculated once per row and shared between the almuten columns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalreVia.Common;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartDignities;
using RalreVia.Common.Colors;
using RalreVia.Common.Dignities;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;

namespace RalreVia.Rendering.Pages;

public class AGPageObjectListHouses : AGPageObjectList
{
    public bool showSeconds { get; set; }

    /// <summary>
    /// Starts from the saved default table; choosing a table from the menu also rewrites that
    /// default.
    /// </summary>
    public RulershipType rulershipType { get; set; } = Rulerships.defaultRulershipType();

    public AGPageObjectListHouses()
    {
        pageObjectCategory = PageObjectCategory.PageObject_HousesList;
        initColumnDefinitions();
        // The list starts with the columns for list item ids 0 and 1.
        setColumnsFromArrayOfListItems([0, 1]);
    }

    private void initColumnDefinitions()
    {
        // Seven placeholder definitions are made first so that SetDef can assign each slot by the
        // integer value of its ListHouseItemTypeId.
        listItemColumnDefinitions = Enumerable.Range(0, 7)
            .Select(_ => AGPageObjectColumnDefinition.columnDefinitionWith("", "", 2.0))
            .ToList();

        SetDef(ListHouseItemTypeId.ListHouseItem_Number, "House Number", "Hs", 2.0);
        SetDef(ListHouseItemTypeId.ListHouseItem_LonMins, "Longitude (Mins)", "Cusp", 4.0);
        SetDef(ListHouseItemTypeId.ListHouseItem_LonSecs, "Longitude (Secs)", "Cusp", 5.0);
        SetDef(ListHouseItemTypeId.ListHouseItem_DispositorGlyph, "Dispositor", "Disp", 2.0);
        // AlmutenGlyph1 and AlmutenGlyph2 get no description or header text, and the almuten-only
        // column is given width 0.
        SetDef(ListHouseItemTypeId.ListHouseItem_AlmutenGlyph1, "", "", 1.0);
        SetDef(ListHouseItemTypeId.ListHouseItem_AlmutenGlyphOnly, "Almuten", "Alm", 0.0);
        SetDef(ListHouseItemTypeId.ListHouseItem_AlmutenGlyph2, "", "", 1.0);
    }

    private void SetDef(ListHouseItemTypeId id, string desc, string headerText, double width)
    {
        listItemColumnDefinitions[(int)id] = AGPageObjectColumnDefinition.columnDefinitionWith(desc, headerText, width);
    }

    public override void setColumnsFromArrayOfListItems(IEnumerable<int> listItemIds)
    {
        base.setColumnsFromArrayOfListItems(listItemIds);

        foreach (var column in columns)
        {
            // Columns with type ids 4 and 5 draw no right-hand divider.
            if (column.columnTypeId == 4 || column.columnTypeId == 5)
                column.drawRHColumnDivider = false;
        }

        bool hasGlyph3 = columns.Any(column => column.columnTypeId == 3);
        header.text = hasGlyph3 ? "House Cusps & Dignities" : "";
        header.showConfigurationIcon = hasGlyph3;
    }

    protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts(IList<CalculatedChart> pageCharts)
    {
        var firstChart = pageCharts.FirstOrDefault();
        var chartPoints = firstChart?.chartPoints;
        // Transformed cusps are used when present. At least 13 entries are required because houses
        // 1 to 12 index the array directly and entry 0 is never read; with fewer, the base class
        // builds the rows.
        double[] cuspPositions = chartPoints?.basicPointPositions.cuspsTransformed ?? chartPoints?.basicPointPositions.cusps;
        if (cuspPositions is not { Length: >= 13 })
            return base.dataItemsForPageCharts(pageCharts);

        // A new Rulerships object for each build carries the chosen table, and the dispositor
        // cells change its sign index as they are built.
        var localRulerships = new Rulerships
        {
            rulershipType = rulershipType
        };

        var items = new List<IList<AGPageObjectDataItem>>();

        for (var house = 1; house <= 12; house++)
        {
            var row = new List<AGPageObjectDataItem>();
            // This is reset for each house, so the almuten columns of one row share one
            // calculation and never reuse the previous house's result.
            AlmutenResults almutenResults = null;
            var cuspPos = cuspPositions[house];

            foreach (var column in columns)
                row.Add(HouseItemForColumn((ListHouseItemTypeId)column.columnTypeId, house, cuspPos, firstChart, localRulerships, ref almutenResults));

            items.Add(row);
        }

        return items;
    }

    protected override void presentConfigurationOptionsFromPoint(Point point)
    {
        if (string.IsNullOrEmpty(header.text)) return;

        var contextMenu = new ContextMenu();

        var rulershipMenu = new MenuItem { Header = "Dispositors" };

        // Create menu items
        for (var tableIndex = RulershipType.RulershipType_First; tableIndex <= RulershipType.RulershipType_Last; tableIndex++)
        {
            var typeIndex = (int)tableIndex;
            // Uses the table name when the index lies inside RulershipTypeName, and the enum
            // value's own name otherwise.
            var name = typeIndex >= 0 && typeIndex < DignityNames.RulershipTypeName.Length ? DignityNames.RulershipTypeName[typeIndex] : tableIndex.ToString();
            var subItem = new MenuItem
            {
                Header = name,
                Tag = tableIndex,
                IsCheckable = true,
                IsChecked = tableIndex == rulershipType
            };

            // Each handler captures its own subItem, so a click reports that entry's Tag.
            subItem.Click += (_, _) => actionConfigureRulershipForMenuItem(subItem);
            rulershipMenu.Items.Add(subItem);
        }

        contextMenu.Items.Add(rulershipMenu);

        addSaveFullListAsPDFItemIfScrolling(contextMenu);

        OpenConfigurationMenu(contextMenu, point);
    }
    
    private void actionConfigureRulershipForMenuItem(MenuItem menuItem)
    {
        RulershipType figuredRulershipType;

        // Menu entries without a RulershipType tag are ignored.
        if (menuItem.Tag is RulershipType tag)
            figuredRulershipType = tag;
        else
            return;

        // The choice passes through constrainedRulershipType before it is stored and saved as the
        // default. applyConfigurationChanges then rebuilds the list with it.
        var constrainedRulershipType = Rulerships.constrainedRulershipType((int)figuredRulershipType);

        rulershipType = constrainedRulershipType;
        Rulerships.setDefaultRulershipType(rulershipType);

        applyConfigurationChanges();
    }

    
    private static AGPageObjectDataItem HouseItemForColumn(
        ListHouseItemTypeId typeId,
        int house,
        double cuspPos,
        CalculatedChart chart,
        Rulerships rulerships,
        ref AlmutenResults almutenResults
    )
    {
        switch (typeId)
        {
            case ListHouseItemTypeId.ListHouseItem_Number:
                return AGPageObjectDataItem.Text(house.ToString(CultureInfo.InvariantCulture));

            case ListHouseItemTypeId.ListHouseItem_LonMins:
                return AGPageObjectDataItem.Text(TChartPoint.angleAsText(cuspPos, AngleType.Angle_Longitude, false, true, false));

            case ListHouseItemTypeId.ListHouseItem_LonSecs:
                return AGPageObjectDataItem.Text(TChartPoint.angleAsText(cuspPos, AngleType.Angle_Longitude, false, false, true));

            case ListHouseItemTypeId.ListHouseItem_DispositorGlyph:
                // The sign number from InSign is reduced by one before it is used as signIndex, so
                // a sign number of 3 selects index 2. The ruler of that sign is then shown.
                var inSign = AngleMath.InSign(cuspPos);
                rulerships.signRulerShips.signIndex = inSign - 1;
                return PointGlyphItem(rulerships.signRulerShips.signDigs.Ruler);

            case ListHouseItemTypeId.ListHouseItem_AlmutenGlyph1:
            case ListHouseItemTypeId.ListHouseItem_AlmutenGlyphOnly:
            case ListHouseItemTypeId.ListHouseItem_AlmutenGlyph2:
                // The first almuten column reached in a row calculates the results, and later ones
                // in the same row reuse them through the ref parameter.
                almutenResults ??= DegreeAlmutensForCusp(chart, cuspPos);
                return AlmutenGlyphItem(typeId, almutenResults);

            default:
                return AGPageObjectDataItem.Text("");
        }
    }

    private static AlmutenResults DegreeAlmutensForCusp(CalculatedChart chart, double cuspPos)
    {
        var dignities = Dignities.essDig;
        var almutenDefn = dignities.almutenDefinition;
        // A missing chart or almuten definition yields null, which AlmutenGlyphItem shows as an
        // empty cell.
        if (chart == null || almutenDefn == null)
            return null;

        return ChartDignities.calcAlmuten(almutenDefn, chart, dignities, cuspPos);
    }

    private static AGPageObjectDataItem AlmutenGlyphItem(ListHouseItemTypeId typeId, AlmutenResults results)
    {
        if (results == null)
            return AGPageObjectDataItem.Text("");

        // A single almuten appears only in the almuten-only column, and two almutens go to
        // AlmutenGlyph1 and AlmutenGlyph2 in result order. Any other count, or a column that does
        // not match the count, gives an empty cell.
        var count = results.almutenPointResults.Count;

        if (count == 1 && typeId == ListHouseItemTypeId.ListHouseItem_AlmutenGlyphOnly)
            return PointGlyphItem(results.almutenPointResults[0].almutenPointScore.point);

        if (count == 2 && typeId != ListHouseItemTypeId.ListHouseItem_AlmutenGlyphOnly)
        {
            var resultIndex = typeId == ListHouseItemTypeId.ListHouseItem_AlmutenGlyph1 ? 0 : 1;
            return PointGlyphItem(results.almutenPointResults[resultIndex].almutenPointScore.point);
        }

        return AGPageObjectDataItem.Text("");
    }

    private static AGPageObjectDataItem PointGlyphItem(int pointId)
    {
        // The id must be a defined ChartPoint, be above 0 and fall inside the glyph table;
        // otherwise the cell is empty text.
        if (Enum.IsDefined(typeof(ChartPoint), pointId) && pointId > 0 && pointId < PointTables.BasicPointGlyph.Length)
        {
            return AGPageObjectDataItem.Glyph(
                GlyphHelper.StringFromGlyphAsChar(PointTables.BasicPointGlyph[pointId]),
                ColorFromLongInt(ColorCatalog.shared.currentPointColors.colorForPoint((ChartPoint)pointId)));
        }

        return AGPageObjectDataItem.Text("");
    }


}
