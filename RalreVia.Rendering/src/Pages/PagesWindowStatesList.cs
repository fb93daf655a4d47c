/*
 * Keeps a capped list of page window states, newest first, persisted to a settings file. The
 * constructor picks the file from the list type and loads the stored snapshots; each change
 * (update, move to front, delete, clear) immediately saves the whole list. Entries are matched by
 * identifier, not by reference, so a rebuilt state replaces its older copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalreVia.Common.Settings;

namespace RalreVia.Rendering.Pages;

public class PagesWindowStatesList {
    public int count => pageWindowStates.Count;
    public int maxPages { get; set; }

    public PagesListType pagesListType { get; }

    private readonly string listFileName;

    private readonly int maxPagesDefault;

    private readonly List<PageWindowState> pageWindowStates = new List<PageWindowState>();

    public PagesWindowStatesList(PagesListType listType) {
        pagesListType = listType;
        // Unknown list types use the MRU file; every case uses a default cap of 25.
        switch (pagesListType) {
        case PagesListType.PagesList_MRU:
            listFileName = SettingsPaths.MruSheetsFile;
            maxPagesDefault = 25;
            break;
        case PagesListType.PagesList_Favourites:
            listFileName = SettingsPaths.FavSheetsFile;
            maxPagesDefault = 25;
            break;
        default:
            listFileName = SettingsPaths.MruSheetsFile;
            maxPagesDefault = 25;
            break;
        }

        maxPages = maxPagesDefault;

        LoadList();
    }

    /// <summary>
    /// Only replaces an entry already in the list. With setAsLatest it also moves the entry to the
    /// front, and setAsLatestUsed does the saving.
    /// </summary>
    public void updateEntryIfInList(PageWindowState pageWindowState, bool setAsLatest) {
        var index = indexOfPageWindowState(pageWindowState);
        if (index < 0) return;

        pageWindowStates[index] = pageWindowState;

        if (setAsLatest) {
            setAsLatestUsed(pageWindowState);
        } else {
            SaveList();
        }
    }

    /// <summary>
    /// Removes any entry with the same identifier, inserts this one first, then drops the oldest
    /// from the end beyond maxPages. For example, adding a new state to a full list of 25 drops the
    /// last one.
    /// </summary>
    public void setAsLatestUsed(PageWindowState pageWindowState) {
        var index = indexOfPageWindowState(pageWindowState);
        if (index >= 0) pageWindowStates.RemoveAt(index);

        pageWindowStates.Insert(0, pageWindowState);
        while (pageWindowStates.Count > maxPages) pageWindowStates.RemoveAt(pageWindowStates.Count - 1);

        SaveList();
    }

    public int indexOfPageWindowState(PageWindowState pageWindowState) {
        return pageWindowStates.FindIndex(state => state.identifier == pageWindowState.identifier);
    }

    public PageWindowState pageWindowStateAtIndex(int index) {
        // Returns null for an index outside the list.
        if (index < 0 || index >= pageWindowStates.Count) return null;
        return pageWindowStates[index];
    }

    public void deletePageAtIndex(int index) {
        if (index >= 0 && index < pageWindowStates.Count) {
            pageWindowStates.RemoveAt(index);
            SaveList();
        }
    }

    public void clear() {
        pageWindowStates.Clear();
        SaveList();
    }

    private void LoadList() {
        var store = AppSettings.Load<PagesWindowStatesStore>(listFileName);
        // Without a stored file the list stays empty and keeps the default cap.
        if (store == null) return;

        maxPages = store.MaxPages <= 0 ? maxPagesDefault : store.MaxPages;
        pageWindowStates.Clear();
        // Snapshots load in stored order, then the list is trimmed from the end to maxPages.
        foreach (var snapshot in store.Pages) pageWindowStates.Add(PageWindowState.fromSnapshot(snapshot));
        while (pageWindowStates.Count > maxPages) pageWindowStates.RemoveAt(pageWindowStates.Count - 1);
    }

    private void SaveList() {
        // The current cap is saved along with the snapshots.
        var store = new PagesWindowStatesStore {
            MaxPages = maxPages,
            Pages = pageWindowStates.Select(state => state.toSnapshot()).ToList()
        };

        AppSettings.Save(listFileName, store);
    }
}
