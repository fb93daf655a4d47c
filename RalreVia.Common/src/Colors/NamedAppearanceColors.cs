using RalreVia.Common.Settings;

namespace RalreVia.Common.Colors;

/// <summary>
/// Appearance colours as ARGB integers; reverse video in AppDefaults selects the
/// darker appearance variants.
/// </summary>
public static class NamedAppearanceColors {
    /// <summary>
    /// Read on every access, so a change to defReverseVideo applies at the next property read.
    /// </summary>
    private static bool Dark => AppDefaults.shared.defReverseVideo;
    /// <summary>
    /// Colours are 0xAARRGGBB literals. The unchecked casts turn values with alpha above 0x7F into
    /// negative ints, because those literals exceed int.MaxValue.
    /// </summary>
    private static int Pick(int light, int dark) => Dark ? dark : light;

    /// Timestamps above the chart
    public static int ColorDiurnalArgb => Pick(unchecked((int)0xFFFF7F00), unchecked((int)0xFFC19000));

    /// Timestamps above the chart
    public static int ColorNocturnalArgb => Pick(unchecked((int)0xFF626283), unchecked((int)0xFF4040FF));

    /// Mode strings in status bar
    public static int ColorDignifiedArgb => Pick(unchecked((int)0xFF0000FF), unchecked((int)0xFF0080FF));

    public static int ColorUndignifiedArgb => Pick(unchecked((int)0xFFBF0000), unchecked((int)0xFFFF0000));

    /// positive lat/lon and physical dim, CPU
    public static int ColorTextValidArgb => Pick(unchecked((int)0xFF008000), unchecked((int)0xFF80FF80));

    /// negative lat/lon and physical dim, CPU
    public static int ColorTextInvalidArgb => Pick(unchecked((int)0xFF800000), unchecked((int)0xFFFF8080));

    /// shadow of outlined text
    public static int ColorOutlineBackgroundArgb => Pick(unchecked((int)0x80F2FFFF), unchecked((int)0x8000001A));
}
