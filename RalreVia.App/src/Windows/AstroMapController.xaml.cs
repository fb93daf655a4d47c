using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using RalreVia.Common;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Colors;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;
using RalreVia.Rendering.Wheels;

namespace RalreVia.App.Windows;

/// <summary>
/// Astro map of one selected chart: where on the earth each of its points is on the MC, IC, Ascendant or
/// Descendant, in mundo (by the point's own right ascension and declination) or zodiacal (by its ecliptic
/// degree's). The lines are drawn over the offline (plotted) map, or over an online Mapbox map where the
/// machine reaches api.mapbox.com and the environment variable RALREVIA_MAPBOX_TOKEN holds an access token.
/// </summary>
public partial class AstroMapController : Window
{
    private const double CaptionHeight = 40;   // the overlay's caption bar
    private const double MapBorder = 30;       // room around the map for the lines' badges
    /// <summary>
    /// Both meridian and horizon lines span 180°, so at 0.5° each line has 361 points.
    /// </summary>
    private const double SampleDegrees = 0.5;
    private static readonly string[] LineSystemNames = ["In Mundo", "Zodiacal"];

    /// <summary>One astro-map line on the earth.</summary>
    private sealed record GeoLine(string Kind, string Color, string Glyph, string Info, List<AstroMapGeoPoint> Points);

    private readonly int _selectedChartID;
    private readonly AstroMapSettingsOptions _settings;
    /// <summary>
    /// The token is read once per window. The reachability subscription and its removal both depend
    /// on it, so they always match.
    /// </summary>
    private readonly string? _mapboxToken = Environment.GetEnvironmentVariable("RALREVIA_MAPBOX_TOKEN");
    private List<GeoLine> _lines = new();
    private AstroMapGeoPoint? _place;
    private string _placeName = "";
    private AstroMapParadigm _paradigm = AstroMapParadigm.Plotted;
    private AstroMapLatLonViewport? _onlineViewport;
    private double _onlineZoom;

    public AstroMapController(int selectedChartID)
    {
        InitializeComponent();
        _selectedChartID = selectedChartID;
        WindowSizePersistence.Attach(
            this,
            d => d.astroMapWindowWidth,
            d => d.astroMapWindowHeight,
            (d, width, height) =>
            {
                d.astroMapWindowWidth = width;
                d.astroMapWindowHeight = height;
            });
        var defaults = AppDefaults.shared;
        _settings = new AstroMapSettingsOptions
        {
            LineSystem = (AstroMapLineSystem)defaults.astroMapLineSystem,
            ShowMcLines = defaults.astroMapShowMcLines,
            ShowIcLines = defaults.astroMapShowIcLines,
            ShowAscLines = defaults.astroMapShowAscLines,
            ShowDscLines = defaults.astroMapShowDscLines
        };
        LineSystemCombo.ItemsSource = LineSystemNames;
        LineSystemCombo.SelectedIndex = (int)_settings.LineSystem;
        McCheckBox.IsChecked = _settings.ShowMcLines;
        IcCheckBox.IsChecked = _settings.ShowIcLines;
        AscCheckBox.IsChecked = _settings.ShowAscLines;
        DscCheckBox.IsChecked = _settings.ShowDscLines;
        UpdateOnlineAvailability();
        // The enum values double as combo indexes, so Plotted and Javascript must match the item
        // order. Online is preselected only when it is available and offline maps are not
        // preferred.
        MapCombo.SelectedIndex = (int)(OnlineMapItem.IsEnabled && !defaults.astroMapPreferOfflineMaps
            ? AstroMapParadigm.Javascript
            : AstroMapParadigm.Plotted);

        // Reachability is watched only with a token, because without one the online map is never
        // enabled.
        if (HasMapboxToken)
        {
            ReachabilityMapBox.shared.reachableBlock += Reachability_Changed;
            ReachabilityMapBox.shared.unreachableBlock += Reachability_Changed;
        }
        AppController.shared.SelectedChartsInvalidated += AppController_SelectedChartsInvalidated;
        Loaded += AstroMapController_Loaded;
        Closed += AstroMapController_Closed;
    }

