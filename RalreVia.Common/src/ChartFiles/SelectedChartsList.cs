/*
 * Keeps an ordered, size-capped list of charts for one list type, with each entry held as
 * serialized bytes and decoded through SelectedChart.FromData whenever it is compared or returned.
 * The constructor takes the cap from a stored maximum if it is positive, or else from a per-type
 * default. It then loads that type's settings file of Base64 strings, skipping bad entries and
 * trimming to the cap. All list types read the same stored maximum. Changes are written back as a
 * whole file through saveMRUList, except in setMaxSelectedCharts, which trims in memory and saves
 * only the stored maximum. Index 0 is the most recent entry.
 */
using RalreVia.Common.Settings;

namespace RalreVia.Common.ChartFiles;

public class SelectedChartsList {
  public const int MaxCountDefaultMRU = 10;
  public const int MaxCountDefaultFavorites = 20;
  public const int MaxCountDefaultWorking = 20; // What the device can display  

  private const string SelChartsMaxCountKey = "selChartsMaxCount";

  public SelectedChartsListType selectedChartsListType {get; }
  public int maxSelectedCharts {get; private set;}

  public SelectedChartsList(SelectedChartsListType listType ) {

    selectedChartsListType = listType;

    int? storedMax = AppDefaults.shared.selChartsMaxCount;
    // The pattern rejects null as well as zero or negatives, so a stored 0 falls back to the
    // default, for example 20 for Working.
    if(storedMax is > 0){
      maxSelectedCharts = storedMax.Value;
    } else {
      maxSelectedCharts = listType switch{
        SelectedChartsListType.MRU       => MaxCountDefaultMRU,
        SelectedChartsListType.Favorites => MaxCountDefaultFavorites,
        SelectedChartsListType.Working   => MaxCountDefaultWorking,
        _ => MaxCountDefaultMRU
      };
    }

    // This must run after both properties are set, because the file name depends on the list type
    // and the trim depends on maxSelectedCharts.
    loadFromDisk(); // This also prunes if needed
  }

  public string chartsFileName => selectedChartsListType switch {
      SelectedChartsListType.MRU => SettingsPaths.MruChartsFile,
      SelectedChartsListType.Favorites => SettingsPaths.FavChartsFile,
      SelectedChartsListType.Working => SettingsPaths.WrkChartsFile,
      _ => SettingsPaths.MruChartsFile
    };

  public void setMaxSelectedCharts(int newMax)
  {
		// Only a lower maximum trims, and it drops entries from the end. For example, 15 entries
		// with newMax 5 leaves the first 5. The charts file is not rewritten here.
		if(newMax < maxSelectedCharts) {
			// We need to remove charts that would exceed the new maximum
			while(_selectedCharts.Count > newMax) {
				_selectedCharts.RemoveAt(_selectedCharts.Count-1);
			}
		}

		maxSelectedCharts = newMax;
    // This one stored value becomes the cap for every list type constructed later.
    AppDefaults.shared.selChartsMaxCount = newMax;
    AppDefaults.shared.Save();
  }


  /// <summary>
  /// Each entry is one SelectedChart's toData bytes, with the newest at index 0.
  /// </summary>
  private readonly List<byte[]> _selectedCharts = new();

  public int count => _selectedCharts.Count;

	// This function returns -1 if there is no match.
  public int indexOfChartAlreadyInList(SelectedChart selChart){
    // A chart of null never matches anything.
    if(selChart.chart == null) return -1;
    for(int index=0; index < _selectedCharts.Count; index++){
      // Every lookup deserializes the entries one by one until a match is found.
      SelectedChart selectedChart = SelectedChart.FromData(_selectedCharts[index]);
      if(selectedChart.chart != null && selChart.chart.StoredChart.isEqual(selectedChart.chart.StoredChart))
        return index;
    }
    return -1;
  }

	public bool selChartIsInList(SelectedChart selChart) {
		return indexOfChartAlreadyInList(selChart) >= 0;
	}
	
