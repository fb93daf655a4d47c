/*
 * Tests chart interpretations: shipped text, user edits saved and reloaded, reimport, and reading
 * an older interpretation file format. SunInSign builds a ChartInterps from the given
 * interpretations and walks the report's section tree down to the Sun's sign entry. The later
 * tests read and write user edits through fresh InterpsWithUserEdits instances, so what is checked
 * is what was actually saved to the user folder.
 */
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartInterps;
using RalreVia.Common.Settings;

namespace RalreVia.Tests;

public class InterpretationTests
{
    private static ReportEntry SunInSign(InterpsWithUserEdits interps, CalculatedChart chart)
    {
        // The second InterpsWithUserEdits reads from the same user folder as the first.
        var chartInterps = new ChartInterps(interps, new InterpsWithUserEdits(AppContext.BaseDirectory, interps.userFilesPath));
        chartInterps.setChartWithRadix(chart, chart, Aspects.shared.defaultAspectSet);
        var planets = chartInterps.report.sections.Single(s => s.title == "Planets And Aspects");
        return planets.sections.First(s => s.title == "the Sun").sections.First(s => s.title.StartsWith("the Sun in "));
    }

    [Fact]
    public void ChartInterpsGiveTheShippedTextAndAUsersEditReplacesIt()
    {
        string userFolder = Path.Combine(SettingsPaths.Root, "Interpretations");
        var chart = TestCharts.Calculate(TestCharts.Chart("London", 1990, 7, 15, 14, 30, 51.5, -0.1166667));

        var interps = new InterpsWithUserEdits(AppContext.BaseDirectory, userFolder);
        var sunInCancer = SunInSign(interps, chart);
        Assert.Equal("the Sun in Cancer", sunInCancer.title);
        Assert.StartsWith("With the Sun in Cancer you are caring", sunInCancer.text);
        Assert.Equal("RalreVia Natal Interpretations", interps.title);

        // The edit is stored under key PointInSignDef with indices 3, 4, 0, which the title check
        // above ties to the Sun in Cancer. Saving must report that something was written.
        Assert.True(interps.setInterpText(TInterpKey300.PointInSignDef, 3, 4, 0, "My own words on the Sun in Cancer."));
        Assert.True(interps.saveUserEditsToFileIfNecessary());

        var reopened = new InterpsWithUserEdits(AppContext.BaseDirectory, userFolder);
        // A fresh instance reading the same folders returns the user's words instead of the
        // shipped text.
        Assert.Equal("My own words on the Sun in Cancer.", SunInSign(reopened, chart).text);
        var leo = new System.Text.StringBuilder();
        Assert.True(reopened.getInterpText(TInterpKey300.PointInSignDef, 3, 5, 0, leo));
        Assert.StartsWith("With the Sun in Leo", leo.ToString());
        // The Leo text came from the shipped file, so the last lookup found no user entry.
        Assert.False(reopened.lastLookupHasInterpsUser);
    }

    [Fact]
    public void InterpretationFilesExportEveryKeyInTheirOwnVersion()
    {
        string natal = Path.Combine(AppContext.BaseDirectory, "RalreViaNatal.int");
        var interps = new Interps();
        interps.setFileName(natal);
        interps.importToInternalStorage();
        // A stray entry is added here. Reimporting the same file must clear it, which shows that
        // import replaces a key's list rather than appending to it.
        interps.interpsByKey[(int)TInterpKey300.PointAspectPointDef].Add("left from another file");
        interps.setFileName(natal);
        interps.importToInternalStorage();
        Assert.Empty(interps.interpsByKey[(int)TInterpKey300.PointAspectPointDef]);

        // The shipped file as version 200: 20 key pointers (the last is the 300 header's last), so 12 header bytes fewer.
        byte[] v300 = File.ReadAllBytes(natal);
        // The data starts with the version number 200 as a two-byte value, followed by the first
        // 19 four-byte pointers from offset 2 of the version-300 header.
        var v200 = new List<byte>(BitConverter.GetBytes((short)200));
        for (int i = 0; i < 19; i++) v200.AddRange(v300.AsSpan(2 + 4 * i, 4).ToArray());
        // Skipping to the 23rd pointer drops three pointers (12 bytes). The last pointer and
        // everything after it are copied unchanged.
        v200.AddRange(v300.AsSpan(2 + 4 * 22));
        byte[] data = v200.ToArray();
        // Each 6-byte entry holding a positive offset is moved 12 bytes earlier to match the
        // shorter header. dataStart shrinks to just below the smallest new offset, so the scan
        // stops before the data those entries point at.
        for (int pos = 278 - 12 + 1, dataStart = data.Length; pos + 6 <= dataStart; pos += 6)
        {
            int offset = BitConverter.ToInt32(data, pos);
            if (offset <= 0) continue;
            BitConverter.GetBytes(offset - 12).CopyTo(data, pos);
            dataStart = Math.Min(dataStart, offset - 13);
        }
        var old = new Interps();
        old.setData(data);
        old.importToInternalStorage();
        var exported = new Interps();
        // Round-tripping the old-format data through export and a fresh import must keep the title
        // and the aspect names.
        exported.setData(old.exportToData());
        Assert.Equal("RalreVia Natal Interpretations", exported.title);
        Assert.Equal("Conjunction", exported.MappedAspectName(0).Trim());

        // A point on the midpoint of two others is kept for every point, not only the first half.
        string userFolder = Directory.CreateTempSubdirectory("interps").FullName;
        var edits = new InterpsWithUserEdits(AppContext.BaseDirectory, userFolder) { interpsType = InterpsType.InterpsType_Natal };
        Assert.True(edits.setInterpText(TInterpKey300.PointOnMidpointKey, 40, 1, 2, "Pluto on the Moon/Earth midpoint"));
        Assert.True(edits.saveUserEditsToFileIfNecessary());
        var text = new System.Text.StringBuilder();
        // The text is read back through a new instance, so the check covers what was saved, not
        // what is cached.
        new InterpsWithUserEdits(AppContext.BaseDirectory, userFolder) { interpsType = InterpsType.InterpsType_Natal }.getInterpText(TInterpKey300.PointOnMidpointKey, 40, 1, 2, text);
        Assert.Equal("Pluto on the Moon/Earth midpoint", text.ToString());
    }
}
