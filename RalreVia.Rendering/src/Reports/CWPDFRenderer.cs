using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RalreVia.Rendering.Reports;

/// <summary>
/// A report laid out into pages: shown through <see cref="CWRenderPageVisual"/> and written to PDF by
/// <see cref="CWPdfSharpRenderer"/>.
/// </summary>
public sealed class CWRenderedDocument
{
    /// <summary>
    /// Takes the list as given; PaginateDocument passes its own copy.
    /// </summary>
    internal CWRenderedDocument(Size pageSize, IReadOnlyList<CWRenderedPage> pages)
    {
        PageSize = pageSize;
        Pages = pages;
    }

    public Size PageSize { get; }
    internal IReadOnlyList<CWRenderedPage> Pages { get; }
    public int PageCount => Pages.Count;

    public FrameworkElement CreatePageVisual(int pageIndex) => new CWRenderPageVisual(PageSize, Pages[pageIndex]);
}

/// <summary>
/// Lays the blocks of a <see cref="CWRenderDocument"/> out into pages of its size, margins and styles:
/// the cover page first when there is one, then the body pages, each with the report header and its page number.
/// </summary>
public sealed class CWPDFRenderer
{
    /// <summary>
    /// State for one PaginateDocument call. _y is the next free y on _page, in page coordinates.
    /// One instance can't paginate two documents at once.
    /// </summary>
    private CWRenderDocument _document = new();
    private readonly List<CWRenderedPage> _pages = new();
    private CWRenderedPage? _page;
    private Rect _body;
    private double _y;

    public CWRenderedDocument PaginateDocument(CWRenderDocument document)
    {
        _document = document;
        _pages.Clear();
        _page = null;
        var size = document.PageSize;
        var margins = document.PageMargins;
        // CWRenderPageVisual draws the page header one top margin below the content top; the body starts under it.
        var top = margins.Top * 2 + HeaderHeight(document.StyleSet);
        // The Max(1, ...) keeps the body size positive when the margins exceed the page.
        _body = new Rect(margins.Left, top,
            Math.Max(1, size.Width - margins.Left - margins.Right),
            Math.Max(1, size.Height - margins.Bottom - top));

        // The cover page takes page number 1. Place numbers pages from _pages.Count + 1, so the
        // body then starts at 2.
        if (document.CoverPage != null)
            _pages.Add(new CWRenderedPage { IsCoverPage = true, CoverPage = document.CoverPage, PageNumber = 1, StyleSet = document.StyleSet, Margins = margins });
        foreach (var block in document.RenderBlocks)
            AddBlock(block);
        // A document with no blocks still yields one page, carrying the report header.
        if (_pages.Count == 0)
            Place(0);
        // ToList gives the result its own list, because _pages is cleared on the next call.
        return new CWRenderedDocument(size, _pages.ToList());
    }

    internal static double HeaderHeight(CWRenderStyleSet styleSet)
    {
        var style = styleSet.TextStyleForType(TTextType.txPageHeader);
        return Math.Max(style.MinimumLineHeight, style.FontSize * 1.5);
    }

    /// <summary>Width of an image of the given width ratio, as the cover page sizes its image (0.744 is the full width).</summary>
    internal static double ImageWidth(double widthRatio, double contentWidth) =>
        contentWidth * Math.Clamp((widthRatio > 0 ? Math.Min(widthRatio, 0.744) : 0.372) / 0.744, 0.1, 1);

    /// <summary>
    /// A block kind not listed here adds nothing.
    /// </summary>
    private void AddBlock(CWRenderBlock block)
    {
        var style = _document.StyleSet.TextStyleForType(block.TextType);
        switch (block.Kind)
        {
            case CWRenderBlockKind.Paragraph:
                // The lines are placed one by one, so a paragraph can split between pages. Place
                // runs as an argument before Add, so _page exists by the time Add is called.
                Space(style.SpacingBefore);
                foreach (var line in CWTextLayout.Wrap(block.Text, style, _body.Width))
                    Add(new CWPageItem { Kind = CWPageItemKind.TextLine, TextLine = line, Rect = new Rect(_body.Left, Place(line.Height), _body.Width, line.Height) });
                Space(style.SpacingAfter);
                break;
            case CWRenderBlockKind.Spacer:
                // A spacer never opens a page and vanishes at the top of a page.
                Space(block.SpacerLines * LineHeight(style));
                break;
            case CWRenderBlockKind.PageBreak:
                // Dropping the page defers the break to the next Place. Consecutive breaks, or a
                // break at the end, therefore add no blank page.
                _page = null;
                break;
            case CWRenderBlockKind.HorizontalRule:
                Add(new CWPageItem
                {
                    Kind = CWPageItemKind.Rule,
                    RuleColor = block.RuleColor ?? CWRenderDefaults.GoldRuleBrush,
                    Rect = new Rect(_body.Left, Place(block.RuleThickness), _body.Width, block.RuleThickness)
                });
                break;
            case CWRenderBlockKind.Image:
                AddImage(block);
                break;
            case CWRenderBlockKind.Table:
                AddTable(block);
                break;
        }
    }

