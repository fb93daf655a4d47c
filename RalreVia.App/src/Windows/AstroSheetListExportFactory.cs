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
	private const double Margin = 44.0;

	private const double HeaderHeight = 28.0;

	private const double HeaderFontSize = 13.0;

	private const double ListLineHeightRatio = 1.43;

	public static PaginatedExportContent? Create(AGPageObjectList source, PrintPaperSizeKind paperKind)
	{
		if (source.dataItems.Count == 0)
		{
			return null;
		}
		AGPage? parentPage = source.parentPage;
		Size pageSize = PrintPaperSizes.PortraitSize(paperKind);
		int itemsPerPage = CalculateItemsPerPage(source, pageSize);
		int pageCount = Math.Max(1, (int)Math.Ceiling((double)source.dataItems.Count / (double)itemsPerPage));
		string text = ExportShareService.SanitizeFileName(parentPage?.title ?? "Astro Sheet");
		string text2 = Path.Combine(ExportShareService.DefaultAstroSheetsFolder(), text);
		Directory.CreateDirectory(text2);
		string defaultFileName = ExportShareService.SanitizeFileName(string.IsNullOrWhiteSpace(parentPage?.chartNamesList) ? text : parentPage.chartNamesList);
		IReadOnlyList<CalculatedChart> charts = source.calculatedCharts.ToList();
		return new PaginatedExportContent
		{
			Title = (string.IsNullOrWhiteSpace(parentPage?.title) ? "RalreVia List" : parentPage.title),
			DefaultFileName = defaultFileName,
			DefaultDirectory = text2,
			PageSize = pageSize,
			PageCount = pageCount,
			SavePdfDialogTitle = "Save Full List PDF",
			CreatePageVisual = (int pageIndex) => new AstroSheetListPageVisual(pageSize, source, charts, pageIndex, itemsPerPage)
		};
	}

	private static Rect ContentRect(Size pageSize)
	{
		return new Rect(44.0, 44.0, Math.Max(1.0, pageSize.Width - 88.0), Math.Max(1.0, pageSize.Height - 88.0));
	}

	private static int CalculateItemsPerPage(AGPageObjectList source, Size pageSize)
	{
		Rect rect = ContentRect(pageSize);
		double num = Math.Max(1.0, rect.Height - 28.0);
		double num2 = Math.Max(1.0, rect.Width - source.borderWidth * 2.0);
		int num3 = Math.Max(1, source.blockCount);
		double num4 = Math.Max(0.05, rect.Width / 800.0);
		double num5 = Math.Max(1.0, source.fontSizeNominal);
		double num6 = source.columns.Sum((AGPageObjectColumn c) => c.relativeWidth * num5 * 1.5) * (double)num3 / num2;
		double val = ((num6 > 1.0) ? (num5 / num6) : num5);
		val = Math.Min(source.fontSizeMaximum * num4, val);
		val = Math.Max(source.fontSizeMinimum * num4, val);
		double num7 = Math.Max(1.0, num5 * ListLineHeightRatio * val / num5);
		int num8 = Math.Max(1, (int)Math.Floor(num / num7));
		int num9 = (source.includeColumnHeaders ? 1 : 0);
		if (!string.IsNullOrWhiteSpace(source.header.text))
		{
			num9++;
		}
		if (!string.IsNullOrWhiteSpace(source.subHeader.text))
		{
			num9++;
		}
		if (!string.IsNullOrWhiteSpace(source.footer.text))
		{
			num9++;
		}
		int num10 = Math.Max(1, num8 - num9);
		return Math.Max(1, num10 * num3);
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

		protected override Size MeasureOverride(Size availableSize)
		{
			return pageSize;
		}

		protected override void OnRender(DrawingContext dc)
		{
			dc.DrawRectangle(Brushes.White, null, new Rect(pageSize));
			DrawDocumentHeader(dc);
			Rect rect = ContentRect(pageSize);
			Rect visibleRect = new Rect(rect.Left, rect.Top + 28.0, rect.Width, Math.Max(1.0, rect.Height - 28.0));
			AGPageObjectList aGPageObjectList = (AGPageObjectList)source.ClonePageObject();
			aGPageObjectList.parentView = this;
			aGPageObjectList.parentPage = source.parentPage;
			aGPageObjectList.reverseVideo = false;
			aGPageObjectList.frameRatios = new Rect(0.0, 0.0, 1.0, 1.0);
			aGPageObjectList.marginWidth = 0.0;
			aGPageObjectList.header.showConfigurationIcon = false;
			aGPageObjectList.allowScrolling = true;
			aGPageObjectList.itemStartIndex = pageIndex * itemsPerPage;
			aGPageObjectList.maxDataItems = itemsPerPage;
			aGPageObjectList.blockCount = Math.Max(1, source.blockCount);
			aGPageObjectList.chartIndexesToUse = Enumerable.Range(0, charts.Count).ToList();
			aGPageObjectList.chartCoordinatesToUse = Enumerable.Range(0, charts.Count).Select((int _) => default(ChartCoords)).ToList();
			aGPageObjectList.drawRect(visibleRect, dc, charts.ToList());
		}

		private void DrawDocumentHeader(DrawingContext dc)
		{
			Rect rect = ContentRect(pageSize);
			Rect rect2 = new Rect(rect.Left, rect.Top, rect.Width, 22.0);
			string chartNamesList = source.parentPage?.chartNamesList ?? "";
			if (!string.IsNullOrWhiteSpace(chartNamesList))
			{
				DrawHeaderText(dc, "For " + chartNamesList, rect2, TextAlignment.Left);
			}
			DrawHeaderText(dc, string.Format(CultureInfo.CurrentCulture, "Page {0}", pageIndex + 1), rect2, TextAlignment.Right);
			dc.DrawLine(new Pen(LineBrush, 0.7), new Point(rect2.Left, rect2.Bottom), new Point(rect2.Right, rect2.Bottom));
		}

		private void DrawHeaderText(DrawingContext dc, string text, Rect rect, TextAlignment alignment)
		{
			FormattedText formattedText = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, HeaderTypeface, 13.0, HeaderBrush, VisualTreeHelper.GetDpi(this).PixelsPerDip)
			{
				MaxTextWidth = Math.Max(1.0, rect.Width),
				MaxTextHeight = Math.Max(1.0, rect.Height),
				Trimming = TextTrimming.CharacterEllipsis
			};
			double num = Math.Min(formattedText.WidthIncludingTrailingWhitespace, rect.Width);
			double num2 = alignment switch
			{
				TextAlignment.Right => rect.Right - num, 
				TextAlignment.Center => rect.Left + (rect.Width - num) * 0.5, 
				_ => rect.Left, 
			};
			double y = rect.Top + (rect.Height - formattedText.Height) * 0.5;
			dc.DrawText(formattedText, new Point(num2, y));
		}
	}
}
