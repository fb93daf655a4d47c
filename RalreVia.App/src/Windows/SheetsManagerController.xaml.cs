/*
 * Lists the open sheets and the favourites on two tabs, each rebuilt from the app controller's
 * page lists by refreshDisplay. The buttons act on the selection of whichever tab is shown. Open
 * shows the sheet's window, Add to favourites puts it at the front of the favourites, and Delete
 * removes it from the shown list. For an open sheet, Delete also closes its window. Each change
 * ends with refreshDisplay, so both lists show the stored state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalreVia.Rendering.Pages;

namespace RalreVia.App.Windows;

/// <summary>
/// The saved sheets: those open in their own windows (<see cref="AppController.mruPages"/>) and the favourites
/// (<see cref="AppController.favPages"/>), to open, add to the favourites or delete.
/// </summary>
public partial class SheetsManagerController : Window
{
    public SheetsManagerController()
    {
        InitializeComponent();
        // Window size is read from and written back to the shared defaults through
        // WindowSizePersistence.
        WindowSizePersistence.Attach(this, d => d.sheetsManagerWindowWidth, d => d.sheetsManagerWindowHeight,
            (d, width, height) => { d.sheetsManagerWindowWidth = width; d.sheetsManagerWindowHeight = height; });
        refreshDisplay();
    }

    /// <summary>
    /// Copies the entries by index from 0 to count−1 into a new list, giving each list control a
    /// snapshot.
    /// </summary>
    internal static List<PageWindowState> statesIn(PagesWindowStatesList list) =>
        Enumerable.Range(0, list.count).Select(list.pageWindowStateAtIndex).ToList();

    public void refreshDisplay()
    {
        OpenList.ItemsSource = statesIn(AppController.shared.mruPages);
        FavouritesList.ItemsSource = statesIn(AppController.shared.favPages);
    }

    /// <summary>
    /// Tab index 1 is the favourites; any other index counts as the open sheets.
    /// </summary>
    private bool favouritesShown => ListsTab.SelectedIndex == 1;

    private PageWindowState? selectedState => (favouritesShown ? FavouritesList : OpenList).SelectedItem as PageWindowState;

    /// <summary>
    /// A favourite can't be added to the favourites again, so the button is disabled on that tab.
    /// </summary>
    private void ListsTab_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        AddToFavouritesButton.IsEnabled = !favouritesShown;

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (selectedState is { } state)
            SheetWindowController.showSheet(state);
    }

    private void AddToFavourites_Click(object sender, RoutedEventArgs e)
    {
        if (selectedState is not { } state)
            return;
        // setAsLatestUsed puts the sheet at the front of the favourites list.
        AppController.shared.favPages.setAsLatestUsed(state);
        refreshDisplay();
    }

    /// <summary>Deletes a favourite, or closes an open sheet (which takes it off the open sheets).</summary>
    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (selectedState is not { } state)
            return;
        var list = favouritesShown ? AppController.shared.favPages : AppController.shared.mruPages;
        list.deletePageAtIndex(list.indexOfPageWindowState(state));
        if (!favouritesShown)
            SheetWindowController.sheetWindowControllerFromIdentifierIfExists(state.identifier)?.Close();
        refreshDisplay();
    }
}
