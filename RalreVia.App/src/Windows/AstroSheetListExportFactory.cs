/*
 * Turns a list page object into paginated export content. It estimates how many list items fit on
 * a portrait page of the chosen paper, creates the output folder and hands back a callback that
 * builds one page visual per index. Each page visual renders a clone of the list restricted to its
 * own slice of items, under a small header with chart names and a page number. `ContentRect` and
 * `HeaderHeight` feed both the estimate and the drawing, so page counts match what gets drawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Planets;
using RalreVia.Rendering.Pages;

namespace RalreVia.App.Windows;

internal static class AstroSheetListExportFactory
{
	/// <summary>
	/// Applied on all four sides, so `ContentRect` subtracts it twice from each dimension.
	/// </summary>
	private const double Margin = 44.0;

	/// <summary>
	/// Reserved above the list. Both `CalculateItemsPerPage` and `OnRender` subtract it, keeping
	/// the estimate and the drawn area the same height.
	/// </summary>
	private const double HeaderHeight = 28.0;

	private const double HeaderFontSize = 13.0;

	private const double ListLineHeightRatio = 1.43;

	/// <summary>
	/// Returns null when the list has no data items. Otherwise the export folder is created on disk
	/// as a side effect, before anything is saved.
	/// </summary>
	public static PaginatedExportContent? Create(AGPageObjectList source, PrintPaperSizeKind paperKind)
	{
		if (source.dataItems.Count == 0)
		{
			return null;
		}
		AGPage? parentPage = source.parentPage;
		Size pageSize = PrintPaperSizes.PortraitSize(paperKind);
		int itemsPerPage = CalculateItemsPerPage(source, pageSize);
		// For example, 45 items at 20 per page gives Ceiling(2.25) = 3 pages.
		int pageCount = Math.Max(1, (int)Math.Ceiling((double)source.dataItems.Count / itemsPerPage));
		string sheetName = ExportShareService.SanitizeFileName(parentPage?.title ?? "Astro Sheet");
		string folder = Path.Combine(ExportShareService.DefaultAstroSheetsFolder(), sheetName);
		Directory.CreateDirectory(folder);
		string defaultFileName = ExportShareService.SanitizeFileName(string.IsNullOrWhiteSpace(parentPage?.chartNamesList) ? sheetName : parentPage.chartNamesList);
		// One list is shared by every page visual, so all pages draw from the same chart sequence.
		IReadOnlyList<CalculatedChart> charts = source.calculatedCharts.ToList();
		// `CreatePageVisual` captures `pageSize`, `source`, `charts` and `itemsPerPage`, and
		// builds a visual only when a page index is requested.
		return new PaginatedExportContent
		{
			Title = (string.IsNullOrWhiteSpace(parentPage?.title) ? "RalreVia List" : parentPage.title),
			DefaultFileName = defaultFileName,
			DefaultDirectory = folder,
			PageSize = pageSize,
			PageCount = pageCount,
			SavePdfDialogTitle = "Save Full List PDF",
			CreatePageVisual = (int pageIndex) => new AstroSheetListPageVisual(pageSize, source, charts, pageIndex, itemsPerPage)
		};
	}

	private static Rect ContentRect(Size pageSize)
	{
		// Example: a width of 595 leaves 595 - 88 = 507. The 1.0 floor keeps the size positive on
		// very small pages.
		return new Rect(Margin, Margin, Math.Max(1.0, pageSize.Width - Margin * 2.0), Math.Max(1.0, pageSize.Height - Margin * 2.0));
	}

	private static int CalculateItemsPerPage(AGPageObjectList source, Size pageSize)
	{
		Rect rect = ContentRect(pageSize);
		double listHeight = Math.Max(1.0, rect.Height - HeaderHeight);
		double listWidth = Math.Max(1.0, rect.Width - source.borderWidth * 2.0);
		int blockCount = Math.Max(1, source.blockCount);
		double scale = Math.Max(0.05, rect.Width / 800.0);
		double nominalFontSize = Math.Max(1.0, source.fontSizeNominal);
		// Estimated column width over available width. With nominal 12, relative widths summing to
		// 40, one block and width 500, the ratio is 720/500 = 1.44, so the font shrinks to about
		// 8.33.
		double widthRatio = source.columns.Sum((AGPageObjectColumn c) => c.relativeWidth * nominalFontSize * 1.5) * blockCount / listWidth;
		double fontSize = ((widthRatio > 1.0) ? (nominalFontSize / widthRatio) : nominalFontSize);
		fontSize = Math.Min(source.fontSizeMaximum * scale, fontSize);
		// The minimum is applied last, so it wins when it exceeds the maximum.
		fontSize = Math.Max(source.fontSizeMinimum * scale, fontSize);
		// Reduces to `fontSize` * 1.43: a font size of 10 gives 14.3, and a list height of 726
		// then fits Floor(50.77) = 50 lines.
		double lineHeight = Math.Max(1.0, nominalFontSize * ListLineHeightRatio * fontSize / nominalFontSize);
		int lineCount = Math.Max(1, (int)Math.Floor(listHeight / lineHeight));
		// Column headers, header, subheader and footer text each take one line out of the page's
		// line budget.
		int headerLines = (source.includeColumnHeaders ? 1 : 0);
		if (!string.IsNullOrWhiteSpace(source.header.text))
		{
			headerLines++;
		}
		if (!string.IsNullOrWhiteSpace(source.subHeader.text))
		{
			headerLines++;
		}
		if (!string.IsNullOrWhiteSpace(source.footer.text))
		{
			headerLines++;
		}
		// At least one item line per block remains even when headers fill the page; each block
		// then holds `itemLines` items.
		int itemLines = Math.Max(1, lineCount - headerLines);
		return Math.Max(1, itemLines * blockCount);
	}

	private sealed class AstroSheetListPageVisual : FrameworkElement
	{
		private static readonly Typeface HeaderTypeface = new Typeface("Segoe UI");

		private static readonly Brush HeaderBrush = Brushes.DimGray;

		private static readonly Brush LineBrush = Brushes.Gray;

		private readonly Size pageSize;

		private readonly AGPageObjectList source;

		private readonly IReadOnlyList<CalculatedChart> charts;

		private readonly int pageIndex;

		private readonly int itemsPerPage;

		public AstroSheetListPageVisual(Size pageSize, AGPageObjectList source, IReadOnlyList<CalculatedChart> charts, int pageIndex, int itemsPerPage)
		{
			this.pageSize = pageSize;
			this.source = source;
			this.charts = charts;
			this.pageIndex = pageIndex;
			this.itemsPerPage = itemsPerPage;
		}

		/// <summary>
		/// Always reports the fixed page size, whatever space is offered.
		/// </summary>
		protected override Size MeasureOverride(Size availableSize)
		{
			return pageSize;
		}

		protected override void OnRender(DrawingContext dc)
		{
			dc.DrawRectangle(Brushes.White, null, new Rect(pageSize));
			DrawDocumentHeader(dc);
			Rect rect = ContentRect(pageSize);
			Rect visibleRect = new Rect(rect.Left, rect.Top + HeaderHeight, rect.Width, Math.Max(1.0, rect.Height - HeaderHeight));
			// Renders a fresh clone every time, so the per-page slicing below never alters the
			// shared source object.
			AGPageObjectList aGPageObjectList = (AGPageObjectList)source.ClonePageObject();
			aGPageObjectList.parentView = this;
			aGPageObjectList.parentPage = source.parentPage;
			aGPageObjectList.reverseVideo = false;
			aGPageObjectList.frameRatios = new Rect(0.0, 0.0, 1.0, 1.0);
			aGPageObjectList.marginWidth = 0.0;
			aGPageObjectList.header.showConfigurationIcon = false;
			aGPageObjectList.allowScrolling = true;
			// Page index 2 at 20 per page draws items 40 to 59.
			aGPageObjectList.itemStartIndex = pageIndex * itemsPerPage;
			aGPageObjectList.maxDataItems = itemsPerPage;
			aGPageObjectList.blockCount = Math.Max(1, source.blockCount);
			aGPageObjectList.chartIndexesToUse = Enumerable.Range(0, charts.Count).ToList();
			// One default coordinate per chart, keeping this list the same length as
			// `chartIndexesToUse`.
			aGPageObjectList.chartCoordinatesToUse = Enumerable.Range(0, charts.Count).Select((int _) => default(ChartCoords)).ToList();
			aGPageObjectList.drawRect(visibleRect, dc, charts.ToList());
		}

		private void DrawDocumentHeader(DrawingContext dc)
		{
			Rect rect = ContentRect(pageSize);
			// Takes 22 of the 28 reserved units, with an underline drawn along its bottom edge.
			Rect headerRect = new Rect(rect.Left, rect.Top, rect.Width, 22.0);
			string chartNamesList = source.parentPage?.chartNamesList ?? "";
			if (!string.IsNullOrWhiteSpace(chartNamesList))
			{
				DrawHeaderText(dc, "For " + chartNamesList, headerRect, TextAlignment.Left);
			}
			// Page numbers shown are 1-based.
			DrawHeaderText(dc, string.Format(CultureInfo.CurrentCulture, "Page {0}", pageIndex + 1), headerRect, TextAlignment.Right);
			dc.DrawLine(new Pen(LineBrush, 0.7), new Point(headerRect.Left, headerRect.Bottom), new Point(headerRect.Right, headerRect.Bottom));
		}

		private void DrawHeaderText(DrawingContext dc, string text, Rect rect, TextAlignment alignment)
		{
			FormattedText formattedText = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, HeaderTypeface, HeaderFontSize, HeaderBrush, VisualTreeHelper.GetDpi(this).PixelsPerDip)
			{
				MaxTextWidth = Math.Max(1.0, rect.Width),
				MaxTextHeight = Math.Max(1.0, rect.Height),
				Trimming = TextTrimming.CharacterEllipsis
			};
			// Clamped to the rect width so right-aligned text never starts left of the rect.
			double textWidth = Math.Min(formattedText.WidthIncludingTrailingWhitespace, rect.Width);
			double x = alignment switch
			{
				TextAlignment.Right => rect.Right - textWidth, 
				TextAlignment.Center => rect.Left + (rect.Width - textWidth) * 0.5, 
				_ => rect.Left, 
			};
			// Centres the text vertically within the header rect.
			double y = rect.Top + (rect.Height - formattedText.Height) * 0.5;
			dc.DrawText(formattedText, new Point(x, y));
		}
	}
}
