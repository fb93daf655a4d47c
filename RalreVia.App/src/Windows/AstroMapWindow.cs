/*
 * Declares seven enums used by the map window. Most have no explicit values, so each member's
 * number is its position from zero; AstroMapAnnotationFrameStyle, AstroMapType,
 * AstroMapZodiacType, AstroMapLineSystem and AstroMapParadigm state their first member as 0
 * explicitly.
 */
using System.Data.Common;
using System.Printing;
using System.Text.Json;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using RalreVia.App.Theme;
using RalreVia.App.Windows;
using RalreVia.Common;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Dynamic;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;
using RalreVia.Rendering;
using RalreVia.SwissEph;
using Microsoft.Web.WebView2.Core;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DateTime = System.DateTime;
using Environment = System.Environment;
using MessageBox = System.Windows.MessageBox;
using PrintDialog = System.Windows.Controls.PrintDialog;
using TimeSpan = System.TimeSpan;

namespace RalreVia.App.Windows;

/// <summary>
/// None is member 0, so it is the value of an uninitialized field of this type.
/// </summary>
public enum AstroMapAnnotationAxisType
{
    None,
    Top,
    Bottom,
    Left,
    Right
}

public enum AstroMapAnnotationFrameStyle
{
    /// <summary>
    /// Numbered from 0 for Ellipse to 4 for RoundedRectWide.
    /// </summary>
    Ellipse = 0,
    Circle,
    Rect,
    RoundedRect,
    RoundedRectWide
}

internal enum AstroMapType
{
    Satellite = 0,
    PlainMap
}

internal enum AstroMapZodiacType
{
    Celestial = 0,
    Geodetic
}

internal enum AstroMapNamesType
{
    Countries,
    Cities,
    None
}

internal enum AstroMapLineSystem
{
    InMundo = 0,
    Zodiacal
}

internal enum AstroMapParadigm
{
    Plotted = 0,
    Javascript
}

/// <summary>
/// The order carries meaning for value comparisons: MapWindowLoaded is 0 and OnlineOverlayRendered
/// is 17, so a stage compares greater than every stage listed before it.
/// </summary>
internal enum AstroMapTransitionStage
{
    MapWindowLoaded,
    SwitchRequested,
    WaitingCoverCaptured,
    OverlayHostShown,
    OfflineMapCollapsed,
    WaitingCoverRendered,
    BrowserInitializationStarted,
    EnvironmentReady,
    WebViewReady,
    NavigationRequested,
    NavigationCompleted,
    MapLoaded,
    MapFrameReady,
    MapIdle,
    FinalViewportReceived,
    FeatureBuildCompleted,
    OnlineStateCommitted,
    OnlineOverlayRendered
}
