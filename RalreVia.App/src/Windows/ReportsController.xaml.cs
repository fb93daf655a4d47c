/*
 * Shows a tabular report for the charts currently calculated in the app, with one WPF element per
 * report row stacked in RowsPanel. Preferences are read from the settings file and checked, then
 * used to fill the two combo boxes. The window pulls charts from the shared AppController when it
 * loads or when the selection changes. For each chart set it keeps the charts as given plus a
 * geocentric copy, and the essential-dignities report reads the copy. BuildReport runs a Report
 * over the chosen list, then CreateRowView turns each row item into a header, grid or spacer.
 * _isLoading stops the selection handlers from saving and rebuilding while the combos are filled
 * in code.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalreVia.App.Controls;
using RalreVia.Common;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartDignities;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Colors;
using RalreVia.Common.Dignities;
using RalreVia.Common.Planets;
using RalreVia.Common.Reports;
using RalreVia.Common.Settings;
using RalreVia.Rendering;
using RalreVia.Rendering.Wheels;
using FontStyle = RalreVia.Rendering.FontStyle;

namespace RalreVia.App.Windows
{
	public partial class ReportsController : Window
	{
		/// <summary>
		/// Rows have fixed heights instead of sizing to their content, so a chart header always
		/// takes 126 units however many caption lines it shows.
		/// </summary>
		private const double SpacerRowHeight = 3;
		private const double PlanetDetailsRowHeight = 30;
		private const double AspectDetailsRowHeight = 30;
		private const double ChartCaptionRowHeight = 126;

		private readonly ReportPreferences _preferences;
		/// <summary>
		/// Built once per window through the foreground conversion, so it uses the reverse-video
		/// and monochrome settings in force when the window is created.
		/// </summary>
		private readonly Brush _blackBrush = ForeBrushFromColor(Colors.Black);

		/// <summary>
		/// True while combo items or selections are set in code; both SelectionChanged handlers
		/// return at once while it is set.
		/// </summary>
		private bool _isLoading;

		/// <summary>
		/// Same order and count as the geocentric list, because that list is a Select over this
		/// one; ChartAt indexes both with the same row chart id.
		/// </summary>
		private List<CalculatedChart> _calculatedChartsRaw = new();
		private List<CalculatedChart> _calculatedChartsGeocentric = new();

		/// <summary>
		/// Null when there are no charts; RenderRows then shows the empty message.
		/// </summary>
		private RalreVia.Common.Reports.Report _report;

		/// <summary>
		/// Each report type keeps its own sort order, so switching report types brings back the
		/// sort last chosen for that type.
		/// </summary>
		private ReportType _reportType;
		private ReportSortOrderBasic _rsob;
		private ReportSortOrderAspects _rsoa;
		private ReportSortOrderEssDig _rsoe;

		/// <summary>
		/// Preferences must be loaded into the enum fields before InitialisePopups, because the
		/// combos take their initial selection from those fields.
		/// </summary>
		public ReportsController()
		{
			InitializeComponent();
			WindowChromeButtons.RemoveMaximizeButton(this);
			// The lambdas read and write the window size kept on the object passed to them, under
			// the width and height members for this window.
			WindowSizePersistence.Attach(
				this,
				d => d.reportsWindowWidth,
				d => d.reportsWindowHeight,
				(d, width, height) =>
				{
					d.reportsWindowWidth = width;
					d.reportsWindowHeight = height;
				});
			// This one object is changed by the selection handlers and written back whole by
			// SavePreferences.
			_preferences = AppSettings.LoadOrDefault<ReportPreferences>(SettingsPaths.ReportsFile);
			LoadPreferences();
			InitialisePopups();
			Loaded += ReportsController_Loaded;
			Closed += ReportsController_Closed;
			// These subscriptions on the shared controller are removed in
			// ReportsController_Closed, so a closed window stops rebuilding on app events.
			AppController.shared.SelectedChartsInvalidated += AppController_SelectedChartsInvalidated;
			AppController.shared.ChartAppearanceInvalidated += AppController_ChartAppearanceInvalidated;
		}

		/// <summary>
		/// Rebuilds the whole report rather than restyling rows, because every brush except
		/// _blackBrush is created anew during rendering and so reads the current appearance
		/// settings.
		/// </summary>
		public void invalidateAppearance()
		{
			BuildReport();
		}

		/// <summary>
		/// Entries whose chart is null are dropped before both lists are built, so every stored
		/// chart has a chart object and the two lists stay aligned by index.
		/// </summary>
		public void SetCalculatedCharts(IEnumerable<CalculatedChart> charts)
		{
			_calculatedChartsRaw = charts.Where(c => c.chart != null).ToList();
			_calculatedChartsGeocentric = _calculatedChartsRaw
				.Select(c => ChartCalcs.forceChart(c, ChartCoords.coordsGeocentric))
				.ToList();

			BuildReport();
		}

		/// <summary>
		/// Only fetches charts when none were supplied, so charts passed to SetCalculatedCharts
		/// before the window is shown are kept.
		/// </summary>
		private void ReportsController_Loaded(object sender, RoutedEventArgs e)
		{
			if (_calculatedChartsRaw.Count == 0)
				ReloadFromAppController();
		}

		/// <summary>
		/// The shared controller would otherwise keep a reference to this window through its event
		/// handlers.
		/// </summary>
		private void ReportsController_Closed(object sender, EventArgs e)
		{
			AppController.shared.SelectedChartsInvalidated -= AppController_SelectedChartsInvalidated;
			AppController.shared.ChartAppearanceInvalidated -= AppController_ChartAppearanceInvalidated;
		}

		private void AppController_SelectedChartsInvalidated(object sender, EventArgs e)
		{
			ReloadFromAppController();
		}

		private void AppController_ChartAppearanceInvalidated(object sender, EventArgs e)
		{
			invalidateAppearance();
		}

		private void ReloadFromAppController()
		{
			AppController controller = AppController.shared;
			// Charts are calculated first so calculatedCharts holds current results; null entries
			// and entries without a chart are filtered out.
			controller.calculateSelectedChartsIfNeeded();
			SetCalculatedCharts(controller.calculatedCharts.Where(c => c?.chart != null).Cast<CalculatedChart>());
		}

		/// <summary>
		/// Each stored integer is checked with Enum.IsDefined before the cast, so a damaged or
		/// outdated settings file falls back to the first report type and the by-point sort orders
		/// instead of holding an undefined enum value.
		/// </summary>
		private void LoadPreferences()
		{
			_reportType = Enum.IsDefined(typeof(ReportType), _preferences.ReportType)
				? (ReportType)_preferences.ReportType
				: ReportType.RT_BasicDetails;

			// A report type that is defined but not offered in CurrentReportTypes also falls back,
			// so the combo box can always select it.
			if (!ReportTypeInfo.CurrentReportTypes.Contains(_reportType))
				_reportType = ReportType.RT_BasicDetails;

			_rsob = Enum.IsDefined(typeof(ReportSortOrderBasic), _preferences.SortOrderBasic)
				? (ReportSortOrderBasic)_preferences.SortOrderBasic
				: ReportSortOrderBasic.RSOB_ByPoint;

			_rsoa = Enum.IsDefined(typeof(ReportSortOrderAspects), _preferences.SortOrderAspects)
				? (ReportSortOrderAspects)_preferences.SortOrderAspects
				: ReportSortOrderAspects.RSOA_ByPoint1;

			_rsoe = Enum.IsDefined(typeof(ReportSortOrderEssDig), _preferences.SortOrderEssDig)
				? (ReportSortOrderEssDig)_preferences.SortOrderEssDig
				: ReportSortOrderEssDig.RSOE_ByPoint;
		}

		private void InitialisePopups()
		{
			// Setting ItemsSource and SelectedValue below raises SelectionChanged; the flag keeps
			// that from saving preferences and building a report during construction.
			_isLoading = true;

			ReportTypeComboBox.ItemsSource = ReportTypeInfo.CurrentReportTypes
				.Select(t => new ComboItem<ReportType>(t, ReportTypeInfo.NameForReportType(t)))
				.ToList();
			// These paths bind to the Value and Text properties of the ComboItem record, so
			// SelectedValue works directly with the enum.
			ReportTypeComboBox.SelectedValuePath = "Value";
			ReportTypeComboBox.DisplayMemberPath = "Text";
			ReportTypeComboBox.SelectedValue = _reportType;

			UpdateSortOrderPopup();

			_isLoading = false;
		}

		/// <summary>
		/// Each item's value is its position in the name array cast to the enum, so the name arrays
		/// must list names in enum order from zero; for example the third name selects the value 2.
		/// Report types without a case here leave the sort combo as it was.
		/// </summary>
		private void UpdateSortOrderPopup()
		{
			switch (_reportType)
			{
				case ReportType.RT_BasicDetails:
					SortOrderComboBox.ItemsSource = ReportSortOrderInfo.BasicNames
						.Select((name, i) => new ComboItem<ReportSortOrderBasic>((ReportSortOrderBasic)i, name))
						.ToList();
					SortOrderComboBox.SelectedValuePath = "Value";
					SortOrderComboBox.DisplayMemberPath = "Text";
					SortOrderComboBox.SelectedValue = _rsob;
					SortOrderComboBox.IsEnabled = true;
					break;

				case ReportType.RT_AspectsList:
					SortOrderComboBox.ItemsSource = ReportSortOrderInfo.AspectNames
						.Select((name, i) => new ComboItem<ReportSortOrderAspects>((ReportSortOrderAspects)i, name))
						.ToList();
					SortOrderComboBox.SelectedValuePath = "Value";
					SortOrderComboBox.DisplayMemberPath = "Text";
					SortOrderComboBox.SelectedValue = _rsoa;
					SortOrderComboBox.IsEnabled = true;
					break;

				case ReportType.RT_EssDigList:
					SortOrderComboBox.ItemsSource = ReportSortOrderInfo.EssDigNames
						.Select((name, i) => new ComboItem<ReportSortOrderEssDig>((ReportSortOrderEssDig)i, name))
						.ToList();
					SortOrderComboBox.SelectedValuePath = "Value";
					SortOrderComboBox.DisplayMemberPath = "Text";
					SortOrderComboBox.SelectedValue = _rsoe;
					SortOrderComboBox.IsEnabled = true;
					break;
			}
		}

		private void ReportTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// The type pattern also rejects a null SelectedValue, which can happen while the items
			// are being replaced.
			if (_isLoading || ReportTypeComboBox.SelectedValue is not ReportType reportType)
				return;

			_reportType = reportType;
			// The new type is saved at once, before the sort combo is rebuilt.
			_preferences.ReportType = (int)_reportType;
			SavePreferences();

			// Replacing the sort combo's ItemsSource raises its SelectionChanged; with the flag
			// set, that handler skips its save and rebuild, and the single BuildReport below does
			// the work.
			_isLoading = true;
			UpdateSortOrderPopup();
			_isLoading = false;

			BuildReport();
		}

		/// <summary>
		/// Only the sort field for the active report type is updated. If the selection does not
		/// match that type's enum, the stored values are saved unchanged and the report is still
		/// rebuilt.
		/// </summary>
		private void SortOrderComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (_isLoading)
				return;

			switch (_reportType)
			{
				case ReportType.RT_BasicDetails:
					if (SortOrderComboBox.SelectedValue is ReportSortOrderBasic basic)
					{
						_rsob = basic;
						_preferences.SortOrderBasic = (int)_rsob;
					}
					break;

				case ReportType.RT_AspectsList:
					if (SortOrderComboBox.SelectedValue is ReportSortOrderAspects aspects)
					{
						_rsoa = aspects;
						_preferences.SortOrderAspects = (int)_rsoa;
					}
					break;

				case ReportType.RT_EssDigList:
					if (SortOrderComboBox.SelectedValue is ReportSortOrderEssDig essDig)
					{
						_rsoe = essDig;
						_preferences.SortOrderEssDig = (int)_rsoe;
					}
					break;
			}

			SavePreferences();
			BuildReport();
		}

		private void BuildReport()
		{
			// Essential dignities are always reported from the geocentric copies; every other
			// report type uses the charts as calculated.
			var charts = _reportType == ReportType.RT_EssDigList
				? _calculatedChartsGeocentric
				: _calculatedChartsRaw;

			if (charts.Count == 0)
			{
				_report = null;
				RenderNoChartsMessage();
				return;
			}

			// The aspect set comes from the first chart, then the shared default, then a new empty
			// set, so Report always receives a non-null set.
			TAspectSet aspectSet = charts[0].aspectSet ?? Aspects.shared.defaultAspectSet ?? new TAspectSet();

			// The first chart is passed a second time as the reference chart, which matches the
			// aspect rows below, where chart 0 is always one side of each pair.
			_report = new RalreVia.Common.Reports.Report(
				_reportType,
				charts,
				charts[0],
				aspectSet,
				_rsob,
				_rsoa,
				_rsoe);

			_report.run();
			RenderRows();
		}

		private void RenderRows()
		{
			RowsPanel.Children.Clear();

			if (_report == null)
			{
				RenderNoChartsMessage();
				return;
			}

			// Rows are fetched by index from the report; a row type with no view returns null and
			// adds nothing.
			for (int i = 0; i < _report.numItems; i++)
			{
				var row = _report.reportRowItemForRow(i);
				var view = CreateRowView(row);
				if (view != null)
					RowsPanel.Children.Add(view);
			}
		}

		/// <summary>
		/// Maps each report row to a visual. Header row types pass null data to the same builders,
		/// which then draw column captions instead of values. chartId and itemId are bounds-checked
		/// through ChartAt and ElementAtOrDefault, so an index out of range gives a caption or
		/// blank row and never throws.
		/// </summary>
		private FrameworkElement CreateRowView(ReportRow row)
		{
			switch (row.reportRowType)
			{
				case ReportRowType.RR_Spacer:
					return new Border
					{
						Height = SpacerRowHeight,
						Background = BackBrushFromColor(Color.FromRgb(218, 218, 218)),
						HorizontalAlignment = HorizontalAlignment.Stretch
					};

				case ReportRowType.RR_ChartHeader:
					return CreateChartHeader(row.chartId);

				case ReportRowType.RR_PlanetDetailsHeader:
					// The header labels its columns from the chart's coordinate system, so a
					// heliocentric chart gets latitude captions instead of declination.
					return CreatePlanetDetailsRow(null, 0, ChartAt(row.chartId)?.options.Coords ?? ChartCoords.coordsGeocentric);

				case ReportRowType.RR_PlanetDetails:
					{
						var chart = ChartAt(row.chartId);
						// Planet rows index pointsSorted, while essential-dignity rows below index
						// points, so itemId means something different for each row type.
						var point = chart?.chartPoints?.pointsSorted.ElementAtOrDefault(row.itemId);
						// The house is looked up from the point's longitude; 0 stands for unknown
						// and shows as an empty house cell.
						var house = point is null || chart?.chartPoints is null ? 0 : chart.chartPoints.isInHouse(point.positionValue(TPositionCoordinate.PC_Long));
						return CreatePlanetDetailsRow(point, house, chart?.options.Coords ?? ChartCoords.coordsGeocentric);
					}

				case ReportRowType.RR_AspectDetailsHeader:
					return CreateAspectDetailsRow(null, ChartAt(0), ChartAt(row.chartId));

				case ReportRowType.RR_AspectChartsHeader:
					return CreateAspectChartsHeader(ChartAt(0), ChartAt(row.chartId));

				case ReportRowType.RR_AspectDetails:
					{
						// itemId must fall in 0 to numAspectsOfLongitude - 1; otherwise
						// foundAspect is null and the row is drawn with the column captions.
						TAspectInfoGrid infoGrid = _report?.aspectInfoGrid.ElementAtOrDefault(row.infoGridId);
						TFoundAspectWithPoints foundAspect = row.itemId < 0 || row.itemId >= (infoGrid?.numAspectsOfLongitude ?? 0)
							? null
							: infoGrid.foundSortedAspectOfLongitudeForIndex(row.itemId);
						return CreateAspectDetailsRow(foundAspect, ChartAt(0), ChartAt(row.chartId));
					}

				case ReportRowType.RR_EssDigHeader:
					return CreateEssDigPointDetailsRow(null, null);

				case ReportRowType.RR_EssDigPlanetaryHour:
					{
						CalculatedChart chart = ChartAt(row.chartId);
						// A missing chart returns null, so the planetary-hour row is left out
						// instead of drawn empty.
						return chart is null ? null : CreateEssDigPlanetaryHourRow(ChartDignities.calcPlanetaryHourForChart(chart));
					}

				case ReportRowType.RR_EssDigPointDetails:
					{
						var point = ChartAt(row.chartId)?.chartPoints?.points.ElementAtOrDefault(row.itemId);
						var dignityResults = _report?.dignityResultsForSelChartId(row.chartId);
						// Results are stored by point id minus one, so pointID1 1 reads element 0;
						// an id outside 1 to Count gives null, and the row then shows captions.
						AlmutenPointResult pointResult = point is not null && dignityResults is not null && point.pointID1 >= 1 && point.pointID1 <= dignityResults.almutenPointResults.Count
							? dignityResults.almutenPointResults[point.pointID1 - 1]
							: null;
						return CreateEssDigPointDetailsRow(point, pointResult);
					}

				default:
					return null;
			}
		}

		private Border CreateChartHeader(int chartId)
		{
			CalculatedChart calculatedChart = ChartAt(chartId);
			var storedChart = calculatedChart?.chart?.StoredChart;
			var chartForeground = BrushFromLongInt(AppDefaults.foregroundColorForChartType(calculatedChart));
			// The label counts from one, so chart id 0 shows as "Chart 1".
			var chartCaptionLabel = $"Chart {chartId + 1}";
			var chartTitle = storedChart?.captionStringForItem(ChartCaptionItemType.ccChartType) ?? "Chart";
			var chartName = storedChart?.captionStringForItem(ChartCaptionItemType.ccName) ?? "";
			var chartLocation = storedChart?.captionStringForItem(ChartCaptionItemType.ccPlace) ?? "";
			var chartTimeZone = storedChart?.EventDetails.TimeZone.zoneAsString() ?? "";
			var chartHouseSystem = storedChart?.captionStringForItem(ChartCaptionItemType.ccHouses) ?? "";
			var chartZodiac = storedChart?.captionStringForItem(ChartCaptionItemType.ccZodiac) ?? "";
			// Date and time share one line separated by three spaces; without a stored chart the
			// label is empty and the filter below drops it.
			var chartDateTimeLabel = storedChart == null
				? ""
				: storedChart.captionStringForItem(ChartCaptionItemType.ccDate) + "   " +
				  storedChart.captionStringForItem(ChartCaptionItemType.ccTime);

			var panel = new StackPanel { Margin = new Thickness(12, 6, 12, 6), VerticalAlignment = VerticalAlignment.Center };
			panel.Children.Add(new TextBlock { Text = chartCaptionLabel, FontSize = 13, Foreground = _blackBrush });
			panel.Children.Add(new TextBlock { Text = chartTitle, FontSize = 20, FontWeight = FontWeights.Bold, Foreground = chartForeground, Margin = new Thickness(0, 4, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
			panel.Children.Add(new TextBlock { Text = chartName, FontSize = 14, FontWeight = FontWeights.Bold, Foreground = chartForeground, TextTrimming = TextTrimming.CharacterEllipsis });

			// Blank caption items are skipped so the header has no empty lines.
			foreach (string line in new[] { chartLocation, chartTimeZone, chartHouseSystem, chartZodiac, chartDateTimeLabel }.Where(s => !string.IsNullOrWhiteSpace(s)))
			{
				panel.Children.Add(new TextBlock { Text = line, FontSize = 13, Foreground = chartForeground, TextTrimming = TextTrimming.CharacterEllipsis });
			}

			return new Border { Height = ChartCaptionRowHeight, Background = BackBrushFromColor(Colors.White), Child = panel };
		}

		private Grid CreatePlanetDetailsRow(TChartPoint point, int house, ChartCoords coords)
		{
			// Star weights are proportions of the row width: the four weights sum to 0.95, so the
			// glyph column gets 0.15 / 0.95, about 16 percent.
			var grid = CreateRowGrid(new[] { 0.15, 0.35, 0.25, 0.2 }, PlanetDetailsRowHeight);
			if (point is null)
			{
				AddTextCell(grid, 0, "Pnt", 14, FontWeights.Bold);
				// Heliocentric charts prefix both value captions with the coordinate abbreviation
				// and show latitude in place of declination, matching the values drawn in the
				// branch below.
				string coordLabel = coords == ChartCoords.coordsHeliocentric ? PointTables.ChartCoordsAbbr[(int)coords] + " Longitude" : "Longitude";
				string declLabel = coords == ChartCoords.coordsHeliocentric ? PointTables.ChartCoordsAbbr[(int)coords] + " Latitude" : "Declination";
				AddTextCell(grid, 1, coordLabel, 14, FontWeights.Bold);
				AddTextCell(grid, 2, declLabel, 14, FontWeights.Bold);
				AddTextCell(grid, 3, "House", 14, FontWeights.Bold);
			}
			else
			{
				AddGlyphCell(grid, 0, point.getGlyphFull(), BrushForPoint(point), 18, RalreVia.Rendering.FontStyle.FontStyle_Normal);
				AddTextCell(grid, 1, point.longitudeAsTextWithSignGlyph(false, true, false), 16, FontWeights.Normal);
				string secondValue = coords == ChartCoords.coordsHeliocentric
					? TChartPoint.angleAsText(point.positionCelestial.latitude, AngleType.Angle_Latitude, false, true, false)
					: point.declinationAsTextWithMinutesOnly(true, false);
				AddTextCell(grid, 2, secondValue, 16, FontWeights.Normal);
				// Houses from 1 upward are shown as ordinals; 0 leaves the cell empty.
				AddTextCell(grid, 3, house > 0 ? GlyphHelper.OrdinalString(house) : "", 16, FontWeights.Normal);
			}
			return grid;
		}

		private Grid CreateAspectDetailsRow(TFoundAspectWithPoints foundAspect, CalculatedChart toChart, CalculatedChart fromChart)
		{
			var grid = CreateRowGrid(new[] { 0.1, 0.2, 0.1, 0.3 }, AspectDetailsRowHeight);
			// Aspect rows are inset 48 units on both sides so they sit narrower than the planet
			// tables.
			grid.Margin = new Thickness(48, 0, 48, 0);
			// A null aspect and an aspect object that reports nothing found both draw the caption
			// row.
			if (foundAspect is null || !foundAspect.anAspectWasFound)
			{
				AddTextCell(grid, 0, "P1", 14, FontWeights.Bold);
				AddTextCell(grid, 1, "Asp", 14, FontWeights.Bold);
				AddTextCell(grid, 2, "P2", 14, FontWeights.Bold);
				AddTextCell(grid, 3, "Orb", 14, FontWeights.Bold);
				return grid;
			}

			// The indices cross over: the P1 glyph comes from fromChart at pointIndex2 and the P2
			// glyph from toChart at pointIndex1.
			var point1 = fromChart?.chartPoints?.points.ElementAtOrDefault(foundAspect.pointIndex2);
			var point2 = toChart?.chartPoints?.points.ElementAtOrDefault(foundAspect.pointIndex1);
			AddGlyphCell(grid, 0, point1?.getGlyphFull() ?? "", BrushForPoint(point1), 18, RalreVia.Rendering.FontStyle.FontStyle_Normal);
			AddGlyphCell(grid, 1, GlyphHelper.StringFromGlyphAsChar((int)foundAspect.aspectDefn.Glyph), BrushForAspect(foundAspect.aspectDefn), 18, RalreVia.Rendering.FontStyle.FontStyle_Normal);
			AddGlyphCell(grid, 2, point2?.getGlyphFull() ?? "", BrushForPoint(point2), 18, RalreVia.Rendering.FontStyle.FontStyle_Normal);
			AddTextCell(grid, 3, Aspects.orbAsText(foundAspect, false, true), 16, FontWeights.Normal);
			return grid;
		}

		private Grid CreateAspectChartsHeader(CalculatedChart toChart, CalculatedChart fromChart)
		{
			// A geocentric chart adds no suffix. The P1 label uses fromChart's title with toLabel,
			// which is taken from fromChart's coordinates, and the P2 label uses toChart's title
			// and coordinates; for a heliocentric fromChart the text reads "Name (P1 abbr) to
			// ...".
			string fromLabel = CoordSuffix(toChart?.options.Coords ?? ChartCoords.coordsGeocentric);
			string toLabel = CoordSuffix(fromChart?.options.Coords ?? ChartCoords.coordsGeocentric);
			string title1 = fromChart?.chart?.StoredChart.captionStringForItem(ChartCaptionItemType.ccFirstNameAndOptionalType) ?? "";
			string title2 = toChart?.chart?.StoredChart.captionStringForItem(ChartCaptionItemType.ccFirstNameAndOptionalType) ?? "";
			string label = $"{title1} (P1{toLabel}) to {title2} (P2{fromLabel})";
			var grid = CreateRowGrid(new[] { 1.0 }, AspectDetailsRowHeight);
			AddTextCell(grid, 0, label, 14, FontWeights.Bold);
			return grid;
		}

		private Grid CreateEssDigPlanetaryHourRow(PlanetaryHourResults phr)
		{
			var grid = CreateRowGrid(new[] { 0.20, 0.13, 0.20, 0.13, 0.33 }, AspectDetailsRowHeight);
			// An invalid result still returns the empty grid, so the row keeps its height but
			// shows nothing.
			if (!phr.isValid)
				return grid;
			AddTextCell(grid, 0, "Day of", 14, FontWeights.Normal, TextAlignment.Right);
			AddGlyphCell(grid, 1, PointGlyph(phr.planetOfDayID), BrushForPointId(phr.planetOfDayID), 18, RalreVia.Rendering.FontStyle.FontStyle_Normal);
			AddTextCell(grid, 2, "Hour of", 14, FontWeights.Normal, TextAlignment.Right);
			AddGlyphCell(grid, 3, PointGlyph(phr.planetOfHourID), BrushForPointId(phr.planetOfHourID), 18, RalreVia.Rendering.FontStyle.FontStyle_Normal);
			// hourNoOfDay counts from zero, with values from 12 up being night hours; for example
			// 14 becomes 14 - 12 + 1 = 3 and reads as the 3rd Hour of Night, while 0 reads as the
			// 1st Hour of Day.
			string hourText = phr.hourNoOfDay >= 12 ? GlyphHelper.OrdinalString(phr.hourNoOfDay - 12 + 1) + " Hour of Night" : GlyphHelper.OrdinalString(phr.hourNoOfDay + 1) + " Hour of Day";
			AddTextCell(grid, 4, hourText, 14, FontWeights.Normal);
			return grid;
		}

		private Grid CreateEssDigPointDetailsRow(TChartPoint point, AlmutenPointResult dignityResults)
		{
			// Nine columns: the point, the seven dignity tables in the order of digTypes, and the
			// score.
			var grid = CreateRowGrid(new[] { 0.12, 0.11, 0.11, 0.11, 0.11, 0.11, 0.11, 0.11, 0.11 }, PlanetDetailsRowHeight);

			string[] headers = { "Point", "Ruler", "Exalt", "Trip", "Term", "Face", "Detri", "Fall", "Score" };
			if (point is null || dignityResults is null)
			{
				for (int i = 0; i < headers.Length; i++)
					AddTextCell(grid, i, headers[i], 14, FontWeights.Bold);
				return grid;
			}

			AddGlyphCell(grid, 0, point.getGlyphFull(), BrushForPoint(point), 18, RalreVia.Rendering.FontStyle.FontStyle_Normal);

			TDigTableType[] digTypes =
			{
				TDigTableType.dtRuler,
				TDigTableType.dtExalted,
				TDigTableType.dtTripIn,
				TDigTableType.dtTerm,
				TDigTableType.dtFace,
				TDigTableType.dtDetriment,
				TDigTableType.dtFall
			};

			for (int i = 0; i < digTypes.Length; i++)
			{
				int digType = (int)digTypes[i];
				// Table items and special markers are both indexed by the dignity table's enum
				// value; a missing entry gives point id 0, which AddDignityCell shows as a dash.
				int pointId = dignityResults.tableItems.ElementAtOrDefault(digType);
				string special = dignityResults.specialItems.ElementAtOrDefault(digType) ?? "";
				AddDignityCell(grid, i + 1, pointId, special);
			}

			int score = dignityResults.almutenPointScore.score;
			// -99 shows as a dash in grey. The format puts a sign on non-zero scores, so 5 becomes
			// "+5", -3 becomes "-3" and 0 becomes "0". The score's special marker is read from
			// slot 9.
			string scoreText = score == -99 ? "-" : score.ToString("+#;-#;0");
			string scoreSpecial = dignityResults.specialItems.ElementAtOrDefault(9) ?? "";
			AddTextWithSpecialCell(grid, 8, scoreText, scoreSpecial, score == -99 ? BackBrushFromColor(Color.FromRgb(228, 228, 228)) : _blackBrush);
			return grid;
		}

		private void AddDignityCell(Grid grid, int column, int pointId, string special)
		{
			// Only ids 1 to 50 have a glyph and a colour, the same range checked by PointGlyph and
			// BrushForPointId; anything else is a grey dash.
			if (pointId >= 1 && pointId <= 50)
			{
				AddGlyphWithSpecialCell(grid, column, PointGlyph(pointId), BrushForPointId(pointId), special);
				return;
			}

			AddTextWithSpecialCell(grid, column, "-", special, BackBrushFromColor(Color.FromRgb(228, 228, 228)));
		}

		/// <summary>
		/// Every weight becomes a star column, so widths are shared in proportion to the weights.
		/// The white background goes through the background conversion, so reverse video applies.
		/// </summary>
		private Grid CreateRowGrid(double[] weights, double height)
		{
			var grid = new Grid
			{
				Height = height,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Background = BackBrushFromColor(Colors.White)
			};
			foreach (double weight in weights)
			{
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(weight, GridUnitType.Star) });
			}
			return grid;
		}

		/// <summary>
		/// With no brush given, the text is drawn in _blackBrush.
		/// </summary>
		private void AddTextCell(Grid grid, int column, string text, double fontSize, FontWeight fontWeight, TextAlignment alignment = TextAlignment.Center, Brush brush = null)
		{
			var block = new TextBlock
			{
				Text = text,
				FontSize = fontSize,
				FontWeight = fontWeight,
				Foreground = brush ?? _blackBrush,
				TextAlignment = alignment,
				VerticalAlignment = VerticalAlignment.Center,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				TextTrimming = TextTrimming.CharacterEllipsis
			};
			Grid.SetColumn(block, column);
			grid.Children.Add(block);
		}

		private void AddGlyphCell(Grid grid, int column, string text, Brush brush, double fontSize, FontStyle glyphStyle)
		{
			var glyph = new AstroGlyphTextBlock
			{
				Text = text,
				FontSize = fontSize,
				Foreground = brush,
				GlyphFontStyle = glyphStyle,
				TextAlignment = TextAlignment.Center,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				VerticalAlignment = VerticalAlignment.Stretch
			};
			Grid.SetColumn(glyph, column);
			grid.Children.Add(glyph);
		}

		/// <summary>
		/// With a special marker the cell is split into two equal halves, the glyph on the left and
		/// the smaller marker text on the right.
		/// </summary>
		private void AddGlyphWithSpecialCell(Grid grid, int column, string glyphText, Brush glyphBrush, string special)
		{
			if (string.IsNullOrWhiteSpace(special))
			{
				AddGlyphCell(grid, column, glyphText, glyphBrush, 18, RalreVia.Rendering.FontStyle.FontStyle_Normal);
				return;
			}

			var inner = new Grid();
			inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			AddGlyphCell(inner, 0, glyphText, glyphBrush, 18, RalreVia.Rendering.FontStyle.FontStyle_Normal);
			AddTextCell(inner, 1, special, 13, FontWeights.Normal, TextAlignment.Left);
			Grid.SetColumn(inner, column);
			grid.Children.Add(inner);
		}

		private void AddTextWithSpecialCell(Grid grid, int column, string text, string special, Brush brush)
		{
			// The marker follows the text after one space; a blank marker leaves the text as it
			// is.
			string combined = string.IsNullOrWhiteSpace(special) ? text : text + " " + special;
			AddTextCell(grid, column, combined, 16, FontWeights.Normal, TextAlignment.Center, brush);
		}


		/// <summary>
		/// Resolves against the same list BuildReport chose, so row chart ids line up with the
		/// charts the report was built from. Out-of-range ids give null, which every caller
		/// handles.
		/// </summary>
		private CalculatedChart ChartAt(int index)
		{
			var charts = _reportType == ReportType.RT_EssDigList
				? _calculatedChartsGeocentric
				: _calculatedChartsRaw;
			return index >= 0 && index < charts.Count ? charts[index] : null;
		}

		private static string CoordSuffix(ChartCoords coords)
			=> coords == ChartCoords.coordsGeocentric ? "" : " " + PointTables.ChartCoordsAbbr[(int)coords];

		private static string PointGlyph(int pointId)
			=> pointId < 1 || pointId > 50 ? "" : GlyphHelper.StringFromGlyphAsChar(PointTables.BasicPointGlyph[pointId]);

		/// <summary>
		/// Only points of type CP_Point get a per-point colour; other points and null are drawn
		/// black.
		/// </summary>
		private Brush BrushForPoint(TChartPointDefinition point)
			=> point is not null && point.pointType == TChartPointType.CP_Point ? BrushForPointId(point.pointID1) : _blackBrush;

		private Brush BrushForPointId(int pointId)
		{
			if (pointId < 1 || pointId > 50) return _blackBrush;
			int colour = ColorCatalog.shared.currentPointColors.colorForPoint((ChartPoint)pointId);
			return BrushFromLongInt(colour);
		}

		private static Brush BrushForAspect(TAspectDefn aspect)
		{
			// The ARGB value is split into channels and the colour is passed on with red in the
			// low byte. For example 0xFF102030 gives alpha 0xFF, red 0x10, green 0x20, blue 0x30
			// and passes 0x302010. The converted value is read back red-first, and the original
			// alpha is kept.
			int argb = Aspects.colorForAspectDefn(aspect);
			byte alpha = (byte)((argb >> 24) & 0xFF);
			byte red = (byte)((argb >> 16) & 0xFF);
			byte green = (byte)((argb >> 8) & 0xFF);
			byte blue = (byte)(argb & 0xFF);
			int colour = ColorAppearance.colorFromForeLongInt((blue << 16) | (green << 8) | red, AppDefaults.shared.defReverseVideo, AppDefaults.shared.monochromeOverrideIsOn);
			return FrozenBrush(Color.FromArgb(alpha, (byte)(colour & 0xFF), (byte)((colour >> 8) & 0xFF), (byte)((colour >> 16) & 0xFF)));
		}

		/// <summary>
		/// Foreground colours go through the reverse-video and monochrome conversion before the
		/// brush is made.
		/// </summary>
		private static Brush BrushFromLongInt(int longInt)
			=> FrozenBrush(WheelColor.FromLongInt(ColorAppearance.colorFromForeLongInt(longInt, AppDefaults.shared.defReverseVideo, AppDefaults.shared.monochromeOverrideIsOn)));

		private static Brush ForeBrushFromColor(Color c)
			=> BrushFromLongInt(WheelColor.ToLongInt(c));

		/// <summary>
		/// Background colours use the separate background conversion, so fills and text change
		/// differently under reverse video.
		/// </summary>
		private static Brush BackBrushFromColor(Color c)
			=> FrozenBrush(WheelColor.FromLongInt(ColorAppearance.colorFromBackLongInt(WheelColor.ToLongInt(c), AppDefaults.shared.defReverseVideo, AppDefaults.shared.monochromeOverrideIsOn)));

		private static Brush FrozenBrush(Color color)
		{
			var brush = new SolidColorBrush(color);
			// A frozen brush cannot be changed, so WPF does not track it for changes across the
			// many cells it is set on.
			brush.Freeze();
			return brush;
		}

		private void RenderNoChartsMessage()
		{
			// Replaces any rows already shown, so stale report rows never stay next to the
			// message.
			RowsPanel.Children.Clear();
			RowsPanel.Children.Add(new TextBlock
			{
				Text = "No calculated charts are available.",
				Margin = new Thickness(16),
				FontSize = 14,
				Foreground = ForeBrushFromColor(Color.FromRgb(90, 90, 90))
			});
		}

		/// <summary>
		/// All three sort orders are copied back before each save; ReportType has already been set
		/// by its handler, so the whole object is written in one call.
		/// </summary>
		private void SavePreferences()
		{
			_preferences.SortOrderBasic = (int)_rsob;
			_preferences.SortOrderAspects = (int)_rsoa;
			_preferences.SortOrderEssDig = (int)_rsoe;
			AppSettings.Save(SettingsPaths.ReportsFile, _preferences);
		}

		/// <summary>
		/// Property names must match the combo boxes' SelectedValuePath and DisplayMemberPath
		/// strings.
		/// </summary>
		private sealed record ComboItem<T>(T Value, string Text);

		/// <summary>
		/// Stored as plain integers so values can be checked in LoadPreferences; the default
		/// ReportType of 1 is checked there like any stored value.
		/// </summary>
		private sealed class ReportPreferences
		{
			public int Version { get; set; } = 1;
			public int ReportType { get; set; } = 1;
			public int SortOrderBasic { get; set; }
			public int SortOrderAspects { get; set; }
			public int SortOrderEssDig { get; set; }
		}
	}
}
