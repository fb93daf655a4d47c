/*
 * Data model of laid-out report pages: text lines with inline style runs, tables, images and rules
 * placed in page rectangles. Everything except a page's Items is set once at construction; Items
 * is filled by adding to the list.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace RalreVia.Rendering.Reports;

// MARK: - Laid-out page model (what CWTextLayout produces and CWRenderPageVisual draws)

internal readonly record struct CWInlineRun(int Start, int Length, bool Bold, bool Italic, bool Underline);

/// <summary>
/// Runs index into Text by Start and Length; text outside every run is drawn in the style's base
/// font.
/// </summary>
internal sealed class CWTextLine
{
    public string Text { get; init; } = "";
    public CWTextStyle Style { get; init; } = new();
    public IReadOnlyList<CWInlineRun> Runs { get; init; } = Array.Empty<CWInlineRun>();
    public TextAlignment Alignment { get; init; }
    /// <summary>
    /// Height is the line's vertical extent; table cells stack wrapped lines by it.
    /// </summary>
    public double Height { get; init; }
    public bool IsParagraphEnd { get; init; }
}

/// <summary>
/// Rows, RowHeights and ColumnWidths are parallel lists read by index.
/// </summary>
internal sealed class CWTablePageItem
{
    public IReadOnlyList<string> Headers { get; init; } = Array.Empty<string>();
    public IReadOnlyList<IReadOnlyList<string>> Rows { get; init; } = Array.Empty<IReadOnlyList<string>>();
    public IReadOnlyList<double> ColumnWidths { get; init; } = Array.Empty<double>();
    public IReadOnlyList<double> RowHeights { get; init; } = Array.Empty<double>();
    public double HeaderHeight { get; init; }
    public CWTextStyle HeaderStyle { get; init; } = new();
    public CWTextStyle BodyStyle { get; init; } = new();
}

/// <summary>
/// Kind decides which one of TextLine, Image, RuleColor or Table is read; the others may stay null.
/// </summary>
internal sealed class CWPageItem
{
    public CWPageItemKind Kind { get; init; }
    public Rect Rect { get; init; }
    public CWTextLine TextLine { get; init; }
    public ImageSource Image { get; init; }
    public Brush RuleColor { get; init; }
    public CWTablePageItem Table { get; init; }
}

internal sealed class CWRenderedPage
{
    public bool IsCoverPage { get; init; }
    public CWRenderCoverPage? CoverPage { get; init; }
    public string HeaderText { get; init; } = "";
    public int PageNumber { get; init; }
    /// <summary>
    /// Get-only, so a page keeps one list and items are appended to it.
    /// </summary>
    public List<CWPageItem> Items { get; } = new();
    public CWRenderStyleSet StyleSet { get; init; } = new();
    public Thickness Margins { get; init; }
}
