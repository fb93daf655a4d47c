/*
 * Paints one laid-out report page in WPF. It fills the page white, then draws either a cover page
 * or a header followed by the page's positioned items, depending on the page's cover flag. The
 * cover path stacks centered lines from the top by adding each line's height to a running y, and
 * anchors the compliments block upward from the bottom. Plain strings go through DrawStyledText,
 * which wraps them as single-style lines. Every line, including table cell text, reaches
 * DrawTextLine, the only place that builds formatted text at this element's DPI.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RalreVia.Rendering.Reports
{
    internal sealed class CWRenderPageVisual : FrameworkElement
    {
        private static readonly Brush TableLineBrush = Brushes.LightGray;
        private static readonly Brush TableHeaderFillBrush = new SolidColorBrush(Color.FromRgb(230, 230, 230));
        private readonly Size _pageSize;
        private readonly CWRenderedPage _page;

        public CWRenderPageVisual(Size pageSize, CWRenderedPage page)
        {
            _pageSize = pageSize;
            _page = page;
            // Setting Width and Height makes layout size the element to the page, matching what
            // MeasureOverride reports.
            Width = pageSize.Width;
            Height = pageSize.Height;
        }

        /// <summary>
        /// The page size is returned whatever space is offered, so a smaller container clips the
        /// page rather than shrinking it.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            return _pageSize;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The background goes down first with no pen, so everything drawn later sits on white.
            dc.DrawRectangle(Brushes.White, null, new Rect(_pageSize));
            if (_page.IsCoverPage)
            {
                DrawCoverPage(dc);
                return;
            }

            DrawHeader(dc);
            foreach (var item in _page.Items)
            {
                DrawItem(dc, item);
            }
        }

        private void DrawHeader(DrawingContext dc)
        {
            // The header is skipped only when there is no text and the page number is 1 or less.
            // Page 1 with text shows just the text, and page 3 without text shows just "Page 3".
            if (string.IsNullOrWhiteSpace(_page.HeaderText) && _page.PageNumber <= 1)
            {
                return;
            }

            var content = ContentRect();
            var headerStyle = _page.StyleSet.TextStyleForType(TTextType.txPageHeader);
            // The height is 1.5 times the font size, raised to the minimum line height. For
            // example, font 12 with a minimum of 14 gives max(14, 18) = 18.
            var height = Math.Max(headerStyle.MinimumLineHeight, headerStyle.FontSize * 1.5);
            // content.Top already equals the top margin, so with a top margin of 72 the header
            // starts 144 from the page edge. A negative margin adds nothing.
            var headerTopSpace = Math.Max(0, _page.Margins.Top);
            var headerRect = new Rect(content.Left, content.Top + headerTopSpace, content.Width, height);
            if (!string.IsNullOrWhiteSpace(_page.HeaderText))
            {
                // Text and page number share one rectangle and differ only in alignment.
                DrawStyledText(dc, _page.HeaderText, headerStyle, headerRect, TextAlignment.Left);
            }
            if (_page.PageNumber > 1)
            {
                DrawStyledText(dc, $"Page {_page.PageNumber}", headerStyle, headerRect, TextAlignment.Right);
            }
        }

        private void DrawCoverPage(DrawingContext dc)
        {
            var cover = _page.CoverPage;
            if (cover == null)
            {
                return;
            }

            var content = ContentRect();
            // A gold rule 13pt thick is drawn 60pt below the content top. The title then starts
            // 60pt below the rule's top edge.
            var top = content.Top + CWRenderDefaults.PointsToDips(60);
            var rule = CWRenderDefaults.PointsToDips(13);
            dc.DrawRectangle(CWRenderDefaults.GoldRuleBrush, null, new Rect(content.Left, top, content.Width, rule));
            top += CWRenderDefaults.PointsToDips(60);

            var mainHeader = _page.StyleSet.TextStyleForType(TTextType.txMainHeader);
            var subHeader = _page.StyleSet.TextStyleForType(TTextType.txSubHeader);
            var compliments = _page.StyleSet.TextStyleForType(TTextType.txCompliments);
            // Each call returns the y below its line, so blank fields still reserve their height.
            top = DrawCoverLine(dc, cover.Title, mainHeader, content, top);
            top += CWRenderDefaults.PointsToDips(20);
            top = DrawCoverLine(dc, cover.Subtitle, mainHeader, content, top);
            top = DrawCoverLine(dc, cover.ForText, mainHeader, content, top);

            if (cover.Image != null)
            {
                // The ratio is capped at 0.744 and divided by 0.744, giving a fraction of the
                // content width. A non-positive ratio gives 0.372 / 0.744 = 0.5, and 0.5 gives
                // about 0.672.
                var imageRatio = (cover.ImageWidthRatio > 0 ? Math.Min(cover.ImageWidthRatio, 0.744) : 0.372) / 0.744;
                var imageWidth = content.Width * Math.Max(0.1, Math.Min(1, imageRatio));
                // The height keeps the image's aspect ratio, and Max(1, …) avoids dividing by a
                // zero width.
                var imageHeight = imageWidth * cover.Image.Height / Math.Max(1, cover.Image.Width);
                var imageRect = new Rect(
                    content.Left + (content.Width - imageWidth) / 2,
                    top + CWRenderDefaults.PointsToDips(20),
                    imageWidth,
                    imageHeight);
                dc.DrawImage(cover.Image, imageRect);
                top = imageRect.Bottom + CWRenderDefaults.PointsToDips(40);
            }

            // This 40pt gap is added whether or not an image was drawn, so an image is followed by
            // 80pt in total.
            top += CWRenderDefaults.PointsToDips(40);
            top = DrawCoverLine(dc, cover.Author, subHeader, content, top);
            DrawCoverLine(dc, cover.Translator, subHeader, content, top);

            // The block ends 50pt above the content bottom. For example, 3 lines with a 14 line
            // height start 42 + 50 = 92 above it.
            var complimentsTop = content.Bottom - CWRenderDefaults.PointsToDips(50) - (cover.ComplimentsLines.Count * Math.Max(compliments.MinimumLineHeight, compliments.FontSize));
            for (var i = 0; i < cover.ComplimentsLines.Count; i++)
            {
                var rect = new Rect(
                    content.Left,
                    complimentsTop + i * Math.Max(compliments.MinimumLineHeight, compliments.FontSize),
                    content.Width,
                    Math.Max(compliments.MinimumLineHeight, compliments.FontSize));
                DrawStyledText(dc, DecodeBasicHtmlEntities(cover.ComplimentsLines[i]), compliments, rect, TextAlignment.Center);
            }

            // The bottom rule's top sits two rule thicknesses above the content bottom, so it ends
            // one thickness above it.
            dc.DrawRectangle(CWRenderDefaults.GoldRuleBrush, null, new Rect(content.Left, content.Bottom - rule * 2, content.Width, rule));
        }

        /// <summary>
        /// Draws centered text when it is not blank and returns y plus the line height either way.
        /// </summary>
        private double DrawCoverLine(DrawingContext dc, string text, CWTextStyle style, Rect content, double y)
        {
            var height = Math.Max(style.MinimumLineHeight, style.FontSize);
            if (!string.IsNullOrWhiteSpace(text))
            {
                DrawStyledText(dc, text, style, new Rect(content.Left, y, content.Width, height), TextAlignment.Center);
            }

            return y + height;
        }

        private void DrawItem(DrawingContext dc, CWPageItem item)
        {
            // Item kinds not listed here draw nothing.
            switch (item.Kind)
            {
                case CWPageItemKind.TextLine:
                    DrawTextLine(dc, item.TextLine, item.Rect);
                    break;
                case CWPageItemKind.Image:
                    dc.DrawImage(item.Image, item.Rect);
                    break;
                case CWPageItemKind.Rule:
                    dc.DrawRectangle(item.RuleColor, null, item.Rect);
                    break;
                case CWPageItemKind.Table:
                    DrawTable(dc, item.Table, item.Rect);
                    break;
            }
        }

        private void DrawTextLine(DrawingContext dc, CWTextLine line, Rect rect)
        {
            // Using this element's DPI keeps glyph scaling consistent with the display the page is
            // shown on.
            var appDpi = VisualTreeHelper.GetDpi(this);
            var formatted = CWTextLayout.CreateFormattedText(line.Text, line.Style, line.Runs, appDpi.PixelsPerDip, rect.Width);
            formatted.TextAlignment = line.Alignment;
            // The text is centered vertically in the rectangle. When it is taller than the
            // rectangle, the offset clamps to 0 and the text overflows downward.
            dc.DrawText(formatted, new Point(rect.Left, rect.Top + Math.Max(0, (rect.Height - formatted.Height) * 0.5)));
        }

        private void DrawStyledText(DrawingContext dc, string text, CWTextStyle style, Rect rect, TextAlignment alignment)
        {
            // The empty runs array makes the whole string use one style.
            var line = new CWTextLine { Text = text, Style = style, Runs = Array.Empty<CWInlineRun>(), Alignment = alignment, Height = rect.Height };
            DrawTextLine(dc, line, rect);
        }

        private void DrawTable(DrawingContext dc, CWTablePageItem table, Rect rect)
        {
            var y = rect.Top;
            DrawTableRow(dc, table.Headers, table.ColumnWidths, new Rect(rect.Left, y, rect.Width, table.HeaderHeight), table.HeaderStyle, true);
            y += table.HeaderHeight;
            for (var rowIndex = 0; rowIndex < table.Rows.Count; rowIndex++)
            {
                // RowHeights is indexed in parallel with Rows, so it needs at least as many
                // entries as there are rows.
                var height = table.RowHeights[rowIndex];
                DrawTableRow(dc, table.Rows[rowIndex], table.ColumnWidths, new Rect(rect.Left, y, rect.Width, height), table.BodyStyle, false);
                y += height;
            }
        }

        private void DrawTableRow(DrawingContext dc, System.Collections.Generic.IReadOnlyList<string> row, System.Collections.Generic.IReadOnlyList<double> columnWidths, Rect rect, CWTextStyle style, bool isHeader)
        {
            // Each row gets its own outline. The header row is filled gray and body rows are
            // transparent.
            dc.DrawRectangle(isHeader ? TableHeaderFillBrush : Brushes.Transparent, new Pen(TableLineBrush, 1), rect);
            var x = rect.Left;
            for (var columnIndex = 0; columnIndex < columnWidths.Count; columnIndex++)
            {
                var columnWidth = columnWidths[columnIndex];
                var cell = new Rect(x, rect.Top, columnWidth, rect.Height);
                // Separators are drawn only between columns, because the row outline already
                // supplies the outer edges.
                if (columnIndex > 0)
                {
                    dc.DrawLine(new Pen(TableLineBrush, 1), new Point(cell.Left, rect.Top), new Point(cell.Left, rect.Bottom));
                }

                // Rows shorter than the column list get blank cells, and values beyond the last
                // column are ignored.
                var value = columnIndex < row.Count ? row[columnIndex] : "";
                // There is 5 units of padding on each side of the cell. Wrapped lines are not
                // limited to the row height.
                var lines = CWTextLayout.Wrap(value, style, Math.Max(1, columnWidth - 10));
                var textY = cell.Top + 1;
                foreach (var line in lines)
                {
                    DrawTextLine(dc, line, new Rect(cell.Left + 5, textY, Math.Max(1, columnWidth - 10), line.Height));
                    textY += line.Height;
                }

                x += columnWidth;
            }
        }

        private Rect ContentRect()
        {
            // The content area is the page minus its margins, with each dimension at least 1.
            return new Rect(_page.Margins.Left, _page.Margins.Top, Math.Max(1, _pageSize.Width - _page.Margins.Left - _page.Margins.Right), Math.Max(1, _pageSize.Height - _page.Margins.Top - _page.Margins.Bottom));
        }

        internal static string DecodeBasicHtmlEntities(string text)
        {
            // The replacements run in sequence, so output from the first can match later ones. For
            // example, "&amp;lt;" becomes "&lt;" and then "<".
            return text
                .Replace("&amp;", "&", StringComparison.Ordinal)
                .Replace("&lt;", "<", StringComparison.Ordinal)
                .Replace("&gt;", ">", StringComparison.Ordinal)
                .Replace("&quot;", "\"", StringComparison.Ordinal)
                .Replace("&#39;", "'", StringComparison.Ordinal);
        }
    }
}
