using System;
using System.IO;
using System.Windows;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace RalreVia.App.Windows;

/// <summary>Writes a <see cref="PaginatedExportContent"/> as a PDF file.</summary>
internal static class PaginatedExportService
{
    /// <summary>
    /// Writes the document through its vector writer (<see cref="PaginatedExportContent.SaveVectorPdfToFile"/>, e.g.
    /// Rendering's CWPdfSharpRenderer) unless its <see cref="PaginatedPdfRenderMode"/> asks for pictures or it has
    /// none; otherwise each page visual is drawn as a picture on a PDF page of the document's page size.
    /// Returns the path written, or null when an existing file was kept or writing failed (the error is shown).
    /// </summary>
    public static string? SavePdfToFile(Window owner, PaginatedExportContent content, string filePath, bool promptOnReplace)
    {
        // Asks only when promptOnReplace is set; any answer but Yes keeps the file and returns
        // null.
        if (promptOnReplace && File.Exists(filePath) &&
            MessageBox.Show(owner, Path.GetFileName(filePath) + " already exists.\n\nDo you want to replace it?", "Save PDF",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return null;
        try
        {
            // Held around both writers and disposed even when writing throws.
            using var _ = new PrintMonochromeScope();
            // VectorPreferred and VectorOnly both take the vector writer. When the content has
            // none, even VectorOnly falls back to pictures.
            if (content.PdfRenderMode != PaginatedPdfRenderMode.Bitmap && content.SaveVectorPdfToFile is { } saveVectorPdf)
                saveVectorPdf(filePath);
            else
                SavePagePicturesToFile(content, filePath);
            return filePath;
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, "Unable to save PDF:\n\n" + filePath + "\n\n" + ex.Message, "Save PDF", MessageBoxButton.OK, MessageBoxImage.Error);
            return null;
        }
    }

    private static void SavePagePicturesToFile(PaginatedExportContent content, string filePath)
    {
        using var document = new PdfDocument();
        document.Info.Title = content.Title;
        var size = content.PageSize;
        for (int pageIndex = 0; pageIndex < content.PageCount; pageIndex++)
        {
            var page = document.AddPage();
            // Presentation units are 1/96 inch, so a page 816×1056 wide and high becomes 8.5×11
            // in.
            page.Width = XUnit.FromPresentation(size.Width);
            page.Height = XUnit.FromPresentation(size.Height);
            // Each page is rasterised and stored as a JPEG picture, not as text or vectors.
            var jpeg = ExportShareService.EncodeJpeg(ExportShareService.RenderVisualBitmap(content.CreatePageVisual(pageIndex), size));
            // Disposed at the end of each pass, before the next page is added.
            using var graphics = XGraphics.FromPdfPage(page, XGraphicsUnit.Presentation);
            graphics.DrawImage(XImage.FromStream(new MemoryStream(jpeg)), 0, 0, size.Width, size.Height);
        }
        document.Save(filePath);
    }
}