	public void setAsLatestUsedChart(SelectedChart selChart){
    if(selChart.chart == null)
      return;

    // The chart is serialized once, so the same bytes serve both the move and the insert.
    byte[] selectedChartData = selChart.toData();
    bool wasAlreadyInList = false;

    for(int index = 0; index<_selectedCharts.Count; index++){
      SelectedChart selectedChart = SelectedChart.FromData(_selectedCharts[index]);
      if(selectedChart.chart != null && selChart.chart.StoredChart.isEqual(selectedChart.chart.StoredChart)){
        wasAlreadyInList = true;
        const int toIndex = 0;
        int fromIndex = index;
        _selectedCharts.RemoveAt(fromIndex);
        // When the chart is found, its entry is replaced with the new data and moved to the front.
        // The count is unchanged, so no trim is needed.
        _selectedCharts.Insert(toIndex, selectedChartData);
      }
    }

    if(!wasAlreadyInList){
      _selectedCharts.Insert(0, selectedChartData);
      // With a cap of 10 and 10 entries, the insert makes 11, and the last one is dropped.
      while(_selectedCharts.Count > maxSelectedCharts) {
        _selectedCharts.RemoveAt(_selectedCharts.Count - 1);
      }
    }

    saveMRUList();
  }
	
	public SelectedChart? selChartAtIndex(int index) {
		if(index < 0 || index >= count) return null;
		// Each call decodes a new object, so edits to it reach the list only through
		// replaceChartAtIndex.
		return SelectedChart.FromData(_selectedCharts[index]);
	}
	
	public void deleteChartAtIndex(int index) {
    // An out-of-range index is ignored, and nothing is saved.
    if (index < 0 || index >= count)
      return;
    _selectedCharts.RemoveAt(index);

		saveMRUList();
	}
	
	public void removeSelChartFromList(SelectedChart selChart) {
		// Only the first matching entry is removed.
		int index = indexOfChartAlreadyInList(selChart);
    if (index >= 0)
      deleteChartAtIndex(index);
	}
	
	public void replaceChartAtIndex(int index, SelectedChart selChart) {
		if(index < 0 || index >= count) {
			return;
		}
		_selectedCharts[index] = selChart.toData();
		saveMRUList();
	}
	
	public void setComments(string comments, string file, ulong index) {
		bool wasOneSet = false;
		for(int i=0; i<_selectedCharts.Count; i++) {
			SelectedChart selChart = SelectedChart.FromData(_selectedCharts[i]);

      // Every entry from that file and index is updated. An entry whose chart is null is still
      // rewritten and counts as set.
      if(!selChart.isFromFile(file, index)) continue;
      if (selChart.chart is not null) {
        selChart.chart.Comments = comments;
      }
      _selectedCharts[i] = selChart.toData();
      wasOneSet = true;

    }

    if (wasOneSet)
      saveMRUList();
	}
	
	public void replaceChartsFromFile(string file, ulong index, TSF6Chart chart) {
		bool wasOneReplaced = false;
		for(int i=0; i<_selectedCharts.Count; i++) {
			SelectedChart selChart = SelectedChart.FromData(_selectedCharts[i]);
			if(selChart.isFromFile(file, index)) {
				// Each match gets its own clone, stripped of custom points and aspects.
				selChart.chart = chart.Clone();
				selChart.removeAnyCustomPointsAndAspects();
				_selectedCharts[i] = selChart.toData();
				wasOneReplaced = true;
			}
		}
		
		if(wasOneReplaced) {
			saveMRUList();
		}
	}

	public void clear() {
    _selectedCharts.Clear();
		saveMRUList();
	}
	
	// INTERNAL HELPERS
	
	private void loadFromDisk() {
    SelectedChartsListStore loaded =
	    AppSettings.LoadOrDefault<SelectedChartsListStore>(chartsFileName);

    _selectedCharts.Clear();
		
    // A store with no items leaves the list empty.
    if (loaded.Items is null) return;
		
    foreach(string b64 in loaded.Items) {
      if(string.IsNullOrEmpty(b64)) continue;
      try {
        // An invalid Base64 string throws, and the catch below drops that entry.
        byte[] data = Convert.FromBase64String(b64);
        _selectedCharts.Add(data);
      }
      catch { // If bad, we just skip it
      }
    }
		
		// Keep within max, just in case maxSelectedCharts was lowered externally
		while(_selectedCharts.Count > maxSelectedCharts) {
      _selectedCharts.RemoveAt(_selectedCharts.Count - 1);
    }
  }
	
	private void saveMRUList() {

    // This writes version 1 and every entry as Base64, in list order, to the current type's file.
    SelectedChartsListStore dataArray = new() {
      Version = 1,
      Items = new List<string>(_selectedCharts.Count)
    };

    foreach(byte[] bytes in _selectedCharts) {
      dataArray.Items.Add(Convert.ToBase64String(bytes));
    }

		AppSettings.Save(chartsFileName, dataArray);
  }


  /// <summary>
  /// This is the on-disk shape: a version number plus one Base64 string for each entry.
  /// </summary>
  private class SelectedChartsListStore
  {
    public int Version { get; set; } = 1;
    public List<string> Items { get; set; } = new();
  }
}
