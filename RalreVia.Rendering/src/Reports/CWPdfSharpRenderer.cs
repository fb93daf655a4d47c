/*
 * Turns laid-out report pages into a PDF file. Save creates one PDF page per rendered page and
 * stores that page's graphics, page model and content rectangle in fields, which every Draw method
 * reads, so drawing only happens inside Save's loop. Cover pages go to DrawCoverPage. Other pages
 * get a header line, and then each item is sent by kind to text, image, rule or table drawing.
 * Text is cut into pieces at inline-run boundaries (and after spaces when justified), because an
 * XFont has a single style. The nested resolver gives PDFsharp font bytes taken from WPF glyph
 * typefaces, and the static constructor registers it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace RalreVia.Rendering.Reports;

/// <summary>
/// Writes a <see cref="CWRenderedDocument"/> to a PDF file with PDFsharp, drawing each page as
/// <see cref="CWRenderPageVisual"/> draws it. The page is drawn in WPF device-independent pixels
/// (<see cref="XGraphicsUnit.Presentation"/>), so every size of the laid-out page maps 1:1.
/// </summary>
public sealed class CWPdfSharpRenderer
{
    /// <summary>
    /// Cell border colour; ToXColor folds the brush's opacity into the alpha.
    /// </summary>
    private static readonly XColor TableLineColor = ToXColor(Brushes.LightGray);
    /// <summary>
    /// Fills only the header row, behind its text.
    /// </summary>
    private static readonly XColor TableHeaderFillColor = XColor.FromArgb(230, 230, 230);

    /// <summary>
    /// Per-page state: Save assigns all three before any Draw method runs, and each page overwrites
    /// them.
    /// </summary>
    private XGraphics _gfx = null!;
    private CWRenderedPage _page = null!;
    /// <summary>
    /// Page area inside the margins, in DIPs; every horizontal position is measured from it.
    /// </summary>
    private Rect _content;

    static CWPdfSharpRenderer()
    {
        // PDFsharp needs a resolver before the first XFont is built; ??= keeps one that is already
        // set.
        GlobalFontSettings.FontResolver ??= new CWPdfFontResolver();
    }

    public void Save(CWRenderedDocument document, string path, string title)
    {
        using var pdf = new PdfDocument();
        pdf.Info.Title = title;
        var size = document.PageSize;
        foreach (var page in document.Pages)
        {
            var pdfPage = pdf.AddPage();
            // FromPresentation reads the value as 1/96 inch, so the PDF page has the same physical
            // size as the WPF page.
            pdfPage.Width = XUnit.FromPresentation(size.Width);
            pdfPage.Height = XUnit.FromPresentation(size.Height);
            // With the Presentation unit, every coordinate passed to gfx is in DIPs. The graphics
            // object is disposed at the end of each iteration, including the continue for cover
            // pages.
            using var gfx = XGraphics.FromPdfPage(pdfPage, XGraphicsUnit.Presentation);
            _gfx = gfx;
            _page = page;
            // Math.Max(1, …) keeps the size positive when the margins exceed the page, because a
            // WPF Rect rejects a negative width or height.
            _content = new Rect(page.Margins.Left, page.Margins.Top,
                Math.Max(1, size.Width - page.Margins.Left - page.Margins.Right),
                Math.Max(1, size.Height - page.Margins.Top - page.Margins.Bottom));
            // Cover pages draw no header and none of the page's items.
            if (page.IsCoverPage)
            {
                DrawCoverPage(page.CoverPage);
                continue;
            }
            DrawHeader();
            foreach (var item in page.Items)
                DrawItem(item);
        }
        // The file is written only after every page is drawn, so an exception on any page leaves
        // no file.
        pdf.Save(path);
    }

    private void DrawHeader()
    {
        var style = _page.StyleSet.TextStyleForType(TTextType.txPageHeader);
        // The header text and the page number share one rectangle and differ only in alignment.
        var rect = new Rect(_content.Left, _content.Top + Math.Max(0, _page.Margins.Top), _content.Width, CWPDFRenderer.HeaderHeight(_page.StyleSet));
        if (!string.IsNullOrWhiteSpace(_page.HeaderText))
            DrawStyledText(_page.HeaderText, style, rect, TextAlignment.Left);
        // Page 1 shows no number; page 2 shows "Page 2" at the right edge.
        if (_page.PageNumber > 1)
            DrawStyledText($"Page {_page.PageNumber}", style, rect, TextAlignment.Right);
    }

    private void DrawCoverPage(CWRenderCoverPage? cover)
    {
        if (cover == null)
            return;
        // The same gold brush draws the top and bottom rules.
        var gold = new XSolidBrush(ToXColor(CWRenderDefaults.GoldRuleBrush));
        var rule = CWRenderDefaults.PointsToDips(13);
        var top = _content.Top + CWRenderDefaults.PointsToDips(60);
        _gfx.DrawRectangle(gold, _content.Left, top, _content.Width, rule);
        // The rule is 13 pt thick but top moves 60 pt from the rule's top, so the title starts 47
        // pt below the rule.
        top += CWRenderDefaults.PointsToDips(60);

        var mainHeader = _page.StyleSet.TextStyleForType(TTextType.txMainHeader);
        var subHeader = _page.StyleSet.TextStyleForType(TTextType.txSubHeader);
        var compliments = _page.StyleSet.TextStyleForType(TTextType.txCompliments);
        // Only the title gets an extra 20 pt gap after it; subtitle and "for" text follow straight
        // on.
        top = DrawCoverLine(cover.Title, mainHeader, top) + CWRenderDefaults.PointsToDips(20);
        top = DrawCoverLine(cover.Subtitle, mainHeader, top);
        top = DrawCoverLine(cover.ForText, mainHeader, top);
        if (cover.Image != null)
        {
            // Height keeps the aspect ratio: width 300 for a 600×400 image gives height 200.
            // Math.Max(1) avoids a division by zero for an empty image.
            var width = CWPDFRenderer.ImageWidth(cover.ImageWidthRatio, _content.Width);
            var rect = new Rect(_content.Left + (_content.Width - width) / 2, top + CWRenderDefaults.PointsToDips(20),
                width, width * cover.Image.Height / Math.Max(1, cover.Image.Width));
            DrawImage(cover.Image, rect);
            top = rect.Bottom + CWRenderDefaults.PointsToDips(40);
        }
        // With an image, the author line starts 80 pt below it (40 added after the image plus 40
        // here); without one, 40 pt below the last line.
        top = DrawCoverLine(cover.Author, subHeader, top + CWRenderDefaults.PointsToDips(40));
        DrawCoverLine(cover.Translator, subHeader, top);

        // The compliments block is anchored at the bottom and grows upwards: 3 lines of height 16
        // start 48 DIPs above the point 50 pt over the content bottom.
        var lineHeight = Math.Max(compliments.MinimumLineHeight, compliments.FontSize);
        var complimentsTop = _content.Bottom - CWRenderDefaults.PointsToDips(50) - cover.ComplimentsLines.Count * lineHeight;
        for (var i = 0; i < cover.ComplimentsLines.Count; i++)
            DrawStyledText(CWRenderPageVisual.DecodeBasicHtmlEntities(cover.ComplimentsLines[i]), compliments,
                new Rect(_content.Left, complimentsTop + i * lineHeight, _content.Width, lineHeight), TextAlignment.Center);
        // The bottom rule's top sits two rule heights above the content bottom.
        _gfx.DrawRectangle(gold, _content.Left, _content.Bottom - rule * 2, _content.Width, rule);
    }

    private double DrawCoverLine(string text, CWTextStyle style, double y)
    {
        // A blank field still returns y advanced by its line height, so later cover lines keep
        // their positions.
        var height = Math.Max(style.MinimumLineHeight, style.FontSize);
        if (!string.IsNullOrWhiteSpace(text))
            DrawStyledText(text, style, new Rect(_content.Left, y, _content.Width, height), TextAlignment.Center);
        return y + height;
    }

    private void DrawItem(CWPageItem item)
    {
        // Any other kind draws nothing.
        switch (item.Kind)
        {
            case CWPageItemKind.TextLine:
                DrawTextLine(item.TextLine, item.Rect);
                break;
            case CWPageItemKind.Image:
                DrawImage(item.Image, item.Rect);
                break;
            case CWPageItemKind.Rule:
                _gfx.DrawRectangle(new XSolidBrush(ToXColor(item.RuleColor)), ToXRect(item.Rect));
                break;
            case CWPageItemKind.Table:
                DrawTable(item.Table, item.Rect);
                break;
        }
    }

    /// <summary>
    /// Builds a single line with no runs, so the whole string is drawn in the style's base font.
    /// </summary>
    private void DrawStyledText(string text, CWTextStyle style, Rect rect, TextAlignment alignment) =>
        DrawTextLine(new CWTextLine { Text = text, Style = style, Alignment = alignment, Height = rect.Height }, rect);

    /// <summary>
    /// Draws a line run by run (XFont carries one weight, slant and underline). A justified line that
    /// does not end its paragraph is cut after each space, and the spare width is shared among them.
    /// </summary>
    private void DrawTextLine(CWTextLine line, Rect rect)
    {
        var style = line.Style;
        // XFont has only regular and bold, so SemiBold and heavier weights map to bold.
        var baseBold = style.FontWeight.ToOpenTypeWeight() >= FontWeights.SemiBold.ToOpenTypeWeight();
        var baseItalic = style.FontStyle != FontStyles.Normal;
        // The last line of a justified paragraph falls through to left alignment in the switch
        // below.
        var justify = line.Alignment == TextAlignment.Justify && !line.IsParagraphEnd;
        var pieces = new List<(string Text, XFont Font, double Width)>();
        for (var start = 0; start < line.Text.Length;)
        {
            // Finds the run covering start; when none does, this is the default struct with Length
            // 0.
            var run = line.Runs.FirstOrDefault(r => start >= r.Start && start < r.Start + r.Length);
            // Outside a run, the piece ends at the next run's start or at the text end. For "abc
            // def" with one bold run at 4..7, the pieces are "abc " (plain) and then "def" (bold).
            var end = run.Length > 0
                ? run.Start + run.Length
                : line.Runs.Select(r => r.Start).Where(s => s > start).Append(line.Text.Length).Min();
            // When justifying, a piece ends just after its first space, so "a bc d" becomes "a ",
            // "bc ", "d".
            var space = justify ? line.Text.IndexOf(' ', start, end - start) : -1;
            if (space >= 0)
                end = space + 1;
            // Run flags add to the base style; underline comes only from runs.
            var font = new XFont(style.FontFamily, style.FontSize,
                (baseBold || run.Bold ? XFontStyleEx.Bold : 0) |
                (baseItalic || run.Italic ? XFontStyleEx.Italic : 0) |
                (run.Underline ? XFontStyleEx.Underline : 0));
            var text = line.Text[start..end];
            pieces.Add((text, font, _gfx.MeasureString(text, font).Width));
            start = end;
        }
        if (pieces.Count == 0)
            return;

        // Spare width goes negative when the text overflows, which moves right- and centre-aligned
        // text left of rect.
        var spare = rect.Width - pieces.Sum(p => p.Width);
        var gaps = pieces.Count(p => p.Text.EndsWith(' '));
        // Example: 12 spare DIPs and 3 pieces ending in a space give 4 DIPs after each of them.
        var extra = justify && gaps > 0 ? spare / gaps : 0;
        var x = line.Alignment switch
        {
            TextAlignment.Right => rect.Left + spare,
            TextAlignment.Center => rect.Left + spare / 2,
            _ => rect.Left,
        };
        // Centres on the tallest piece's font height; Math.Max(0) pins text to the top when the
        // font is taller than rect.
        var y = rect.Top + Math.Max(0, (rect.Height - pieces.Max(p => p.Font.GetHeight())) * 0.5);
        var brush = new XSolidBrush(ToXColor(style.Foreground));
        foreach (var piece in pieces)
        {
            _gfx.DrawString(piece.Text, piece.Font, brush, x, y, XStringFormats.TopLeft);
            // Pieces are placed by their measured widths, so each style change keeps its true
            // advance.
            x += piece.Width + (piece.Text.EndsWith(' ') ? extra : 0);
        }
    }

    private void DrawTable(CWTablePageItem table, Rect rect)
    {
        var y = rect.Top;
        // The header row comes first; body rows follow, stacked by RowHeights, which needs an
        // entry for every row.
        DrawTableRow(table.Headers, table.ColumnWidths, new Rect(rect.Left, y, rect.Width, table.HeaderHeight), table.HeaderStyle, true);
        y += table.HeaderHeight;
        for (var rowIndex = 0; rowIndex < table.Rows.Count; rowIndex++)
        {
            DrawTableRow(table.Rows[rowIndex], table.ColumnWidths, new Rect(rect.Left, y, rect.Width, table.RowHeights[rowIndex]), table.BodyStyle, false);
            y += table.RowHeights[rowIndex];
        }
    }

    private void DrawTableRow(IReadOnlyList<string> row, IReadOnlyList<double> columnWidths, Rect rect, CWTextStyle style, bool isHeader)
    {
        var pen = new XPen(TableLineColor, 1);
        // Each row strokes its own outline, so edges shared by neighbouring rows are drawn twice.
        _gfx.DrawRectangle(pen, isHeader ? new XSolidBrush(TableHeaderFillColor) : null, ToXRect(rect));
        var x = rect.Left;
        for (var columnIndex = 0; columnIndex < columnWidths.Count; columnIndex++)
        {
            // Text width leaves 5 DIPs of padding on each side, never below 1.
            var textWidth = Math.Max(1, columnWidths[columnIndex] - 10);
            // Only inner column dividers are drawn here; the row outline supplies the outer edges.
            if (columnIndex > 0)
                _gfx.DrawLine(pen, x, rect.Top, x, rect.Bottom);
            var textY = rect.Top + 1;
            // A row shorter than the column list leaves empty cells. Wrapped lines are not clipped
            // to the row height.
            foreach (var line in CWTextLayout.Wrap(columnIndex < row.Count ? row[columnIndex] : "", style, textWidth))
            {
                DrawTextLine(line, new Rect(x + 5, textY, textWidth, line.Height));
                textY += line.Height;
            }
            x += columnWidths[columnIndex];
        }
    }

    /// <summary>PDFsharp reads images from encoded streams, so the WPF image is encoded to PNG first.</summary>
    private void DrawImage(ImageSource image, Rect rect)
    {
        // Bitmaps are encoded as they are; any other ImageSource is rendered to a bitmap first.
        if (image is not BitmapSource bitmap)
        {
            // A vector image (DrawingImage) is rasterised at twice screen resolution.
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
                dc.DrawImage(image, new Rect(0, 0, image.Width, image.Height));
            // 192 DPI is twice 96, so the bitmap has double the pixels yet still measures
            // image.Width × image.Height DIPs.
            var target = new RenderTargetBitmap((int)Math.Ceiling(image.Width * 2), (int)Math.Ceiling(image.Height * 2), 192, 192, PixelFormats.Pbgra32);
            target.Render(visual);
            bitmap = target;
        }
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        var png = new MemoryStream();
        encoder.Save(png);
        // Rewinds the stream so XImage reads the PNG from its start.
        png.Position = 0;
        _gfx.DrawImage(XImage.FromStream(png), ToXRect(rect));
    }

    private static XRect ToXRect(Rect rect) => new(rect.X, rect.Y, rect.Width, rect.Height);

    /// <summary>
    /// Only solid brushes keep their colour; any other brush becomes black. Opacity scales alpha: A
    /// 255 with Opacity 0.5 gives 127.
    /// </summary>
    private static XColor ToXColor(Brush brush) => brush is SolidColorBrush solid
        ? XColor.FromArgb((int)(solid.Color.A * solid.Opacity), solid.Color.R, solid.Color.G, solid.Color.B)
        : XColors.Black;
}

/// <summary>
/// Serves PDFsharp the font files WPF draws the same text with, so the PDF matches the page on screen.
/// The program ships only its glyph font (Fonts/RalreVia.ttf, RalreVia2.ttf, WPF resources of this assembly):
/// the glyph font's name is read from those resources through <see cref="FontView"/>'s pack URIs. Text fonts
/// such as Arial are not shipped and are not substituted by the glyph font (its letters are astrological
/// symbols); WPF's own font lookup finds the installed system font file (the Windows fonts folder), falling back
/// to the system message font as FontView does.
/// </summary>
internal sealed class CWPdfFontResolver : IFontResolver
{
    /// <summary>
    /// Faces keyed by the face name handed to PDFsharp, so GetFont can find the face again.
    /// Resolving the same file again replaces the entry.
    /// </summary>
    private readonly Dictionary<string, GlyphTypeface> _faces = new();

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        // For the glyph font, bold and italic are requested as WPF style simulations of the same
        // file.
        var glyphFontUri = FontView.ResolveGlyphFontUri(familyName);
        GlyphTypeface? face;
        if (glyphFontUri != null)
            face = new GlyphTypeface(glyphFontUri,
                (bold ? StyleSimulations.BoldSimulation : 0) | (italic ? StyleSimulations.ItalicSimulation : 0));
        else if (!Typeface(new FontFamily(familyName), bold, italic).TryGetGlyphTypeface(out face) &&
                 !Typeface(SystemFonts.MessageFontFamily, bold, italic).TryGetGlyphTypeface(out face))
            return null;

        // The font file's URI is the face name. Simulation flags are passed to PDFsharp
        // separately, so it emboldens or slants the glyphs itself.
        var faceName = face.FontUri.AbsoluteUri;
        _faces[faceName] = face;
        return new FontResolverInfo(faceName,
            face.StyleSimulations.HasFlag(StyleSimulations.BoldSimulation),
            face.StyleSimulations.HasFlag(StyleSimulations.ItalicSimulation));
    }

    public byte[]? GetFont(string faceName)
    {
        if (!_faces.TryGetValue(faceName, out var face))
            return null;
        // Copies the whole font file into a byte array for PDFsharp to embed.
        using var font = face.GetFontStream();
        using var bytes = new MemoryStream();
        font.CopyTo(bytes);
        return bytes.ToArray();
    }

    /// <summary>
    /// Requests only Normal or Bold weight and Normal stretch.
    /// </summary>
    private static Typeface Typeface(FontFamily family, bool bold, bool italic) =>
        new(family, italic ? FontStyles.Italic : FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
}
