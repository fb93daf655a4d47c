/*
 * Builds and draws page layouts made of chart objects (wheels, grids, captions, tabular lists)
 * whose frames are fractions of the page. The constructor runs setup, whose switch on the page
 * type fills a local list through small factory helpers and then assigns pageObjects; that
 * assignment reparents each object and derives chartCount from the objects' chart indexes.
 * Calculated charts are stored separately and, when enough per-position coordinates are set, each
 * is forced to its coordinate. Draw insets the target rect by the page margin and scales each
 * object's frame ratios into it. Static helpers build a grouped outline holding one new page per
 * listed type.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using RalreVia.Common;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;
using RalreVia.Common.Dignities;
using RalreVia.Common.Dynamic;

namespace RalreVia.Rendering.Pages
{
	// MARK: - AGPage Class

	public class AGPage : ICloneable
	{
		#region Private Static Fields

		/// <summary>
		/// Shared line colour for boxed captions, configured lists and the traditional-technique
		/// layouts; the sun sign selector is given the same RGB values written out directly.
		/// </summary>
		private static readonly Color GoldLineColor = Color.FromRgb(128, 96, 0);
		/// <summary>
		/// Layouts used by BuildDefaultPage, each entry giving title, explanation, list object
		/// type, chart count, maximum data items, whether scrolling is allowed and block count, in
		/// PageDefinition's positional order. Through setup the table is consulted only for types
		/// that reach BuildDefaultPage: StarParans and any type without its own case, such as
		/// asteroid, lot and star aspects. A type missing from it gets an untitled generic list.
		/// </summary>
		private static readonly Dictionary<PageType, PageDefinition> DefaultListDefinitions = new()
		{
			[PageType.PageType_NodeApsideAspects] = new PageDefinition("Node/Apside Aspects", "A list of nodes & apsides which are in close aspect to chart points", typeof(AGPageObjectListNodeApsideAspects), 1, 46, false, 2),
			[PageType.PageType_AsteroidsAspects] = new PageDefinition("Asteroid Aspects", "A list of asteroids & extra bodies which are in close aspect to chart points", typeof(AGPageObjectListAsteroidAspects), 1, 46, false, 2),
			[PageType.PageType_PartsAspects] = new PageDefinition("Arabic Lot Aspects", "A list of Arabic Lots/Parts which are in close aspect to chart points", typeof(AGPageObjectListPartAspects), 1, 50, false, 2),
			[PageType.PageType_StarsList] = new PageDefinition("Stars List", "A table of data for a selected list of stars", typeof(AGPageObjectListStars), 1, 24, true, 1),
			[PageType.PageType_StarAspects] = new PageDefinition("Star Aspects", "A list of stars which are in close aspect to chart points", typeof(AGPageObjectListStarAspects), 1, 46, false, 2),
			[PageType.PageType_StarParans] = new PageDefinition("Star Parans", "A list of stars which are in paran relationship to chart points", typeof(AGPageObjectListStarParans), 1, 46, false, 2),
			[PageType.PageType_EssentialDignities] = new PageDefinition("Essential Dignities", "An essential dignities table as well as planetary hour and day", typeof(AGPageObjectListDignities), 1, 0, true, 1),
			[PageType.PageType_PlanetarySect] = new PageDefinition("Planetary Sect", "A table showing an analysis of planetary sect and associated conditions", typeof(AGPageObjectListPlanetarySect), 1, 7, false, 1),
			[PageType.PageType_Almutens] = new PageDefinition("Almutens", "Tables showing selected chart almutens, with scores per planet", typeof(AGPageObjectAlmutenFull), 1, 14, false, 2),
			[PageType.PageType_Firdaria] = new PageDefinition("Firdaria", "A Firdaria table showing astrological periods from birth to age 100", typeof(AGPageObjectListPeriods), 1, 69, false, 3),
			[PageType.PageType_ProfectionsAnnual] = new PageDefinition("Profections", "A table showing annual and monthly profection periods from birth onwards", typeof(AGPageObjectListProfectionsAnnual), 1, 31, false, 1),
			[PageType.PageType_ZodiacalReleasings] = new PageDefinition("Zodiacal Releasings", "A table showing zodiacal releasing periods from birth onwards", typeof(AGPageObjectListZodiacalReleasings), 1, 30, false, 1),
			[PageType.PageType_LunarMansions] = new PageDefinition("Lunar Mansions", "A table showing Arabic lunar mansion details for each point in the chart", typeof(AGPageObjectListLunarMansions), 1, 0, true, 1),
			[PageType.PageType_MidpointTrees] = new PageDefinition("Midpoint Trees", "A table of midpoint trees for the chart's points", typeof(AGPageObjectListMidpointTrees), 1, 300, true, 6),
			[PageType.PageType_MidpointsList] = new PageDefinition("Midpoints List", "A table of midpoints data", typeof(AGPageObjectListMidpoints), 1, 24, true, 1),
			[PageType.PageType_LunarPhases] = new PageDefinition("Syzygys & Eclipses", "A list of nearest full and new moons and eclipses before and after the chart date.", typeof(AGPageObjectListImminentLunarPhases), 1, 16, false, 1),
			[PageType.PageType_LunarPhasesProgressed] = new PageDefinition("Prog Lunar Phases", "Lifetime progressed lunar phases.", typeof(AGPageObjectListProgressedLunarPhases), 1, 16, false, 1),
			[PageType.PageType_LifetimeArcs] = new PageDefinition("Life Time Arcs", "A table of Life Time Arcs using A.T.Mann's technique", typeof(AGPageObjectListLifetimeArcs), 1, 24, true, 1),
			[PageType.PageType_Basics] = new PageDefinition("Wheel+Basics", "A uniwheel with summary of modes, elements, polarities, nearest aspects and chart point data.", typeof(AGPageObjectListPoints), 1, 24, false, 1),
			[PageType.PageType_Beginner] = new PageDefinition("Beginner/Client", "A uniwheel with additional helpful basic information for those less knowledgeable about astrology.", typeof(AGPageObjectListPoints), 1, 24, false, 1),
			[PageType.PageType_DignitiesHorary] = new PageDefinition("Dignities/Horary", "A uniwheel with various other listings and tabulations often used by horary astrologers.", typeof(AGPageObjectListDignities), 1, 0, true, 1),
			[PageType.PageType_DignitiesSects] = new PageDefinition("Dignities/Sects", "A uniwheel with various other listings and tabulations often used by traditional astrologers.", typeof(AGPageObjectListDignities), 1, 0, true, 1),
			[PageType.PageType_AspectPatterns] = new PageDefinition("Aspect Patterns", "A list of aspect patterns found in a chart with a wheel displaying the currently selected pattern.", typeof(AGPageObjectListAspectPatterns), 1, 24, false, 1),
			[PageType.PageType_HouseAspects] = new PageDefinition("House Cusps", "House Cusp longitudes and list of their nearest aspects to chart points", typeof(AGPageObjectListHouseAspects), 1, 50, false, 2)
		};
		#endregion
		/// <summary>
		/// Description of a caption-plus-list page; its defaults (24 items, no scrolling, one
		/// block) match the fallback BuildDefaultPage uses for a type with no entry.
		/// </summary>
		private sealed record PageDefinition(
			string Title,
			string Explanation,
			Type ListType,
			int ChartCount,
			int MaxDataItems = 24,
			bool AllowScrolling = false,
			int BlockCount = 1);
		#region Public Properties

		/// <summary>
		/// Page title; setAllWheelObjectsToWheelDialType rewrites the words Wheel and Dial inside
		/// it.
		/// </summary>
		public string title { get; set; } = "Untitled";
		public string explanation { get; set; } = "";

		public PageType pageType { get; }

		/// <summary>
		/// Preferred width divided by height, so 1.3 means 1.3 times as wide as tall.
		/// aspectRatioMin and aspectRatioMax bound the accepted ratios; SetFlexibleAspectRatio
		/// opens them to 0 through 999.
		/// </summary>
		public double aspectRatioXOverY { get; set; } = 1.3;
		public double aspectRatioMin { get; set; } = 1.3;
		public double aspectRatioMax { get; set; } = 1.3;
		/// <summary>
		/// Fraction of the drawing rect's shorter side removed as margin on every edge in Draw;
		/// zero by default, so the objects use the whole rect.
		/// </summary>
		public double marginWidthRatio { get; set; }

		/// <summary>
		/// True only when both bounds exceed 1, meaning the page can never be taller than wide. The
		/// defaults (1.3 to 1.3) make it true; any layout that sets aspectRatioMin to 0 or 0.5
		/// makes it false.
		/// </summary>
		public bool requiresLandscapeOnlyPrinting => (aspectRatioMin > 1 && aspectRatioMax > 1);
		public bool fillsBackground { get; set; } = true;
		/// <summary>
		/// When true, Draw paints each object's edit handles right after the object itself.
		/// </summary>
		public bool isInEditMode { get; set; }

		/// <summary>
		/// Number of chart positions the objects refer to, derived from their chart indexes by
		/// SetPageObjects rather than from any object's own chartCount.
		/// </summary>
		public int chartCount => _chartCount;

		public int stateFlag { get; set; }
		#endregion

		#region Private Fields

		/// <summary>
		/// Written only by SetPageObjects, so it changes when pageObjects is reassigned, not when
		/// an object's chart indexes are edited in place.
		/// </summary>
		private int _chartCount;
		/// <summary>
		/// Charts supplied for drawing; Draw hands this whole list to every object's drawRect.
		/// </summary>
		private IList<CalculatedChart> _calculatedCharts = new List<CalculatedChart>();
		private List<AGPageObject> _pageObjects = new();
		/// <summary>
		/// One coordinate system per chart position; the calculatedCharts setter applies entry i to
		/// chart i.
		/// </summary>
		private List<ChartCoords> _chartCoordinatesToUse = new();
		#endregion

		#region Properties with Logic

		/// <summary>
		/// Storing charts applies coordinates position by position: when there are at least as many
		/// coordinates as charts, chart i is replaced by ChartCalcs.forceChart(chart i, coordinate
		/// i); otherwise the charts are copied as given. One geocentric coordinate with one chart
		/// yields a forced chart, but the same coordinate with two charts leaves both untouched.
		/// Null counts as an empty list, and a new list is always stored, so later edits to the
		/// caller's list are not seen.
		/// </summary>
		public IList<CalculatedChart> calculatedCharts
		{
			get => _calculatedCharts;
			set
			{
				var resolved = value ?? new List<CalculatedChart>();
				// With fewer coordinates than charts, the loop below would index past the end of
				// the coordinate list, so the charts are kept as they are.
				if (_chartCoordinatesToUse.Count < resolved.Count)
				{
					_calculatedCharts = resolved.ToList();
				}
				else
				{
					var adjusted = new List<CalculatedChart>();
					for (int index = 0; index < resolved.Count; index++)
					{
						// Coordinates beyond the number of charts are ignored.
						adjusted.Add(ChartCalcs.forceChart(resolved[index], _chartCoordinatesToUse[index]));
					}
					_calculatedCharts = adjusted;
				}
			}
		}

		/// <summary>
		/// Replacing the coordinates re-runs the calculatedCharts setter on the stored charts so
		/// they follow the new coordinates; with no charts stored, as during setup, nothing is
		/// recalculated. Null becomes an empty list, and a non-null list is stored as the same
		/// instance.
		/// </summary>
		public List<ChartCoords> chartCoordinatesToUse
		{
			get => _chartCoordinatesToUse;
			set
			{
				_chartCoordinatesToUse = value ?? new List<ChartCoords>();
				if (_calculatedCharts.Count > 0)
				{
					// Assigning through the property rather than the field is what re-forces the
					// charts; writing _calculatedCharts directly would leave them on the old
					// coordinates.
					calculatedCharts = _calculatedCharts;
				}
			}
		}

		/// <summary>
		/// Assignment goes through SetPageObjects so parent links and chartCount stay consistent
		/// with the list; null becomes an empty list, giving chartCount 0. Adding objects to the
		/// returned list in place skips that step.
		/// </summary>
		public List<AGPageObject> pageObjects
		{
			get => _pageObjects;
			set => SetPageObjects(value ?? new List<AGPageObject>());
		}

		/// <summary>
		/// Chart names in stored order joined with " / ", so two charts give "first / second"; an
		/// entry with no chart, or whose caption is null, contributes "?". Empty when no charts are
		/// stored. isEqualToPage compares pages by this string.
		/// </summary>
		public string chartNamesList
		{
			get
			{
				if (calculatedCharts.Count == 0)
					return "";

				return string.Join(" / ", calculatedCharts.Select(calc =>
					calc.chart?.StoredChart.captionStringForItem(ChartCaptionItemType.ccName) ?? "?"));
			}
		}
		#endregion

		#region Public Methods

		/// <summary>
		/// Parameterless construction yields the single uniwheel layout.
		/// </summary>
		public AGPage() : this(PageType.PageType_WheelUni)
		{
		}

		/// <summary>
		/// pageType is read-only and must be set before setup, whose switch picks the layout from
		/// it.
		/// </summary>
		public AGPage(PageType type)
		{
			pageType = type;
			setup();
		}

		/// <summary>
		/// The clone starts from a fresh default layout for the same type, then every setting is
		/// overwritten. Object initializer assignments run in written order, so the coordinates are
		/// copied before the charts and the charts are forced against those coordinates. Page
		/// objects are copied one by one through ClonePageObject and, through the pageObjects
		/// setter, reparented to the clone.
		/// </summary>
		public object Clone()
		{
			var clone = new AGPage(pageType)
			{
				title = title,
				explanation = explanation,
				marginWidthRatio = marginWidthRatio,
				aspectRatioXOverY = aspectRatioXOverY,
				aspectRatioMin = aspectRatioMin,
				aspectRatioMax = aspectRatioMax,
				fillsBackground = fillsBackground,
				isInEditMode = isInEditMode,
				stateFlag = stateFlag,
				chartCoordinatesToUse = chartCoordinatesToUse.ToList(),
				calculatedCharts = calculatedCharts.ToList(),
				pageObjects = pageObjects.Select(obj => (AGPageObject)obj.ClonePageObject()).ToList()
			};
			return clone;
		}

		/// <summary>
		/// Pages match when they are the same instance, or share runtime type, page type, chart
		/// names (ordinal comparison), number of charts and pairwise-equal page objects in the same
		/// order. Title, explanation, aspect ratios, margins, edit mode and coordinates are not
		/// compared. The count and name checks run before the per-object loop, so object comparison
		/// only happens when those already agree.
		/// </summary>
		public bool isEqualToPage(AGPage other)
		{
			if (other == this)
				return true;

			if (other == null || other.GetType() != GetType())
				return false;

			if (other.pageType != pageType || other.pageObjects.Count != pageObjects.Count)
				return false;

			if (!string.Equals(other.chartNamesList, chartNamesList, StringComparison.Ordinal))
				return false;

			for (int index = 0; index < pageObjects.Count; index++)
			{
				if (!pageObjects[index].isEqualToPageObject(other.pageObjects[index]))
					return false;
			}

			return other.calculatedCharts.Count == calculatedCharts.Count;
		}

		/// <summary>
		/// A new list on every call, in page order; changing the list leaves the page alone, but
		/// the wheel objects in it are the page's own.
		/// </summary>
		public List<AGPageObjectWheel> allWheelObjects()
		{
			return pageObjects.OfType<AGPageObjectWheel>().ToList();
		}

		/// <summary>
		/// Switches every wheel between wheel and dial display and keeps the title in step, so
		/// "BiWheel" becomes "BiDial" and back. Only these two modes touch the title; any other
		/// dial type leaves it unchanged. Replace is case-sensitive, so capitalised and lower-case
		/// forms each need their own call.
		/// </summary>
		public void setAllWheelObjectsToWheelDialType(WheelDialType wheelDialType)
		{
			foreach (var wheelObject in allWheelObjects())
			{
				wheelObject.wheelDialType = wheelDialType;
			}

			// Update title based on mode
			if (wheelDialType == WheelDialType.WheelDial_Wheel)
			{
				title = title.Replace("Dial", "Wheel", StringComparison.Ordinal).Replace("dial", "wheel", StringComparison.Ordinal);
			}
			else if (wheelDialType == WheelDialType.WheelDial_Dial)
			{
				title = title.Replace("Wheel", "Dial", StringComparison.Ordinal).Replace("wheel", "dial", StringComparison.Ordinal);
			}
		}

		/// <summary>
		/// Gives every wheel on the page the same pointer angle so they stay in step.
		/// </summary>
		public void setAllWheelObjectsToPointerPos360(double pointerPos360)
		{
			foreach (var wheelObject in allWheelObjects())
			{
				wheelObject.pointerPos360 = pointerPos360;
			}
		}

		/// <summary>
		/// Pointer angle of the first wheel in page order, or 0.0 when the page has no wheel.
		/// </summary>
		public double pointerPos360ForFirstWheelObject()
		{
			var firstWheel = allWheelObjects().FirstOrDefault();
			return firstWheel?.pointerPos360 ?? 0.0;
		}

		/// <summary>
		/// First list object, in page order, that allows scrolling; null when none does.
		/// </summary>
		public AGPageObjectList? pageObjectWithScrollingListForPrinting =>
			pageObjects.OfType<AGPageObjectList>().FirstOrDefault(obj => obj.allowScrolling);

		/// <summary>
		/// The margin comes from the shorter side: a 1300×1000 rect with marginWidthRatio 0.02
		/// gives 20, and Inflate with a negative amount pulls each edge in by that, leaving
		/// 1260×960. Objects are drawn in list order, so later ones paint over earlier ones; the
		/// image-backed wheel page adds its image before its wheel for that reason.
		/// </summary>
		public void Draw(DrawingContext context, Rect rect)
		{
			var adjustedRect = rect;
			double marginWidth = Math.Min(rect.Width, rect.Height) * marginWidthRatio;
			adjustedRect.Inflate(-marginWidth, -marginWidth);

			foreach (var pageObject in pageObjects)
			{
				// Each object's margin is reset from the inset rect on every draw, so it follows
				// the current drawing size.
				pageObject.marginWidth = Math.Min(adjustedRect.Width, adjustedRect.Height) * pageObject.marginWidthRatio;
				// Frame ratios map into the inset rect: with the inset rect at (20, 20) sized
				// 1260×960, ratios (0.5, 0, 0.5, 0.5) give a frame at (650, 20) sized 630×480.
				var frameItemRect = new Rect(
					adjustedRect.Left + pageObject.frameRatios.X * adjustedRect.Width,
					adjustedRect.Top + pageObject.frameRatios.Y * adjustedRect.Height,
					pageObject.frameRatios.Width * adjustedRect.Width,
					pageObject.frameRatios.Height * adjustedRect.Height
				);

				pageObject.drawRect(frameItemRect, context, calculatedCharts);

				if (isInEditMode)
				{
					// Handles are drawn around the object's frameDrawn, not around the frame
					// computed here.
					pageObject.drawEditHandles(pageObject.frameDrawn, context, pageObject.isSelectedForEditing);
				}
			}
		}
		#endregion

		#region Private Methods

		/// <summary>
		/// Stores the list as given, points each object back to this page, and sets the page
		/// chartCount to the largest chart index any object uses plus one; objects with indexes {0}
		/// and {1, 0} give 2. Objects with empty index lists do not count, so if every object has
		/// none the result is 0, the same as for an empty list.
		/// </summary>
		private void SetPageObjects(List<AGPageObject> objects)
		{
			_pageObjects = objects;
			int maxChartIndex = 0;
			bool hasPageObjects = false;
			foreach (var pageObject in _pageObjects)
			{
				pageObject.parentPage = this;
				foreach (var chartIndex in pageObject.chartIndexesToUse)
				{
					maxChartIndex = Math.Max(maxChartIndex, chartIndex);
					// Set only once an index is actually seen, so the +1 below is never applied to
					// an empty set.
					hasPageObjects = true;
				}
			}
			_chartCount = hasPageObjects ? maxChartIndex + 1 : 0;
		}

		/// <summary>
		/// Builds the default layout for pageType. Each case sets title, explanation and aspect
		/// ratio bounds, may fix the charts to geocentric coordinates, and adds objects whose
		/// frames are fractions of the page (x, y, width, height in 0 to 1). Objects are collected
		/// locally and assigned once at the end so SetPageObjects runs a single time. Coordinates
		/// are set while no charts are stored, so nothing is recalculated during setup.
		/// </summary>
		private void setup()
		{
			var objects = new List<AGPageObject>();
			switch (pageType)
			{
				case PageType.PageType_WheelUni:
					// The four wheel pages differ only in chart count: one full-page wheel showing
					// 1 to 4 charts.
					BuildSingleWheel("Wheel", "A uniwheel", 1, objects);
					break;
				case PageType.PageType_WheelBi:
					BuildSingleWheel("BiWheel", "A biwheel", 2, objects);
					break;
				case PageType.PageType_WheelTri:
					BuildSingleWheel("TriWheel", "A triwheel", 3, objects);
					break;
				case PageType.PageType_WheelQuad:
					BuildSingleWheel("QuadWheel", "A quadwheel", 4, objects);
					break;
				case PageType.PageType_WheelUniImage:
					title = "UniWheel Art";
					explanation = "A uniwheel with a background image";
					// Image first, wheel second, both full-page: Draw paints in list order, so the
					// wheel lies over the image.
					objects.Add(MakeObject<AGPageObjectImage>(new Rect(0, 0, 1, 1), 1));
					objects.Add(MakeWheel(new Rect(0, 0, 1, 1), 1));
					SetFlexibleAspectRatio();
					break;
				case PageType.PageType_WheelUniDual:
					title = "Dual Wheels";
					explanation = "Two uniwheels";
					// Each wheel is pinned to one chart index, 0 or 1, while the grid and aspect
					// list take two charts; the wheel indexes alone already make the page
					// chartCount at least 2.
					objects.Add(MakeWheel(new Rect(0, 0, 0.5, 0.5), 1, new[] { 0 }));
					objects.Add(MakeWheel(new Rect(0, 0.5, 0.5, 0.5), 1, new[] { 1 }));
					objects.Add(MakeGrid(new Rect(0.5, 0, 0.5, 0.5), 2));
					objects.Add(ConfigureList(new AGPageObjectListAspects(), "Aspects", new Rect(0.5, 0.5, 0.5, 0.5), 2, maxDataItems: 72, blockCount: 3));
					break;
				case PageType.PageType_WheelUniThree:
					title = "Three Wheels";
					explanation = "Three uniwheels";
					// Three overlapping 0.54-wide frames in a triangle: top centred at x 0.23,
					// lower right at (0.46, 0.46), lower left at (0, 0.46); the lower-right wheel
					// uses caption position 1 instead of 0.
					objects.Add(MakeWheel(new Rect(0.23, 0, 0.54, 0.54), 1, new[] { 0 }));
					objects.Add(MakeWheel(new Rect(0.46, 0.46, 0.54, 0.54), 1, new[] { 1 }, chartCaptionPos: 1));
					objects.Add(MakeWheel(new Rect(0, 0.46, 0.54, 0.54), 1, new[] { 2 }));
					break;
				case PageType.PageType_WheelUniFour:
					title = "Four Wheels";
					explanation = "Four uniwheels";
					// Quadrants clockwise from top left show chart indexes 0 to 3.
					objects.Add(MakeWheel(new Rect(0, 0, 0.5, 0.5), 1, new[] { 0 }));
					objects.Add(MakeWheel(new Rect(0.5, 0, 0.5, 0.5), 1, new[] { 1 }));
					objects.Add(MakeWheel(new Rect(0.5, 0.5, 0.5, 0.5), 1, new[] { 2 }));
					objects.Add(MakeWheel(new Rect(0, 0.5, 0.5, 0.5), 1, new[] { 3 }));
					break;
				case PageType.PageType_WheelBiDual:
					title = "Synastry";
					explanation = "Biwheels, grid and interchart aspects for synastry";
					// The first biwheel uses the default chart order; the second is given {1, 0},
					// so it shows the same two charts in reverse order.
					objects.Add(MakeWheel(new Rect(0, 0, 0.5, 0.5), 2));
					objects.Add(MakeWheel(new Rect(0, 0.5, 0.5, 0.5), 2, new[] { 1, 0 }));
					objects.Add(MakeGrid(new Rect(0.5, 0, 0.5, 0.5), 2));
					objects.Add(ConfigureList(new AGPageObjectListAspects(), "Aspects", new Rect(0.5, 0.5, 0.5, 0.5), 2, maxDataItems: 72, blockCount: 3));
					break;
				case PageType.PageType_WheelAndGridUni:
					title = "Wheel & Grid";
					explanation = "A uniwheel and aspect grid";
					// The two frames overlap: the wheel covers x 0.03–1.0, y 0–0.8 and is aligned
					// right, while the half grid covers x 0–0.75, y 0.25–1.0 and is aligned left
					// and bottom, placing them toward opposite corners.
					AGPageObjectWheel pageObjectWheel = MakeWheel(new Rect(0.03, 0, 0.97, 0.8), 1);
					pageObjectWheel.alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionRightOrBottom;
					pageObjectWheel.alignmentPositionVertical = AlignmentPosition.AlignmentPositionCentre;
					objects.Add(pageObjectWheel);
					var gridObject = MakeGrid(new Rect(0, 0.25, 0.75, 0.75), 1, showCaptions: false, halfGrid: true);
					gridObject.alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionLeftOrTop;
					gridObject.alignmentPositionVertical = AlignmentPosition.AlignmentPositionRightOrBottom;
					objects.Add(gridObject);
					break;
				case PageType.PageType_GridUni:
					title = "Grid";
					explanation = "A unigrid";
					objects.Add(MakeGrid(new Rect(0, 0, 1, 1), 1));
					SetFlexibleAspectRatio();
					break;
				case PageType.PageType_GridBi:
					title = "BiGrid";
					explanation = "A bigrid or synastry grid";
					objects.Add(MakeGrid(new Rect(0, 0, 1, 1), 2));
					SetFlexibleAspectRatio();
					break;
				case PageType.PageType_WheelUniSunSignSingle:
					title = "Sun Sign Wheel";
					explanation = "The chart rotated to place 0° of a chosen sign on the ascendant, for making sun sign astrology predictions.";
					var sunSignWheelObject = MakeWheel(new Rect(0, 0, 1, 1), 1);
					// The stored offset is clamped to 0–11, one per sign; a stored 14 becomes 11
					// and −2 becomes 0.
					sunSignWheelObject.sunSignCuspOffsetIndex = Math.Clamp(
						AppDefaults.shared.sunSignSingleWheelOffsetIndex, 0, 11);
					objects.Add(sunSignWheelObject);
					// The selector occupies a small strip at the top right (x 0.74–0.99, y
					// 0.01–0.095) inside the wheel's full-page frame.
					objects.Add(new AGPageObjectSunSignSelector
					{
						chartCount = 1,
						frameRatios = new Rect(0.74, 0.01, 0.25, 0.085),
						lineColor = Color.FromRgb(128, 96, 0)
					});
					// Allow any aspect ratio.
					aspectRatioXOverY = 1.3;
					aspectRatioMin = 0.0;
					aspectRatioMax = 999.0;
					break;
				case PageType.PageType_WheelUniSunSigns:
					title = "Sun Sign Wheels";
					explanation = "The same chart rotated twelve times to have 0° of each sign on ascendant, for making sun sign astrology predictions.";
					// The event caption sits over the top row of wheels, which are built without
					// their own captions.
					objects.Add(MakeCaptionFreeform(new Rect(0.4, 0, 0.2, 0.07), ChartCaptionType.ChartCaption_Event));
					for (int rowIndex = 0; rowIndex < 3; rowIndex++)
					{
						for (int columnIndex = 0; columnIndex < 4; columnIndex++)
						{
							// Three rows by four columns of quarter-width, third-height frames;
							// the offset column + row × 4 numbers them 0–11 left to right, top to
							// bottom, so row 1, column 2 gets 6.
							var wheelObject = MakeWheel(new Rect(columnIndex * 0.25, rowIndex * (1.0 / 3.0), 0.25, 1.0 / 3.0), 1, showCaptions: false, chartCaptionPos: 0);
							wheelObject.sunSignCuspOffsetIndex = columnIndex + (rowIndex * 4);
							objects.Add(wheelObject);
						}
					}
					break;
				case PageType.PageType_WheelUniAzimuth:
					title = "Wheel";
					explanation = "Local Space Wheel (Azimuth)";
					var azimuthWheelObject = MakeWheel(new Rect(0, 0, 1, 1), 1);
					// This wheel names its own wheel definition file and uses azimuth coordinates
					// instead of the defaults.
					azimuthWheelObject.wheelDefinitionFilename = "localspace.wh1.bin";
					azimuthWheelObject.wheelCoordinate = WheelCoordinateType.WheelCoordinate_Azimuth;
					objects.Add(azimuthWheelObject);
					SetFlexibleAspectRatio();
					break;
				case PageType.PageType_PointsList:
					// The configure callback receives the base list type, hence the cast. The
					// numbers are item indexes passed to setColumnsFromArrayOfListItems in display
					// order; the lots and stars cases use the same indexes to address
					// listItemColumnDefinitions.
					BuildCaptionAndList(objects, "Points List", "A table of data for the chart points", new AGPageObjectListPoints(), chartCount: 1, maxDataItems: 24, allowScrolling: true, configure: list =>
					{
						((AGPageObjectListPoints)list).setColumnsFromArrayOfListItems([0, 6, 18, 17, 7, 9, 11, 13, 15]);
					});
					break;
				case PageType.PageType_LunarPhases:
					{
						title = "Syzygys & Eclipses";
						explanation = "A list of nearest full and new moons and eclipses before and after the chart date.";
						aspectRatioXOverY = 1.3;
						// Geocentric coordinates are fixed for the page's single chart; with no
						// charts stored yet, they take effect when charts are assigned later.
						chartCoordinatesToUse = [ChartCoords.coordsGeocentric];
						objects.Add(MakeCaptionBoxed(new Rect(0, 0, 1, 0.12), 1));
						// Two stacked lists of the same type: syzygies with harmonic 2 in y
						// 0.12–0.34, eclipses filling y 0.34–1.0; both ask for two past events.
						var syzygyList = ConfigureList(new AGPageObjectListImminentLunarPhases
						{
							lunPhaseObjectType = LunPhaseObjectType.LunPhaseObject_Phases,
							harmonic = 2,
							preferredPastEventsCount = 2
						}, "Nearest Syzygys", new Rect(0, 0.12, 1, 0.22), 1, 4, 1);
						objects.Add(syzygyList);
						var eclipseList = ConfigureList(new AGPageObjectListImminentLunarPhases
						{
							lunPhaseObjectType = LunPhaseObjectType.LunPhaseObject_Eclipses,
							preferredPastEventsCount = 2
						}, "Nearest Eclipses", new Rect(0, 0.12 + 0.22, 1, 0.66), 1, 4, 1);
						objects.Add(eclipseList);
						break;
					}
				case PageType.PageType_LunarPhasesProgressed:
					{
						title = "Prog Lunar Phases";
						explanation = "Lifetime progressed lunar phases.";
						aspectRatioXOverY = 1.3;
						aspectRatioMin = 0.0;
						chartCoordinatesToUse = [ChartCoords.coordsGeocentric];
						objects.Add(MakeCaptionBoxed(new Rect(0, 0, 1, 0.12), 1));
						// Caption in y 0–0.12 and a scrolling list of up to 24 rows below;
						// aspectRatioMin 0 lets the page be any amount taller than wide while
						// aspectRatioMax stays 1.3.
						var progList = ConfigureList(new AGPageObjectListProgressedLunarPhases
						{
							preferredPastEventsCount = 1
						}, "Progressed Lunar Phases", new Rect(0, 0.12, 1, 0.88), 1, 24, 1, allowScrolling: true);
						objects.Add(progList);
						break;
					}
				case PageType.PageType_LifetimeArcs:
					{
						title = "Life Time Arcs";
						explanation = "A table of Life Time Arcs using A.T.Mann's technique";
						aspectRatioXOverY = 1.3;
						aspectRatioMin = 0.0;
						aspectRatioMax = 1.30;
						objects.Add(MakeCaptionBoxed(new Rect(0, 0, 1, 0.12), 1));
						var ltaList = ConfigureList(new AGPageObjectListLifetimeArcs(), "Life Time Arcs", new Rect(0, 0.12, 1, 0.88), 1, 24, 1, allowScrolling: true);
						objects.Add(ltaList);
						break;
					}
				case PageType.PageType_Basics:
					{
						title = "Wheel+Basics";
						explanation = "A uniwheel with summary of modes, elements, polarities, nearest aspects and chart point data.";
						aspectRatioXOverY = 1.3;
						aspectRatioMin = 0.5;
						aspectRatioMax = aspectRatioXOverY;
						const double wheelWidth = 0.6;
						// Wheel height as a page fraction: 0.6 / 1.3 × 1.2 × 0.7 / 0.6, where the
						// width cancels, leaving 0.84 / 1.3 ≈ 0.646; the nearest-aspects list then
						// fills y 0.646–1.0 below the wheel.
						double wheelHeight = wheelWidth / aspectRatioXOverY * 1.2 * 0.7 / wheelWidth;
						var basicsWheel = MakeWheel(new Rect(0, 0, wheelWidth, wheelHeight), 1);
						basicsWheel.alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionRightOrBottom;
						basicsWheel.alignmentPositionVertical = AlignmentPosition.AlignmentPositionCentre;
						basicsWheel.showChartCaptions = true;
						objects.Add(basicsWheel);
						// Right-hand block from x 0.6: the points list fills y 0.28–1.0; above it,
						// elements (y 0–0.17) and polarities (0.17–0.28) at x 0.6–0.8, and sign
						// and house modes (0–0.14, 0.14–0.28) at x 0.8–1.0.
						var pointsList = ConfigureList(new AGPageObjectListPoints(), "", new Rect(wheelWidth, 0.28, 0.40, 0.72), 1, 22, 1, true);
						pointsList.alignmentPositionVertical = AlignmentPosition.AlignmentPositionRightOrBottom;
						pointsList.setColumnsFromArrayOfListItems([0, 6, 18, 11, 21]);
						objects.Add(pointsList);
						objects.Add(ConfigureList(new AGPageObjectListBalances { listBalanceType = ListBalanceType.ListBalanceType_SignElements }, "Elements", new Rect(wheelWidth, 0, 0.20, 0.17), 1, 4, 1));
						var polaritiesList = ConfigureList(new AGPageObjectListBalances { listBalanceType = ListBalanceType.ListBalanceType_SignPolarities }, "Polarities", new Rect(wheelWidth, 0.17, 0.20, 0.11), 1, 2, 1);
						polaritiesList.alignmentPositionVertical = AlignmentPosition.AlignmentPositionRightOrBottom;
						objects.Add(polaritiesList);
						objects.Add(ConfigureList(new AGPageObjectListBalances { listBalanceType = ListBalanceType.ListBalanceType_SignModes }, "Sign Modes", new Rect(0.8, 0, 0.2, 0.14), 1, 3, 1));
						var houseModesList = ConfigureList(new AGPageObjectListBalances { listBalanceType = ListBalanceType.ListBalanceType_HouseModes }, "House Modes", new Rect(0.8, 0.14, 0.2, 0.14), 1, 3, 1);
						houseModesList.alignmentPositionVertical = AlignmentPosition.AlignmentPositionRightOrBottom;
						objects.Add(houseModesList);
						var aspectsList = ConfigureList(new AGPageObjectListAspects(), "Nearest Aspects", new Rect(0, wheelHeight, wheelWidth, 1 - wheelHeight), 1, 20, 2);
						aspectsList.alignmentPositionVertical = AlignmentPosition.AlignmentPositionRightOrBottom;
						objects.Add(aspectsList);
						break;
					}
				case PageType.PageType_Beginner:
					{
						title = "Beginner/Client";
						explanation = "A uniwheel with additional helpful basic information for those less knowledgeable about astrology.";
						aspectRatioXOverY = 1.3;
						// The wheel takes 0.68 × 0.84 with the signs list in the 0.16 footer below
						// it. The remaining 0.32 on the right is split into two 0.16 columns for
						// the four balance tables (y 0–0.25), then aspect types (y 0.25–0.51) and
						// chart points (y 0.51–1.0) span the full 0.32.
						const double wheelWidth = 0.68;
						const double wheelHeight = 0.84;
						const double footerHeight = 0.16;
						var beginnerWheel = MakeWheel(new Rect(0, 0, wheelWidth, wheelHeight), 1);
						beginnerWheel.radiusRatio = 0.95;
						beginnerWheel.alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionRightOrBottom;
						beginnerWheel.alignmentPositionVertical = AlignmentPosition.AlignmentPositionCentre;
						beginnerWheel.showChartCaptions = true;
						objects.Add(beginnerWheel);
						var signsList = ConfigureList(new AGPageObjectListSigns(), "Signs", new Rect(0, wheelHeight, wheelWidth, footerHeight), 1, 12, 4);
						signsList.fontSizeMaximum = 12.0;
						signsList.alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionCentre;
						signsList.alignmentPositionVertical = AlignmentPosition.AlignmentPositionRightOrBottom;
						objects.Add(signsList);
						const double rightWidth = 1.0 - wheelWidth;
						const double halfRight = rightWidth / 2.0;
						objects.Add(BeginnerBalance(ListBalanceType.ListBalanceType_SignElements, "Elements", new Rect(wheelWidth, 0, halfRight, 0.15), 12));
						objects.Add(BeginnerBalance(ListBalanceType.ListBalanceType_SignPolarities, "Polarities", new Rect(wheelWidth, 0.15, halfRight, 0.10), 12, AlignmentPosition.AlignmentPositionRightOrBottom));
						objects.Add(BeginnerBalance(ListBalanceType.ListBalanceType_SignModes, "Sign Modes", new Rect(wheelWidth + halfRight, 0.000, halfRight, 0.125), 12));
						objects.Add(BeginnerBalance(ListBalanceType.ListBalanceType_HouseModes, "House Modes", new Rect(wheelWidth + halfRight, 0.125, halfRight, 0.125), 12, AlignmentPosition.AlignmentPositionRightOrBottom));
						var aspectTypesList = ConfigureList(new AGPageObjectListAspectTypes { includeColumnHeaders = false }, "Aspect Types", new Rect(wheelWidth, 0.25, rightWidth, 0.26), 1, 10, 1);
						aspectTypesList.fontSizeMaximum = 12.0;
						aspectTypesList.alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionCentre;
						aspectTypesList.alignmentPositionVertical = AlignmentPosition.AlignmentPositionLeftOrTop;
						objects.Add(aspectTypesList);
						var chartPointsList = ConfigureList(new AGPageObjectListPoints(), "Chart Points", new Rect(wheelWidth, 0.51, rightWidth, 0.49), 1, 16, 1, true);
						chartPointsList.fontSizeMaximum = 12.0;
						chartPointsList.alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionCentre;
						chartPointsList.alignmentPositionVertical = AlignmentPosition.AlignmentPositionLeftOrTop;
						chartPointsList.setColumnsFromArrayOfListItems([0, 3, 20, 21]);
						objects.Add(chartPointsList);
						break;
					}
				case PageType.PageType_AspectPatterns:
					{
						title = "Aspect Patterns";
						explanation = "A list of aspect patterns found in a chart with a wheel displaying the currently selected pattern.";
						aspectRatioXOverY = 1.3;
						aspectRatioMin = 0.5;
						aspectRatioMax = aspectRatioXOverY;
						const double wheelHeight = 0.7;
						const double listHeight = 1.0 - wheelHeight;
						var patternsWheel = MakeWheel(new Rect(0, 0, 1, wheelHeight), 1);
						patternsWheel.alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionCentre;
						patternsWheel.alignmentPositionVertical = AlignmentPosition.AlignmentPositionCentre;
						patternsWheel.showChartCaptions = true;
						objects.Add(patternsWheel);
						// The list is given the wheel object built just above, tying the pattern
						// list to that wheel; the wheel takes the top 0.7 and the list the bottom
						// 0.3.
						var patternsList = ConfigureList(new AGPageObjectListAspectPatterns { wheelDisplayingSelectedPattern = patternsWheel }, "", new Rect(0, wheelHeight, 1, listHeight), 1, 10, 1, true);
						patternsList.alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionCentre;
						patternsList.alignmentPositionVertical = AlignmentPosition.AlignmentPositionCentre;
						objects.Add(patternsList);
						break;
					}
				case PageType.PageType_NodeApsideList:
					// configure runs after ConfigureList, so turning autoExpandHeightToDataLines
					// off here overrides the true value set there.
					BuildCaptionAndList(objects, "Nodes/Apsides List", "A table of nodal and apsidal data for the chart points", new AGPageObjectListPointsNodesApsides(), chartCount: 1, maxDataItems: 50, configure: list =>
					{
						list.autoExpandHeightToDataLines = false;
						list.setColumnsFromArrayOfListItems([0, 5, 22, 23, 32, 33, 24, 25]);
					});
					break;
				case PageType.PageType_NodeApsideAspects:
					// BuildCaptionAndList passes an empty header, which keeps whatever header the
					// list already had, so the header text is set explicitly here.
					BuildCaptionAndList(objects, "Node/Apside Aspects", "A list of nodes & apsides which are in close aspect to chart points", new AGPageObjectListNodeApsideAspects(), chartCount: 1, maxDataItems: 46, blockCount: 2, configure: list =>
					{
						list.header.text = "Nodes & Apsides - Nearest Aspects";
					});
					break;
				case PageType.PageType_AsteroidsList:
					BuildCaptionAndList(objects, "Asteroids List", "A table of data for some asteroids & extra bodies", new AGPageObjectListAsteroids(), chartCount: 1, maxDataItems: 24, allowScrolling: true, configure: list =>
					{
						// Sorted by column 1, with a downward indicator only when that column
						// exists; the header text is regenerated after the columns and sort are
						// set.
						var sortedAsteroidList = (AGPageObjectListAsteroids)list;
						sortedAsteroidList.setColumnsFromArrayOfListItems([1, 3, 34, 6, 18, 17, 7, 9, 11]);
						sortedAsteroidList.sortedByColumnIndex = 1;
						if (sortedAsteroidList.columns.Count > 1)
						{
							sortedAsteroidList.columns[1].sortIndicatorType = ColumnSortIndicatorType.ColumnSortIndicator_Downwards;
						}
						sortedAsteroidList.setHeaderText();
					});
					break;
				case PageType.PageType_PartsList:
					BuildCaptionAndList(objects, "Arabic Lots List", "A table of data for selected Arabic Lots/Parts", new AGPageObjectListParts(), chartCount: 1, maxDataItems: 24, allowScrolling: true, configure: list =>
					{
						var sortedPartsList = (AGPageObjectListParts)list;
						// Relative widths are changed on definitions 3, 6 and 36 before those same
						// three are chosen as columns, in that order; sorting is by the first
						// column.
						sortedPartsList.listItemColumnDefinitions[3].relativeWidth = 12;
						sortedPartsList.listItemColumnDefinitions[6].relativeWidth = 6;
						sortedPartsList.listItemColumnDefinitions[36].relativeWidth = 3;
						sortedPartsList.setColumnsFromArrayOfListItems([3, 6, 36]);
						sortedPartsList.sortedByColumnIndex = 0;
					});
					break;
				case PageType.PageType_StarsList:
					BuildCaptionAndList(objects, "Stars List", "A table of data for a selected list of stars", new AGPageObjectListStars(), chartCount: 1, maxDataItems: 24, allowScrolling: true, configure: list =>
					{
						var sortedStarsList = (AGPageObjectListStars)list;
						// Widths on definitions 3 and 16 are changed before the columns are
						// chosen, and the header is regenerated afterwards.
						sortedStarsList.listItemColumnDefinitions[3].relativeWidth = 9;
						sortedStarsList.listItemColumnDefinitions[16].relativeWidth = 4.5;
						sortedStarsList.setColumnsFromArrayOfListItems([3, 35, 6, 8, 10, 12, 14, 16]);
						sortedStarsList.setHeaderText();
					});
					break;
				case PageType.PageType_HouseAspects:
					title = "House Cusps";
					explanation = "House Cusp longitudes and list of their nearest aspects to chart points";
					aspectRatioXOverY = 1.3;
					chartCoordinatesToUse = [ChartCoords.coordsGeocentric];
					objects.Add(MakeCaptionBoxed(new Rect(0, 0, 1, 0.12), 1));
					// House list in y 0.12–0.275 (1.55/10 tall) with twelve items over four
					// blocks, then the cusp-aspects list fills y 0.275–1.0 (starting at 2.75/10).
					var houseList = ConfigureList(new AGPageObjectListHouses(), "", new Rect(0, 0.12, 1, 1.55 / 10.0), 1, 12, 4);
					houseList.setColumnsFromArrayOfListItems([0, 2]);
					objects.Add(houseList);
					var houseAspectsList = ConfigureList(new AGPageObjectListHouseAspects(), "Nearest Aspects - Cusps",
						new Rect(0, 2.75 / 10.0, 1, 7.25 / 10.0), 1, 36, 2, false);
					objects.Add(houseAspectsList);
					break;
				case PageType.PageType_EssentialDignities:
					{
						title = "Essential Dignities";
						explanation = "An essential dignities table as well as planetary hour and day";
						aspectRatioXOverY = 1.3;
						aspectRatioMin = 0.0;
						aspectRatioMax = 1.30;
						chartCoordinatesToUse = [ChartCoords.coordsGeocentric];
						objects.Add(MakeCaptionBoxed(new Rect(0, 0, 1, 0.12), 1));
						// A one-line hour and day strip in y 0.12–0.22, then the dignities list in
						// y 0.22–1.0 (2.2/10 + 7.8/10 = 1.0), with maxDataItems 0 and scrolling
						// allowed.
						var hourDayList = ConfigureList(new AGPageObjectListPlanetaryHourDaySingleLine(), "", new Rect(0, 0.12, 1, 0.10), 1, 1, 1);
						hourDayList.alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionCentre;
						hourDayList.alignmentPositionVertical = AlignmentPosition.AlignmentPositionCentre;
						objects.Add(hourDayList);
						var dignitiesList = ConfigureList(new AGPageObjectListDignities(), "", new Rect(0, 2.2 / 10.0, 1, 7.8 / 10.0), 1, 0, 1, true);
						dignitiesList.alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionCentre;
						dignitiesList.alignmentPositionVertical = AlignmentPosition.AlignmentPositionLeftOrTop;
						objects.Add(dignitiesList);
						break;
					}
				case PageType.PageType_HouseDignities:
					{
						title = "House Dignities";
						explanation = "A table of house cusps and their dispositors and almutens";
						aspectRatioXOverY = 1.3;
						chartCoordinatesToUse = [ChartCoords.coordsGeocentric];
						objects.Add(MakeCaptionBoxed(new Rect(0, 0, 1, 0.12), 1));
						var houseDignityList = ConfigureList(new AGPageObjectListHouses(), "", new Rect(0, 0.12, 1, 0.88), 1, 12, 2);
						houseDignityList.setColumnsFromArrayOfListItems([0, 1, 3, 4, 5, 6]);
						houseDignityList.alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionCentre;
						houseDignityList.alignmentPositionVertical = AlignmentPosition.AlignmentPositionLeftOrTop;
						objects.Add(houseDignityList);
						break;
					}
				case PageType.PageType_PlanetarySect:
					{
						title = "Planetary Sect";
						explanation = "A table showing an analysis of planetary sect and associated conditions";
						aspectRatioXOverY = 1.3;
						chartCoordinatesToUse = [ChartCoords.coordsGeocentric];
						objects.Add(MakeCaptionBoxed(new Rect(0, 0, 1, 0.12), 1));
						var sectList = ConfigureList(new AGPageObjectListPlanetarySect(), "", new Rect(0, 0.12, 1, 0.88), 1, 7, 1);
						sectList.alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionCentre;
						sectList.alignmentPositionVertical = AlignmentPosition.AlignmentPositionLeftOrTop;
						objects.Add(sectList);
						break;
					}
				case PageType.PageType_Almutens:
					{
						title = "Almutens";
						explanation = "Tables showing selected chart almutens, with scores per planet";
						aspectRatioXOverY = 1.3;
						chartCoordinatesToUse = [ChartCoords.coordsGeocentric];
						objects.Add(MakeCaptionBoxed(new Rect(0, 0, 1, 0.12), 1));
						// Fourteen boxes in two columns of seven, numbered down each column:
						// column 0 holds indexes 0–6 at x 0.2–0.5, column 1 holds 7–13 at x
						// 0.5–0.8. Row tops step by 0.12 from 0.132, so row 6 runs from 0.852 to
						// 0.972.
						int almutenIndex = 0;
						for (int column = 0; column < 2; column++)
						{
							for (int row = 0; row < 7; row++)
							{
								double rowTop = 0.132 + 0.12 * row;
								double columnX = column == 0 ? 0.200 : 0.500;
								var almutenObj = ConfigureList(new AGPageObjectAlmutenFull
								{
									almutensListType = AlmutensListType.AlmutensListAG_A,
									almutenIndex = almutenIndex
								}, "", new Rect(columnX, rowTop, 0.300, 0.12), 1, 2, 1);
								almutenObj.alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionCentre;
								almutenObj.alignmentPositionVertical = AlignmentPosition.AlignmentPositionLeftOrTop;
								objects.Add(almutenObj);
								almutenIndex++;
							}
						}
						break;
					}
				case PageType.PageType_DignitiesHorary:
					{
						title = "Dignities/Horary";
						explanation = "A uniwheel with various other listings and tabulations often used by horary astrologers.";
						aspectRatioXOverY = 1.3;
						chartCoordinatesToUse = [ChartCoords.coordsGeocentric];
						// rightWidth (0.55) is the width of the left column holding the day strip,
						// the 0.54-wide wheel, imminent aspects and the strip; leftWidth (0.45) is
						// the width of the column starting at x 0.55 with the points and dignities
						// lists.
						const double rightWidth = 0.55;
						const double leftWidth = 1.0 - rightWidth;
						const double wheelHeight = 0.55 + 0.20;
						var wheel = new AGPageObjectWheel
						{
							chartCount = 1,
							frameRatios = new Rect(0, 0, 0.54, wheelHeight),
							alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionRightOrBottom,
							alignmentPositionVertical = AlignmentPosition.AlignmentPositionRightOrBottom,
							showChartCaptions = true
						};
						objects.Add(wheel);
						// These objects are set up inline rather than through ConfigureList, so
						// only the listed properties are set; no header text or minimum font size
						// is assigned.
						var dignitiesList = new AGPageObjectListDignities
						{
							chartCount = 1,
							maxDataItems = 16,
							autoExpandHeightToDataLines = true,
							allowScrolling = true,
							fontSizeMaximum = 14,
							borderType = BorderType.BorderType_DoubleLine,
							blockCount = 1,
							lineColor = GoldLineColor,
							frameRatios = new Rect(rightWidth, 0.5, leftWidth, 0.5),
							alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionRightOrBottom,
							alignmentPositionVertical = AlignmentPosition.AlignmentPositionLeftOrTop,
							marginWidthRatio = 0.005
						};
						objects.Add(dignitiesList);
						var pointsList = new AGPageObjectListPoints
						{
							chartCount = 1,
							maxDataItems = 16,
							allowScrolling = true,
							fontSizeMaximum = 14,
							autoShrinkHeightToDataLines = true,
							borderType = BorderType.BorderType_DoubleLine,
							blockCount = 1,
							lineColor = GoldLineColor,
							frameRatios = new Rect(rightWidth, 0, leftWidth, 0.5),
							alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionRightOrBottom,
							alignmentPositionVertical = AlignmentPosition.AlignmentPositionRightOrBottom,
							marginWidthRatio = 0.005
						};
						pointsList.setColumnsFromArrayOfListItems([0, 5, 19, 17, 11]);
						objects.Add(pointsList);
						// Day strip at the top of the left column, y 0–0.08, over the top of the
						// wheel frame, which also starts at y 0.
						const double dayTop = 0.0;
						const double dayHeight = 0.08;
						var dayList = new AGPageObjectListPlanetaryHourDay
						{
							chartCount = 1,
							maxDataItems = 1,
							fontSizeMaximum = 14,
							autoShrinkHeightToDataLines = true,
							borderType = BorderType.BorderType_DoubleLine,
							blockCount = 1,
							lineColor = GoldLineColor,
							frameRatios = new Rect(0, dayTop, rightWidth, dayHeight),
							alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionRightOrBottom,
							alignmentPositionVertical = AlignmentPosition.AlignmentPositionLeftOrTop,
							marginWidthRatio = 0.005
						};
						objects.Add(dayList);
						// Below the wheel (y 0.75) the remaining 0.25 is split 56 to 44: imminent
						// aspects in y 0.75–0.89, the strip in y 0.89–1.0.
						const double imminentTop = wheelHeight;
						const double imminentHeight = (1.0 - wheelHeight) * 0.56;
						const double imminentWidth = rightWidth;
						var imminentList = new AGPageObjectListImminentAspects
						{
							chartCount = 1,
							maxDataItems = 6,
							preferredPastEventsCount = 1,
							fontSizeMaximum = 14,
							autoShrinkHeightToDataLines = true,
							borderType = BorderType.BorderType_DoubleLine,
							blockCount = 2,
							lineColor = GoldLineColor,
							frameRatios = new Rect(0, imminentTop, imminentWidth, imminentHeight),
							alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionCentre,
							alignmentPositionVertical = AlignmentPosition.AlignmentPositionLeftOrTop,
							marginWidthRatio = 0.005
						};
						objects.Add(imminentList);
						const double modulusTop = wheelHeight + (1.0 - wheelHeight) * 0.56;
						const double modulusHeight = (1.0 - wheelHeight) * 0.44;
						const double modulusWidth = imminentWidth;
						// Horizontal strip with modulus 30 at the foot of the left column.
						var signStrip = new AGPageObjectModulusStrip
						{
							chartCount = 1,
							orientation = ObjectOrientationType.ObjectOrientation_Horizontal,
							stripModulus = 30f,
							lineColor = GoldLineColor,
							alignmentPositionVertical = AlignmentPosition.AlignmentPositionRightOrBottom,
							alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionCentre,
							frameRatios = new Rect(0, modulusTop, modulusWidth, modulusHeight),
							marginWidthRatio = 0.005
						};
						objects.Add(signStrip);
						break;
					}
				case PageType.PageType_DignitiesSects:
					{
						title = "Dignities/Sects";
						explanation = "A uniwheel with various other listings and tabulations often used by traditional astrologers.";
						aspectRatioXOverY = 1.3;
						chartCoordinatesToUse = [ChartCoords.coordsGeocentric];
						// Same column split as the horary page: left column x 0–0.55, right column
						// x 0.55–1.0, wheel 0.54 × 0.75.
						const double rightWidth = 0.55;
						const double leftWidth = 1.0 - rightWidth;
						const double wheelHeight = 0.55 + 0.20;
						var wheel = new AGPageObjectWheel
						{
							chartCount = 1,
							frameRatios = new Rect(0, 0, 0.54, wheelHeight),
							alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionRightOrBottom,
							alignmentPositionVertical = AlignmentPosition.AlignmentPositionRightOrBottom,
							showChartCaptions = true
						};
						objects.Add(wheel);
						// Right column: the sect list frame covers y 0–0.5 and the dignities frame
						// y 0.28–0.78, so the two frames overlap by 0.22; both are set to shrink
						// to their data lines.
						var dignitiesList = new AGPageObjectListDignities
						{
							chartCount = 1,
							maxDataItems = 16,
							fontSizeMaximum = 14,
							allowScrolling = true,
							autoShrinkHeightToDataLines = true,
							borderType = BorderType.BorderType_DoubleLine,
							blockCount = 1,
							lineColor = GoldLineColor,
							frameRatios = new Rect(rightWidth, 0.28, leftWidth, 0.5),
							alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionRightOrBottom,
							alignmentPositionVertical = AlignmentPosition.AlignmentPositionLeftOrTop,
							marginWidthRatio = 0.005
						};
						objects.Add(dignitiesList);
						var sectList = new AGPageObjectListPlanetarySect
						{
							chartCount = 1,
							maxDataItems = 7,
							fontSizeMaximum = 14,
							autoShrinkHeightToDataLines = true,
							borderType = BorderType.BorderType_DoubleLine,
							blockCount = 1,
							lineColor = GoldLineColor,
							frameRatios = new Rect(rightWidth, 0, leftWidth, 0.5),
							alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionRightOrBottom,
							alignmentPositionVertical = AlignmentPosition.AlignmentPositionLeftOrTop,
							marginWidthRatio = 0.005
						};
						objects.Add(sectList);
						const double dayTop = 0.0;
						const double dayHeight = 0.08;
						var dayList = new AGPageObjectListPlanetaryHourDay
						{
							chartCount = 1,
							maxDataItems = 1,
							fontSizeMaximum = 14,
							autoShrinkHeightToDataLines = true,
							borderType = BorderType.BorderType_DoubleLine,
							blockCount = 1,
							lineColor = GoldLineColor,
							frameRatios = new Rect(0, dayTop, rightWidth, dayHeight),
							alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionRightOrBottom,
							alignmentPositionVertical = AlignmentPosition.AlignmentPositionLeftOrTop,
							marginWidthRatio = 0.005
						};
						objects.Add(dayList);
						// The almuten summary frame ends at y 0.78 and is 0.055 tall (0.725–0.78),
						// aligned to its bottom edge.
						const double almutenTop = 0.78;
						const double almutenHeight = 0.055;
						var almutensList = new AGPageObjectAlmutenBrief
						{
							chartCount = 1,
							almutensListType = AlmutensListType.AlmutensListAG_A,
							almutenIndex = 0,
							fontSizeMaximum = 13,
							autoShrinkHeightToDataLines = true,
							borderType = BorderType.BorderType_DoubleLine,
							blockCount = 1,
							lineColor = GoldLineColor,
							alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionRightOrBottom,
							alignmentPositionVertical = AlignmentPosition.AlignmentPositionRightOrBottom,
							marginWidthRatio = 0.005,
							frameRatios = new Rect(0, almutenTop - almutenHeight, rightWidth, almutenHeight)
						};
						objects.Add(almutensList);
						const double aspectsTop = 0.775;
						const double aspectsHeight = 1.0 - aspectsTop;
						// Nearest aspects span the full width from y 0.775 to 1.0 in four blocks,
						// overlapping the almuten frame that ends at 0.78. header = { text = ... }
						// is a nested initializer: it sets text on the header object the list
						// already holds instead of replacing it.
						var aspectsList = new AGPageObjectListAspects
						{
							header = { text = "Nearest Aspects" },
							chartCount = 1,
							maxDataItems = 20,
							blockCount = 4,
							fontSizeMaximum = 14,
							lineColor = GoldLineColor,
							alignmentPositionVertical = AlignmentPosition.AlignmentPositionRightOrBottom,
							alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionRightOrBottom,
							frameRatios = new Rect(0, aspectsTop, 1, aspectsHeight),
							marginWidthRatio = 0.005
						};
						objects.Add(aspectsList);
						break;
					}
				case PageType.PageType_MidpointTrees:
					// Up to 300 tree rows laid out in six blocks, with scrolling allowed.
					BuildCaptionAndList(objects, "Midpoint Trees", "A table of midpoint trees for the chart's points", new AGPageObjectListMidpointTrees(), chartCount: 1, maxDataItems: 300, allowScrolling: true, blockCount: 6);
					break;
				case PageType.PageType_MidpointsList:
					BuildCaptionAndList(objects, "Midpoints List", "A table of midpoints data", new AGPageObjectListMidpoints(), chartCount: 1, maxDataItems: 24, allowScrolling: true);
					break;
				case PageType.PageType_Firdaria:
					{
						title = "Firdaria";
						explanation = "A Firdaria table showing astrological periods from birth to age 100";
						aspectRatioXOverY = 1.3;
						chartCoordinatesToUse = [ChartCoords.coordsGeocentric];
						// Caption and list are built inline; the caption matches what
						// MakeCaptionBoxed gives, while the list, unlike ConfigureList's, sets no
						// header, minimum font, auto expand or scrolling flag.
						var caption = new AGPageObjectChartCaptionBoxed
						{
							chartCount = 1,
							chartCaptionType = ChartCaptionType.ChartCaption_Full,
							frameRatios = new Rect(0, 0, 1, 0.12),
							fontSizeMaximum = 14,
							alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionCentre,
							alignmentPositionVertical = AlignmentPosition.AlignmentPositionCentre,
							marginWidthRatio = 0.005,
							lineColor = GoldLineColor
						};
						objects.Add(caption);
						// The periods type is read from the app-wide default, cast from its stored
						// value, once when the page is built.
						var periodsList = new AGPageObjectListPeriods
						{
							periodsType = (PeriodsType)AppDefaults.shared.firdariaType,
							chartCount = 1,
							maxDataItems = 69,
							fontSizeMaximum = 14,
							autoShrinkHeightToDataLines = true,
							borderType = BorderType.BorderType_DoubleLine,
							blockCount = 3,
							lineColor = GoldLineColor,
							frameRatios = new Rect(0, 0.12, 1, 0.88),
							alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionCentre,
							alignmentPositionVertical = AlignmentPosition.AlignmentPositionLeftOrTop,
							marginWidthRatio = 0.005
						};
						objects.Add(periodsList);
						break;
					}
				case PageType.PageType_ProfectionsAnnual:
					{
						title = "Profections";
						explanation = "A table showing annual and monthly profection periods from birth onwards";
						aspectRatioXOverY = 1.3;
						chartCoordinatesToUse = [ChartCoords.coordsGeocentric];
						var caption = new AGPageObjectChartCaptionBoxed
						{
							chartCount = 1,
							chartCaptionType = ChartCaptionType.ChartCaption_Full,
							frameRatios = new Rect(0, 0, 1, 0.12),
							fontSizeMaximum = 14,
							alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionCentre,
							alignmentPositionVertical = AlignmentPosition.AlignmentPositionCentre,
							marginWidthRatio = 0.005,
							lineColor = GoldLineColor
						};
						objects.Add(caption);
						var profList = new AGPageObjectListProfectionsAnnual
						{
							chartCount = 1,
							maxDataItems = 31,
							fontSizeMaximum = 14,
							autoShrinkHeightToDataLines = true,
							borderType = BorderType.BorderType_DoubleLine,
							blockCount = 1,
							lineColor = GoldLineColor,
							frameRatios = new Rect(0, 0.12, 1, 0.88),
							alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionCentre,
							alignmentPositionVertical = AlignmentPosition.AlignmentPositionLeftOrTop,
							marginWidthRatio = 0.005
						};
						objects.Add(profList);
						break;
					}
				case PageType.PageType_ZodiacalReleasings:
					{
						title = "Zodiacal Releasings";
						explanation = "A table showing zodiacal releasing periods from birth onwards";
						aspectRatioXOverY = 1.3;
						chartCoordinatesToUse = [ChartCoords.coordsGeocentric];
						var caption = new AGPageObjectChartCaptionBoxed
						{
							chartCount = 1,
							chartCaptionType = ChartCaptionType.ChartCaption_Full,
							frameRatios = new Rect(0, 0, 1, 0.12),
							fontSizeMaximum = 14,
							alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionCentre,
							alignmentPositionVertical = AlignmentPosition.AlignmentPositionCentre,
							marginWidthRatio = 0.005,
							lineColor = GoldLineColor
						};
						objects.Add(caption);
						// Releasing is fixed to the Lot of Spirit here; no app default is
						// consulted.
						var zrList = new AGPageObjectListZodiacalReleasings
						{
							releasingType = ZodiacalReleasingType.ZodiacalReleasing_LotOfSpirit,
							chartCount = 1,
							maxDataItems = 30,
							fontSizeMaximum = 14,
							autoShrinkHeightToDataLines = true,
							borderType = BorderType.BorderType_DoubleLine,
							blockCount = 1,
							lineColor = GoldLineColor,
							frameRatios = new Rect(0, 0.12, 1, 0.88),
							alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionCentre,
							alignmentPositionVertical = AlignmentPosition.AlignmentPositionLeftOrTop,
							marginWidthRatio = 0.005
						};
						objects.Add(zrList);
						break;
					}
				case PageType.PageType_LunarMansions:
					{
						title = "Lunar Mansions";
						explanation = "A table showing Arabic lunar mansion details for each point in the chart";
						aspectRatioXOverY = 1.3;
						aspectRatioMin = 0.0;
						aspectRatioMax = 1.30;
						chartCoordinatesToUse = [ChartCoords.coordsGeocentric];
						var caption = new AGPageObjectChartCaptionBoxed
						{
							chartCount = 1,
							chartCaptionType = ChartCaptionType.ChartCaption_Full,
							frameRatios = new Rect(0, 0, 1, 0.12),
							fontSizeMaximum = 14,
							alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionCentre,
							alignmentPositionVertical = AlignmentPosition.AlignmentPositionCentre,
							marginWidthRatio = 0.005,
							lineColor = GoldLineColor
						};
						objects.Add(caption);
						// maxDataItems 0 with scrolling and both auto-height flags on, fonts
						// between 12 and 14.
						var lmList = new AGPageObjectListLunarMansions
						{
							chartCount = 1,
							maxDataItems = 0,
							allowScrolling = true,
							fontSizeMaximum = 14,
							fontSizeMinimum = 12,
							autoShrinkHeightToDataLines = true,
							autoExpandHeightToDataLines = true,
							borderType = BorderType.BorderType_DoubleLine,
							blockCount = 1,
							lineColor = GoldLineColor,
							frameRatios = new Rect(0, 0.12, 1, 0.88),
							alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionCentre,
							alignmentPositionVertical = AlignmentPosition.AlignmentPositionLeftOrTop,
							marginWidthRatio = 0.005
						};
						objects.Add(lmList);
						break;
					}
				case PageType.PageType_StarParans:
					// Coordinates are fixed first, then the caption and list come from
					// DefaultListDefinitions.
					chartCoordinatesToUse = [ChartCoords.coordsGeocentric];
					BuildDefaultPage(objects);
					break;
				default:
					// Any type without its own case uses its table entry, or an untitled generic
					// list when it has none.
					BuildDefaultPage(objects);
					break;
			}
			// A single assignment through the property: SetPageObjects reparents the objects and
			// sets chartCount.
			pageObjects = objects;
		}

		/// <summary>
		/// Title, explanation, one full-page wheel showing count charts, and an open aspect ratio
		/// range.
		/// </summary>
		private void BuildSingleWheel(string pageTitle, string pageExplanation, int count, List<AGPageObject> objects)
		{
			title = pageTitle;
			explanation = pageExplanation;
			objects.Add(MakeWheel(new Rect(0, 0, 1, 1), count));
			SetFlexibleAspectRatio();
		}

		/// <summary>
		/// Looks up pageType in DefaultListDefinitions, falling back to an untitled 24-item
		/// AGPageObjectList, creates the list with Activator.CreateInstance through its public
		/// parameterless constructor, and builds a caption-plus-list page from the entry's
		/// settings.
		/// </summary>
		private void BuildDefaultPage(List<AGPageObject> objects)
		{
			var definition = DefaultListDefinitions.TryGetValue(pageType, out var def)
				? def
				: new PageDefinition("Untitled", "", typeof(AGPageObjectList), 1, 24, false, 1);
			var list = (AGPageObjectList)Activator.CreateInstance(definition.ListType);
			BuildCaptionAndList(objects, definition.Title, definition.Explanation, list,
				chartCount: definition.ChartCount, maxDataItems: definition.MaxDataItems,
				allowScrolling: definition.AllowScrolling, blockCount: definition.BlockCount);
		}

		/// <summary>
		/// Standard caption-over-list layout: boxed caption in y 0–0.12, list in y 0.12–1.0, both
		/// for chartCount charts. aspectRatioMin 0 allows any height while aspectRatioMax keeps its
		/// current value. configure runs last, so it can override anything ConfigureList set.
		/// </summary>
		private void BuildCaptionAndList(
			List<AGPageObject> objects,
			string pageTitle,
			string pageExplanation,
			AGPageObjectList list,
			int chartCount = 1,
			int maxDataItems = 24,
			bool allowScrolling = false,
			int blockCount = 1,
			Action<AGPageObjectList>? configure = null)
		{
			title = pageTitle;
			explanation = pageExplanation;
			aspectRatioMin = 0.0;
			var caption = MakeCaptionBoxed(new Rect(0, 0, 1, 0.12), chartCount);
			objects.Add(caption);
			list = ConfigureList(list, "", new Rect(0, 0.12, 1, 0.88), chartCount, maxDataItems, blockCount, allowScrolling);
			configure?.Invoke(list);
			objects.Add(list);
		}

		/// <summary>
		/// Borderless, centred wheel; chartIndexes, when given, pin which chart positions it shows,
		/// and chartCaptionPos picks the caption placement, 0 by default.
		/// </summary>
		private static AGPageObjectWheel MakeWheel(Rect frame, int chartCount, int[]? chartIndexes = null, bool showCaptions = true, int chartCaptionPos = 0)
		{
			var obj = MakeObject<AGPageObjectWheel>(frame, chartCount, chartIndexes);
			obj.borderType = BorderType.BorderType_None;
			obj.alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionCentre;
			obj.alignmentPositionVertical = AlignmentPosition.AlignmentPositionCentre;
			obj.showChartCaptions = showCaptions;
			obj.chartCaptionPos = chartCaptionPos;
			return obj;
		}

		/// <summary>
		/// Borderless, centred grid; halfGrid sets uniGridHalfOnly.
		/// </summary>
		private static AGPageObjectGrid MakeGrid(Rect frame, int chartCount, int[]? chartIndexes = null, bool showCaptions = true, bool halfGrid = false)
		{
			var obj = MakeObject<AGPageObjectGrid>(frame, chartCount, chartIndexes);
			obj.borderType = BorderType.BorderType_None;
			obj.alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionCentre;
			obj.alignmentPositionVertical = AlignmentPosition.AlignmentPositionCentre;
			obj.showChartCaptions = showCaptions;
			obj.uniGridHalfOnly = halfGrid;
			return obj;
		}

		/// <summary>
		/// Boxed full caption centred both ways, with the gold line colour, maximum font 14 and
		/// margin ratio 0.005.
		/// </summary>
		private static AGPageObjectChartCaptionBoxed MakeCaptionBoxed(Rect frame, int chartCount)
		{
			var caption = MakeObject<AGPageObjectChartCaptionBoxed>(frame, chartCount);
			caption.chartCaptionType = ChartCaptionType.ChartCaption_Full;
			caption.fontSizeMaximum = 14;
			caption.alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionCentre;
			caption.alignmentPositionVertical = AlignmentPosition.AlignmentPositionCentre;
			caption.marginWidthRatio = 0.005;
			caption.lineColor = GoldLineColor;
			return caption;
		}

		/// <summary>
		/// Freeform caption of the given type for one chart, centred horizontally only.
		/// </summary>
		private static AGPageObjectChartCaptionFreeform MakeCaptionFreeform(Rect frame, ChartCaptionType captionType)
		{
			var caption = MakeObject<AGPageObjectChartCaptionFreeform>(frame, 1);
			caption.chartCaptionType = captionType;
			caption.alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionCentre;
			return caption;
		}

		/// <summary>
		/// Creates an object with its frame and chartCount. When chartIndexes is given,
		/// chartIndexesToUse and chartCoordinatesToUse are both replaced, the latter with one
		/// default ChartCoords per index, so {1, 0} gives indexes [1, 0] and two default
		/// coordinates. Without it both keep the type's own values.
		/// </summary>
		private static T MakeObject<T>(Rect frame, int chartCount, int[]? chartIndexes = null) where T : AGPageObject, new()
		{
			var obj = new T { frameRatios = frame };
			obj.chartCount = chartCount;
			if (chartIndexes != null)
			{
				obj.chartIndexesToUse = chartIndexes.ToList();
				obj.chartCoordinatesToUse = Enumerable.Range(0, chartIndexes.Length)
					.Select(_ => default(ChartCoords))
					.ToList();
			}
			return obj;
		}

		/// <summary>
		/// Applies the shared list styling and returns the same instance typed as T, so callers
		/// keep access to type-specific members. The header is replaced when a non-empty one is
		/// given or the list has none (null or empty); an empty header leaves an existing one, such
		/// as one set in the list's initializer. blockCount is raised to at least 1, so 0 becomes
		/// 1.
		/// </summary>
		private static T ConfigureList<T>(T list, string header, Rect frame, int chartCount, int maxDataItems, int blockCount, bool allowScrolling = false) where T : AGPageObjectList
		{
			list.chartCount = chartCount;
			if (!string.IsNullOrEmpty(header) || string.IsNullOrEmpty(list.header.text))
			{
				list.header.text = header;
			}
			list.maxDataItems = maxDataItems;
			list.fontSizeMaximum = 14;
			list.fontSizeMinimum = 12;
			list.autoShrinkHeightToDataLines = true;
			list.autoExpandHeightToDataLines = true;
			list.borderType = BorderType.BorderType_DoubleLine;
			list.blockCount = Math.Max(1, blockCount);
			list.allowScrolling = allowScrolling;
			list.lineColor = GoldLineColor;
			list.frameRatios = frame;
			list.alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionCentre;
			list.alignmentPositionVertical = AlignmentPosition.AlignmentPositionLeftOrTop;
			list.marginWidthRatio = 0.005;
			return list;
		}

		/// <summary>
		/// Starts from ConfigureList with 4 items, then overrides it: maxDataItems 0, minimum font
		/// 1, no auto expand, and the caller's maximum font and vertical alignment.
		/// </summary>
		private static AGPageObjectListBalances BeginnerBalance(ListBalanceType balanceType, string header, Rect frame, double fontSizeMaximum, AlignmentPosition verticalAlignment = AlignmentPosition.AlignmentPositionLeftOrTop)
		{
			var balance = ConfigureList(new AGPageObjectListBalances { listBalanceType = balanceType }, header, frame, 1, 4, 1);
			balance.maxDataItems = 0;
			balance.fontSizeMinimum = 1;
			balance.autoExpandHeightToDataLines = false;
			balance.fontSizeMaximum = fontSizeMaximum;
			balance.alignmentPositionHorizontal = AlignmentPosition.AlignmentPositionCentre;
			balance.alignmentPositionVertical = verticalAlignment;
			return balance;
		}

		/// <summary>
		/// Preferred ratio 1.3 with an accepted range of 0–999, which also makes
		/// requiresLandscapeOnlyPrinting false.
		/// </summary>
		private void SetFlexibleAspectRatio()
		{
			aspectRatioXOverY = 1.3;
			aspectRatioMin = 0.0;
			aspectRatioMax = 999.0;
		}
		#endregion

		#region Static Methods

		/// <summary>
		/// Same as new AGPage(type); every call builds a fresh layout.
		/// </summary>
		public static AGPage pageWithType(PageType type) => new AGPage(type);

		/// <summary>
		/// Builds a four-group outline (1 to 4 charts) and constructs a new page for every listed
		/// type on each call. Strings inside a group open a subcategory; types before the first
		/// string sit directly in the group. indexOfPage counts across all groups through the
		/// shared allPages list: the 1 Chart group uses 0–33 (WheelUni 0, the Predictive entries
		/// 9–12), so 2 Charts starts at 34 and the last 4 Charts page gets 41. The flat list is not
		/// returned.
		/// </summary>
		public static List<AGPagesListOutlineItem> pagesListRootItemArray()
		{
			var allPages = new List<AGPage>();
			var rootItems = new List<AGPagesListOutlineItem>
			{
				Group("1 Chart", allPages, new object[]
				{
					PageType.PageType_WheelUni,
					PageType.PageType_GridUni,
					PageType.PageType_WheelAndGridUni,
					PageType.PageType_PointsList,
					PageType.PageType_HouseAspects,
					PageType.PageType_LunarPhases,
					PageType.PageType_Basics,
					PageType.PageType_Beginner,
					PageType.PageType_AspectPatterns,
					"Predictive",
					PageType.PageType_LunarPhasesProgressed,
					PageType.PageType_LifetimeArcs,
					PageType.PageType_WheelUniSunSignSingle,
					PageType.PageType_WheelUniSunSigns,
					"Traditional",
					PageType.PageType_EssentialDignities,
					PageType.PageType_HouseDignities,
					PageType.PageType_PlanetarySect,
					PageType.PageType_Almutens,
					PageType.PageType_DignitiesHorary,
					PageType.PageType_DignitiesSects,
					PageType.PageType_Firdaria,
					PageType.PageType_ProfectionsAnnual,
					PageType.PageType_ZodiacalReleasings,
					PageType.PageType_LunarMansions,
					"Midpoints",
					PageType.PageType_MidpointsList,
					PageType.PageType_MidpointTrees,
					"Minor Bodies",
					PageType.PageType_AsteroidsList,
					PageType.PageType_AsteroidsAspects,
					"Lots/Parts",
					PageType.PageType_PartsList,
					PageType.PageType_PartsAspects,
					"Fixed Stars",
					PageType.PageType_StarsList,
					PageType.PageType_StarAspects,
					PageType.PageType_StarParans,
					"Nodes & Apsides",
					PageType.PageType_NodeApsideList,
					PageType.PageType_NodeApsideAspects
				}),
				Group("2 Charts", allPages, new object[]
				{
					PageType.PageType_WheelBi,
					PageType.PageType_GridBi,
					PageType.PageType_WheelBiDual,
					PageType.PageType_WheelUniDual
				}),
				Group("3 Charts", allPages, new object[]
				{
					PageType.PageType_WheelTri,
					PageType.PageType_WheelUniThree
				}),
				Group("4 Charts", allPages, new object[]
				{
					PageType.PageType_WheelQuad,
					PageType.PageType_WheelUniFour
				})
			};
			return rootItems;
		}

		/// <summary>
		/// Depth-first search for the first page item with that index, checking each item before
		/// its children and searching the children of every item; returns null when nothing
		/// matches, such as 42 for the outline built above.
		/// </summary>
		public static AGPagesListOutlineItem? outlineItemForPageIndex(int pageIndex, IEnumerable<AGPagesListOutlineItem> pagesListRootItemArray)
		{
			foreach (var item in pagesListRootItemArray)
			{
				if (item.isPage && item.indexOfPage == pageIndex)
					return item;

				var childMatch = outlineItemForPageIndex(pageIndex, item.subitems);
				if (childMatch != null)
					return childMatch;
			}
			return null;
		}

		/// <summary>
		/// Each string starts a new subcategory that collects the following page types until the
		/// next string; items that are neither strings nor page types are skipped. Each page's
		/// index is its position in allPages, read just after it is added.
		/// </summary>
		private static AGPagesListOutlineItem Group(
			string title,
			List<AGPage> allPages,
			IEnumerable<object> items)
		{
			var directory = new AGPagesListOutlineItem { title = title };
			var collector = directory;
			foreach (var item in items)
			{
				if (item is string categoryTitle)
				{
					collector = new AGPagesListOutlineItem { title = categoryTitle };
					directory.subitems.Add(collector);
					continue;
				}

				if (item is PageType pageType)
				{
					var page = pageWithType(pageType);
					allPages.Add(page);
					collector.subitems.Add(new AGPagesListOutlineItem { page = page, indexOfPage = allPages.Count - 1 });
				}
			}
			return directory;
		}
		#endregion
	}
}
