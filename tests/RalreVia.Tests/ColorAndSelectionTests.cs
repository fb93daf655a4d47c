/*
 * Tests the colour catalog's bundled defaults and the saving and reloading of a custom point
 * colour set, then the saving of a selected chart slot and how charts replaced in a file reach the
 * slots that hold them.
 */
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Colors;
using RalreVia.Common.Planets;

namespace RalreVia.Tests;

public class ColorAndSelectionTests
{
    [Fact]
    public void ColorSetsAreBundledAndACustomSetIsKeptAcrossReloads()
    {
        var catalog = new ColorCatalog();
        Assert.Equal("Tradit", catalog.currentPointColors!.name);
        Assert.Equal(0x0000C0, catalog.currentSignColors!.colorForSign(1));   // Aries, fire: red ($00BBGGRR)
        Assert.Equal(0xC00000, catalog.currentPointColors.colorForPoint(ChartPoint.Jupiter)); // blue
        Assert.Equal("Standard", catalog.currentAspectColors!.name);

        // The default set is cloned, so the custom colours leave the default unchanged; colours
        // are indexed by ChartPoint minus one.
        var custom = (TColorsChartPointSet)catalog.pointColorSets.colorSetDefault!.Clone();
        custom.name = "Mine";
        custom.colors[(int)ChartPoint.Mars - 1] = 0x123456;
        catalog.pointColorSets.colorSetsNamed.Add(custom);
        catalog.pointColorSets.saveToBinaryFile();

        var reloaded = new ColorCatalog();
        var mine = Assert.IsType<TColorsChartPointSet>(reloaded.pointColorSets.colorSetForFilename("Mine"));
        Assert.Equal(0x123456, mine.colorForPoint(ChartPoint.Mars));
        Assert.Equal(custom.colors, mine.colors);
    }

    [Fact]
    public void SelectedChartSlotKeepsItsChartAndKnowsItsFile()
    {
        var chart = TestCharts.Chart("London", 1990, 7, 15, 14, 30, 51.5, -0.1166667);
        var slot = new SelectedChart(2);
        slot.setFromChart(chart);
        slot.fileName = "/charts/family.SFcht";
        slot.chartIndexInFile = 3;
        // The slot saves under its own selection index, which is what lets new SelectedChart(2)
        // restore it below.
        Assert.True(slot.saveToTempFile());

        var restored = new SelectedChart(2);     // as AppController.Initialize does on start
        Assert.True(restored.chart!.StoredChart.isEqual(chart.StoredChart));
        Assert.Equal(2, restored.selectionIndex);
        Assert.True(restored.isFromFile("/charts/family.SFcht", 3));
        Assert.False(restored.isFromFile("/charts/family.SFcht", 4));
        Assert.False(restored.isFromFile("/charts/other.SFcht", 3));

        var replacement = TestCharts.Chart("Paris", 1991, 1, 1, 0, 0, 48.87, 2.33);
        // Returns true when a slot held chart 3 of that file; the new chart is also saved, as the
        // fresh slot 2 read next shows.
        Assert.True(SelectedChart.replaceChartsIn([restored], "/charts/family.SFcht", 3, replacement));
        Assert.True(new SelectedChart(2).chart!.StoredChart.isEqual(replacement.StoredChart));
        Assert.True(new SelectedChart(5).HasChart);   // a slot never saved starts with the current transits
    }
}
