/*
 * Shows an export in a modal preview whose pages are rebuilt by a content factory each time the
 * paper kind changes, and prints them or saves them as PDF. Choosing a paper also stores it as the
 * current paper kind. A single picture is wrapped into a one-page factory that sizes it to the
 * paper in the picture's orientation, and its PDF goes through the share service. A paginated
 * document saves through its own file dialog. If the factory gives no content when the window is
 * built, the window closes and a message says there is nothing to print.
 */
using System;
using System.IO;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace RalreVia.App.Windows;

/// <summary>
/// Shows the pages of an export on A4 or US Letter paper, prints them (with the "Print charts in monochrome"
/// preference, <see cref="PrintMonochromeScope"/>) and saves them as a PDF file.
/// </summary>
public partial class ExportPrintPreviewWindow : Window
{
    /// <summary>
    /// The order matches the combo box items, so a selected index indexes this array directly.
    /// </summary>
    private static readonly PrintPaperSizeKind[] PaperKinds = [PrintPaperSizeKind.A4, PrintPaperSizeKind.Letter];

    private readonly Func<PrintPaperSizeKind, PaginatedExportContent?> _createContent;
    private readonly ExportShareContent? _shareContent;
    /// <summary>
    /// The last non-null layout from the factory; it stays null only when the factory never
    /// returned one, which Show checks before opening.
    /// </summary>
    private PaginatedExportContent? _content;

    private ExportPrintPreviewWindow(Window owner, Func<PrintPaperSizeKind, PaginatedExportContent?> createContent, ExportShareContent? shareContent)
    {
        InitializeComponent();
        Owner = owner;
        _createContent = createContent;
        _shareContent = shareContent;
        PaperComboBox.ItemsSource = PaperKinds.Select(PrintPaperSizes.DisplayName).ToList();
        PaperComboBox.SelectedIndex = Array.IndexOf(PaperKinds, PrintPaperSizes.Current);   // lays the pages out
    }

    /// <summary>A single-page picture, printed at the size of the paper and the orientation of its print page.</summary>
    public static void ShowForContent(Window owner, ExportShareContent content)
    {
        // Landscape when the picture's print page is wider than tall, e.g. 842 by 595 is
        // landscape, and the paper size is turned to match.
        bool landscape = content.PrintPageSize.Width > content.PrintPageSize.Height;
        Show(owner, paperKind =>
        {
            var size = PrintPaperSizes.OrientedSize(paperKind, landscape);
            // The page index is ignored, since the one page is the picture drawn at the paper
            // size.
            return new PaginatedExportContent
            {
                Title = content.Title,
                DefaultFileName = content.DefaultFileName,
                DefaultDirectory = content.DefaultDirectory,
                PageSize = size,
                PageCount = 1,
                SavePdfDialogTitle = content.SavePdfDialogTitle,
                CreatePageVisual = _ => content.CreatePrintVisual(size)
            };
        }, content);
    }

    /// <summary>A document whose pages are laid out anew for each paper size.</summary>
    public static void ShowForPaginated(Window owner, Func<PrintPaperSizeKind, PaginatedExportContent?> createContent) =>
        Show(owner, createContent, null);

    private static void Show(Window owner, Func<PrintPaperSizeKind, PaginatedExportContent?> createContent, ExportShareContent? shareContent)
    {
        var window = new ExportPrintPreviewWindow(owner, createContent, shareContent);
        if (window._content is null)
        {
            window.Close();
            MessageBox.Show(owner, "There is nothing to print.", "Print", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        window.Title = "Print Preview - " + window._content.Title;
        window.ShowDialog();
    }

    private void PaperComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var paperKind = PaperKinds[PaperComboBox.SelectedIndex];
        PrintPaperSizes.Current = paperKind;
        // When the factory returns null for the new paper, the earlier layout stays shown, though
        // the paper preference has already changed.
        if (_createContent(paperKind) is not { } content)
            return;
        _content = content;
        Viewer.Document = CreateDocument(content);
    }

    private void Print_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        e.Handled = true;
        var dialog = new PrintDialog();
        // The orientation is taken from the previewed pages, so the printer dialog opens matching
        // them.
        dialog.PrintTicket.PageOrientation = _content!.PageSize.Width > _content.PageSize.Height ? PageOrientation.Landscape : PageOrientation.Portrait;
        if (dialog.ShowDialog() != true)
            return;
        // The pages are laid out for the chosen printer's paper: A4 or US Letter, whichever is nearer.
        var content = _createContent(PrintPaperSizes.KindForPageSize(new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight))) ?? _content;
        // If the factory returns null for the printer's paper, the previewed layout is printed
        // instead.
        try
        {
            // The scope covers both building the document and sending it to the printer, and ends
            // when the try block is left, even on failure.
            using var _ = new PrintMonochromeScope();
            dialog.PrintDocument(CreateDocument(content).DocumentPaginator, content.Title);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Unable to print:\n\n" + ex.Message, "Print", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void SavePdf_Click(object sender, RoutedEventArgs e)
    {
        // Not null here, because Show never opens the window without content.
        var content = _content!;
        // A picture saves through the share service at the previewed page size; the dialog below
        // is only for paginated documents.
        if (_shareContent != null)
        {
            ExportShareService.SavePdfWithDialog(this, _shareContent, content.PageSize);
            return;
        }
        var dialog = new SaveFileDialog
        {
            Title = content.SavePdfDialogTitle,
            Filter = "PDF Document (*.pdf)|*.pdf|All files (*.*)|*.*",
            InitialDirectory = Directory.Exists(content.DefaultDirectory) ? content.DefaultDirectory : ExportShareService.DefaultAstroSheetsFolder(),
            FileName = content.DefaultFileName,
            AddExtension = true,
            DefaultExt = ".pdf",
            OverwritePrompt = false
        };
        // The dialog's own overwrite prompt is off because SavePdfToFile asks about replacing, and
        // only a returned path leads to the saved-file prompt.
        if (dialog.ShowDialog(this) == true && PaginatedExportService.SavePdfToFile(this, content, dialog.FileName, promptOnReplace: true) is { } filePath)
            SavedFilePrompt.Show(this, filePath);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>The pages as a fixed document, laid out (and so drawn) now.</summary>
    private static FixedDocument CreateDocument(PaginatedExportContent content)
    {
        var size = content.PageSize;
        var document = new FixedDocument();
        document.DocumentPaginator.PageSize = size;
        for (int pageIndex = 0; pageIndex < content.PageCount; pageIndex++)
        {
            var page = new FixedPage { Width = size.Width, Height = size.Height, Background = Brushes.White };
            page.Children.Add(content.CreatePageVisual(pageIndex));
            // Measure, Arrange and UpdateLayout lay out each page at once, so its visuals are
            // drawn before the document is shown or printed.
            page.Measure(size);
            page.Arrange(new Rect(size));
            page.UpdateLayout();
            document.Pages.Add(new PageContent { Child = page });
        }
        return document;
    }
}
