/*
 * Three PDF render modes, numbered 0 to 2, bitmap first.
 */
namespace RalreVia.App.Windows;

public enum PaginatedPdfRenderMode
{
    Bitmap,
    VectorPreferred,
    VectorOnly
}