    private void AddImage(CWRenderBlock block)
    {
        // Path.GetFullPath turns a relative path into one that Uri accepts as absolute. A missing
        // file skips the block without error.
        var image = block.Image ?? (File.Exists(block.ImageFilePath) ? new BitmapImage(new Uri(Path.GetFullPath(block.ImageFilePath))) : null);
        if (image == null)
            return;
        // With a body 500 wide: ratio 0.372 or 0 gives 250, ratio 0.744 or more gives 500, and
        // ratio 0.05 is clamped to 50.
        var width = ImageWidth(block.ImageWidthRatio, _body.Width);
        // Max(1, ...) keeps a zero-width image from dividing by zero.
        var height = width * image.Height / Math.Max(1, image.Width);
        // An image taller than the body is shrunk to one page height, keeping its aspect ratio.
        if (height > _body.Height)
        {
            width *= _body.Height / height;
            height = _body.Height;
        }
        Add(new CWPageItem { Kind = CWPageItemKind.Image, Image = image, Rect = new Rect(_body.Left + (_body.Width - width) / 2, Place(height), width, height) });
    }

    /// <summary>A table goes on as many pages as its rows need; each part repeats the header row.</summary>
    private void AddTable(CWRenderBlock block)
    {
        var headerStyle = _document.StyleSet.TableHeaderStyle ?? _document.StyleSet.TextStyleForType(TTextType.txBodyText);
        var bodyStyle = _document.StyleSet.TableBodyStyle ?? _document.StyleSet.TextStyleForType(TTextType.txBodyText);
        // The table is as wide as its widest row or header; shorter rows get blank cells. With no
        // rows and no headers, the table is dropped.
        var columnCount = block.TableRows.Select(row => row.Count).Append(block.TableHeaders.Count).Max();
        if (columnCount == 0)
            return;
        // Missing or non-positive weights count as 1. Weights [2, 1, 1] on a 400-wide body give
        // columns of 200, 100 and 100.
        var weights = Enumerable.Range(0, columnCount)
            .Select(i => i < block.TableColumnWidthWeights.Count && block.TableColumnWidthWeights[i] > 0 ? block.TableColumnWidthWeights[i] : 1.0)
            .ToList();
        var widths = weights.Select(weight => _body.Width * weight / weights.Sum()).ToList();
        var headerHeight = block.TableHeaders.Count > 0 ? RowHeight(block.TableHeaders, widths, headerStyle) : 0;
        var rowHeights = block.TableRows.Select(row => RowHeight(row, widths, bodyStyle)).ToList();

        var start = 0;
        do
        {
            // Each part takes at least its first row together with the header, so the header never
            // ends a page alone. The loop also always advances, even past a row taller than the
            // body.
            var end = Math.Min(start + 1, rowHeights.Count);
            // With no rows, end equals start and only the header is placed; the do-while still
            // makes that one part.
            var top = Place(headerHeight + (end > start ? rowHeights[start] : 0));
            // Further rows join this part while they still end above the body bottom.
            for (; end < rowHeights.Count && _y + rowHeights[end] <= _body.Bottom; end++)
                _y += rowHeights[end];
            Add(new CWPageItem
            {
                Kind = CWPageItemKind.Table,
                Rect = new Rect(_body.Left, top, _body.Width, _y - top),
                Table = new CWTablePageItem
                {
                    Headers = block.TableHeaders,
                    Rows = block.TableRows.Skip(start).Take(end - start).ToList(),
                    RowHeights = rowHeights.GetRange(start, end - start),
                    ColumnWidths = widths,
                    HeaderHeight = headerHeight,
                    HeaderStyle = headerStyle,
                    BodyStyle = bodyStyle
                }
            });
            start = end;
        } while (start < rowHeights.Count);
    }

    /// <summary>Row height as CWRenderPageVisual fills a cell: wrapped lines from 1 below the top, inset 5 each side.</summary>
    private static double RowHeight(IReadOnlyList<string> cells, IReadOnlyList<double> widths, CWTextStyle style) =>
        2 + Enumerable.Range(0, widths.Count)
            .Select(i => CWTextLayout.Wrap(i < cells.Count ? cells[i] : "", style, Math.Max(1, widths[i] - 10)).Sum(line => line.Height))
            .Append(LineHeight(style))
            .Max();

    /// <summary>
    /// The height of a single line in this style; it relies on Wrap returning at least one line for
    /// "X".
    /// </summary>
    private static double LineHeight(CWTextStyle style) => CWTextLayout.Wrap("X", style, double.MaxValue)[0].Height;

    /// <summary>Vertical space between items; none at the top of a page.</summary>
    private void Space(double height)
    {
        // Space never opens a page or carries over to the next one.
        if (_page != null && _y > _body.Top)
            _y += height;
    }

    /// <summary>Reserves height on the page, opening a new page when the current one can't hold it; returns the top.</summary>
    private double Place(double height)
    {
        // A new page opens when there is none, or when the height doesn't fit and the page already
        // holds something. An item taller than the body therefore lands on a fresh page and
        // overflows, instead of opening pages without end.
        if (_page == null || (_y + height > _body.Bottom && _y > _body.Top))
        {
            _page = new CWRenderedPage
            {
                HeaderText = _document.ReportHeaderText,
                PageNumber = _pages.Count + 1,
                StyleSet = _document.StyleSet,
                Margins = _document.PageMargins
            };
            _pages.Add(_page);
            _y = _body.Top;
        }
        _y += height;
        return _y - height;
    }

    /// <summary>
    /// Valid only after Place has run for the item, which opens _page.
    /// </summary>
    private void Add(CWPageItem item) => _page!.Items.Add(item);
}
