using RalreVia.Common.Settings;

namespace RalreVia.App.Windows;

/// <summary>
/// Most-recently-used list of picker item indices, persisted as a JSON int
/// list. Capped at kMaxItems entries; the oldest are dropped on load and on save.
/// </summary>
internal sealed class MRUPickerList
{
    private const int kMaxItems = 5;
    private readonly string _path;
    private readonly System.Collections.Generic.List<int> _items;

    private MRUPickerList(string path)
    {
        _path = path;
        _items = AppSettings.LoadOrDefault<System.Collections.Generic.List<int>>(path);
        // A stored file may hold more than kMaxItems entries; the surplus is cut from the end,
        // where the oldest sit.
        while (_items.Count > kMaxItems)
            _items.RemoveAt(_items.Count - 1);
    }

    public static MRUPickerList Zodiacs { get; } =
        new MRUPickerList(SettingsPaths.ZodiacsMruFile);

    public static MRUPickerList Houses { get; } =
        new MRUPickerList(SettingsPaths.HousesMruFile);

    public System.Collections.Generic.IReadOnlyList<int> Items => _items;

    public void SetAsLatestUsed(int index)
    {
        // Removing first keeps each index at most once: [3,1,4] with 1 becomes [1,3,4].
        _items.Remove(index);
        _items.Insert(0, index);
        while (_items.Count > kMaxItems)
            _items.RemoveAt(_items.Count - 1);
        AppSettings.Save(_path, _items);
    }
}
