/*
 * Writes chart collections into fresh temporary folders and checks that they read back whole, both
 * in full and header-only, and that one chart can be loaded into a slot by its index. It also
 * checks that the most-recently-used file list moves a reused path to the front and keeps its
 * order for a new instance. Further tests parse typed latitudes, angles and dates, cut a long
 * UTF-8 place name to its fixed field, and run a Sun-sign search over every chart in a folder.
 */
using RalreVia.Common;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.ChartSearch;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;

namespace RalreVia.Tests;

public class ChartFileTests
{
    /// <summary>
    /// Builds a collection from the given charts and writes it as folder/name plus the chart-file
    /// extension. The write must succeed, and the path is returned so later reads and the MRU list
    /// use the same file.
    /// </summary>
    private static string WriteChartFile(string folder, string name, params TSF6Chart[] charts)
    {
        var collection = new TSF6ChartCollection();
        collection.SF6Charts.AddRange(charts);
        string path = Path.Combine(folder, name + "." + TSF6ChartCollection.kSolarFireChartsExt);
        Assert.True(collection.writeToFile(path));
        return path;
    }

    [Fact]
    public void ChartFilesReadBackAndTheMruListKeepsTheNewestFirst()
    {
        // A new temporary subdirectory per test keeps its chart files apart from any other test's
        // files.
        string folder = Directory.CreateTempSubdirectory("charts").FullName;
        var july = TestCharts.Chart("July", 1990, 7, 15, 14, 30, 51.5, -0.12);
        var january = TestCharts.Chart("January", 1985, 1, 10, 8, 0, 40.71, -74.0);
        july.Comments = "Born on a Sunday";
        july.StoredChart.isPrecessed = true;
        string path = WriteChartFile(folder, "family", july, january);

        var read = TSF6ChartCollection.FromFile(path)!;
        Assert.Equal(2, read.SF6Charts.Count);
        // Charts come back in the order they were written: index 0 is july and index 1 is january.
        Assert.True(read.SF6Charts[0].isEqual(july));
        Assert.True(read.SF6Charts[1].isEqual(january));
        Assert.Equal("Born on a Sunday", read.SF6Charts[0].Comments);
        // Only july had isPrecessed set and neither chart had isConverse set, so each flag must
        // round-trip per chart rather than per file.
        Assert.True(read.SF6Charts[0].StoredChart.isPrecessed && !read.SF6Charts[1].StoredChart.isPrecessed && !read.SF6Charts[0].StoredChart.isConverse);
        // A header-only read still reports the chart count.
        Assert.Equal(2, TSF6ChartCollection.FromFileHeaderOnly(path)!.Header.NumCharts);
        var slot = new SelectedChart(0);   // a chart opened into a slot, as AppController.setChartInSlotFromFile does
        // Index 1 picks january, the second chart written.
        slot.setFromFilename(path, 1);
        Assert.True(slot.chart!.isEqual(january) && slot.isFromFile(path, 1));

        var mru = new MRUChartFiles();
        string other = WriteChartFile(folder, "clients", july);
        mru.setAsLatestUsedFileWithPath(path);
        mru.setAsLatestUsedFileWithPath(other);
        // Trace: path gives [path], other gives [other, path], then path again gives [path,
        // other], with no duplicate entry.
        mru.setAsLatestUsedFileWithPath(path);
        Assert.Equal([path, other], new[] { mru.fullPathAtIndex(0), mru.fullPathAtIndex(1) });
        // A new instance reads back the saved list, so the order outlives the object that set it.
        Assert.Equal(path, new MRUChartFiles().fullPathAtIndex(0));
        Assert.True(File.Exists(SettingsPaths.MruChartFilesFile));
    }

    [Fact]
    public void TypedPlacesAnglesAndDatesAndLongPlaceNamesReadBackAsMeant()
    {
        // Trace: "-33 52" is -(33 + 52/60) = -33.8667, checked to 3 decimal places.
        Assert.Equal(-33.8667f, ETPlace.latFromString("-33 52"), 3);
        // The sign holds even with zero degrees: -(0 + 13/60) = -0.2167.
        Assert.Equal(-0.2167f, ETPlace.latFromString("-0 13"), 3);
        Assert.Equal(-10.5, AngleFormatter.angleFromText("-10 30"), 6);
        var date = new ETDateTime();
        // An uppercase month name and an ordinal day suffix are both accepted.
        date.setFromDateString("AUGUST 1ST 1990");
        Assert.Equal((1990, 8, 1), (date.Year, (int)date.Month, (int)date.Day));

        // A UTF-8 place name longer than its 20-byte field is cut between characters, not inside one.
        var place = new ETPlace("Αθήνα, Ελληνικό", "", -23.7f, 37.9f) { placeEncoding = TEncoding.TEncoding_UTF8 };
        var data = place.toData();
        // The encoded place is always dataLength bytes long, however long its name is.
        Assert.Equal(ETPlace.dataLength, data.Length);
        // Each Greek letter takes two bytes in UTF-8, so the kept name, 18 bytes, ends on a
        // character boundary.
        Assert.Equal("Αθήνα, Ελλ", ETPlace.fromData(data).Placename);
    }

    [Fact]
    public void ChartSearchFindsTheChartsThatMeetTheCriterion()
    {
        string folder = Directory.CreateTempSubdirectory("search").FullName;
        // Three charts across two files, of which two have the Sun in Cancer.
        WriteChartFile(folder, "a", TestCharts.Chart("Cancer Sun", 1990, 7, 15, 14, 30, 51.5, -0.12),
            TestCharts.Chart("Capricorn Sun", 1985, 1, 10, 8, 0, 40.71, -74.0));
        WriteChartFile(folder, "b", TestCharts.Chart("Another Cancer Sun", 2001, 7, 1, 12, 0, 48.87, 2.33));

        var sunInCancer = new ChartAstroSearchCriterion();
        sunInCancer.searchParameters = [TChartPointDefinition.AsPoint((int)ChartPoint.Sun), ChartAstroSearchCriterion.tagForSign(4)];
        var group = new ChartSearchCriteriaGroup();
        group.setCriteria([sunInCancer]);
        // Called after setCriteria and before the search runs.
        group.prepareForSearch();

        var found = new FoundCharts();
        bool completed = false;
        // The flag is asserted right after this call returns, so the search must have finished by
        // then.
        found.findChartsWithSearchCriteriaGroup(group, folder, () => { }, () => completed = true);
        Assert.True(completed);
        Assert.Equal(3, found.numChartsSearched);
        // Sorting the names keeps the check independent of the order in which files and charts are
        // scanned.
        Assert.Equal(["Another Cancer Sun", "Cancer Sun"],
            found.foundCharts.Select(c => c.SF6Chart.StoredChart.EventDetails.ChartName).Order());

        // Speed category 0 is "Direct": a planet moving forward at any speed (Mars on 15 July 1990).
        var marsDirect = new ChartAstroSearchCriterion { criterionType = (int)ChartAstroSearchCriterionType.ChartAstroCriterion_Speed_Category };
        marsDirect.searchParameters = [TChartPointDefinition.AsPoint((int)ChartPoint.Mars), 0];
        // Evaluates one criterion directly against a calculated chart, without a folder search.
        Assert.True(group.evaluateAstroCriterion(marsDirect, TestCharts.Calculate(TestCharts.Chart("Cancer Sun", 1990, 7, 15, 14, 30, 51.5, -0.12))));
    }
}
