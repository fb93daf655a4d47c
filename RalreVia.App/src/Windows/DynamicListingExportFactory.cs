/*
 * Builds printable, paginated exports of a dynamic listing, either as a portrait table of line
 * items or as a landscape time map. Each factory method works out how many rows fit on one page
 * and derives the page count. It then hands back a callback that builds one page visual per index:
 * index 0 is a cover page, and every later index renders its own slice of rows. All page visuals
 * share a base class that paints the white page, the running header and print-adjusted text and
 * glyphs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using RalreVia.App.Controls;
using RalreVia.Common.Dynamic;
using RalreVia.Common.Settings;
using RalreVia.Rendering;

namespace RalreVia.App.Windows;

internal static class DynamicListingExportFactory
{
    /// <summary>
    /// Applied on every side; ContentRect subtracts 96, which is twice this value, so the two must
    /// change together.
    /// </summary>
    private const double Margin = 48;
    private const double HeaderHeight = 30;
    private const double RowHeight = 20;
    private const double PageHeaderFontSize = 13;
    private const double ColumnHeaderFontSize = 12;
    private const double BodyTextFontSize = 12;
    private const double GlyphFontSize = 14;
    private const double TimeMapRowHeight = 40;

    /// <summary>
    /// One weight per column, in the same order as ColumnHeaders and ValuesForRow. The weights sum
    /// to 1.405, not 1, and DrawCells divides by that sum, so only their ratios matter.
    /// </summary>
    private static readonly double[] ColumnWeights = [0.06, 0.075, 0.075, 0.075, 0.06, 0.10, 0.11, 0.20, 0.15, 0.10, 0.15, 0.05, 0.15, 0.05];
    private static readonly string[] ColumnHeaders = ["H1", "P1", "Asp", "P2", "H2", "Evt", "Meth", "Date", "Time", "Age", "Pos1", "R", "Pos2", "R"];

    public static PaginatedExportContent CreateLineItems(
        DynamicRun dynamicRun,
        IReadOnlyList<DynamicListingRow> rows,
        string title,
        string defaultFileName,
        string defaultDirectory,
        PrintPaperSizeKind paperKind)
    {
        var pageSize = PrintPaperSizes.PortraitSize(paperKind);
        // Rows that fit below the document header. For example, a content height of 700 gives (700
        // - 30) / 20 = 33.5, floored to 33. Max keeps at least one row per page even on a tiny
        // page.
        var rowsPerPage = Math.Max(1, (int)Math.Floor((ContentRect(pageSize).Height - HeaderHeight) / RowHeight));
        // An empty row list still yields one table page, which shows only the column headers.
        var rowPageCount = Math.Max(1, (int)Math.Ceiling(rows.Count / (double)rowsPerPage));
        return new PaginatedExportContent
        {
            Title = title,
            DefaultFileName = ExportShareService.SanitizeFileName(defaultFileName),
            DefaultDirectory = defaultDirectory,
            PageSize = pageSize,
            PageCount = rowPageCount + 1,
            SavePdfDialogTitle = "Save Dynamic Listing PDF",
            CreatePageVisual = pageIndex => pageIndex == 0
                ? new DynamicCoverPageVisual(pageSize, dynamicRun)
                : new DynamicLineItemsPageVisual(pageSize, dynamicRun, rows, pageIndex, rowsPerPage),
        };
    }

    public static PaginatedExportContent CreateTimeMap(
        DynamicRun dynamicRun,
        IReadOnlyList<IReadOnlyList<TDynamicEvent>> groups,
        DynamicTimeMapHeaderDivisions divisions,
        bool showDates,
        string title,
        string defaultFileName,
        string defaultDirectory,
        PrintPaperSizeKind paperKind)
    {
        var pageSize = PrintPaperSizes.OrientedSize(paperKind, landscape: true);
        // The extra 42 reserves the time map header band and must match headerHeight in
        // DynamicTimeMapPageVisual. For example, a content height of 500 gives (500 - 30 - 42) /
        // 40 = 10.7, floored to 10 groups per page.
        var rowsPerPage = Math.Max(1, (int)Math.Floor((ContentRect(pageSize).Height - HeaderHeight - 42) / TimeMapRowHeight));
        var rowPageCount = Math.Max(1, (int)Math.Ceiling(groups.Count / (double)rowsPerPage));
        return new PaginatedExportContent
        {
            Title = title,
            DefaultFileName = ExportShareService.SanitizeFileName(defaultFileName),
            DefaultDirectory = defaultDirectory,
            PageSize = pageSize,
            PageCount = rowPageCount + 1,
            SavePdfDialogTitle = "Save Dynamic Listing PDF",
            CreatePageVisual = pageIndex => pageIndex == 0
                ? new DynamicCoverPageVisual(pageSize, dynamicRun)
                : new DynamicTimeMapPageVisual(pageSize, dynamicRun, groups, divisions, showDates, pageIndex, rowsPerPage),
        };
    }

    /// <summary>
    /// Max keeps the width and height at 1 or more, so very small pages never produce a negative
    /// rectangle.
    /// </summary>
    private static Rect ContentRect(Size pageSize)
        => new(Margin, Margin, Math.Max(1, pageSize.Width - 96), Math.Max(1, pageSize.Height - 96));

    /// <summary>
    /// Base class for all page visuals. It stores the page size and the run, and subclasses call
    /// base.OnRender first so their content is drawn over the white page.
    /// </summary>
    private abstract class DynamicExportPageVisual : FrameworkElement
    {
        protected static readonly Typeface TextTypeface = new("Segoe UI");
        protected static readonly Brush BlackBrush = Brushes.Black;
        protected static readonly Brush HeaderBrush = Brushes.DimGray;
        protected static readonly Brush BorderBrush = Brushes.Gray;

        protected readonly Size PageSize;
        protected readonly DynamicRun DynamicRun;

        protected DynamicExportPageVisual(Size pageSize, DynamicRun dynamicRun)
        {
            PageSize = pageSize;
            DynamicRun = dynamicRun;
        }

        protected Rect Content => DynamicListingExportFactory.ContentRect(PageSize);

        /// <summary>
        /// Always asks for the full page size, whatever space is offered, so layout matches the
        /// printed page.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize) => PageSize;

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(PageSize));
        }

        protected void DrawDocumentHeader(DrawingContext dc, int pageNumber)
        {
            // The header strip is 24 high, while BodyRectAfterDocumentHeader starts 30 below the
            // content top. This leaves a 6-unit gap under the rule.
            var headerRect = Content;
            headerRect.Height = 24;
            var chartName = ChartName(DynamicRun);
            DrawText(dc, "For " + chartName, headerRect, PageHeaderFontSize, HeaderBrush, TextAlignment.Left);
            DrawText(dc, $"Page {pageNumber}", headerRect, PageHeaderFontSize, HeaderBrush, TextAlignment.Right);
            dc.DrawLine(new Pen(BlackBrush, 0.7), new Point(headerRect.Left, headerRect.Bottom), new Point(headerRect.Right, headerRect.Bottom));
        }

        protected Rect BodyRectAfterDocumentHeader() => new(Content.Left, Content.Top + HeaderHeight, Content.Width, Content.Height - HeaderHeight);

        protected void DrawText(DrawingContext dc, string text, Rect rect, double fontSize, Brush brush, TextAlignment alignment, FontWeight? weight = null)
        {
            // Blank text and zero-size rectangles are skipped before FormattedText is built, so
            // callers can pass empty names freely.
            if (string.IsNullOrWhiteSpace(text) || rect.Width <= 0 || rect.Height <= 0)
            {
                return;
            }

            // Copies the shared typeface and only swaps the weight when one is given, such as
            // semibold for column headers.
            var typeface = new Typeface(TextTypeface.FontFamily, TextTypeface.Style, weight ?? TextTypeface.Weight, TextTypeface.Stretch);
            var formatted = new FormattedText(
                text,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                fontSize,
                PrintBrush(brush),
                VisualTreeHelper.GetDpi(this).PixelsPerDip)
            {
                MaxTextWidth = Math.Max(1, rect.Width),
                MaxTextHeight = Math.Max(1, rect.Height),
                Trimming = TextTrimming.CharacterEllipsis,
            };

            // Trimmed text never reports more than the cell width. Left alignment adds a 2-unit
            // inset and right alignment sits flush. Centering a 40-wide text in a 100-wide cell
            // puts x at rect.Left + 30, and the text is also centered vertically.
            var width = Math.Min(formatted.WidthIncludingTrailingWhitespace, rect.Width);
            var x = alignment switch
            {
                TextAlignment.Right => rect.Right - width,
                TextAlignment.Center => rect.Left + ((rect.Width - width) * 0.5),
                _ => rect.Left + 2,
            };
            var y = rect.Top + ((rect.Height - formatted.Height) * 0.5);
            dc.DrawText(formatted, new Point(x, y));
        }

        protected void DrawGlyph(DrawingContext dc, string text, Rect rect, Brush brush)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            // Glyph cells use FontView with the RalreVia font, centered both ways in the cell. The
            // brush colour goes through PrintBrush first, like plain text does.
            var glyph = new FontView
            {
                text = text,
                textColor = ColorFromBrush(PrintBrush(brush)),
            };
            glyph.loadFont("RalreVia", GlyphFontSize, RalreVia.Rendering.FontStyle.FontStyle_Normal, TextAlignment.Center, FVTextAlignmentVertical.Centre);
            glyph.Draw(dc, rect);
        }

        protected static Brush PrintBrush(Brush brush)
        {
            // Gradient and other non-solid brushes fall back to black.
            if (brush is not SolidColorBrush solid)
            {
                return BlackBrush;
            }

            var color = solid.Color;
            // Rec. 709 luma on a 0 to 1 scale. Near-white colours above 0.88 would vanish on white
            // paper and become black: white gives 1.0 and pure yellow gives about 0.93. Mid gray
            // (128) gives about 0.50 and keeps its colour.
            var luma = ((0.2126 * color.R) + (0.7152 * color.G) + (0.0722 * color.B)) / 255d;
            return luma > 0.88 ? BlackBrush : brush;
        }

        protected static Color ColorFromBrush(Brush brush)
            => brush is SolidColorBrush solid ? solid.Color : Colors.Black;

        /// <summary>
        /// A missing link in the run chain yields an empty string, which DrawText then skips. The
        /// same holds for JobName and EventPlace.
        /// </summary>
        protected static string ChartName(DynamicRun run)
            => run.dynReportRun?.radixPosChart?.chart?.StoredChart.NatalDetails.ChartName ?? "";

        protected static string JobName(DynamicRun run)
            => run.dynReportRun?.dynReportJob?.name ?? "";

        protected static string EventPlace(DynamicRun run)
            => run.dynReportRun?.baseDynChart?.chart?.StoredChart.EventDetails.Place.longName() ?? "";
    }

    private sealed class DynamicCoverPageVisual : DynamicExportPageVisual
    {
        public DynamicCoverPageVisual(Size pageSize, DynamicRun dynamicRun)
            : base(pageSize, dynamicRun)
        {
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // Cover items are placed at fixed fractions of the content height, so their spacing
            // scales with the paper size.
            var rect = Content;
            DrawText(dc, "RalreVia Dynamic Listing", new Rect(rect.Left, rect.Top + (rect.Height * 0.12), rect.Width, 60), 26, BlackBrush, TextAlignment.Center, FontWeights.SemiBold);
            DrawText(dc, JobName(DynamicRun), new Rect(rect.Left, rect.Top + (rect.Height * 0.48), rect.Width, 44), 22, BlackBrush, TextAlignment.Center, FontWeights.SemiBold);
            DrawText(dc, ChartName(DynamicRun), new Rect(rect.Left, rect.Top + (rect.Height * 0.64), rect.Width, HeaderHeight), 16, BlackBrush, TextAlignment.Center);
            DrawText(dc, "Events For", new Rect(rect.Left, rect.Top + (rect.Height * 0.76), rect.Width, 24), GlyphFontSize, HeaderBrush, TextAlignment.Center);
            DrawText(dc, EventPlace(DynamicRun), new Rect(rect.Left, rect.Top + (rect.Height * 0.8), rect.Width, 34), 15, BlackBrush, TextAlignment.Center);
            // The timestamp is taken at render time, in the current culture's short date and time
            // format.
            DrawText(dc, $"Generated {DateTime.Now:g}", new Rect(rect.Left, rect.Bottom - 36, rect.Width, 24), 11, HeaderBrush, TextAlignment.Center);
        }
    }

    private sealed class DynamicLineItemsPageVisual : DynamicExportPageVisual
    {
        private readonly IReadOnlyList<DynamicListingRow> rows;
        private readonly int pageIndex;
        private readonly int rowsPerPage;

        public DynamicLineItemsPageVisual(Size pageSize, DynamicRun dynamicRun, IReadOnlyList<DynamicListingRow> rows, int pageIndex, int rowsPerPage)
            : base(pageSize, dynamicRun)
        {
            this.rows = rows;
            this.pageIndex = pageIndex;
            this.rowsPerPage = rowsPerPage;
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            DrawDocumentHeader(dc, pageIndex);
            var body = BodyRectAfterDocumentHeader();
            var headerRect = new Rect(body.Left, body.Top, body.Width, RowHeight);
            DrawCells(dc, headerRect, ColumnHeaders, null, true);

            // Slice for this page. With 33 rows per page, page index 2 covers rows 33 up to
            // min(Count, 66). The cover's index 0 never reaches this class.
            var start = (pageIndex - 1) * rowsPerPage;
            var end = Math.Min(rows.Count, start + rowsPerPage);
            for (int rowIndex = start; rowIndex < end; rowIndex++)
            {
                // Each row's top comes from its slot, not from how many rows were drawn. A row
                // with no Event is skipped but leaves a blank gap.
                var rowTop = headerRect.Bottom + ((rowIndex - start) * RowHeight);
                var rowRect = new Rect(body.Left, rowTop, body.Width, RowHeight);
                var row = rows[rowIndex];
                if (row.Event == null)
                {
                    continue;
                }
                DrawCells(dc, rowRect, ValuesForRow(row), row, false);
            }
        }

        private void DrawCells(DrawingContext dc, Rect rowRect, IReadOnlyList<string> values, DynamicListingRow? row, bool isHeader)
        {
            // Cells are laid out left to right, each getting its share of the row width by weight,
            // so the last cell ends at the row's right edge.
            var totalWeight = ColumnWeights.Sum();
            double x = rowRect.Left;
            for (int i = 0; i < ColumnWeights.Length; i++)
            {
                var width = rowRect.Width * ColumnWeights[i] / totalWeight;
                var cellRect = new Rect(x, rowRect.Top, width, rowRect.Height);
                var brush = BrushForCell(row, i);
                // Columns 1 to 3 (P1, Asp, P2) draw symbols through DrawGlyph in body rows only.
                // The header row draws their labels as ordinary text.
                var glyphColumn = !isHeader && i is 1 or 2 or 3;
                if (glyphColumn)
                {
                    DrawGlyph(dc, values[i], cellRect, brush);
                }
                else
                {
                    DrawText(dc, values[i], cellRect, isHeader ? ColumnHeaderFontSize : BodyTextFontSize, brush, TextAlignment.Center, isHeader ? FontWeights.SemiBold : null);
                }

                x += width;
            }
        }

        /// <summary>
        /// Must return exactly one value per ColumnWeights entry, in the same order, because
        /// DrawCells indexes it by column position.
        /// </summary>
        private static IReadOnlyList<string> ValuesForRow(DynamicListingRow row) =>
        [
            row.H1,
            row.P1,
            row.Asp,
            row.P2,
            row.H2,
            row.Evt,
            row.Meth,
            row.Date,
            row.Time,
            row.Age,
            row.Pos1,
            row.R1,
            row.Pos2,
            row.R2,
        ];

        /// <summary>
        /// The header row passes null and is drawn in black. In body rows only columns 1, 2, 3, 6,
        /// 12 and 13 take a colour from the row, and PrintBrush may still turn a light one black.
        /// </summary>
        private static Brush BrushForCell(DynamicListingRow? row, int column)
        {
            if (row == null)
            {
                return BlackBrush;
            }

            return column switch
            {
                1 => row.P1Brush,
                2 => row.AspBrush,
                3 => row.P2Brush,
                6 => row.MethBrush,
                12 => row.Pos2Brush,
                13 => row.R2Brush,
                _ => BlackBrush,
            };
        }
    }

    private sealed class DynamicTimeMapPageVisual : DynamicExportPageVisual
    {
        private readonly IReadOnlyList<IReadOnlyList<TDynamicEvent>> groups;
        private readonly DynamicTimeMapHeaderDivisions divisions;
        private readonly bool showDates;
        private readonly int pageIndex;
        private readonly int rowsPerPage;

        public DynamicTimeMapPageVisual(
            Size pageSize,
            DynamicRun dynamicRun,
            IReadOnlyList<IReadOnlyList<TDynamicEvent>> groups,
            DynamicTimeMapHeaderDivisions divisions,
            bool showDates,
            int pageIndex,
            int rowsPerPage)
            : base(pageSize, dynamicRun)
        {
            this.groups = groups;
            this.divisions = divisions;
            this.showDates = showDates;
            this.pageIndex = pageIndex;
            this.rowsPerPage = rowsPerPage;
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            DrawDocumentHeader(dc, pageIndex);
            var start = (pageIndex - 1) * rowsPerPage;
            // The last page may hold fewer groups than rowsPerPage.
            var rows = groups.Skip(start).Take(rowsPerPage).ToList();
            var body = BodyRectAfterDocumentHeader();
            // Called on each render, before the header and rows are drawn.
            DynamicTimeMapLayout.EnsureBrushes(false);
            // Must match the 42 reserved per page in CreateTimeMap, or rows would overflow or
            // leave unused space.
            var headerHeight = 42;
            // Never shorter than one row, so a page with no groups still has a body band inside
            // the border.
            var bodyHeight = Math.Max(TimeMapRowHeight, rows.Count * TimeMapRowHeight);

            var headerRect = new Rect(body.Left, body.Top, body.Width, headerHeight);
            var bodyRect = new Rect(body.Left, headerRect.Bottom, body.Width, bodyHeight);

            // The clip keeps all layout drawing inside the body. Each translate lets
            // DynamicTimeMapLayout draw from a 0,0 origin. Every transform is popped before the
            // next, and the final Pop removes the clip.
            dc.PushClip(new RectangleGeometry(body));
            dc.PushTransform(new TranslateTransform(headerRect.Left, headerRect.Top));
            DynamicTimeMapLayout.DrawHeader(dc, this, new Rect(0, 0, headerRect.Width, headerRect.Height), DynamicRun, divisions);
            dc.Pop();

            dc.PushTransform(new TranslateTransform(bodyRect.Left, bodyRect.Top));
            DynamicTimeMapLayout.DrawRows(
                dc,
                this,
                new Rect(0, 0, bodyRect.Width, bodyRect.Height),
                DynamicRun,
                rows,
                divisions,
                true,
                showDates,
                AppDefaults.shared.dateOrderMonthFirst,
                -1);
            dc.Pop();
            dc.Pop();
            // The border is drawn after the clip is removed, so its outline stays visible. It
            // spans only the header and the drawn rows, not the whole body.
            dc.DrawRectangle(null, new Pen(DynamicExportPageVisual.BorderBrush, 0.7), new Rect(body.Left, body.Top, body.Width, headerRect.Height + bodyRect.Height));
        }
    }
}
