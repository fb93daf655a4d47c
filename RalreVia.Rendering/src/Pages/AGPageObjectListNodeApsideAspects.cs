/*
 * Lists the aspects between the points of one page chart and the node and apside points derived
 * from that chart's bodies, with one row per aspect, sorted by orb. dataItemsForPageCharts
 * calculates a second chart that holds only the enabled node/apside types of each eligible body.
 * It keeps that chart until the source chart, its options or its aspect set change, and runs a
 * synastry aspect calculation between the two charts. The four enable flags are loaded from and
 * saved to the shared app defaults; toggling one in the configuration menu saves the flags and
 * clears the cache, so the next data pass rebuilds. foundAspectsForDisplay keeps the aspect behind
 * each returned row, so a click can open that aspect's interpretation popup.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using RalreVia.Common;
using RalreVia.Common.Settings;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartInterps;
using RalreVia.Common.Planets;
using RalreVia.Rendering;

namespace RalreVia.Rendering.Pages
{
public class AGPageObjectListNodeApsideAspects : AGPageObjectList
{
    /// <summary>
    /// These column type ids are used both to build the columns and to choose each cell's content
    /// in the row switch; the columns list sets the on-screen order separately from these values.
    /// </summary>
    private const int ColumnPointName = 0;
    private const int ColumnAspectGlyph = 1;
    private const int ColumnPoint1Glyph = 2;
    private const int ColumnOrb = 3;
    private const int ColumnPoint2Image = 4;

    /// <summary>
    /// Derived node/apside chart; null means the next data pass must recalculate it and the aspect
    /// grid.
    /// </summary>
    private CalculatedChart? extraBodiesChart;
    /// <summary>
    /// The chart the aspects were last computed against, kept so a click resolves pointIndex1
    /// against the same points.
    /// </summary>
    private CalculatedChart? sourceChart;
    private TAspectInfoGridSynastry? aspectInfoGrid;
    /// <summary>
    /// Four flags indexed by TNodeApsideType value, in the menu order ascending node, descending
    /// node, perihelion, aphelion. Setting null gives an empty list, which validation then turns
    /// into all four enabled.
    /// </summary>
    public List<bool> nodeApsideTypesEnabled
    {
        get => _nodeApsideTypesEnabled;
        set
        {
            _nodeApsideTypesEnabled = value ?? new List<bool>();
            validateNodeApsideTypes();
            invalidateData();
        }
    }
    /// <summary>
    /// Holds the aspects of the returned rows in row order. Aspects whose points cannot be resolved
    /// are skipped, so a clicked item index matches this list and not the grid index.
    /// </summary>
    private readonly List<TFoundAspectWithPoints> foundAspectsForDisplay = new List<TFoundAspectWithPoints>();
    private List<bool> _nodeApsideTypesEnabled = new List<bool>();

    public AGPageObjectListNodeApsideAspects() : base()
    {
        pageObjectCategory = PageObjectCategory.PageObject_AspectsList;

        columns = new List<AGPageObjectColumn>()
        {
            AGPageObjectColumn.columnOfType(ColumnPoint1Glyph, 2.0, "P1"),
            AGPageObjectColumn.columnOfType(ColumnAspectGlyph, 2.0, "Asp"),
            AGPageObjectColumn.columnOfType(ColumnPoint2Image, 2.0, "P2"),
            AGPageObjectColumn.columnOfType(ColumnPointName, 6.0, "Name"),
            AGPageObjectColumn.columnOfType(ColumnOrb, 4.0, "Orb"),
        };
        // Loads the saved flags; validation guarantees exactly four entries before the menu and
        // the point loop index into them.
        getDefaultNodeApsideTypes();
        header.showConfigurationIcon = true;
    }

    /// <summary>
    /// Dropping extraBodiesChart makes the rebuild check in dataItemsForPageCharts recalculate the
    /// derived chart and the aspect grid on the next pass.
    /// </summary>
    public void invalidateData()
    {
        extraBodiesChart = null;
        aspectInfoGrid = null;
        foundAspectsForDisplay.Clear();
        dataItems = new List<IList<AGPageObjectDataItem>>();
        itemStartIndex = 0;
    }

    private void validateNodeApsideTypes()
    {
        // Resets to all four enabled whenever the list is not exactly four long or every flag is
        // off, so at least one type is always shown. Example: [false, false, false, false] becomes
        // [true, true, true, true], and so does a three-element list.
        bool noneEnabled = true;
        if (_nodeApsideTypesEnabled.Count == 4)
        {
            foreach (bool isEnabled in _nodeApsideTypesEnabled)
            {
                if (isEnabled)
                {
                    noneEnabled = false;
                    break;
                }
            }
        }
        if (_nodeApsideTypesEnabled.Count != 4 || noneEnabled)
        {
            _nodeApsideTypesEnabled = new List<bool>() { true, true, true, true };
        }
    }

    private void setDefaultNodeApsideTypes()
    {
        // Stores a copy, so later toggles do not alter the saved defaults until they are saved
        // again; the invalidate that follows forces a rebuild with the new flags.
        AppDefaults.shared.nodeApsideTypesEnabled = new List<bool>(_nodeApsideTypesEnabled);
        AppDefaults.shared.SaveDebounced(250);
        invalidateData();
    }

    private void getDefaultNodeApsideTypes()
    {
        _nodeApsideTypesEnabled = new List<bool>(AppDefaults.shared.nodeApsideTypesEnabled);
        validateNodeApsideTypes();
    }

    protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts(IList<CalculatedChart> pageCharts)
    {
        // Uses the first requested chart index clamped into range: with three charts a request of
        // 5 becomes 2, and with no charts the clamp gives 0 while nativeChart stays null.
        int chartIndex = chartIndexesToUse.Count > 0
            ? Math.Clamp(chartIndexesToUse[0], 0, Math.Max(0, pageCharts.Count - 1))
            : 0;

        CalculatedChart? nativeChart = pageCharts.Count > 0 ? pageCharts[chartIndex] : null;
        if (nativeChart?.chart == null || nativeChart.chartPoints == null || nativeChart.aspectSet == null)
        {
            foundAspectsForDisplay.Clear();
            return new List<IList<AGPageObjectDataItem>>();
        }

        sourceChart = nativeChart;

        // Rebuilds only when nothing is cached or when the source chart, its options or its aspect
        // set differ from the cached chart; otherwise the previous aspect grid is reused as it is.
        if (extraBodiesChart?.chart == null || !nativeChart.hasSameChartAndOptions(extraBodiesChart) || !nativeChart.hasSameAspectsAsCalcChart(extraBodiesChart))
        {
            TChartPoints points = new TChartPoints();

            foreach (TChartPoint point in nativeChart.chartPoints.points)
            {
                // Only CP_Point points with node/apside data contribute, and each adds one derived
                // point per enabled type; two such bodies with two types enabled give four derived
                // points.
                if (!point.hasNodeApside || point.pointType != TChartPointType.CP_Point)
                    continue;
                for (int i = 0; i <= 3; i++)
                {
                    if (_nodeApsideTypesEnabled[i])
                        points.addPointDefinition(TChartPointDefinition.AsNodeApside(point.pointID1, (TNodeApsideType)i));
                }
            }

            extraBodiesChart = new CalculatedChart();
            extraBodiesChart.calculateChart(nativeChart.chart, nativeChart.options, points, nativeChart.aspectSet);

            // The base class sees the page charts with the derived chart appended; this list is
            // reassigned only when the chart is rebuilt.
            List<CalculatedChart> chartsForSuper = new List<CalculatedChart>(pageCharts) { extraBodiesChart };
            calculatedCharts = chartsForSuper;

			CalculatedSynastryGrid synastryGrid = new CalculatedSynastryGrid();
			// The native chart is the first side and the derived chart the second, so below
			// pointIndex1 indexes native points and pointIndex2 indexes derived points.
			synastryGrid.calculateAspects(nativeChart.aspectSet, nativeChart, extraBodiesChart, 999.9f, false);
			aspectInfoGrid = synastryGrid.aspectInfoGridLongitude;
			aspectInfoGrid?.sortIntoOrder(AspectSortOrder.AspectSort_ByOrb);
        }

        foundAspectsForDisplay.Clear();
        var returnedLists = new List<IList<AGPageObjectDataItem>>();
        int count = aspectInfoGrid?.numAspectsOfLongitude ?? 0;
        for (int index = 0; index < count; index++)
        {
            TFoundAspectWithPoints foundAspect = aspectInfoGrid!.foundSortedAspectOfLongitudeForIndex(index);
            // ElementAtOrDefault yields null for an out-of-range index, and such aspects are
            // dropped by the check below instead of throwing.
            TChartPoint? point2 = extraBodiesChart?.chartPoints?.points.ElementAtOrDefault(foundAspect.pointIndex2);
            TChartPoint? point1 = nativeChart.chartPoints.points.ElementAtOrDefault(foundAspect.pointIndex1);

            if (point2 == null || point1 == null || foundAspect.aspectDefn == null)
                continue;

            foundAspectsForDisplay.Add(foundAspect);

            var items = new List<AGPageObjectDataItem>();
            foreach (AGPageObjectColumn column in columns)
            {
                AGPageObjectDataItem item;
                switch (column.columnTypeId)
                {
                    case ColumnPointName:
                        item = new AGPageObjectDataItem { text = point2.nameFull, rawValue = index };
                        break;
                    case ColumnAspectGlyph:
                        item = new AGPageObjectDataItem
                        {
                            glyph = GlyphHelper.StringFromGlyphAsChar(foundAspect.aspectDefn.Glyph),
                            text = GlyphHelper.StringFromGlyphAsChar(foundAspect.aspectDefn.Glyph),
                            dataType = PageObjectDataType.PageObjectDataType_TextGlyph,
                            color = AspectColor(foundAspect.aspectDefn),
                            rawValue = foundAspect.aspectID
                        };
                        break;
                    case ColumnPoint1Glyph:
                        item = AGPageObject.PointGlyphDataItem(point1);
                        break;
                    case ColumnOrb:
                        // rawValue carries the orb without its sign, while the text keeps the
                        // formatted orb.
                        item = new AGPageObjectDataItem { text = Aspects.orbAsText(foundAspect, false, true), rawValue = Math.Abs(foundAspect.orbDegs) };
                        break;
                    case ColumnPoint2Image:
                        item = NodeApsideImageDataItem(point2, index);
                        break;
                    default:
                        item = new AGPageObjectDataItem();
                        break;
                }

                // The point glyph cell comes from a shared helper, so its rawValue is overwritten
                // here with the grid index, as the name column also carries.
                if (column.columnTypeId == ColumnPoint1Glyph)
                    item.rawValue = index;

                items.Add(item);
            }

            returnedLists.Add(items);
        }

        return returnedLists;
    }

    protected override void dataWasClickedForColumnIndex(int columnIndex, int itemIndex, Rect itemRect, bool rightButton)
    {
        if (rightButton)
            return;

        // Clicks are resolved through foundAspectsForDisplay, so the item index must lie within
        // the rows returned on the last data pass.
        if (sourceChart?.chartPoints == null || extraBodiesChart?.chartPoints == null || itemIndex < 0 || itemIndex >= foundAspectsForDisplay.Count)
            return;

        TFoundAspectWithPoints foundAspect = foundAspectsForDisplay[itemIndex];
        if (foundAspect.aspectDefn == null)
            return;

        TChartPoint? point1 = sourceChart.chartPoints.points.ElementAtOrDefault(foundAspect.pointIndex1);
        TChartPoint? point2 = extraBodiesChart.chartPoints.points.ElementAtOrDefault(foundAspect.pointIndex2);
        if (point1 == null || point2 == null)
            return;

        string verb = Aspects.aspectNameAsVerb(foundAspect.aspectDefn.Name);
        // The header reads as native point, aspect verb and derived point, with the orb on a
        // second line.
        string mainHeader = string.Format(CultureInfo.CurrentCulture, "{0} {1} {2}\nOrb {3}", point1.nameFull, verb, point2.nameFull, Aspects.orbAsText(foundAspect, false, true));

		// Interpretations are loaded on every click from the application directory plus the
		// Interpretations folder under the settings root, and the text is looked up by the derived
		// point's pointID1.
		string interpsPath = Path.Combine(SettingsPaths.Root, "Interpretations");
		Interps interps = new InterpsWithUserEdits(AppContext.BaseDirectory, interpsPath);
		string extraBodyInterps = interps.extraBodyInterpsForBodyNumber(point2.pointID1);
        showPopupInterpsWithMainHeader("", mainHeader, extraBodyInterps);
    }


	protected override void presentConfigurationOptionsFromPoint(Point point)
	{
		ContextMenu menu = new ContextMenu();

		MenuItem nodeApsideTypesItem = new MenuItem { Header = "Node/Apside Types" };
		string[] nodeApsideTypeNames = new string[]
		{
			"Ascending Node",
			"Descending Node",
			"Perihelion",
			"Aphelion"
		};
		for (int index = 0; index < nodeApsideTypeNames.Length; index++)
		{
			// Each item stores its type index in Tag and starts checked from the current flag;
			// indexing is in range because validation keeps four flags.
			MenuItem subItem = new MenuItem { Header = nodeApsideTypeNames[index], Tag = index, IsCheckable = true, IsChecked = _nodeApsideTypesEnabled[index] };
			subItem.Click += (_, _) => actionConfigureNodeApsideTypeForMenuItem(subItem);
			nodeApsideTypesItem.Items.Add(subItem);
		}
		menu.Items.Add(nodeApsideTypesItem);
		menu.Items.Add(new Separator());

		addTabulationModeItem(menu);
		addSaveFullListAsPDFItemIfScrolling(menu);
		OpenConfigurationMenu(menu, point);
	}

    private void actionConfigureNodeApsideTypeForMenuItem(MenuItem menuItem)
    {
        if (menuItem.Tag is not int rawNodeType)
            return;

            // Tag values outside the enum range are clamped to the nearest valid type before the
            // flag is toggled.
            TNodeApsideType nodeType = (TNodeApsideType)Math.Clamp(rawNodeType, (int)TNodeApsideType.NodeAsc,
                (int)TNodeApsideType.ApsideApo);
        _nodeApsideTypesEnabled[(int)nodeType] = !_nodeApsideTypesEnabled[(int)nodeType];
        // Validation runs before saving, so unchecking the only enabled type saves all four as
        // enabled; the save also invalidates the cached data before the changes are applied.
        validateNodeApsideTypes();
        setDefaultNodeApsideTypes();
        applyConfigurationChanges();
    }

    private static AGPageObjectDataItem NodeApsideImageDataItem(TChartPoint point, int rawValue)
    {
        // Uses the wide image with its reversed variant. When no wide image exists, the cell falls
        // back to the point's full glyph in its colour, and rawValue is not passed.
        var image = TChartPointDefinitionImages.imageWide(point);
        var imageAlt = TChartPointDefinitionImages.imageWideReversed(point);

        if (image == null)
        {
            return AGPageObjectDataItem.Glyph(point.getGlyphFull(), TChartPointDefinitionImages.getColorFull(point));
        }

        return AGPageObjectDataItem.Image(image, imageAlt, rawValue, 1.0);
    }

    private static Color AspectColor(TAspectDefn? aspectDefn)
    {
        return AGPageObject.ColorFromArgbInt(Aspects.colorForAspectDefn(aspectDefn));
    }
}
}
