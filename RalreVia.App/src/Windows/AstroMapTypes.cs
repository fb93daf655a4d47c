using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace RalreVia.App.Windows;

/// <summary>A place on the earth: longitude (east +) and latitude, in degrees.</summary>
public sealed record AstroMapGeoPoint(double lon, double lat);

/// <summary>
/// A point on the map: 0..1 of the map's width and height (from its bottom left) in the plotter,
/// pixels from the viewport's top left in the overlay.
/// </summary>
public sealed record AstroMapScreenPoint(double X, double Y);

/// <summary>Where a plotted line meets a side ("left", "right", "top", "bottom") of the map.</summary>
public sealed record AstroMapEdgeCrossPoint(AstroMapGeoPoint coordsLonLat, string side);

/// <summary>The part of the earth a map shows: its top-left corner and its extent, in degrees.</summary>
public sealed record AstroMapLatLonViewport(double LeftLon, double TopLat, double LonExtent, double LatExtent);

/// <summary>
/// Where a drawn line meets a side of the map, with the side named as in AstroMapEdgeCrossPoint.
/// </summary>
public sealed record AstroMapLineCrossing(string Side, Point Point);

public sealed record AstroMapMeasureLine(Point Start, Point Current);

/// <summary>The three texts of the caption bar above the map.</summary>
public sealed record AstroMapCaption(string Left, string Center, string Right);

/// <summary>A drawn symbol the pointer can find, with the text it stands for.</summary>
public sealed record AstroMapAnnotation(AstroMapAnnotationAxisType AxisType, Point xyPlotActual, Rect HitRect, string Info, string InterpText);

/// <summary>
/// A badge at a side of the map where a line meets it. AdjustedAxis starts at the position along
/// that side: Projected.X for "top" or "bottom", Projected.Y for any other side, empty included.
/// For example, Projected (120, 40) on "left" starts at 40.
/// </summary>
public sealed record AstroMapEdgeLabel(
    string Text,
    string Side,
    AstroMapAnnotationFrameStyle FrameStyle,
    Color Color,
    string Text2,
    Color Color2,
    Point Projected,
    string FeatureKind,
    string Info,
    string InterpText,
    ImageSource? Image,
    ImageSource? Image2)
{
    /// <summary>The badge's place along its side, moved apart from its neighbours.</summary>
    public double AdjustedAxis { get; init; } = Side is "top" or "bottom" ? Projected.X : Projected.Y;
}

/// <summary>A symbol on a line (Side empty) or at the side of the map where the line meets it.</summary>
public sealed record AstroMapProjectedLabel(
    AstroMapScreenPoint Point,
    string Text,
    string Color,
    string Side = "",
    string Info = "",
    string InterpText = "",
    string Text2 = "",
    string Color2 = "",
    string FrameStyle = "",
    ImageSource? Image = null,
    ImageSource? Image2 = null);

/// <summary>One drawn line (Kind "MC", "IC", "Asc", "Dsc", ...) in overlay pixels, Color as "#RRGGBB".</summary>
public sealed record AstroMapProjectedFeature(
    string Kind,
    string Color,
    string Label,
    string Info,
    IReadOnlyList<AstroMapScreenPoint> Points,
    IReadOnlyList<AstroMapProjectedLabel> Labels,
    bool Dashed = false,
    string InterpText = "",
    ImageSource? Image = null,
    bool SuppressAutoEdgeLabels = false);

/// <summary>A name written on the offline map (Kind "city" is written beside its point).</summary>
public sealed record AstroMapProjectedMapLabel(
    AstroMapScreenPoint Point,
    string Text,
    string Kind,
    string Color,
    string ShadowColor,
    double FontSize,
    bool DrawMarker);

/// <summary>What the overlay draws: the lines, and the map's zoom that scales their width.</summary>
public sealed record AstroMapState(IReadOnlyList<AstroMapProjectedFeature> Features, double Zoom);

/// <summary>Milliseconds from the switch to the online map to each stage (null: not reached).</summary>
public sealed record AstroMapTransitionSnapshot(
    double? MapWindowLoaded,
    double? SwitchRequested,
    double? WaitingCoverCaptured,
    double? OverlayHostShown,
    double? OfflineMapCollapsed,
    double? WaitingCoverRendered,
    double? BrowserInitializationStarted,
    double? EnvironmentReady,
    double? WebViewReady,
    double? NavigationRequested,
    double? NavigationCompleted,
    double? MapLoaded,
    double? MapFrameReady,
    double? MapIdle,
    double? FinalViewportReceived,
    double? FeatureBuildCompleted,
    double? OnlineStateCommitted,
    double? OnlineOverlayRendered);

/// <summary>
/// Counters and timings of map updates, overlay renders and feature builds, with the switch's stage
/// times in Transition.
/// </summary>
public sealed record AstroMapPerformanceSnapshot(
    long MapUpdatesReceived,
    long MapUpdatesProcessed,
    long MapUpdatesCoalesced,
    long IdleMessages,
    long ResizeCommandsSent,
    long OverlayInvalidationRequests,
    long OverlayRenderCount,
    double OverlayRenderMilliseconds,
    double OverlayRenderMaxMilliseconds,
    long FeatureBuildCount,
    double FeatureBuildMilliseconds,
    double FeatureBuildMaxMilliseconds,
    int LastFeatureCount,
    AstroMapTransitionSnapshot Transition);
