/*
 * Base class and four concrete collections of named colour sets, each holding a list of named sets
 * plus a separate default set. After loading, FinalizeLoadedSets sorts the list and picks the
 * default by preferred name. ApplyOverlay then reads the user's JSON file and replaces, deletes
 * and adds sets relative to the bundled ones. saveToBinaryFile writes that file by comparing the
 * current list with the bundled names and pristine colours recorded at load. The subclasses set
 * the overlay file name and the preferred default, retype colorSetDefault, and for aspects turn
 * off sorting.
 */
using System.Text.Json;
using RalreVia.Common.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RalreVia.Common.Colors;

/// <summary>
/// Generic colour sets.
/// </summary>
public abstract class TColorsGenericSets {
    /// <summary>
    /// Negative sentinels returned by the lookups below, so they cannot be mistaken for a list
    /// index.
    /// </summary>
    public const int ColorSetUsesDefault = -1;
    public const int ColorSetNotFound = -2;

    public string filenameBinary { get; }
    /// <summary>
    /// The default is separate from the list and is assigned a clone, so editing it leaves the
    /// named set it came from unchanged.
    /// </summary>
    public TColorsGenericSet? colorSetDefault { get; set; }
    public List<TColorsGenericSet> colorSetsNamed { get; set; } = new();

    /// <summary>
    /// Names of sets loaded from the application bundle (immutable).
    /// A name present here with user-modified colours is a "bundled override";
    /// a name present in the loaded collection but absent here is a custom set.
    /// </summary>
    internal HashSet<string> BundledNames { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Pristine colour snapshot of each bundled set as it was at startup, used by the
    /// overlay writer to compute which bundled sets the user has modified.
    /// </summary>
    internal Dictionary<string, List<int>> BundledPristine { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    protected TColorsGenericSets(string filenameBinary = "") {
        this.filenameBinary = filenameBinary;
    }

    // returns index if entry exists with the given set, ColorSetUsesDefault if the default set uses this ,
    // ColorSetNotFound if the set is not found
    public int indexOfNamedColorSetWithColors(IReadOnlyList<int> colors) {
        if (colors is null) { return -1; }

        for (int i = 0; i < colorSetsNamed.Count; i += 1) {
            if (ColorsEqual(colorSetsNamed[i].colors, colors)) {
                return i;
            }
        }

        if (colorSetDefault is not null && ColorsEqual(colorSetDefault.colors, colors)) {
            return ColorSetUsesDefault;
        }

        return ColorSetNotFound;
    }

    /// <summary>
    /// Matches by colours, not by name, so the first named set with identical colours is returned.
    /// colorSetDefault must be set before reading this.
    /// </summary>
    public int indexOfColorSetDefault {
        get {
            for (int i = 0; i < colorSetsNamed.Count; i += 1) {
                if (ColorsEqual(colorSetsNamed[i].colors, colorSetDefault!.colors)) {
                    return i;
                }
            }

            return ColorSetNotFound;
        }
    }

    /// <summary>
    /// Shows [Custom] once the default's colours match no named set, for example after one of its
    /// colours is edited.
    /// </summary>
    public string nameOfSetDefault {
        get {
            return indexOfColorSetDefault < 0
                ? "[Custom]"
                : colorSetsNamed[indexOfColorSetDefault].name;
        }
    }

    public TColorsGenericSet? colorSetForFilename(string fileNameNoExt) {
        foreach (var colorSet in colorSetsNamed) {
            if (string.Equals(colorSet.name, fileNameNoExt, StringComparison.OrdinalIgnoreCase)) {
                return colorSet;
            }
        }

        return null;
    }

    /// <summary>
    /// Name of the set to use as default after bundled colour sets have been loaded.
    /// Override in subclasses: "Tradit" for point sets, "Elements" for sign sets.
    /// Empty string means fall back to the first loaded set.
    /// </summary>
    public virtual string PreferredDefaultName { get { return ""; } }

    /// <summary>
    /// The comparison is exact and order-sensitive; lists of different length never match.
    /// </summary>
    protected static bool ColorsEqual(IReadOnlyList<int> a, IReadOnlyList<int> b) {
        if (a.Count != b.Count) { return false; }
        for (int i = 0; i < a.Count; i += 1) {
            if (a[i] != b[i]) { return false; }
        }

        return true;
    }

    public virtual bool SortSetsOnLoad { get { return true; } }

    /// <summary>
    /// Call once after all bundled colour sets have been added to colorSetsNamed.
    /// Sorts the list and picks the preferred default, falling back to the first entry.
    /// </summary>
    public void FinalizeLoadedSets() {
        // Sorting is by name, case-insensitive; aspect sets opt out so they keep their seeded
        // order.
        if (SortSetsOnLoad) {
            colorSetsNamed.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));
        }

        // If the preferred name is absent, for example when no Tradit point set was loaded, the
        // first set after sorting becomes the default. An empty list leaves the default unchanged.
        if (PreferredDefaultName.Length > 0) {
            var preferred = colorSetForFilename(PreferredDefaultName);
            if (preferred is not null) {
                colorSetDefault = preferred.Clone();
                return;
            }
        }

        if (colorSetsNamed.Count > 0) {
            colorSetDefault = colorSetsNamed[0].Clone();
        }
    }

