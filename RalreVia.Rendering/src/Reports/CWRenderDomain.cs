using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace RalreVia.Rendering.Reports;

// MARK: - Style model

/// <summary>
/// Text style. Defaults: Arial 12 pt, normal weight and style, black text,
/// left aligned.
/// </summary>
public sealed class CWTextStyle
{
    public string        FontFamily  { get; set; } = "Arial";
    public double        FontSize    { get; set; } = 12.0;
    public FontWeight    FontWeight  { get; set; } = FontWeights.Normal;
    public System.Windows.FontStyle FontStyle   { get; set; } = FontStyles.Normal;
    public Brush         Foreground  { get; set; } = Brushes.Black;
    public TextAlignment Alignment    { get; set; } = TextAlignment.Left;
    public double        SpacingBefore { get; set; }
    public double        SpacingAfter  { get; set; }

    // --- Line height ---
    public double MinimumLineHeight { get; set; }

    /// <summary>
    /// When true the text is meant to be justified, so both margins appear straight.
    /// </summary>
    public bool Justified { get; set; }

    /// <summary>
    /// A true flag forces Bold or Italic. A false flag keeps the style's own FontWeight or
    /// FontStyle, so it cannot turn off a bold or italic style.
    /// </summary>
    internal Typeface Typeface(bool bold, bool italic) =>
        new(new FontFamily(FontFamily),
            italic ? FontStyles.Italic : FontStyle,
            bold ? FontWeights.Bold : FontWeight,
            FontStretches.Normal);
}

/// <summary>
/// Mapping from TextType to CWTextStyle. Unregistered types fall back to the
/// body text style, or to a default style when none is registered.
/// </summary>
public sealed class CWRenderStyleSet
{
    /// <summary>
    /// Holds one style per text type. A later SetTextStyle for the same type replaces the earlier
    /// one.
    /// </summary>
    private readonly Dictionary<TTextType, CWTextStyle> _textStylesByType = new();

    public CWTextStyle TableHeaderStyle { get; set; }
    public CWTextStyle TableBodyStyle   { get; set; }

    /// <summary>
    /// The lookup order is the exact type, then txBodyText, then a new default style. The default
    /// is created on each miss, so changes made to it are never kept.
    /// </summary>
    public CWTextStyle TextStyleForType(TTextType textType) =>
        _textStylesByType.TryGetValue(textType, out CWTextStyle style)
            ? style
            : _textStylesByType.TryGetValue(TTextType.txBodyText, out CWTextStyle body)
                ? body
                : new CWTextStyle();

    /// <summary>Registers or overrides the style for a text type.</summary>
    public void SetTextStyle(CWTextStyle style, TTextType textType) =>
        _textStylesByType[textType] = style;
}

// MARK: - Render document model

public sealed class CWRenderBlock
{
    public CWRenderBlockKind Kind     { get; set; }
    public string Text                { get; set; } = "";
    public TTextType TextType         { get; set; }
    public int SpacerLines            { get; set; }
    public string ImageFilePath       { get; set; } = "";
    public ImageSource? Image         { get; set; }
    public double ImageWidthRatio     { get; set; }
    public IReadOnlyList<string> TableHeaders { get; set; } = Array.Empty<string>();
    public IReadOnlyList<IReadOnlyList<string>> TableRows { get; set; } =
        Array.Empty<IReadOnlyList<string>>();

    /// <summary>
    /// Relative column widths.
    /// </summary>
    public IReadOnlyList<double> TableColumnWidthWeights { get; set; } = Array.Empty<double>();

    /// <summary>
    /// Optional color for Rule blocks. Null leaves the choice to the renderer.
    /// </summary>
    public Brush RuleColor { get; set; }
    /// <summary>
    /// 1 pt converts to about 1.333 DIPs.
    /// </summary>
    public double RuleThickness { get; set; } = CWRenderDefaults.PointsToDips(1.0);
}

public sealed class CWRenderCoverPage
{
    public string Title                    { get; set; } = "";
    public string Subtitle                 { get; set; } = "";
    public string ForText                  { get; set; } = "";
    public string Author                   { get; set; } = "";
    public string Translator               { get; set; } = "";
    public IReadOnlyList<string> ComplimentsLines { get; set; } = Array.Empty<string>();
    public ImageSource? Image              { get; set; }
    public double ImageWidthRatio          { get; set; }
}

public sealed class CWRenderDocument
{
    public IReadOnlyList<CWRenderBlock> RenderBlocks { get; set; } = Array.Empty<CWRenderBlock>();
    public CWRenderStyleSet StyleSet { get; set; } = new();
    public string ReportHeaderText  { get; set; } = "";
    public CWRenderCoverPage? CoverPage { get; set; }
    /// <summary>
    /// The default is A4 portrait, about 793.6 × 1122.4 DIPs.
    /// </summary>
    public Size PageSize    { get; set; } = CWRenderDefaults.A4PortraitSize;
    public Thickness PageMargins { get; set; } = CWRenderDefaults.DefaultPageMargins;
}

// MARK: - Defaults

public static class CWRenderDefaults
{
    // WPF measures in device-independent pixels (1/96 inch); PDF layout math
    // is in typographic points (1/72 inch). Every absolute size is scaled by
    // 4/3 so a 1:1 mapping to PDF produces true-size pages.
    private const double DipPerPoint = 96.0 / 72.0;

    /// <summary>
    /// For example, 60 pt becomes 80 DIPs and 12 pt becomes 16 DIPs.
    /// </summary>
    public static double PointsToDips(double points) => points * DipPerPoint;

    // A4 as 595.2 × 841.8 points
    public static readonly Size A4PortraitSize =
        new(PointsToDips(595.2), PointsToDips(841.8));

    /// <summary>
    /// These are the same numbers as portrait with width and height swapped.
    /// </summary>
    public static readonly Size A4LandscapeSize =
        new(PointsToDips(841.8), PointsToDips(595.2));

    public static readonly Brush GoldTextBrush =
        new SolidColorBrush(Color.FromRgb(168, 153, 80));

    /// <summary>
    /// This is the same brush instance as GoldTextBrush, so a change made through one of them shows
    /// through both.
    /// </summary>
    public static readonly Brush GoldRuleBrush = GoldTextBrush;

    // Margins: left/right = 60pt, top = 10pt, bottom = 50pt
    public static readonly Thickness DefaultPageMargins =
        new(PointsToDips(60), PointsToDips(10), PointsToDips(60), PointsToDips(50));
}
