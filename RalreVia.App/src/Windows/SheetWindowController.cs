using System.ComponentModel;
using System.Linq;
using System.Windows;
using RalreVia.Rendering.Pages;

namespace RalreVia.App.Windows;

/// <summary>
/// A window for one saved sheet: a page with its own charts, kept in <see cref="AppController.mruPages"/> while
/// it is open, and opened again when the program starts if it was open when the program closed.
/// </summary>
public class SheetWindowController : PagesController
{
    /// <summary>
    /// Set once the main window starts closing and never reset, so every sheet window closed after
    /// that keeps its entry in the open sheets and opens again at the next start.
    /// </summary>
    private static bool s_programIsClosing;

    private readonly PageWindowState _state;

    private SheetWindowController(PageWindowState state) : base(state.page)
    {
        _state = state;
        state.ensureCalculatedCharts(chart => AppController.shared.calculateChartForSheet(chart)!);
        Title = ExportShareService.TitleForPage(state.page);
        // Manual placement is needed for the saved Left and Top to be used instead of the default
        // position.
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = state.frame.X;
        Top = state.frame.Y;
        Width = state.frame.Width;
        Height = state.frame.Height;
    }

    public static SheetWindowController? sheetWindowControllerFromIdentifierIfExists(string identifier) =>
        Application.Current.Windows.OfType<SheetWindowController>().FirstOrDefault(w => w._state.identifier == identifier);

    /// <summary>Opens (or brings forward) the window of a saved sheet and makes it the latest used.</summary>
    public static SheetWindowController showSheet(PageWindowState state)
    {
        // An existing window with the same identifier is reused, so a sheet never gets two
        // windows.
        var window = sheetWindowControllerFromIdentifierIfExists(state.identifier) ?? new SheetWindowController(state);
        AppController.shared.mruPages.setAsLatestUsed(window._state);
        AppController.shared.refreshSheetsMRULists();
        WindowActivation.RestoreAndActivate(window);
        return window;
    }

    /// <summary>
    /// Opens the windows of the sheets that were open when the program last closed. Closing
    /// <paramref name="owner"/> (the main window) closes the program, so its sheets stay saved.
    /// </summary>
    public static void restoreAllSavedSheets(Window? owner)
    {
        if ((owner ?? Application.Current.MainWindow) is { } mainWindow)
            mainWindow.Closing += (_, _) => s_programIsClosing = true;
        // showSheet makes each state the latest used, so going through the list in reverse makes
        // the first entry the latest again and keeps the saved order.
        foreach (var state in SheetsManagerController.statesIn(AppController.shared.mruPages).AsEnumerable().Reverse())
            showSheet(state);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // RestoreBounds is the normal-state size and position, even when the window closes
        // maximized or minimized.
        _state.frame = RestoreBounds;
        _state.recaptureFromPage();
        var controller = AppController.shared;
        controller.favPages.updateEntryIfInList(_state, false);
        // During program shutdown the entry is only updated, so the sheet reopens; otherwise
        // closing the window takes it off the open sheets.
        if (s_programIsClosing)
        {
            controller.mruPages.updateEntryIfInList(_state, false);
            return;
        }
        controller.mruPages.deletePageAtIndex(controller.mruPages.indexOfPageWindowState(_state));
        controller.refreshSheetsMRULists();
    }
}