    private void AstroMapController_Loaded(object sender, RoutedEventArgs e)
    {
        AstroMapPerformanceDiagnostics.RecordTransitionStage(AstroMapTransitionStage.MapWindowLoaded);
        // The map is first drawn on Loaded. Refresh and MapCombo_SelectionChanged do nothing
        // before the window is loaded.
        BuildLines();
        SetParadigm((AstroMapParadigm)MapCombo.SelectedIndex);
    }

    private void AstroMapController_Closed(object? sender, EventArgs e)
    {
        if (HasMapboxToken)
        {
            ReachabilityMapBox.shared.reachableBlock -= Reachability_Changed;
            ReachabilityMapBox.shared.unreachableBlock -= Reachability_Changed;
        }
        AppController.shared.SelectedChartsInvalidated -= AppController_SelectedChartsInvalidated;
        WebMap.Dispose();
        if (AstroMapPerformanceDiagnostics.Enabled)
            Debug.WriteLine(AstroMapPerformanceDiagnostics.Snapshot());
    }

    private void AppController_SelectedChartsInvalidated(object? sender, EventArgs e)
    {
        BuildLines();
        Refresh();
    }

    private void LineSettings_Changed(object sender, RoutedEventArgs e)
    {
        // Setting the controls in the constructor raises these events. Ignoring them until the
        // window is loaded avoids saving defaults and building lines early.
        if (!IsLoaded) return;
        var defaults = AppDefaults.shared;
        _settings.LineSystem = (AstroMapLineSystem)LineSystemCombo.SelectedIndex;
        _settings.ShowMcLines = McCheckBox.IsChecked == true;
        _settings.ShowIcLines = IcCheckBox.IsChecked == true;
        _settings.ShowAscLines = AscCheckBox.IsChecked == true;
        _settings.ShowDscLines = DscCheckBox.IsChecked == true;
        defaults.astroMapLineSystem = (int)_settings.LineSystem;
        defaults.astroMapShowMcLines = _settings.ShowMcLines;
        defaults.astroMapShowIcLines = _settings.ShowIcLines;
        defaults.astroMapShowAscLines = _settings.ShowAscLines;
        defaults.astroMapShowDscLines = _settings.ShowDscLines;
        defaults.Save();
        BuildLines();
        Refresh();
    }