    /// <summary>
    /// For the point collection this resolves to SettingsPaths.Root/Colors/points.colorSets.json.
    /// </summary>
    private string OverlayJsonPath() {
        var dir = Path.Combine(SettingsPaths.Root, "Colors");
        return Path.Combine(dir, filenameBinary + ".json");
    }

    public void saveToBinaryFile() {
        try {
            var path = OverlayJsonPath();
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) {
                Directory.CreateDirectory(dir);
            }
            // Custom sets are all non-bundled names. Bundled overrides are bundled names whose
            // colours differ from the pristine snapshot. Deleted bundled sets are recorded names
            // no longer in the list. Bundled sets with unchanged colours are not written.
            var overlay = new ColorSetsOverlay {
                DefaultName = nameOfSetDefault,
                DefaultColors = colorSetDefault?.colors is { } cd ? new List<int>(cd) : new List<int>(),
                CustomNamed = colorSetsNamed.Where(s => !IsBundled(s.name))
                    .Select(s => new ColorSetEntry {
                        Name = s.name, Colors = new List<int>(s.colors),
                    }).ToList(),
                BundledOverrides = colorSetsNamed.Where(s =>
                        IsBundled(s.name) &&
                        BundledPristine.TryGetValue(s.name, out var pristine) &&
                        !ColorsEqual(s.colors, pristine))
                    .Select(s => new ColorSetEntry {
                        Name = s.name, Colors = new List<int>(s.colors),
                    }).ToList(),
                DeletedBundled = BundledNames
                    .Where(n => !colorSetsNamed.Any(s =>
                        string.Equals(s.name, n, StringComparison.OrdinalIgnoreCase)))
                    .ToList(),
            };
            var json = JsonSerializer.Serialize(overlay,
                new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, json);
        } catch (Exception) {
            // ignore — shipping defaults remain
        }
    }

    internal void ApplyOverlay(Func<string, byte[], TColorsGenericSet> factory) {
        try {
            var path = OverlayJsonPath();
            if (!File.Exists(path)) { return; }
            var json = File.ReadAllText(path);
            var overlay = JsonSerializer.Deserialize<ColorSetsOverlay>(json);
            if (overlay is null) { return; }
            // Order matters: overrides replace sets in place, then deletions remove names, then
            // custom sets replace or append, and last the default is rebuilt. Entries lacking a
            // name or colours are skipped.
            foreach (var entry in overlay.BundledOverrides ?? new List<ColorSetEntry>()) {
                if (string.IsNullOrWhiteSpace(entry.Name) || entry.Colors is null) { continue; }
                var idx = colorSetsNamed.FindIndex(s =>
                    string.Equals(s.name, entry.Name, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0) {
                    // Colours pass back through the byte form so each collection's factory parses
                    // them the same way as loaded files.
                    colorSetsNamed[idx] = factory(entry.Name, ColorsToBytes(entry.Colors));
                }
            }
            foreach (var deleted in overlay.DeletedBundled ?? new List<string>()) {
                colorSetsNamed.RemoveAll(s =>
                    string.Equals(s.name, deleted, StringComparison.OrdinalIgnoreCase));
            }
            // Custom sets are added after FinalizeLoadedSets has already sorted, so new names
            // follow the sorted bundled ones.
            foreach (var entry in overlay.CustomNamed ?? new List<ColorSetEntry>()) {
                if (string.IsNullOrWhiteSpace(entry.Name) || entry.Colors is null) { continue; }
                var set = factory(entry.Name, ColorsToBytes(entry.Colors));
                var existing = colorSetsNamed.FindIndex(s =>
                    string.Equals(s.name, entry.Name, StringComparison.OrdinalIgnoreCase));
                if (existing >= 0) {
                    colorSetsNamed[existing] = set;
                } else {
                    colorSetsNamed.Add(set);
                }
            }
            var dColors = overlay.DefaultColors;
            // An empty DefaultColors list keeps the default chosen by FinalizeLoadedSets.
            if (dColors is not null && dColors.Count > 0) {
                colorSetDefault = factory(overlay.DefaultName ?? "",
                    ColorsToBytes(overlay.DefaultColors!));
            }
        } catch (Exception) {
            // ignore
        }
    }

    private bool IsBundled(string name) { return BundledNames.Contains(name); }

    /// <summary>
    /// Each colour becomes four bytes, lowest byte first: 0x11223344 becomes 44 33 22 11.
    /// </summary>
    private static byte[] ColorsToBytes(IReadOnlyList<int> colors) {
        var bytes = new byte[colors.Count * 4];
        for (int i = 0; i < colors.Count; i += 1) {
            var c = colors[i];
            bytes[i * 4 + 0] = (byte)((c >> 0) & 0xFF);
            bytes[i * 4 + 1] = (byte)((c >> 8) & 0xFF);
            bytes[i * 4 + 2] = (byte)((c >> 16) & 0xFF);
            bytes[i * 4 + 3] = (byte)((c >> 24) & 0xFF);
        }

        return bytes;
    }
}

