/*
 * Keeps one shared catalogue of four kinds of colour sets and rebuilds it in a fixed order. It
 * loads sets embedded in the assembly, then .cpt and .csg files from the user's Colors folder,
 * then built-in aspect sets if that collection is empty. It records the names and colours present
 * at that point as the reference for later saves, and each collection then sorts and picks its
 * default. Finally, each collection's saved JSON overlay is applied on top. Exceptions while
 * reading a single resource or file are caught, so the remaining ones still load.
 */
using System.Reflection;

namespace RalreVia.Common.Colors;

/// <summary>
/// Shared registry of chart-point, sign, sign-fill, and aspect colour sets.
/// </summary>
public class ColorCatalog {
    private static ColorCatalog? _shared;
    /// <summary>
    /// Created on first access; the constructor runs the full load.
    /// </summary>
    public static ColorCatalog shared => _shared ??= new ColorCatalog();

    /// <summary>
    /// Each current property returns its collection's default set, so it reflects whatever
    /// FinalizeLoadedSets or the overlay last assigned.
    /// </summary>
    public TColorsChartPointSet? currentPointColors => pointColorSets.colorSetDefault;
    public TColorsSignSet? currentSignColors => signColorSets.colorSetDefault;
    public TColorsSignFillSet? currentSignFillColors => signFillColorSets.colorSetDefault;
    public TColorsAspectSet? currentAspectColors => aspectColorSets.colorSetDefault;

    public TColorsChartPointSets pointColorSets { get; private set; } = new();
    public TColorsSignSets signColorSets { get; private set; } = new();
    public TColorsSignFillSets signFillColorSets { get; private set; } = new();
    public TColorsAspectSets aspectColorSets { get; private set; } = new();

    public ColorCatalog() {
        reloadColorSets();
    }

    public void reloadColorSets() {
        pointColorSets.colorSetsNamed.Clear();
        signColorSets.colorSetsNamed.Clear();
        signFillColorSets.colorSetsNamed.Clear();
        aspectColorSets.colorSetsNamed.Clear();

        LoadBundledResources();
        LoadUserOverrides();
        SeedAspectSets();

        // Snapshotting after user files and seeding makes those names count as bundled too. Doing
        // it before the overlay keeps saved edits out of the pristine colours that
        // saveToBinaryFile compares against.
        SnapshotBundledNames(pointColorSets);
        SnapshotBundledNames(signColorSets);
        SnapshotBundledNames(signFillColorSets);
        SnapshotBundledNames(aspectColorSets);

        InvokeFinalize(pointColorSets);
        InvokeFinalize(signColorSets);
        InvokeFinalize(signFillColorSets);
        InvokeFinalize(aspectColorSets);

        // Each factory rebuilds a set from the byte form the overlay passes in; aspect sets read
        // 26 colours.
        pointColorSets.ApplyOverlay(TColorsChartPointSet.FromFileBytes);
        signColorSets.ApplyOverlay(TColorsSignSet.FromFileBytes);
        signFillColorSets.ApplyOverlay(TColorsSignFillSet.FromFileBytes);
        aspectColorSets.ApplyOverlay((n, b) => new TColorsAspectSet {
            name = n,
            colors = TColorsGenericSet.ReadColorsFromBytes(b, 26),
        });
    }

    private static void SnapshotBundledNames(TColorsGenericSets sets) {
        sets.BundledNames.Clear();
        sets.BundledPristine.Clear();
        foreach (var s in sets.colorSetsNamed) {
            sets.BundledNames.Add(s.name);
            sets.BundledPristine[s.name] = new List<int>(s.colors);
        }
    }

    private static void InvokeFinalize(TColorsGenericSets sets) => sets.FinalizeLoadedSets();

    private void LoadBundledResources() {
        var asm = typeof(ColorCatalog).Assembly;
        foreach (var name in asm.GetManifestResourceNames()) {
            if (!name.StartsWith("RalreVia.Common.Colors.Bundled.",
                    StringComparison.OrdinalIgnoreCase)) {
                continue;
            }
            // Stripping the resource prefix leaves a file name whose extension selects the target
            // collection in AddSetFromBytes.
            var fileName = name.Substring("RalreVia.Common.Colors.Bundled.".Length);
            try {
                using var stream = asm.GetManifestResourceStream(name);
                if (stream is null) { continue; }
                using var ms = new MemoryStream();
                stream.CopyTo(ms);
                AddSetFromBytes(fileName, ms.ToArray(), false);
            } catch (Exception) {
                // ignore
            }
        }
    }

    private void LoadUserOverrides() {
        try {
            var userDir = System.IO.Path.Combine(
                RalreVia.Common.Settings.SettingsPaths.Root, "Colors");
            if (!Directory.Exists(userDir)) { return; }
            foreach (var path in Directory.EnumerateFiles(userDir)) {
                var fileName = Path.GetFileName(path);
                var ext = Path.GetExtension(fileName).ToLowerInvariant();
                // Only point and sign files are read, which also skips the JSON overlay files kept
                // in the same folder.
                if (ext != ".cpt" && ext != ".csg") { continue; }
                try {
                    // User files are added with replacement on, so a user file named like a
                    // bundled set replaces it.
                    AddSetFromBytes(fileName, File.ReadAllBytes(path), true);
                } catch (Exception) { }
            }
        } catch (Exception) { }
    }

    private void AddSetFromBytes(string fileName, byte[] data, bool overrideExisting = false) {
        var nameNoExt = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        switch (ext) {
            case ".cpt":
                AddOrReplace(pointColorSets, TColorsChartPointSet.FromFileBytes(nameNoExt, data),
                    overrideExisting);
                break;
            // A sign file feeds both the sign and sign-fill collections from the same bytes, under
            // the same name.
            case ".csg":
                AddOrReplace(signColorSets, TColorsSignSet.FromFileBytes(nameNoExt, data),
                    overrideExisting);
                AddOrReplace(signFillColorSets, TColorsSignFillSet.FromFileBytes(nameNoExt, data),
                    overrideExisting);
                break;
        }
    }

    /// <summary>
    /// Names compare case-insensitively. Without replacement, the first set loaded under a name
    /// wins and later ones are dropped.
    /// </summary>
    private static void AddOrReplace(TColorsGenericSets sets, TColorsGenericSet candidate,
        bool replaceExisting) {
        if (replaceExisting) {
            sets.colorSetsNamed.RemoveAll(s =>
                string.Equals(s.name, candidate.name, StringComparison.OrdinalIgnoreCase));
        } else if (sets.colorSetsNamed.Any(s =>
                string.Equals(s.name, candidate.name, StringComparison.OrdinalIgnoreCase))) {
            return; // bundled-set priority
        }
        sets.colorSetsNamed.Add(candidate);
    }

    private void SeedAspectSets() {
        if (aspectColorSets.colorSetsNamed.Count == 0) {
            // Order matters here because aspect sets are not sorted on load, so Standard stays
            // first.
            aspectColorSets.colorSetsNamed.Add(TColorsAspectSet.BuildDefault("Standard"));
            aspectColorSets.colorSetsNamed.Add(TColorsAspectSet.BuildHuber());
            aspectColorSets.colorSetsNamed.Add(TColorsAspectSet.BuildAllBlack());
        }
    }
}
