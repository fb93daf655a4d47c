using System;
using System.Collections.Generic;
using System.Linq;
using RalreVia.Common.Aspects;
using RalreVia.Common.Planets;

namespace RalreVia.Common.Colors;

/// <summary>
/// A named list of colours in Delphi's TColor form ($00BBGGRR), as stored in colour files
/// (int32 little-endian each).
/// </summary>
public class TColorsGenericSet {
    public const int kColorBlackLongInt = 0;
    /// <summary>
    /// Both constants are in $00BBGGRR form; ColorAppearance swaps exactly these two values for
    /// reverse video.
    /// </summary>
    public const int kColorWhiteLongInt = 0xFFFFFF;

    /// <summary>Whether colours come from the sets or are all drawn black.</summary>
    public static ColorsMode colorsMode { get; set; } = ColorsMode.Colors_FromFile;

    public string name { get; set; } = "";
    public List<int> colors { get; set; } = new();

    public TColorsGenericSet Clone() {
        // MemberwiseClone shares the colours list, so the clone gets its own copy; otherwise edits
        // to one set would show in the other.
        var clone = (TColorsGenericSet)MemberwiseClone();
        clone.colors = new List<int>(colors);
        return clone;
    }

    /// <summary>The colour at a 0-based index; black when all-black mode is on or the index is out of range.</summary>
    protected int colorAtIndex(int index) =>
        colorsMode == ColorsMode.Colors_AllBlack || index < 0 || index >= colors.Count ? kColorBlackLongInt : colors[index];

    /// <summary>Delphi $00BBGGRR to opaque ARGB.</summary>
    public static int LongIntToArgb(int longInt) =>
        unchecked((int)0xFF000000 | ((longInt & 0xFF) << 16) | (longInt & 0xFF00) | ((longInt >> 16) & 0xFF));

    /// <summary>ARGB to Delphi $00BBGGRR (alpha dropped).</summary>
    public static int ArgbToLongInt(int argb) =>
        ((argb & 0xFF) << 16) | (argb & 0xFF00) | ((argb >> 16) & 0xFF);

    /// <summary>Up to count int32 little-endian colours from a colour file's bytes.</summary>
    public static List<int> ReadColorsFromBytes(byte[] data, int count) {
        var result = new List<int>();
        // Stops at the last whole 4-byte value, so a short file gives fewer colours instead of
        // throwing. For example, 10 bytes with count 13 yields 2 colours, and count <= 0 yields
        // none.
        for (int i = 0; i < count && (i + 1) * 4 <= data.Length; i += 1) {
            result.Add(BitConverter.ToInt32(data, i * 4));
        }
        return result;
    }

    /// <summary>
    /// skip counts colours, not bytes: skip 13 starts reading at byte 52.
    /// </summary>
    protected static List<int> ReadColorsFromBytes(byte[] data, int skip, int count) =>
        ReadColorsFromBytes(data.Skip(skip * 4).ToArray(), count);
}

/// <summary>Colours of the chart points, by <see cref="ChartPoint"/> (Moon = 1 … Eris = 50); a .cpt file.</summary>
public class TColorsChartPointSet : TColorsGenericSet {
    public const int kNumColors = (int)ChartPoint.MaxChartPointsSF7;

    /// <summary>
    /// Moon = 1 sits at index 0. Point values below 1 or past the file's colours come back black
    /// through colorAtIndex.
    /// </summary>
    public int colorForPoint(ChartPoint point) => colorAtIndex((int)point - 1);

    public static TColorsGenericSet FromFileBytes(string name, byte[] data) =>
        new TColorsChartPointSet { name = name, colors = ReadColorsFromBytes(data, kNumColors) };
}

/// <summary>
/// Colours of the signs (1-based; the 13th marks retrograde motion): the first 13 colours of a .csg file.
/// </summary>
public class TColorsSignSet : TColorsGenericSet {
    public const int kNumColors = 13;

    public int colorForSign(int sign1Based) => colorAtIndex(sign1Based - 1);

    public static TColorsGenericSet FromFileBytes(string name, byte[] data) =>
        new TColorsSignSet { name = name, colors = ReadColorsFromBytes(data, kNumColors) };
}

