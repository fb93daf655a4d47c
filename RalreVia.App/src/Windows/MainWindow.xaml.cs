/*
 * Hosts the main chart view and routes its menus and the planet bar to the shared AppController.
 * The constructor restores the saved window size and view type, binds the selected-charts list to
 * the controller's collection, and subscribes to the controller's invalidation events, which
 * rebuild the page view. Most menu handlers call the controller directly. Submenus rebuild their
 * items from the controller's current state each time they open. Numeric MenuItem Tags carry the
 * value a checkable item stands for, and TagOf and CheckByTag read them.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalreVia.AcsAtlas;
using RalreVia.App.Controls;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;
using RalreVia.Rendering.Wheels;

namespace RalreVia.App.Windows;

/// <summary>
/// The main window: the selected charts as a wheel, grid or dial, the animator toolbar and the
/// planet bar, and the menus that open every AppController window.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        WindowSizePersistence.Attach(this, d => d.mainWindowWidth, d => d.mainWindowHeight,
            (d, width, height) => { d.mainWindowWidth = width; d.mainWindowHeight = height; });
        // The saved page type is kept as an int in the defaults and cast back to the view's enum
        // here.
        PageView.pageType = (PageTypeMainView)AppDefaults.shared.pageType;
        SelectedChartsList.ItemsSource = AppController.shared.selectedCharts;
        // A change to the selected charts rebuilds the page and re-renders the list rows, so
        // changed chart details show up in the list.
        AppController.shared.SelectedChartsInvalidated += (_, _) =>
        {
            PageView.setupChartAndPage();
            SelectedChartsList.Items.Refresh();
        };
        // Appearance changes first clear the view's appearance and then set the chart and page up
        // again.
        AppController.shared.ChartAppearanceInvalidated += (_, _) =>
        {
            PageView.invalidateChartAppearance();
            PageView.setupChartAndPage();
        };
        // Reloaded wheel files are routed through the controller's appearance invalidation rather
        // than redrawn here.
        ChartWheels.WheelFilesWereReloaded += (_, _) => ac.invalidateChartAppearance();
        // A click on a planet bar item opens that planet's info popover, anchored to the clicked
        // element.
        PlanetBar.planetBarItemSelectedBlock = ShowPlanetInfo;
    }

    /// <summary>The part of the main window that has focus, for crash reports.</summary>
    public string crashReportSelectedPanel =>
        FocusManager.GetFocusedElement(this) is FrameworkElement f ? (f.Name.Length > 0 ? f.Name : f.GetType().Name) : "";

    public string crashReportSelectedViewMode => PageView.pageType.ToString();

    private static AppController ac => AppController.shared;

    /// <summary>
    /// The Tag must be a string holding an integer; for example, "2" gives 2. Any other tag makes
    /// int.Parse throw.
    /// </summary>
    private static int TagOf(object sender) => int.Parse((string)((MenuItem)sender).Tag);

    private static void CheckByTag(MenuItem menu, int value)
    {
        // Only tagged MenuItems are touched, so separators and untagged entries keep their state.
        // Exactly the items whose tag equals value are checked, and every other tagged item is
        // cleared.
        foreach (MenuItem item in menu.Items.OfType<MenuItem>().Where(i => i.Tag != null))
            item.IsChecked = TagOf(item) == value;
    }

    private static MenuItem Item(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        // The action is run on every click of the item.
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>The coming transits of the clicked planet bar item's planet, as a popover above it.</summary>
    private static void ShowPlanetInfo(PlanetBarItem item, FrameworkElement source)
    {
        var planetInfo = new PlanetInfoVC
        {
            selectedPointDefinition = TChartPointDefinition.AsPoint((int)item.planet),
            baseDynChart = item.calculatedChart,
            reverseVideo = AppDefaults.shared.defReverseVideo,
        };
        // The chrome is added to the fixed-size grid before the info view, so it sits beneath it.
        // The same margin is handed to CreatePopover.
        var chrome = PopupHosting.CreateStandardChrome();
        var popoverHost = new Grid { Width = 448, Height = 340 };
        popoverHost.Children.Add(chrome);
        planetInfo.Margin = new Thickness(14, 10, 14, 20);
        popoverHost.Children.Add(planetInfo);
        PopupHosting.OpenDeferred(PopupHosting.CreatePopover(
            source, popoverHost, chrome, planetInfo,
            new Thickness(14, 10, 14, 20),
            PopoverPreferredPlacement.Above));
    }

    // File
    private void OpenChart_Executed(object sender, ExecutedRoutedEventArgs e) => ac.showChartOpenWindowGeneric(this);

    private void RecentMenu_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        // The list is rebuilt on every opening, so it always shows the current recent-files list.
        RecentMenu.Items.Clear();
        for (int i = 0; i < ac.mruChartFiles.count; i++)
        {
            // The path is copied into a local each pass. A lambda capturing i would see the loop's
            // final value, not the value for its own item.
            string path = ac.mruChartFiles.fullPathAtIndex(i);
            RecentMenu.Items.Add(Item(MenuText.Escape(ac.mruChartFiles.chartFileAtIndex(i, AppDefaults.shared.defChartFilePath)), () => ac.openChartFile(path)));
        }
        // An empty recent-files list shows one disabled "(none)" entry instead of an empty
        // submenu.
        if (RecentMenu.Items.Count == 0)
            RecentMenu.Items.Add(new MenuItem { Header = "(none)", IsEnabled = false });
    }

    private void SubsidCharts_Click(object sender, RoutedEventArgs e) => ac.showChartSubsidWindowGeneric(this);

    /// <summary>The main view as a page, to copy, save, email or print.</summary>
    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // createPageFromMainView may return null, and then nothing is exported.
        if (PageView.createPageFromMainView() is { } page)
            ExportShareService.ShowExportMenu(this, PageView, ExportShareService.CreatePageContent(page, PageView.RenderSize));
    }

    private void ClearChartsSheetsMRU_Click(object sender, RoutedEventArgs e) => ac.clearClearChartsSheetsMRU();

    private void Preferences_Click(object sender, RoutedEventArgs e)
    {
        var preferences = new PreferencesWindow { Owner = this };
        // While the modal dialog is open, each preference change invalidates the chart appearance,
        // so the charts update live.
        preferences.PreferencesChanged += (_, _) => ac.invalidateChartAppearance();
        preferences.ShowDialog();
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    // Charts
    private void ChartsMenu_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        // SubmenuOpened bubbles up from nested submenus. This check rebuilds only when ChartsMenu
        // itself opens, not when one of its children opens.
        if (e.OriginalSource != ChartsMenu) return;
        // The items for the number of charts carry counts as tags, so the item equal to the
        // current count is checked.
        CheckByTag(ChartsMenu, ac.numChartsSelected);
        SwapMenu.Items.Clear();
        // With exactly two charts, a direct swap entry is offered. Any further pairs come from
        // createChartSwapOptions.
        if (ac.numChartsSelected == 2)
            SwapMenu.Items.Add(Item("Swap 1 <-> 2", ac.swapCharts));
        // Each foreach pass gets its own option variable, so each menu item swaps its own pair.
        foreach (var option in ac.createChartSwapOptions())
            SwapMenu.Items.Add(Item(option.Title, () => ac.swapCharts(option.IndexA, option.IndexB)));
        // The Swap submenu is disabled when no swap applies.
        SwapMenu.IsEnabled = SwapMenu.Items.Count > 0;
    }

    private void NumCharts_Click(object sender, RoutedEventArgs e) => ac.setNumChartsSelected(TagOf(sender));

    /// <summary>Adds a chart (up to four) and sets the outermost one to the current transits.</summary>
    private void Transits_Click(object sender, RoutedEventArgs e)
    {
        // numChartsSelected is read again after the increase, so the slot set is the last one
        // whatever count resulted. For example, with 2 charts the count becomes 3 and slot 2 gets
        // the transits.
        ac.increaseSelectedChartCountIfNecessary(ac.numChartsSelected + 1);
        ac.setSlotToCurrentTransits(ac.numChartsSelected - 1);
    }

    // View
    private void ViewMenu_SubmenuOpened(object sender, RoutedEventArgs e) => CheckByTag(ViewMenu, (int)PageView.pageType);

    private void PageType_Click(object sender, RoutedEventArgs e)
    {
        // The choice is applied to the view, stored as an int in the defaults and saved after a
        // delay. Then the list rows are re-rendered.
        PageView.pageType = (PageTypeMainView)TagOf(sender);
        AppDefaults.shared.pageType = TagOf(sender);
        AppDefaults.shared.SaveDebounced();
        SelectedChartsList.Items.Refresh();
    }

    // Selected charts list: its menu acts on the right-clicked (so selected) chart.
    private void SelectedChartsList_ContextMenuOpening(object sender, ContextMenuEventArgs e) => e.Handled = SelectedChartsList.SelectedIndex < 0;
    /// <summary>
    /// These handlers use SelectedIndex as it stands. The context menu only opens when it is 0 or
    /// more, because ContextMenuOpening is marked handled otherwise. Up moves index i to i-1 and
    /// down moves it to i+1, so 1 becomes 0 or 2.
    /// </summary>
    private void MoveChartUp_Click(object sender, RoutedEventArgs e) => ac.moveChartFromTo(SelectedChartsList.SelectedIndex, SelectedChartsList.SelectedIndex - 1);
    private void MoveChartDown_Click(object sender, RoutedEventArgs e) => ac.moveChartFromTo(SelectedChartsList.SelectedIndex, SelectedChartsList.SelectedIndex + 1);
    private void RemoveChart_Click(object sender, RoutedEventArgs e) => ac.deselectChartAtIndex(SelectedChartsList.SelectedIndex);
    private void ShowOnlyChart_Click(object sender, RoutedEventArgs e) => ac.setToSingleSelectedChart(SelectedChartsList.SelectedIndex);

    // Tools
    private void Listings_Click(object sender, RoutedEventArgs e) => ac.showReportsWindow(this);

    private void Interpretations_Click(object sender, RoutedEventArgs e)
    {
        // The selected charts are calculated first, so calculatedCharts is current. Only entries
        // with a chart are passed on, and the first of them, or null when there are none, is the
        // chart shown first.
        ac.calculateSelectedChartsIfNeeded();
        var charts = ac.calculatedCharts.OfType<CalculatedChart>().Where(c => c.chart != null).ToList();
        InterpsWindowService.ShowForCharts(this, charts, charts.FirstOrDefault(), Aspects.shared.defaultAspectSet);
    }

    private void Dynamic_Click(object sender, RoutedEventArgs e) => ac.showDynamicWindow(this);
    private void GraphicEphemeris_Click(object sender, RoutedEventArgs e) => ac.showGEphemWindow(this);
    private void EphemerisTables_Click(object sender, RoutedEventArgs e) => ac.showTEphemWindow(this);
    private void AstroMaps_Click(object sender, RoutedEventArgs e) => ac.showAstroMapWindow(this);
    private void Pages_Click(object sender, RoutedEventArgs e) => ac.showPagesController(this);
    private void SheetsManager_Click(object sender, RoutedEventArgs e) => ac.showSheetsManagerController(this);
    private void WheelEditor_Click(object sender, RoutedEventArgs e) => ac.showWheelEditorController(this);
    private void InterpsEditor_Click(object sender, RoutedEventArgs e) => ac.showInterpsEditorController(this);
    private void Animator_Click(object sender, RoutedEventArgs e) => ac.showAnimatorController(this);

    private void SolarWriterMenu_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        // The same bubbling guard applies here. A new launcher fills the submenu from scratch on
        // each opening.
        if (e.OriginalSource == SolarWriterMenu)
            new SolarWriterLauncher(ac).PopulateReportsSubmenu(SolarWriterMenu, this);
    }

    // Search
    private void SearchEvents_Click(object sender, RoutedEventArgs e) => ac.showEventSelectorController(this);
    private void SearchConfigurations_Click(object sender, RoutedEventArgs e) => ac.showChartSearchController(this);
    private void SearchEclipses_Click(object sender, RoutedEventArgs e) => ac.showEclipseSearchController(this);

    // Help
    private void Register_Click(object sender, RoutedEventArgs e) => new RegistrationWindow { Owner = this }.ShowDialog();
    private void About_Click(object sender, RoutedEventArgs e) => new AboutWindow { Owner = this }.ShowDialog();

    /// <summary>The atlas's time-zone and daylight-saving history for the nearest atlas city to the first chart's place.</summary>
    private void AtlasZoneChanges_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens when no chart is selected or the first chart has no stored chart.
        var stored = ac.selectedCharts.FirstOrDefault()?.chart?.StoredChart;
        if (stored == null) return;
        var details = new ETEventDetails();   // a copy: the country look-up may rewrite the place's country
        details.setFromEvent(stored.EventDetails);
        var atlas = ACSAtlas.shared;
        // The country comes from the atlas look-up on the copy. The nearest city is searched only
        // within that country.
        string country = atlas.lookupAtlasCountryForEvent(details);
        int index = atlas.indexOfNearestCityInCountryName(country, details.Place.Lati, details.Place.Longi);
        // A negative index or a null entry means no atlas city was found, and a message is shown
        // instead.
        if (index >= 0 && atlas.createEntryForCityIndex(index, country) is { } entry)
            new AtlasZoneChangesWindow(entry) { Owner = this }.ShowDialog();
        else
            MessageBox.Show(this, $"{details.Place.longName()} is not in the atlas.", "Time Zone Changes");
    }
}
