/*
 * Builds export descriptions for a chart page or for any caller-supplied visual, then offers copy,
 * PNG save, email and print or PDF actions on them. An ExportShareContent bundles a title, a
 * default file name and folder, an A4 print size in DIPs, and two factories: one renders the
 * screen bitmap and one builds a print visual for a given page size. Every factory call creates
 * and lays out a new off-screen element before rendering it with RenderTargetBitmap. PDF export
 * renders the print visual at 144 dpi, encodes it as JPEG and writes a one-page PDF by hand,
 * tracking each object's byte offset for the cross-reference table.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Text;
using Microsoft.Win32;
using RalreVia.Rendering.Pages;

namespace RalreVia.App.Windows
{
   /// <summary>
   /// Static helpers with no instance state. Folder helpers create their directories as a side
   /// effect, so callers can use the returned paths immediately.
   /// </summary>
   public static class ExportShareService
   {
      /// <summary>
      /// 1.5 times the 96 DIP baseline, so 144 dpi. A 100 DIP wide element renders 150 pixels wide.
      /// </summary>
      private const double DefaultDpi = 96.0 * 1.5;
      /// <summary>
      /// A PDF point is 1/72 in and a DIP is 1/96 in, so points = DIPs × 72/96.
      /// </summary>
      private const double PointsPerDip = 0.75;
      private const double A4WidthDip  = 793.7007874; // 210mm at 96 DIPs/in.
      private const double A4HeightDip = 1122.519685; // 297mm at 96 DIPs/in.
      /// <summary>
      /// 48 DIPs is half an inch at 96 per inch.
      /// </summary>
      private const double PrintContentMarginDip = 48.0; // ~12.7mm PDF margin
      /// <summary>
      /// With zero margin, the image is scaled to touch the page edges along its limiting
      /// dimension.
      /// </summary>
      private const double PdfPlacementMarginPoints = 0.0;

      /// <summary>
      /// The page is cloned once here, so later edits to the live page do not change what the
      /// returned factories render. The render size and the snapshot are captured by the lambdas.
      /// The export folder is created immediately, before any export is chosen.
      /// </summary>
      public static ExportShareContent CreatePageContent(AGPage page, Size renderSize, string defaultDirectory = null)
      {
         var pageSnapshot = (AGPage)page.Clone();
         var bitmapSize = NormalisedSize(renderSize);
         var printPageSize = PrintPageSizeFor(pageSnapshot);
         var title = TitleForPage(pageSnapshot);
         // Unlike CreateVisualContent, a supplied defaultDirectory still gets a subfolder named
         // after the sanitised page title.
         var directory = Path.Combine(string.IsNullOrWhiteSpace(defaultDirectory) ? DefaultAstroSheetsFolder() : defaultDirectory,
            SanitizeFileName(pageSnapshot.title));
         
         Directory.CreateDirectory(directory);

         return new ExportShareContent
         {
            Title = title,
            DefaultFileName = DefaultFileNameForPage(pageSnapshot),
            DefaultDirectory = directory,
            PrintPageSize = printPageSize,
            RenderBitmap = () => RenderPageBitmap(pageSnapshot, bitmapSize, usePrintAppearance: false),
            CreatePrintVisual = printableSize => CreatePageVisual(pageSnapshot, NormalisedSize(printableSize), usePrintAppearance: true, includePrintMargin: true),
            SaveImageDialogTitle = "Save Astro Sheet Image",
            SavePdfDialogTitle = "Save Astro Sheet PDF"
         };
      }

      /// <summary>
      /// createVisual receives the target size and a flag that is false for the screen bitmap and
      /// true for printing. A supplied defaultDirectory is used as-is, while the default path adds
      /// a sanitised subfolder under AstroSheets.
      /// </summary>
      public static ExportShareContent CreateVisualContent(
         string title,
         string defaultFileName,
         string subfolderName,
         Size renderSize,
         Func<Size, bool, FrameworkElement> createVisual,
         string defaultDirectory = null)
      {
         var bitmapSize = NormalisedSize(renderSize);
         // Orientation follows the render size: a wider-than-tall view prints on A4 landscape.
         var printPageSize = PrintPageSizeFor(bitmapSize);
         var directory = string.IsNullOrWhiteSpace(defaultDirectory)
            ? Path.Combine(DefaultAstroSheetsFolder(), SanitizeFileName(subfolderName))
            : defaultDirectory;
         
         Directory.CreateDirectory(directory);

         return new ExportShareContent
         {
            Title = title,
            DefaultFileName = SanitizeFileName(defaultFileName),
            DefaultDirectory = directory,
            PrintPageSize = printPageSize,
            RenderBitmap = () => RenderVisualBitmap(createVisual(bitmapSize, false), bitmapSize, DefaultDpi),
            CreatePrintVisual = printableSize =>
            {
               var printSize = NormalisedSize(printableSize);
               var visual = createVisual(printSize, true);

               return CreatePrintSurface(visual, printSize);
            },
            SaveImageDialogTitle = "Save " + title + " Image",
            SavePdfDialogTitle = "Save " + title + " PDF"
         };
      }

      public static ExportShareContent CreatePagesViewContent(Controls.PagesViewControl pagesView, string defaultDirectory = null)
      {
         // Forces a layout pass first so ActualWidth and ActualHeight reflect the current size.
         // The Max(1) guards below cover a control that has not been laid out yet and reports
         // zero.
         pagesView.UpdateLayout();
         var size = new Size(Math.Max(1, pagesView.ActualWidth), Math.Max(1, pagesView.ActualHeight));
         
         return CreatePageContent(pagesView.Page, size, defaultDirectory);
      }

      /// <summary>
      /// A new menu is built on every call and anchored below placementTarget. Each item forwards
      /// the same content to its action.
      /// </summary>
      public static void ShowExportMenu(Window owner, FrameworkElement placementTarget, ExportShareContent content)
      {
         var menu = new ContextMenu();
         var copyItem = new MenuItem { Header = "Copy Image" };
         copyItem.Click += (_, _) => CopyImage(owner, content);
         menu.Items.Add(copyItem);
         var saveImageItem = new MenuItem { Header = "Save Image..." };
         saveImageItem.Click += (_, _) => SaveImageWithDialog(owner, content, false);
         menu.Items.Add(saveImageItem);
         var emailImageItem = new MenuItem { Header = "Email Image..." };
         emailImageItem.Click += (_, _) => EmailShareService.EmailImage(owner, content);
         menu.Items.Add(emailImageItem);
         var printItem = new MenuItem { Header = "Print / Save PDF..." };
         printItem.Click += (_, _) => ShowPrintPreview(owner, content);
         menu.Items.Add(printItem);
         menu.PlacementTarget = placementTarget;
         menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
         menu.IsOpen = true;
      }

      public static void CopyImage(Window owner, ExportShareContent content)
      {
         // Failures from both rendering and the clipboard are caught and shown to the user rather
         // than thrown.
         try
         {
            Clipboard.SetImage(content.RenderBitmap());
         }
         catch (Exception ex)
         {
            ShowError(owner, "Copy Image", "Unable to copy image:\n\n" + ex.Message);
         }
      }

      /// <summary>
      /// Returns the saved path, or null when the dialog is cancelled or saving fails. With
      /// openAfterSave, the file is opened in the shell's default app instead of showing the
      /// saved-file prompt.
      /// </summary>
      public static string SaveImageWithDialog(Window owner, ExportShareContent content, bool openAfterSave)
      {
         var dialog = new SaveFileDialog
         {
            Title = content.SaveImageDialogTitle,
            Filter = "PNG Image (*.png)|*.png|All files (*.*)|*.*",
            InitialDirectory = Directory.Exists(content.DefaultDirectory) ? content.DefaultDirectory : DefaultAstroSheetsFolder(),
            FileName = content.DefaultFileName,
            AddExtension = true,
            DefaultExt = ".png",
            OverwritePrompt = true
         };

         if (dialog.ShowDialog(owner) != true)
         {
            return null;
         }

         // The "All files" filter can return a name without .png. "chart" becomes "chart.png",
         // while "chart.PNG" is kept because the comparison ignores case.
         var filePath = EnsureExtension(dialog.FileName, ".png");
         
         try
         {
            SaveBitmapAsPng(content.RenderBitmap(), filePath);
            if (openAfterSave) Process.Start(new ProcessStartInfo { FileName = filePath, UseShellExecute = true });
            else SavedFilePrompt.Show(owner, filePath);
            
            return filePath;
         }
         catch (Exception ex)
         {
            ShowError(owner, "Save Image", "Unable to save image:\n\n" + filePath + "\n\n" + ex.Message);
            return null;
         }
      }

      /// <summary>
      /// Printing has no separate path; it opens the same preview window as the menu item.
      /// </summary>
      public static void Print(Window owner, ExportShareContent content)
      {
         ShowPrintPreview(owner, content);
      }

      public static void ShowPrintPreview(Window owner, ExportShareContent content)
      {
         ExportPrintPreviewWindow.ShowForContent(owner, content);
      }

      /// <summary>
      /// pageSize is in DIPs. An A4 portrait page at 144 dpi becomes ceil(793.70×1.5) ×
      /// ceil(1122.52×1.5) = 1191 × 1684 pixels.
      /// </summary>
      public static BitmapSource RenderPrintContentBitmap(ExportShareContent content, Size pageSize, double dpi = DefaultDpi)
      {
         var normalisedPageSize = NormalisedSize(pageSize);
         
         return RenderVisualBitmap(content.CreatePrintVisual(normalisedPageSize), normalisedPageSize, dpi);
      }

      public static string SavePdfWithDialog(Window owner, ExportShareContent content, Size? pageSize = null)
      {
         var dialog = new SaveFileDialog
         {
            Title = content.SavePdfDialogTitle,
            Filter = "PDF Document (*.pdf)|*.pdf|All files (*.*)|*.*",
            InitialDirectory = Directory.Exists(content.DefaultDirectory) ? content.DefaultDirectory : DefaultAstroSheetsFolder(),
            FileName = content.DefaultFileName,
            AddExtension = true,
            DefaultExt = ".pdf",
            OverwritePrompt = true,
         };

         if (dialog.ShowDialog(owner) != true)
         {
            return null;
         }

         var filePath = EnsureExtension(dialog.FileName, ".pdf");
         
         try
         {
            // The scope stays active through rendering and writing, and is disposed when the try
            // block exits, including when it exits through an exception.
            using var _ = new PrintMonochromeScope();
            // An explicit pageSize, such as one chosen in the preview, overrides the content's
            // default A4 size.
            var printPageSize = pageSize ?? content.PrintPageSize;
            SaveBitmapAsPdf(RenderPrintContentBitmap(content, printPageSize), filePath, printPageSize);
            SavedFilePrompt.Show(owner, filePath);
            
            return filePath;
         }
         catch (Exception ex)
         {
            ShowError(owner, "Save PDF", "Unable to save PDF:\n\n" + filePath + "\n\n" + ex.Message);
            return null;
         }
      }

      /// <summary>
      /// An empty title falls back to "RalreVia", and a non-empty chart list is appended. For
      /// example, " Natal " with "Chart A" gives "Natal - Chart A".
      /// </summary>
      public static string TitleForPage(AGPage page)
      {
         var title = string.IsNullOrWhiteSpace(page.title) ? "RalreVia" : page.title.Trim();
         
         if (!string.IsNullOrWhiteSpace(page.chartNamesList))
         {
            title += " - " + page.chartNamesList.Trim();
         }

         return title;
      }

      public static string DefaultAstroSheetsFolder()
      {
         var folder = Path.Combine(DefaultRalreViaDocumentsFolder(), "AstroSheets");
         
         Directory.CreateDirectory(folder);
         
         return folder;
      }

      /// <summary>
      /// Uses the configured documents path when set, otherwise a RalreVia folder under My
      /// Documents. The folder is created in both cases.
      /// </summary>
      public static string DefaultRalreViaDocumentsFolder()
      {
         var folder = Common.Settings.AppDefaults.shared.defAppDocumentsPath;
         
         if (string.IsNullOrWhiteSpace(folder))
         {
            folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "RalreVia");
         }

         Directory.CreateDirectory(folder);
         
         return folder;
      }

      /// <summary>
      /// Path separators and '|' become a full-width vertical bar, so the separation stays visible
      /// in the name. Other characters that are invalid in file names become '_'. For example,
      /// "A/B?" gives "A｜B_", and input that is blank or becomes blank after trimming gives
      /// "RalreVia".
      /// </summary>
      public static string SanitizeFileName(string value)
      {
         if (string.IsNullOrWhiteSpace(value))
         {
            return "RalreVia";
         }

         var invalidChars = Path.GetInvalidFileNameChars().ToHashSet();
         var builder = new StringBuilder(value.Length);
         
         foreach (char ch in value)
         {
            if (ch == '/' || ch == '\\' || ch == '|')
            {
               builder.Append('｜');
               
               continue;
            }

            builder.Append(invalidChars.Contains(ch) ? '_' : ch);
         }

         var result = builder.ToString().Trim();
         
         return string.IsNullOrWhiteSpace(result) ? "RalreVia" : result;
      }

      /// <summary>
      /// Prefers the chart names over the page title. If both are blank, SanitizeFileName supplies
      /// its fallback name.
      /// </summary>
      private static string DefaultFileNameForPage(AGPage page)
      {
         var charts = page.chartNamesList;

         return SanitizeFileName(string.IsNullOrWhiteSpace(charts) ? page.title : charts);
      }

      /// <summary>
      /// Each call clones the page again, so every visual owns its own copy. Reverse video is
      /// applied only for the screen appearance and only when the user setting is on.
      /// </summary>
      private static FrameworkElement CreatePageVisual(AGPage page, Size size, bool usePrintAppearance, bool includePrintMargin = false)
      {
         // Build a live off-screen copy of the selected page and ask it to repaint.
         var visual = new Controls.PagesViewControl 
         {
            tracksAnalytics = false,
            Page = (AGPage)page.Clone(),
            ReverseVideo = !usePrintAppearance && Common.Settings.AppDefaults.shared.defReverseVideo 
         };

         if (!includePrintMargin)
         {
            visual.Width = size.Width;
            visual.Height = size.Height;
            
            return visual;
         }

         // The margin is 8% of the shorter side, capped at 48 DIPs. On A4 portrait, 793.7×0.08 =
         // 63.5, so the cap of 48 applies. A 400×300 size gets 24.
         var margin = Math.Min(PrintContentMarginDip, Math.Min(size.Width, size.Height) * 0.08);
         visual.Margin = new Thickness(margin); // small buffer so nothing gets cropped

         var printSurface = new Grid
         {
            Width = size.Width,
            Height = size.Height,
            Background = Brushes.White
         };

         printSurface.Children.Add(visual);
         
         return printSurface;
      }

      private static BitmapSource RenderPageBitmap(AGPage page, Size size, bool usePrintAppearance, bool includePrintMargin = false)
      {
         return RenderVisualBitmap(CreatePageVisual(page, size, usePrintAppearance, includePrintMargin), size);
      }

      /// <summary>
      /// The shared margin rule matches CreatePageVisual. Note that it overwrites the Margin of the
      /// caller's visual.
      /// </summary>
      private static Size PrintPageSizeFor(AGPage page)
      {
         // All printed pages are A4. Landscape-required pages rotate to A4 landscape.
         return page.requiresLandscapeOnlyPrinting ? new Size(A4HeightDip, A4WidthDip) : new Size(A4WidthDip, A4HeightDip);
      }

      /// <summary>
      /// Only a strictly wider size counts as landscape, so a square source prints portrait.
      /// </summary>
      private static Size PrintPageSizeFor(Size sourceSize)
      {
         return IsLandscape(sourceSize) ? new Size(A4HeightDip, A4WidthDip) : new Size(A4WidthDip, A4HeightDip);
      }

      private static Grid CreatePrintSurface(FrameworkElement visual, Size size)
      {
         var margin = Math.Min(PrintContentMarginDip, Math.Min(size.Width, size.Height) * 0.08);
         visual.Margin = new Thickness(margin);

         var printSurface = new Grid
         {
            Width = size.Width,
            Height = size.Height,
            Background = Brushes.White
         };

         printSurface.Children.Add(visual);
         
         return printSurface;
      }

      /// <summary>
      /// Layout must run first because an element that was never shown has no size and would render
      /// empty. The frozen bitmap is immutable, so the clipboard and encoders can use it directly.
      /// For example, 800×600 DIPs at 144 dpi gives 1200×900 pixels.
      /// </summary>
      internal static BitmapSource RenderVisualBitmap(FrameworkElement visual, Size size, double dpi = DefaultDpi)
      {
         LayoutForRender(visual, size);

         var scale = dpi / 96.0;
         var pixelWidth = Math.Max(1, (int)Math.Ceiling(size.Width * scale));
         var pixelHeight = Math.Max(1, (int)Math.Ceiling(size.Height * scale));
         var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, dpi, dpi, PixelFormats.Pbgra32);

         bitmap.Render(visual);
         bitmap.Freeze();

         return bitmap;
      }

      private static bool IsLandscape(Size size)
      {
         return size.Width > size.Height;
      }

      /// <summary>
      /// Measure, then Arrange at the origin, then UpdateLayout, so that nested content also
      /// completes its layout before rendering.
      /// </summary>
      private static void LayoutForRender(FrameworkElement visual, Size size)
      {
         visual.Measure(size);
         visual.Arrange(new Rect(size));
         visual.UpdateLayout();
      }

      /// <summary>
      /// File.Create replaces any existing file; the dialog has already asked the user before
      /// overwriting.
      /// </summary>
      private static void SaveBitmapAsPng(BitmapSource bitmap, string filePath)
      {
         var directory = Path.GetDirectoryName(filePath);
         
         if (!string.IsNullOrWhiteSpace(directory))
         {
            Directory.CreateDirectory(directory);
         }

         var encoder = new PngBitmapEncoder();
         encoder.Frames.Add(BitmapFrame.Create(bitmap));
         
         using var stream = File.Create(filePath);
         encoder.Save(stream);
      }

      /// <summary>
      /// Writes a minimal PDF 1.4 with one page that shows one JPEG image. The page size is
      /// converted from DIPs to points, so A4 is 595.28×841.89. The image size in points comes from
      /// pixels ÷ dpi × 72, so 1191 pixels at 144 dpi is 595.5. The scale is the smaller fit ratio,
      /// about 0.9996 here, and the image is centred on the page.
      /// </summary>
      private static void SaveBitmapAsPdf(BitmapSource bitmap, string filePath, Size pageSizeDip)
      {
         var directory = Path.GetDirectoryName(filePath);

         if (!string.IsNullOrWhiteSpace(directory))
         {
            Directory.CreateDirectory(directory);
         }

         var jpgData = EncodeJpeg(bitmap);
         var pageWidth = pageSizeDip.Width * PointsPerDip;
         var pageHeight = pageSizeDip.Height * PointsPerDip;
         var imageWidth = bitmap.PixelWidth / bitmap.DpiX * 72.0;
         var imageHeight = bitmap.PixelHeight / bitmap.DpiY * 72.0;
         var availableWidth = Math.Max(1, pageWidth - PdfPlacementMarginPoints);
         var availableHeight = Math.Max(1, pageHeight - PdfPlacementMarginPoints);
         var scale = Math.Min(availableWidth / imageWidth, availableHeight / imageHeight);
         var drawWidth = imageWidth * scale;
         var drawHeight = imageHeight * scale;
         var x = (pageWidth - drawWidth) / 2.0;
         var y = (pageHeight - drawHeight) / 2.0;
         // q saves the graphics state and cm maps the unit square to the drawn size at (x, y). Do
         // paints the image and Q restores the state. The invariant culture keeps '.' as the
         // decimal separator.
         var contentStream = Encoding.ASCII.GetBytes(string.Create(CultureInfo.InvariantCulture, $"q\n{drawWidth:0.###} 0 0 {drawHeight:0.###} {x:0.###} {y:0.###} cm\n/Im0 Do\nQ\n"));

         using var stream = File.Create(filePath);
         // The offsets list records each object's byte position in write order. The xref table
         // assumes that entry i is object i, so objects must be written as 1 to 5 in order.
         var offsets = new List<long>();

         WriteAscii(stream, "%PDF-1.4\n%âãÏÓ\n");
         WriteObject(stream, offsets, 1, "<< /Type /Catalog /Pages 2 0 R >>");
         WriteObject(stream, offsets, 2, "<< /Type /Pages /Kids [3 0 R] /Count 1 >>");
         WriteObject(stream, offsets, 3, string.Create(CultureInfo.InvariantCulture, $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {pageWidth:0.###} {pageHeight:0.###}] /Resources << /XObject << /Im0 4 0 R >> >> /Contents 5 0 R >>"));
         WriteStreamObject(stream, offsets, 4, string.Create(CultureInfo.InvariantCulture, $"<< /Type /XObject /Subtype /Image /Width {bitmap.PixelWidth} /Height {bitmap.PixelHeight} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {jpgData.Length} >>"), jpgData);
         WriteStreamObject(stream, offsets, 5, $"<< /Length {contentStream.Length} >>", contentStream);

         // The xref table's byte position is recorded here for the trailer's startxref.
         var xrefPosition = stream.Position;
         WriteAscii(stream, $"xref\n0 {offsets.Count + 1}\n");
         // Entry 0 is the mandatory free-list head. Each entry, including its trailing space and
         // newline, is 20 bytes.
         WriteAscii(stream, "0000000000 65535 f \n");
         foreach (var offset in offsets)
         {
            WriteAscii(stream, $"{offset:0000000000} 00000 n \n");
         }

         // Size counts the objects plus the free entry 0. Root points at the catalog, which is
         // object 1.
         WriteAscii(stream, $"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xrefPosition}\n%%EOF\n");
      }

      /// <summary>
      /// DCTDecode with DeviceRGB expects three 8-bit components. The Pbgra32 render is converted
      /// to Bgr24, which drops alpha, before encoding at quality 95.
      /// </summary>
      internal static byte[] EncodeJpeg(BitmapSource bitmap)
      {
         var bgr24 = bitmap.Format == PixelFormats.Bgr24
            ? bitmap
            : new FormatConvertedBitmap(bitmap, PixelFormats.Bgr24, null, 0);

         var encoder = new JpegBitmapEncoder { QualityLevel = 95 };
         encoder.Frames.Add(BitmapFrame.Create(bgr24));

         using var stream = new MemoryStream();
         encoder.Save(stream);
         
         return stream.ToArray();
      }

      /// <summary>
      /// The offset is captured before writing, so it points at the "N 0 obj" header as the xref
      /// table requires.
      /// </summary>
      private static void WriteObject(Stream stream, List<long> offsets, int number, string body)
      {
         offsets.Add(stream.Position);
         WriteAscii(stream, $"{number} 0 obj\n{body}\nendobj\n");
      }

      /// <summary>
      /// The raw bytes are written between the stream markers, and the dictionary's /Length must
      /// equal data.Length.
      /// </summary>
      private static void WriteStreamObject(Stream stream, List<long> offsets, int number, string dictionary, byte[] data)
      {
         offsets.Add(stream.Position);
         WriteAscii(stream, $"{number} 0 obj\n{dictionary}\nstream\n");
         stream.Write(data, 0, data.Length);
         WriteAscii(stream, "\nendstream\nendobj\n");
      }

      private static void WriteAscii(Stream stream, string text)
      {
         var bytes = Encoding.ASCII.GetBytes(text);
         stream.Write(bytes, 0, bytes.Length);
      }

      private static string EnsureExtension(string filePath, string extension)
      {
         return string.Equals(Path.GetExtension(filePath), extension, StringComparison.OrdinalIgnoreCase)
            ? filePath
            : filePath + extension;
      }

      /// <summary>
      /// Non-finite dimensions, such as Infinity from unconstrained layouts or NaN, become 800 or
      /// 600. Every dimension is clamped to at least 1, so Size(Infinity, 0) becomes 800×1.
      /// </summary>
      private static Size NormalisedSize(Size size)
      {
         return new Size(Math.Max(1, double.IsFinite(size.Width) ? size.Width : 800),
            Math.Max(1, double.IsFinite(size.Height) ? size.Height : 600));
      }

      /// <summary>
      /// A modal error box that is parented to the owner window.
      /// </summary>
      private static void ShowError(Window owner, string title, string message)
      {
         MessageBox.Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Error);
      }
   }
}