/// <summary>Fill colours of the twelve signs: the 12 colours after the sign colours in a .csg file.</summary>
public class TColorsSignFillSet : TColorsGenericSet {
    public const int kNumColors = 12;

    public int colorForSign(int sign1Based) => colorAtIndex(sign1Based - 1);

    /// <summary>
    /// Fill colours start after the 13 sign colours, at byte 52 of the same .csg file. A file
    /// holding only sign colours gives an empty fill set, which draws black.
    /// </summary>
    public static TColorsGenericSet FromFileBytes(string name, byte[] data) =>
        new TColorsSignFillSet { name = name, colors = ReadColorsFromBytes(data, TColorsSignSet.kNumColors, kNumColors) };
}

/// <summary>Colours of the 26 aspects, by <see cref="TAspectID"/> (Conjunction = 1 … Contra-parallel = 26).</summary>
public class TColorsAspectSet : TColorsGenericSet {
    public const int kNumColors = 26;

    public int colorForAspect(int aspectID) => colorAtIndex(aspectID - 1);

    /// <summary>
    /// Aspect ids 1..26 land at index id - 1, matching colorForAspect. The callers' ARGB values are
    /// stored as $00BBGGRR; for example, Huber's 0xFFFF0000 is stored as 0x0000FF.
    /// </summary>
    private static TColorsAspectSet Build(string name, Func<TAspectID, int> argbForAspect) => new() {
        name = name,
        colors = Enumerable.Range(1, kNumColors).Select(id => ArgbToLongInt(argbForAspect((TAspectID)id))).ToList(),
    };

    /// <summary>The program's default aspect colours.</summary>
    public static TColorsAspectSet BuildDefault(string name) => Build(name, Aspects.Aspects.colorDefaultForAspectID);

    /// <summary>Huber school colours: red for hard aspects, blue for soft ones, green for the quincunx and semisextile.</summary>
    public static TColorsAspectSet BuildHuber() => Build("Huber", id => id switch {
        TAspectID.Conjunction => unchecked((int)0xFFFF8000),
        TAspectID.Opposition or TAspectID.Square or TAspectID.Semisquare or TAspectID.Sesquisquare => unchecked((int)0xFFFF0000),
        TAspectID.Trine or TAspectID.Sextile => unchecked((int)0xFF0000FF),
        TAspectID.Quincunx or TAspectID.Semisextile => unchecked((int)0xFF008000),
        _ => unchecked((int)0xFF808080),
    });

    /// <summary>
    /// A stored set of black colours, separate from colorsMode, which blackens every set at once.
    /// </summary>
    public static TColorsAspectSet BuildAllBlack() => Build("All Black", _ => unchecked((int)0xFF000000));
}

/// <summary>Adjusts stored colours for reverse video (light on dark) and monochrome display.</summary>
public static class ColorAppearance {
    /// <summary>A foreground colour: black (white in reverse video) when mono; black turns white in reverse video.</summary>
    public static int colorFromForeLongInt(int longInt, bool reverseVideo, bool mono) {
        // Mono ignores the stored colour entirely.
        if (mono) {
            return reverseVideo ? TColorsGenericSet.kColorWhiteLongInt : TColorsGenericSet.kColorBlackLongInt;
        }
        // Only exact black is swapped; every other colour, however dark, passes through unchanged.
        return reverseVideo && longInt == TColorsGenericSet.kColorBlackLongInt ? TColorsGenericSet.kColorWhiteLongInt : longInt;
    }

    /// <summary>A background colour: white (black in reverse video) when mono; white turns black in reverse video.</summary>
    public static int colorFromBackLongInt(int longInt, bool reverseVideo, bool mono) {
        if (mono) {
            return reverseVideo ? TColorsGenericSet.kColorBlackLongInt : TColorsGenericSet.kColorWhiteLongInt;
        }
        // Only exact white is swapped; every other colour passes through unchanged.
        return reverseVideo && longInt == TColorsGenericSet.kColorWhiteLongInt ? TColorsGenericSet.kColorBlackLongInt : longInt;
    }
}