    private void MapCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded) SetParadigm((AstroMapParadigm)MapCombo.SelectedIndex);
    }

    private void MapHost_SizeChanged(object sender, SizeChangedEventArgs e) => Refresh();

    private void Overlay_MouseMove(object sender, MouseEventArgs e)
        => Overlay.ToolTip = Overlay.annotationFoundAtPointOrNil(e.GetPosition(Overlay), 10)?.Info;

    // ------------------------------------------------------------------ the lines

    /// <summary>The lines of the selected chart's points, by the chosen line system, and the caption.</summary>
    private void BuildLines()
    {
        AppController.shared.calculateSelectedChartsIfNeeded();
        var charts = AppController.shared.calculatedCharts;
        // The chart ID is an index into calculatedCharts. An out-of-range or uncalculated chart
        // gives an empty map and caption.
        var calculated = _selectedChartID >= 0 && _selectedChartID < charts.Count ? charts[_selectedChartID] : null;
        if (calculated?.chart is null)
        {
            _lines = new();
            _place = null;
            Overlay.SetCaption(new AstroMapCaption("", "", ""));
            return;
        }

        var parameters = calculated.chartPoints.calcParameters;
        _place = new AstroMapGeoPoint(-parameters.longi, parameters.lati);
        // ToList runs the lazy iterator now, with the current _settings.
        _lines = ChartLines(calculated).ToList();
        var record = calculated.chart.StoredChart;
        var name = record.captionStringForItem(ChartCaptionItemType.ccNameAndOptionalType);
        _placeName = record.captionStringForItem(ChartCaptionItemType.ccPlaceShort);
        Title = "Astro Map - " + name;
        Overlay.SetCaption(new AstroMapCaption(
            name,
            LineSystemNames[(int)_settings.LineSystem] + " Lines",
            record.captionStringForItem(ChartCaptionItemType.ccDate) + "  " + _placeName));
    }

    /// <summary>
    /// A point is on the MC where the local sidereal time equals its right ascension, on the IC 180° away,
    /// and on the Ascendant or Descendant where its hour angle H (rising for H below 0) meets the horizon:
    /// tan(latitude) = -cos(H) / tan(declination). The east longitude is the local less the Greenwich sidereal time.
    /// </summary>
    private IEnumerable<GeoLine> ChartLines(CalculatedChart calculated)
    {
        var parameters = calculated.chartPoints.calcParameters;
        // Example: RAMC 100° and longi 30 (30°W) give GST 130°. A point at RA 40° then has its MC
        // at 40 − 130 = −90, which is 90°W.
        double greenwichSiderealTime = AngleMath.mod360(parameters.RAMCRadix + parameters.longi);
        foreach (var point in calculated.chartPoints.points)
        {
            // House cusps and the chart's own angles get no lines.
            if (point.pointType == TChartPointType.CP_HouseCusp
                || (point.pointType == TChartPointType.CP_Point && PointTables.ChartAnglePoints[point.pointID1]))
                continue;

            // Zodiacal lines convert only the ecliptic degree, at latitude 0, so the point's own
            // latitude is ignored. In mundo lines use its actual RA and declination.
            var equatorial = _settings.LineSystem == AstroMapLineSystem.Zodiacal
                ? TChartPoints.calcPointEquatorial(
                    new TPointCelestial { longitude = point.positionCelestial.longitude, latitude = 0 },
                    parameters.Ob,
                    parameters.SD)
                : point.positionEquatorial;
            // A point with negative RA gets no lines.
            if (equatorial.RA < 0)
                continue;

            double mcLongitude = equatorial.RA - greenwichSiderealTime;
            double tanDeclination = AngleMath.TanDeg(equatorial.Declination);
            // Each line is built at the moment it is yielded, from this point's mcLongitude and
            // tanDeclination.
            GeoLine Line(string kind, Func<double, AstroMapGeoPoint> at, double from, double to)
            {
                var points = new List<AstroMapGeoPoint>();
                for (double step = from; step <= to; step += SampleDegrees)
                    points.Add(at(step));
                return new GeoLine(kind, ColorOf(point), point.getGlyphFull(), point.getNoTheNameFull() + " " + kind, points);
            }
            // range180 wraps the IC's +180 and any overflow back into ±180.
            AstroMapGeoPoint OnMeridian(double longitude, double latitude) => new(AngleMath.range180(longitude), latitude);
            // Atan keeps the latitude within ±90°. Example: declination 20° and H = −180 give
            // atan(1/tan 20°) = 70°, the circumpolar limit 90 − 20. H = −90 gives latitude 0.
            AstroMapGeoPoint OnHorizon(double hourAngle) => new(
                AngleMath.range180(mcLongitude + hourAngle),
                Math.Atan(-AngleMath.CosDeg(hourAngle) / tanDeclination) * 180 / Math.PI);

            if (_settings.ShowMcLines) yield return Line("MC", lat => OnMeridian(mcLongitude, lat), -90, 90);
            if (_settings.ShowIcLines) yield return Line("IC", lat => OnMeridian(mcLongitude + 180, lat), -90, 90);
            // Rising points have negative hour angles, so Asc takes H from −180 to 0 and Dsc from
            // 0 to 180.
            if (_settings.ShowAscLines) yield return Line("Asc", OnHorizon, -180, 0);
            if (_settings.ShowDscLines) yield return Line("Dsc", OnHorizon, 0, 180);
        }
    }

    private static string ColorOf(TChartPoint point)
    {
        // Points other than CP_Point are black. Without a point color catalog the color comes from
        // FromLongInt(0).
        var color = point.pointType == TChartPointType.CP_Point
            ? WheelColor.FromLongInt(ColorCatalog.shared.currentPointColors?.colorForPoint((ChartPoint)point.pointID1) ?? 0)
            : System.Windows.Media.Colors.Black;
        // Alpha is dropped, giving #RRGGBB.
        return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
    }

    /// <summary>
    /// Plots each line through <see cref="AstroMapLinePlotter"/> (which clips it to the map and splits it where it
    /// wraps round the earth) and projects its pieces to pixels of a map of the given size.
    /// </summary>
    private List<AstroMapProjectedFeature> BuildFeatures(AstroMapLatLonViewport? viewport, Size size)
    {
        var started = AstroMapPerformanceDiagnostics.Timestamp();
        var features = new List<AstroMapProjectedFeature>();
        foreach (var line in _lines)
        {
            // A new plotter per line keeps one line's pieces from joining the next. Mercator is
            // used only for the online viewport.
            var plotter = new AstroMapLinePlotter(viewport, useMercatorProjection: viewport is not null);
            for (int i = 0; i < line.Points.Count; i++)
                plotter.plotLineSegWithLat(line.Points[i].lat, line.Points[i].lon, i == 0);
            // This is called after the last point and before LineSegments is read.
            plotter.FinishCurrentSegment();
            foreach (var segment in plotter.LineSegments)
            {
                features.Add(new AstroMapProjectedFeature(
                    line.Kind, line.Color, line.Glyph, line.Info,
                    segment.Select(point => Project(point, viewport, size)).ToList(),
                    Array.Empty<AstroMapProjectedLabel>()));
            }
        }

        // The chart's place is a feature with a label and no line points.
        if (_place is not null)
        {
            features.Add(new AstroMapProjectedFeature(
                "ChartLocation", "#000000", "", _placeName, Array.Empty<AstroMapScreenPoint>(),
                [new AstroMapProjectedLabel(Project(_place, viewport, size), "", "#000000")]));
        }

        AstroMapPerformanceDiagnostics.RecordFeatureBuild(started, features.Count);
        return features;
    }

    /// <summary>Pixels from the map's top left: the whole earth equirectangular offline, Web Mercator online.</summary>
    private static AstroMapScreenPoint Project(AstroMapGeoPoint point, AstroMapLatLonViewport? viewport, Size size)
    {
        if (viewport is null)
            return new AstroMapScreenPoint((point.lon + 180) / 360 * size.Width, (90 - point.lat) / 180 * size.Height);

        static double MercatorY(double latitude)
            => Math.Log(Math.Tan(Math.PI / 4 + Math.Clamp(latitude, -85.05, 85.05) * Math.PI / 360));
        double top = MercatorY(viewport.TopLat);
        double bottom = MercatorY(viewport.TopLat - viewport.LatExtent);
        return new AstroMapScreenPoint(
            (point.lon - viewport.LeftLon) / viewport.LonExtent * size.Width,
            (top - MercatorY(point.lat)) / (top - bottom) * size.Height);
    }

    // ------------------------------------------------------------------ the maps

    /// <summary>The map's rectangle under the caption, 2:1 for the whole earth offline.</summary>
    private Rect MapRect()
    {
        // Max(1, …) keeps the size positive when the window is smaller than the borders and
        // caption.
        double width = Math.Max(1, MapHost.ActualWidth - 2 * MapBorder);
        double height = Math.Max(1, MapHost.ActualHeight - CaptionHeight - 2 * MapBorder);
        if (_paradigm == AstroMapParadigm.Plotted)
        {
            // Example: 800×300 of room gives 600×300, and 500×400 gives 500×250.
            width = Math.Min(width, height * 2);
            height = width / 2;
        }
        return new Rect((MapHost.ActualWidth - width) / 2, CaptionHeight + MapBorder, width, height);
    }

    private void Refresh()
    {
        if (!IsLoaded) return;
        var rect = MapRect();
        // Both maps share one rectangle, so switching between them does not move the overlay.
        foreach (FrameworkElement map in new FrameworkElement[] { OfflineMap, WebMap })
        {
            map.Margin = new Thickness(rect.Left, rect.Top, 0, 0);
            map.Width = rect.Width;
            map.Height = rect.Height;
        }

        if (_paradigm == AstroMapParadigm.Plotted)
        {
            var labels = _place is null
                ? Array.Empty<AstroMapProjectedMapLabel>()
                : [new AstroMapProjectedMapLabel(Project(_place, null, rect.Size), _placeName, "city", "#000000", "#FFFFFF", 11, false)];
            Overlay.SetViewportRect(rect);
            // The offline map is the whole earth, so zoom is fixed at 1.
            Overlay.SetOfflineMapState(new AstroMapState(BuildFeatures(null, rect.Size), 1), labels);
        }
        else if (_onlineViewport is not null)
        {
            var state = new AstroMapState(BuildFeatures(_onlineViewport, rect.Size), _onlineZoom);
            AstroMapPerformanceDiagnostics.RecordTransitionStage(AstroMapTransitionStage.FeatureBuildCompleted);
            Overlay.SetOnlineMapState(rect, state);
            AstroMapPerformanceDiagnostics.RecordTransitionStage(AstroMapTransitionStage.OnlineStateCommitted);
        }
        else
        {
            Overlay.SetOfflineMapState(null, Array.Empty<AstroMapProjectedMapLabel>());
        }
    }

    private void SetParadigm(AstroMapParadigm paradigm)
    {
        _paradigm = paradigm;
        bool online = paradigm == AstroMapParadigm.Javascript;
        OfflineMap.Visibility = online ? Visibility.Collapsed : Visibility.Visible;
        WebMap.Visibility = online ? Visibility.Visible : Visibility.Collapsed;
        if (online)
        {
            // Diagnostics restart on each switch, so the stages are timed from this request.
            AstroMapPerformanceDiagnostics.Reset();
            AstroMapPerformanceDiagnostics.RecordTransitionStage(AstroMapTransitionStage.SwitchRequested);
            StartOnlineMap();
        }
        Refresh();
    }

    // ------------------------------------------------------------------ the online map

    private bool HasMapboxToken => !string.IsNullOrEmpty(_mapboxToken);

    /// <summary>The online map needs a token and a connection to Mapbox (only looked for with a token).</summary>
    private void UpdateOnlineAvailability()
    {
        OnlineMapItem.IsEnabled = HasMapboxToken && ReachabilityMapBox.shared.isReachable;
        // Changing SelectedIndex raises SelectionChanged, which switches to the plotted map.
        if (!OnlineMapItem.IsEnabled && MapCombo.SelectedIndex == (int)AstroMapParadigm.Javascript)
            MapCombo.SelectedIndex = (int)AstroMapParadigm.Plotted;
    }

    /// <summary>
    /// Reachability callbacks may come off the UI thread.
    /// </summary>
    private void Reachability_Changed(Reachability reachability) => Dispatcher.InvokeAsync(UpdateOnlineAvailability);

    private async void StartOnlineMap()
    {
        // The browser is set up only once. Later switches reuse the loaded page, which reports its
        // bounds again when it moves or resizes.
        if (WebMap.CoreWebView2 is not null) return;
        try
        {
            AstroMapPerformanceDiagnostics.RecordTransitionStage(AstroMapTransitionStage.BrowserInitializationStarted);
            var environment = await WebView2EnvironmentFactory.EnvironmentAsync();
            AstroMapPerformanceDiagnostics.RecordTransitionStage(AstroMapTransitionStage.EnvironmentReady);
            await WebMap.EnsureCoreWebView2Async(environment);
            AstroMapPerformanceDiagnostics.RecordTransitionStage(AstroMapTransitionStage.WebViewReady);
            var browser = WebMap.CoreWebView2;
            browser.Settings.AreDefaultContextMenusEnabled = false;
            browser.WebMessageReceived += WebMap_WebMessageReceived;
            browser.NavigationCompleted += WebMap_NavigationCompleted;
            AstroMapPerformanceDiagnostics.RecordTransitionStage(AstroMapTransitionStage.NavigationRequested);
            browser.NavigateToString(MapPage());
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            Debug.WriteLine("Astro map: no WebView2 for the online map: " + ex.Message);
            OnlineMapItem.IsEnabled = false;
            MapCombo.SelectedIndex = (int)AstroMapParadigm.Plotted;
        }
    }

    private void WebMap_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        AstroMapPerformanceDiagnostics.RecordTransitionStage(AstroMapTransitionStage.NavigationCompleted);
        // A failed navigation, such as one with no connection, falls back to the plotted map.
        if (!e.IsSuccess)
            MapCombo.SelectedIndex = (int)AstroMapParadigm.Plotted;
    }

    /// <summary>The web map reports the part of the earth it shows each time it moves.</summary>
    private void WebMap_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        AstroMapPerformanceDiagnostics.RecordMapUpdateReceived();
        // The message is the object posted by MapPage. GetProperty throws if a field is missing.
        using var message = JsonDocument.Parse(e.WebMessageAsJson);
        var bounds = message.RootElement;
        double Value(string name) => bounds.GetProperty(name).GetDouble();
        AstroMapPerformanceDiagnostics.RecordTransitionStage(AstroMapTransitionStage.MapLoaded);
        // The west and north edges are the top left. Example: w −30, e 30, n 60, s 20 give extents
        // of 60° and 40°.
        _onlineViewport = new AstroMapLatLonViewport(Value("w"), Value("n"), Value("e") - Value("w"), Value("n") - Value("s"));
        _onlineZoom = Value("zoom");
        AstroMapPerformanceDiagnostics.RecordTransitionStage(AstroMapTransitionStage.FinalViewportReceived);
        Refresh();
        AstroMapPerformanceDiagnostics.RecordMapUpdateProcessed();
    }

    /// <summary>A Mapbox GL map (Web Mercator, held within one earth) centred on the chart's place.</summary>
    private string MapPage()
    {
        var style = AppDefaults.shared.astroMapType == (int)AstroMapType.Satellite ? "satellite-streets-v12" : "light-v11";
        var center = _place ?? new AstroMapGeoPoint(0, 0);
        // Invariant culture writes the coordinates with '.' decimals, as JavaScript needs. The
        // token is JSON-serialized so it arrives as a quoted string literal. maxBounds ±85 keeps
        // the view within the Mercator clamp. Load, move and resize each post the bounds.
        return string.Create(CultureInfo.InvariantCulture, $$"""
            <!DOCTYPE html><html><head><meta charset="utf-8">
            <link href="https://api.mapbox.com/mapbox-gl-js/v3.9.0/mapbox-gl.css" rel="stylesheet">
            <script src="https://api.mapbox.com/mapbox-gl-js/v3.9.0/mapbox-gl.js"></script>
            <style>html, body, #map { margin: 0; height: 100%; }</style></head>
            <body><div id="map"></div><script>
            mapboxgl.accessToken = {{JsonSerializer.Serialize(_mapboxToken)}};
            const map = new mapboxgl.Map({ container: 'map', style: 'mapbox://styles/mapbox/{{style}}', projection: 'mercator',
                center: [{{center.lon}}, {{center.lat}}], zoom: 1, maxBounds: [[-180, -85], [180, 85]] });
            const post = () => { const b = map.getBounds();
                chrome.webview.postMessage({ w: b.getWest(), e: b.getEast(), n: b.getNorth(), s: b.getSouth(), zoom: map.getZoom() }); };
            ['load', 'move', 'resize'].forEach(name => map.on(name, post));
            </script></body></html>
            """);
    }
}
