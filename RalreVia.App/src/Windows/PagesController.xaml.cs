using System;
using System.Linq;
using System.Windows;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Settings;
using RalreVia.Rendering.Pages;

namespace RalreVia.App.Windows;

/// <summary>
/// The Astro Sheets window: the list of page types and the chosen page, drawn for the selected charts.
/// A page can be opened as a sheet of its own (<see cref="SheetWindowController"/>, which shows one saved page
/// with its own charts through this class, without the list).
/// </summary>
public partial class PagesController : Window
{
    private readonly bool _showsSelectedCharts;

    public PagesController() : this(null)
    {
    }

    /// <param name="sheetPage">The page of a saved sheet; null for the Astro Sheets window.</param>
    protected PagesController(AGPage? sheetPage)
    {
        InitializeComponent();
        // Only the Astro Sheets window follows the app's selected charts. A sheet keeps the charts
        // that belong to its own page.
        _showsSelectedCharts = sheetPage == null;
        if (sheetPage == null)
        {
            // Only the Astro Sheets window stores its size in the defaults.
            WindowSizePersistence.Attach(this, d => d.pagesWindowWidth, d => d.pagesWindowHeight,
                (d, width, height) => { d.pagesWindowWidth = width; d.pagesWindowHeight = height; });
            var rootItems = AGPage.pagesListRootItemArray();
            PagesTree.ItemsSource = rootItems;
            // Opens on the first page of the first group, so the list needs at least one group
            // with a page.
            PagesView.Page = rootItems[0].subitems[0].page!;
        }
        else
        {
            PagesTree.Visibility = Visibility.Collapsed;
            OpenAsSheetButton.Visibility = Visibility.Collapsed;
            PagesView.Page = sheetPage;
        }

        var controller = AppController.shared;
        // A single delegate instance lets Closed unsubscribe exactly what was added. Without that,
        // the shared controller would keep the closed window referenced and redrawing.
        EventHandler chartsChanged = (_, _) => invalidateAppearance();
        controller.SelectedChartsInvalidated += chartsChanged;
        controller.ChartAppearanceInvalidated += chartsChanged;
        Closed += (_, _) =>
        {
            controller.SelectedChartsInvalidated -= chartsChanged;
            controller.ChartAppearanceInvalidated -= chartsChanged;
        };
        // No event has fired yet, so the page is drawn once here.
        invalidateAppearance();
    }

    /// <summary>The type of the page shown, for crash reports.</summary>
    public string? crashReportCurrentPageType => PagesView.Page?.pageType.ToString();

    /// <summary>Gives the page the current selected charts (the Astro Sheets window) and the display colours, and redraws it.</summary>
    public void invalidateAppearance()
    {
        if (_showsSelectedCharts)
        {
            var controller = AppController.shared;
            // Brings the calculated charts up to date before they are copied. OfType drops any
            // entry that is not a CalculatedChart, nulls included.
            controller.calculateSelectedChartsIfNeeded();
            PagesView.Page.calculatedCharts = controller.calculatedCharts.OfType<CalculatedChart>().ToList();
        }
        PagesView.ReverseVideo = AppDefaults.shared.defReverseVideo;
        PagesView.redraw();
    }

    private void PagesTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Group rows that carry no page are ignored.
        if (e.NewValue is not AGPagesListOutlineItem { page: { } page })
            return;
        // A page for two or more charts uses that many selected chart slots.
        AppController.shared.increaseSelectedChartCountIfNecessary(page.chartCount);
        PagesView.Page = page;
        invalidateAppearance();
    }

    private void Export_Click(object sender, RoutedEventArgs e) =>
        ExportShareService.ShowExportMenu(this, (FrameworkElement)sender, ExportShareService.CreatePagesViewContent(PagesView));

    /// <summary>Saves the page with copies of its charts as a sheet (the Sheets Manager lists it) and opens its window.</summary>
    private void OpenAsSheet_Click(object sender, RoutedEventArgs e)
    {
        // Places the sheet 40 px right and down from this window at 900×700. The snapshot round
        // trip gives the sheet copies of the page and its charts.
        var state = new PageWindowState(PagesView.Page, new Rect(Left + 40, Top + 40, 900, 700));
        SheetWindowController.showSheet(PageWindowState.fromSnapshot(state.toSnapshot()));
    }
}