/// <summary>
/// Properties absent from the JSON keep these empty initial values; an explicit null is caught by
/// the ?? fallbacks in ApplyOverlay.
/// </summary>
internal sealed class ColorSetsOverlay {
    public string DefaultName { get; set; } = "";
    public List<int> DefaultColors { get; set; } = new();
    public List<ColorSetEntry> CustomNamed { get; set; } = new();
    public List<ColorSetEntry> BundledOverrides { get; set; } = new();
    public List<string> DeletedBundled { get; set; } = new();
}

internal sealed class ColorSetEntry {
    public string Name { get; set; } = "";
    public List<int> Colors { get; set; } = new();
}


/// <summary>
/// Chart point colour sets (e.g. traditional, modern).
/// </summary>
public class TColorsChartPointSets : TColorsGenericSets {
    public TColorsChartPointSets() : base("points.colorSets") { }

    public override string PreferredDefaultName { get { return "Tradit"; } }

    /// <summary>
    /// A typed view of the base default; the cast throws if a set of another type was stored
    /// through the base property.
    /// </summary>
    public new TColorsChartPointSet? colorSetDefault {
        get { return (TColorsChartPointSet?)base.colorSetDefault; }
        set { base.colorSetDefault = value; }
    }
}


/// <summary>
/// Sign colour sets.
/// </summary>
public class TColorsSignSets : TColorsGenericSets {
    public TColorsSignSets() : base("signs.colorSets") { }

    public override string PreferredDefaultName { get { return "Elements"; } }

    public new TColorsSignSet? colorSetDefault {
        get { return (TColorsSignSet?)base.colorSetDefault; }
        set { base.colorSetDefault = value; }
    }
}


/// <summary>
/// Fill colour sets.
/// </summary>
public class TColorsSignFillSets : TColorsGenericSets {
    public TColorsSignFillSets() : base("signFills.colorSets") { }

    public override string PreferredDefaultName { get { return "Rainbow2"; } }

    public new TColorsSignFillSet? colorSetDefault {
        get { return (TColorsSignFillSet?)base.colorSetDefault; }
        set { base.colorSetDefault = value; }
    }
}


/// <summary>
/// Aspect colour sets.
/// </summary>
public class TColorsAspectSets : TColorsGenericSets {
    /// <summary>
    /// Aspect sets keep their insertion order, so the seeded Standard, Huber and AllBlack sequence
    /// is preserved.
    /// </summary>
    public override bool SortSetsOnLoad { get { return false; } }

    public TColorsAspectSets() : base("aspects.colorSets") { }

    public override string PreferredDefaultName { get { return "Standard"; } }

    public new TColorsAspectSet? colorSetDefault {
        get { return (TColorsAspectSet?)base.colorSetDefault; }
        set { base.colorSetDefault = value; }
    }
}
