using System.Windows;
using RalreVia.Rendering.Reports;

namespace RalreVia.App.Windows;

/// <summary>
/// Adaptor între pipeline-ul reports CWRender* (RalreVia.Rendering) și
/// contractul de export paginat (<see cref="PaginatedExportContent"/>).
/// Construiește conținutul de export dintr-un <see cref="CWRenderDocument"/>.
/// </summary>
internal static class CWRenderExportAdapter
{
    /// <summary>
    /// Paginație & preview via <see cref="CWRenderedDocument"/>. Cu
    /// <c>preferVectorPdf=true</c>, Save se deleghează direct către CWPdfSharpRenderer.
    /// </summary>
    public static PaginatedExportContent Create(
        CWRenderDocument document,
        string title,
        string defaultFileName,
        string defaultDirectory,
        string savePdfDialogTitle,
        bool preferVectorPdf = false)
    {
        CWPDFRenderer renderer = new();
        // The document is paginated once here. The same result feeds page count, page size, the
        // preview visuals and the vector save below.
        CWRenderedDocument renderedDocument = renderer.PaginateDocument(document);

        return new PaginatedExportContent
        {
            Title = title,
            DefaultFileName = ExportShareService.SanitizeFileName(defaultFileName),
            DefaultDirectory = defaultDirectory,
            PageSize = renderedDocument.PageSize,
            PageCount = renderedDocument.PageCount,
            SavePdfDialogTitle = savePdfDialogTitle,
            CreatePageVisual = renderedDocument.CreatePageVisual,
            PdfRenderMode = preferVectorPdf ? PaginatedPdfRenderMode.VectorOnly : PaginatedPdfRenderMode.VectorPreferred,
            SaveVectorPdfToFile = preferVectorPdf
                ? filePath =>
                {
                    // The closure captures the already paginated document and the title, so saving
                    // does not paginate again.
                    CWPdfSharpRenderer pdfSharpRenderer = new();
                    pdfSharpRenderer.Save(renderedDocument, filePath, title);
                }
                : null
        };
    }
}
