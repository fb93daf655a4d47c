/*
 * Serialisable shapes for saved page-window lists: a store holding a page cap and snapshots, and
 * each snapshot holding a page type, a frame, chart data and wheel settings. The frame converts to
 * and from a WPF Rect.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using RalreVia.Common.Settings;

namespace RalreVia.Rendering.Pages;

public sealed class PagesWindowStatesStore {
    public int Version { get; set; } = 1;
    /// <summary>
    /// PagesWindowStatesList replaces non-positive values with its own default when loading.
    /// </summary>
    public int MaxPages { get; set; } = 25;
    public List<PageWindowStateSnapshot> Pages { get; set; } = new List<PageWindowStateSnapshot>();
}

public sealed class PageWindowStateSnapshot {
    public int Version { get; set; } = 1;
    public PageType PageType { get; set; } = PageType.PageType_WheelUni;
    public PageWindowFrame Frame { get; set; } = new PageWindowFrame();
    public string Identifier { get; set; } = "";
    public string ChartNamesList { get; set; } = "";
    public List<string> ChartDataList { get; set; } = new List<string>();
    public double PointerPos360 { get; set; }
    public WheelDialType WheelDialType { get; set; }
    public double AspectRatioXOverY { get; set; } = Pages.kAstroSheetStandardAspectRatio;
    public int StateFlag { get; set; }
}

public sealed class PageWindowFrame {
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; } = 900;
    public double Height { get; set; } = 700;

    public static PageWindowFrame FromRect(Rect rect) => new PageWindowFrame {
        X = rect.X,
        Y = rect.Y,
        Width = rect.Width,
        Height = rect.Height
    };

    /// <summary>
    /// Enforces a minimum size of 300 by 240, so a stored 200 by 100 frame comes back as 300 by
    /// 240; FromRect applies no minimum.
    /// </summary>
    public Rect ToRect() => new Rect(X, Y, Math.Max(300, Width), Math.Max(240, Height));
}
