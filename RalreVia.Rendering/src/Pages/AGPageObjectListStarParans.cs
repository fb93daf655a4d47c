/*
 * Lists parans between the stars of a chosen fixed-star set and the points of the first page
 * chart. Each row gives the point, its paran type, the star, the star's paran type and the orb.
 * Setting starListFilename loads the star set, retitles the header and drops the cached rows.
 * dataItemsForPageCharts recomputes hits only when that cache is empty or the chart or its options
 * have changed. The configuration menu switches the star file and the enabled paran types. Each
 * choice persists the defaults, clears the cache and reapplies the layout. paranHits stays
 * index-aligned with the rows, so a click on the Star column finds that star's interpretation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalreVia.Common;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartInterps;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;

namespace RalreVia.Rendering.Pages;

/// <summary>
/// Stars of a fixed-star set in paran with chart points: the star rises, culminates, sets or anti-culminates
/// as a point does, within the paran orb (ChartCalcs.paransWithStars), closest first.
/// </summary>
public class AGPageObjectListStarParans : AGPageObjectList
{
    /// <summary>
    /// The all-stars file is left out of the star file choices in the configuration menu.
    /// </summary>
    private const string AllStarsFilename = "sefstars_all.txt";
    /// <summary>
    /// Indexed by the paran type cast to int, so the enum order must match these names and the
    /// order returned by paranTypesEnabled.
    /// </summary>
    private static readonly string[] paranTypeNames = { "Rises", "Culm", "Sets", "A-Culm" };
    private TFixedStarSet? fixedStarSet;
    private List<ParanHitInfo> paranHits = new();
    /// <summary>
    /// The cached rows are valid only for lastChart and the current star set and paran options;
    /// setting it to null forces a rebuild.
    /// </summary>
    private IList<IList<AGPageObjectDataItem>>? dataItemsCache;
    private CalculatedChart? lastChart;

    private string _starListFilename = "";
    public string starListFilename
    {
        get => _starListFilename;
        set
        {
            // A blank name falls back to the default parans star list. Assigning here also reloads
            // the set and invalidates the cache.
            _starListFilename = string.IsNullOrWhiteSpace(value) ? AppDefaults.DefaultStarListFileForParans : value;
            fixedStarSet = TFixedStarSet.createWithFilename(_starListFilename);
            header.text = string.Format(CultureInfo.CurrentCulture, "{0} - Parans", fixedStarSet?.name ?? "");
            dataItemsCache = null;
        }
    }

    public AGPageObjectListStarParans()
    {
        pageObjectCategory = PageObjectCategory.PageObject_PointsList;
        columns = new List<AGPageObjectColumn>
        {
            AGPageObjectColumn.columnOfType(0, 2.0, "P"),
            AGPageObjectColumn.columnOfType(1, 3.0, "P at"),
            AGPageObjectColumn.columnOfType(2, 8.0, "Star"),
            AGPageObjectColumn.columnOfType(3, 3.0, "Star at"),
            AGPageObjectColumn.columnOfType(4, 4.0, "Orb")
        };
        header.showConfigurationIcon = true;
        // Assigning through the property loads the star set and sets the header text for the first
        // layout.
        starListFilename = AppDefaults.shared.defStarListFileForParans;
    }

    private static bool[] paranTypesEnabled()
    {
        AppDefaults defaults = AppDefaults.shared;
        // The order is rise, culminate, set, anti-culminate, matching paranTypeNames and the
        // menu's enabled indexes.
        return new[] { defaults.Stars_Paran_Rise, defaults.Stars_Paran_Culm, defaults.Stars_Paran_Set, defaults.Stars_Paran_ACulm };
    }

    protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts(IList<CalculatedChart> pageCharts)
    {
        CalculatedChart? chart = pageCharts.FirstOrDefault();
        // Clearing paranHits here keeps a click from finding a star from an earlier chart.
        if (chart?.chartPoints == null || fixedStarSet == null)
        {
            paranHits = new List<ParanHitInfo>();
            return new List<IList<AGPageObjectDataItem>>();
        }

        // A cached result is reused only when the chart and its options match those of the last
        // computation.
        if (dataItemsCache != null && chart.hasSameChartAndOptions(lastChart))
        {
            return dataItemsCache;
        }

        lastChart = chart;
        // Hits come already filtered by the default maximum orb and by the enabled paran types.
        paranHits = ChartCalcs.paransWithStars(fixedStarSet, chart, AppDefaults.shared.defStarParanMaxOrbDegs, paranTypesEnabled());
        dataItemsCache = paranHits.Select(hit => (IList<AGPageObjectDataItem>)new List<AGPageObjectDataItem>
        {
            // In each hit, index 2 is the chart point and index 1 is the star. An unknown star
            // index shows as an empty name.
            PointGlyphDataItem(chart.chartPoints.points[hit.indexP2]),
            AGPageObjectDataItem.Text(paranTypeNames[(int)hit.paranType2]),
            AGPageObjectDataItem.Text(fixedStarSet.starDefinitions.ElementAtOrDefault(hit.indexP1)?.name ?? ""),
            AGPageObjectDataItem.Text(paranTypeNames[(int)hit.paranType1]),
            AGPageObjectDataItem.Text(TChartPoint.angleAsText(hit.orbDegs, AngleType.Angle_General, false, true, false))
        }).ToList();
        return dataItemsCache;
    }

    protected override void dataWasClickedForColumnIndex(int columnIndex, int itemIndex, Rect itemRect, bool rightButton)
    {
        // Any missing hit or star index becomes -1, which ElementAtOrDefault turns into null.
        TFixedStarDefinition? star = fixedStarSet?.starDefinitions.ElementAtOrDefault(paranHits.ElementAtOrDefault(itemIndex)?.indexP1 ?? -1);
        // Only a left click on the column of type 2, the Star column, opens a popup.
        if (rightButton || columnIndex < 0 || columnIndex >= columns.Count || columns[columnIndex].columnTypeId != 2 || star == null)
        {
            return;
        }

        // The popup header shows the star's traditional name and its nomenclature name on two
        // lines.
        string body = new InterpsWithUserEdits(AppContext.BaseDirectory, Path.Combine(SettingsPaths.Root, "Interpretations")).fixedStarInterpsForStarName(star.name);
        showPopupInterpsWithMainHeader("", string.Format(CultureInfo.CurrentCulture, "Fixed Star - {0}\n{1}", star.starTraditionalName, star.starNomenclatureName), body);
    }

    protected override void presentConfigurationOptionsFromPoint(Point point)
    {
        var menu = new ContextMenu();
        // The choices are the sefstars_*.txt files in the application folder, excluding the
        // all-stars file, sorted by title in the current culture.
        var starFiles = Directory.Exists(AppContext.BaseDirectory)
            ? Directory.EnumerateFiles(AppContext.BaseDirectory, "sefstars_*.txt").Select(Path.GetFileName)
                .Where(file => !string.Equals(file, AllStarsFilename, StringComparison.OrdinalIgnoreCase))
                .OrderBy(file => TFixedStarSet.titleFromFilename(file), StringComparer.CurrentCulture)
            : Enumerable.Empty<string>();
        foreach (string file in starFiles)
        {
            // A file is checked when it matches the current list exactly. Choosing one reloads the
            // set and stores it as the default.
            AddCheckItem(menu, TFixedStarSet.titleFromFilename(file), string.Equals(file, starListFilename, StringComparison.Ordinal), () =>
            {
                starListFilename = file;
                AppDefaults.shared.defStarListFileForParans = file;
            });
        }

        menu.Items.Add(new Separator());
        // The flags are read when the menu opens, so each item sets its paran type to the opposite
        // of what it showed.
        bool[] enabled = paranTypesEnabled();
        AddCheckItem(menu, "Rising", enabled[0], () => AppDefaults.shared.Stars_Paran_Rise = !enabled[0]);
        AddCheckItem(menu, "Culminating", enabled[1], () => AppDefaults.shared.Stars_Paran_Culm = !enabled[1]);
        AddCheckItem(menu, "Setting", enabled[2], () => AppDefaults.shared.Stars_Paran_Set = !enabled[2]);
        AddCheckItem(menu, "Anti-culminating", enabled[3], () => AppDefaults.shared.Stars_Paran_ACulm = !enabled[3]);
        menu.Items.Add(new Separator());
        addTabulationModeItem(menu);
        addSaveFullListAsPDFItemIfScrolling(menu);
        OpenConfigurationMenu(menu, point);
    }

    private void AddCheckItem(ContextMenu menu, string header, bool isChecked, Action change)
    {
        var item = new MenuItem { Header = header, IsCheckable = true, IsChecked = isChecked };
        // Every menu choice saves the defaults with a 250 debounce, clears the cache so the next
        // layout recomputes the hits, and applies the change.
        item.Click += (_, _) =>
        {
            change();
            AppDefaults.shared.SaveDebounced(250);
            dataItemsCache = null;
            applyConfigurationChanges();
        };
        menu.Items.Add(item);
    }
}
