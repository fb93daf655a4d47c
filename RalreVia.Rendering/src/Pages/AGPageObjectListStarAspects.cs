/*
 * Lists the aspects that stars of one fixed-star set make to the points of a single page chart,
 * one row per aspect in orb order, with star glyph, aspect glyph, star name and orb columns.
 * Setting the star list file rebuilds the star set, retitles the header, stores the choice in app
 * defaults and clears the cache, so the next data request recomputes. Rows are cached against the
 * chart they came from and reused while that chart compares equal. A left click on a star name
 * looks the aspect up again in the retained grid and opens a popup with that star's interpretation
 * text. The configuration menu offers the star list files found in the application directory.
 */
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartInterps;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RalreVia.Rendering.Pages;

public class AGPageObjectListStarAspects : AGPageObjectList
{
	/// <summary>Мастер-файл; не показывается в меню конфигурации.</summary>
	private const string AllStarsFilename = "sefstars_all.txt";

	/// <summary>
	/// Row cache for the chart held in lastChart; null means the next data request recomputes.
	/// </summary>
	private IList<IList<AGPageObjectDataItem>>? dataItemsCache;

	private CalculatedChart? lastChart;

	/// <summary>
	/// Grid that produced the current rows; clicks index into its sorted aspects with the item
	/// index.
	/// </summary>
	private TAspectInfoGridSynastry? aspectInfoGrid;

	public string starListFilename
	{
		get
		{
			return _starListFilename;
		}
		set
		{
			// Blank names and the master file both fall back to the ecliptic list; for example
			// "SEFSTARS_ALL.TXT" stores "sefstars_ecliptic.txt", because the comparison ignores
			// case.
			_starListFilename = string.IsNullOrWhiteSpace(value) ||
				string.Equals(value, AllStarsFilename, StringComparison.OrdinalIgnoreCase)
				? "sefstars_ecliptic.txt"
				: value;
			fixedStarSet = TFixedStarSet.createWithFilename(_starListFilename);
			// When the star set is null, nothing appears before the dash.
			header.text = string.Format(CultureInfo.CurrentCulture, "{0} - Aspects", fixedStarSet?.name ?? "");
			AppDefaults.shared.defStarListFileForAspects = _starListFilename;
			AppDefaults.shared.SaveDebounced(250);
			// Clearing the cache here makes the next data request rebuild rows for the new star
			// set, even if the chart is unchanged.
			invalidateData();
		}
	}

	private string _starListFilename = "";

	/// <summary>Nullable.</summary>
	public TFixedStarSet? fixedStarSet
	{
		get
		{
			return _fixedStarSet;
		}
		set
		{
			_fixedStarSet = value;
		}
	}

	private TFixedStarSet? _fixedStarSet;

	public AGPageObjectListStarAspects()
	{
		pageObjectCategory = PageObjectCategory.PageObject_PeriodsList;
		columns = new List<AGPageObjectColumn>
		{
			AGPageObjectColumn.columnOfType(AGPageObjectListColumnType.StarGlyph, 2.0, "P"),
			AGPageObjectColumn.columnOfType(AGPageObjectListColumnType.AspectGlyph, 2.0, "Asp"),
			AGPageObjectColumn.columnOfType(AGPageObjectListColumnType.FixedStarName, 8.0, "Star"),
			AGPageObjectColumn.columnOfType(AGPageObjectListColumnType.OrbText, 4.0, "Orb")
		};
		// Assigning through the property rather than the field applies the fallback, loads the
		// star set and sets the header text.
		starListFilename = AppDefaults.shared.defStarListFileForAspects;
		header.showConfigurationIcon = true;
	}

	public void invalidateData()
	{
		dataItemsCache = null;
		lastChart = null;
		aspectInfoGrid = null;
		// The start index also goes back to zero, so the list starts again at its first row.
		itemStartIndex = 0.0;
	}

	protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts(IList<CalculatedChart> pageCharts)
	{
		// Only the first chosen chart index is used, clamped into range; for example, index 5 with
		// three charts gives 2, and with no charts the range is 0 to 0.
		int idx = chartIndexesToUse.Count > 0
			? Math.Clamp(chartIndexesToUse[0], 0, Math.Max(0, pageCharts.Count - 1))
			: 0;
		CalculatedChart? c = pageCharts.Count > 0 ? pageCharts[idx] : null;
		// Missing chart data or a missing star set yields an empty cached list and forgets the
		// last chart, so a later valid chart recomputes.
		if (c?.chart == null || c.chartPoints == null || fixedStarSet == null)
		{
			dataItemsCache = new List<IList<AGPageObjectDataItem>>();
			lastChart = null;
			return dataItemsCache;
		}

		// Reuse needs both a cache and a remembered chart that compares equal; invalidateData
		// clears both.
		if (dataItemsCache != null && lastChart?.chart != null && c.chart.isEqual(lastChart.chart))
		{
			return dataItemsCache;
		}

		lastChart = c;
		aspectInfoGrid = ChartCalcs.aspectsWithStars(fixedStarSet, c);
		// Sorting by orb puts the tightest aspects first; row order and the index a both follow
		// this sorted order.
		aspectInfoGrid.sortIntoOrder(AspectSortOrder.AspectSort_ByOrb);
		int n = aspectInfoGrid.numAspectsOfLongitude;
		var outList = new List<IList<AGPageObjectDataItem>>();
		for (int a = 0; a < n; a++)
		{
			var ag = aspectInfoGrid.foundSortedAspectOfLongitudeForIndex(a);
			// pointIndex1 indexes the star set and pointIndex2 the chart points;
			// ElementAtOrDefault gives null for an out-of-range index, and such aspects produce no
			// row.
			var starDef = fixedStarSet.starDefinitions.ElementAtOrDefault(ag.pointIndex1);
			var pPlanet = c.chartPoints.points.ElementAtOrDefault(ag.pointIndex2);
			var defn = ag.aspectDefn;
			if (starDef == null || pPlanet == null || defn == null)
			{
				continue;
			}

			var row = new List<AGPageObjectDataItem>();
			foreach (var col in columns)
			{
				AGPageObjectDataItem item = col.columnTypeId switch
				{
					AGPageObjectListColumnType.FixedStarName => new AGPageObjectDataItem
					{
						text = starDef.name,
						rawValue = a
					},
					AGPageObjectListColumnType.AspectGlyph => AGPageObject.AspectGlyphDataItem(defn),
					AGPageObjectListColumnType.StarGlyph => AGPageObject.PointGlyphDataItem(pPlanet),
					AGPageObjectListColumnType.OrbText => new AGPageObjectDataItem
					{
						text = Aspects.orbAsText(ag, useAstroFont: false, minutesOnly: true),
						rawValue = Math.Abs(ag.orbDegs)
					},
					_ => new AGPageObjectDataItem()
				};
				// Glyph columns get their raw value set here after the helper builds the item: the
				// aspect ID for the aspect glyph and the sorted aspect index for the star glyph.
				if (col.columnTypeId == AGPageObjectListColumnType.AspectGlyph)
				{
					item.rawValue = ag.aspectID;
				}
				else if (col.columnTypeId == AGPageObjectListColumnType.StarGlyph)
				{
					item.rawValue = a;
				}
				row.Add(item);
			}
			outList.Add(row);
		}

		dataItemsCache = outList;
		return dataItemsCache;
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
		if (columns[columnIndex].columnTypeId != AGPageObjectListColumnType.FixedStarName)
		{
			return;
		}
		if (aspectInfoGrid == null || fixedStarSet == null)
		{
			return;
		}
		// The item index is taken as a position in the sorted aspects of the retained grid.
		if (itemIndex < 0 || itemIndex >= aspectInfoGrid.numAspectsOfLongitude)
		{
			return;
		}
		var ag = aspectInfoGrid.foundSortedAspectOfLongitudeForIndex(itemIndex);
		var starDef = fixedStarSet.starDefinitions.ElementAtOrDefault(ag.pointIndex1);
		if (starDef == null)
		{
			return;
		}
		// The popup header puts the traditional name on the first line and the nomenclature name
		// on the second; the body is looked up by the star's name field.
		string header = string.Format(
			CultureInfo.CurrentCulture,
			"Fixed Star - {0}\n{1}",
			starDef.starTraditionalName,
			starDef.starNomenclatureName);
		string body = FixedStarInterpsForStarName(starDef.name);
		showPopupInterpsWithMainHeader("", header, body);
	}

	protected override void presentConfigurationOptionsFromPoint(Point point)
	{
		var cm = new ContextMenu();
		var entries = new List<(string Title, string FileName)>();
		string root = AppContext.BaseDirectory;
		if (Directory.Exists(root))
		{
			foreach (string path in Directory.EnumerateFiles(root, "sefstars_*.txt"))
			{
				string fn = Path.GetFileName(path);
				// The master file is left out of the menu, which matches the setter's fallback.
				if (string.Equals(fn, AllStarsFilename, StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}
				string title = TFixedStarSet.titleFromFilename(fn);
				entries.Add((title, fn));
			}
		}
		entries.Sort((a, b) => string.Compare(a.Title, b.Title, StringComparison.CurrentCulture));
		for (int i = 0; i < entries.Count; i++)
		{
			var (title, fn) = entries[i];
			var subItem = new MenuItem
			{
				Header = title,
				Tag = fn,
				IsCheckable = true,
				IsChecked = string.Equals(fn, starListFilename, StringComparison.Ordinal)
			};
			// Each handler captures its own item, whose Tag carries the file name.
			subItem.Click += (_, _) => actionConfigureForMenuItem(subItem);
			
			cm.Items.Add(subItem);
		}
		cm.Items.Add(new Separator());
		addTabulationModeItem(cm);
		addSaveFullListAsPDFItemIfScrolling(cm);

		OpenConfigurationMenu(cm, point);
	}

	private void actionConfigureForMenuItem(MenuItem menuItem)
	{
		if (menuItem.Tag is not string fileName)
		{
			return;
		}
		starListFilename = fileName;
		// This runs after the setter has already cleared the cached rows and grid.
		applyConfigurationChanges();
	}

	private static string FixedStarInterpsForStarName(string starName)
	{
		// A new lookup is built on each call from the application directory and the
		// Interpretations folder under the settings root.
		string dataDir = Path.Combine(SettingsPaths.Root, "Interpretations");
		return new InterpsWithUserEdits(AppContext.BaseDirectory, dataDir).fixedStarInterpsForStarName(starName);
	}
}
