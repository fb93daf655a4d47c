using System.Windows;
using System.Windows.Media.Imaging;

namespace RalreVia.App.Windows;

/// <summary>A single-page picture to copy, save, email or print (see <see cref="ExportShareService"/>).</summary>
public sealed class ExportShareContent
{
    public string Title { get; init; } = "";
    public string DefaultFileName { get; init; } = "";
    public string DefaultDirectory { get; init; } = "";
    /// <summary>
    /// Its orientation chooses landscape or portrait paper in the preview.
    /// </summary>
    public Size PrintPageSize { get; init; }
    /// <summary>
    /// Both delegates must be set by the creator, because the defaults are null.
    /// </summary>
    public Func<BitmapSource> RenderBitmap { get; init; } = null!;
    /// <summary>Builds the printed page for the given printable size.</summary>
    public Func<Size, FrameworkElement> CreatePrintVisual { get; init; } = null!;
    public string SaveImageDialogTitle { get; init; } = "";
    public string SavePdfDialogTitle { get; init; } = "";
}

/// <summary>A document of <see cref="PageCount"/> pages of <see cref="PageSize"/> to preview, print or save as PDF.</summary>
public sealed class PaginatedExportContent
{
    public string Title { get; init; } = "";
    public string DefaultFileName { get; init; } = "";
    public string DefaultDirectory { get; init; } = "";
    public Size PageSize { get; init; }
    public int PageCount { get; init; }
    public string SavePdfDialogTitle { get; init; } = "";
    /// <summary>Builds the page with the given zero-based index.</summary>
    public Func<int, FrameworkElement> CreatePageVisual { get; init; } = null!;
    public PaginatedPdfRenderMode PdfRenderMode { get; init; }
    /// <summary>Writes the document as a vector PDF to the given path; null when only page pictures can be saved.</summary>
    public Action<string>? SaveVectorPdfToFile { get; init; }
}
