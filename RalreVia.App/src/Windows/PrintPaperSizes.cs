/*
 * Holds the two supported paper sizes in 96-per-inch units and decides which one is current.
 * Current returns a stored tag of 1 or 2 as the enum. Otherwise it works the kind out from the
 * default printer's paper, then from the current region, and falls back to A4, without storing the
 * result. The setter stores and saves the value. OrientedSize swaps the dimensions for landscape,
 * and KindForPageSize maps a captured page size back to the nearer kind.
 */
using System;
using System.Drawing.Printing;
using System.Globalization;
using System.Windows;
using RalreVia.Common.Settings;

namespace RalreVia.App.Windows;

/// <summary>
/// US Letter vs A4 at ~96 DPI (portrait). Persists like other print preferences.
/// </summary>
public static class PrintPaperSizes
{
    /// <summary>
    /// A4 is 210 × 297 mm converted at 96 per inch (210 / 25.4 × 96 ≈ 793.7), and Letter is 816 ×
    /// 1056.
    /// </summary>
    public static readonly Size A4Portrait = new Size(793.7007874, 1122.519685);
    public static readonly Size LetterPortrait = new Size(8.5 * 96, 11 * 96);

    /// <summary>
    /// Compared exactly against TwoLetterISORegionName.
    /// </summary>
    private static readonly string[] LetterRegions =
    {
        "US", "CA", "MX", "PH", "CL", "CO", "CR", "DO", "GT", "HN",
        "NI", "PA", "SV", "VE", "PR",
    };

    public static PrintPaperSizeKind Current
    {
        get
        {
            var tag = AppDefaults.shared.printPaperSizeTag;
            // The tag is cast straight to the enum, so 1 and 2 must match PrintPaperSizeKind's
            // values. Any other stored value, such as 0, repeats the system lookup on every read.
            if (tag == 1 || tag == 2)
            {
                return (PrintPaperSizeKind)tag;
            }

            return SeedFromSystem();
        }
        set
        {
            // Compares against the stored tag rather than against Current. Setting the kind that
            // was seeded but never stored therefore still writes and saves it.
            if (AppDefaults.shared.printPaperSizeTag != (int)value)
            {
                AppDefaults.shared.printPaperSizeTag = (int)value;
                AppDefaults.shared.SaveDebounced(250);
            }
        }
    }

    public static Size PortraitSize(PrintPaperSizeKind kind) =>
        kind == PrintPaperSizeKind.Letter ? LetterPortrait : A4Portrait;

    public static Size OrientedSize(PrintPaperSizeKind kind, bool landscape)
    {
        var portrait = PortraitSize(kind);
        // Example: Letter in landscape is 1056 × 816.
        return landscape ? new Size(portrait.Height, portrait.Width) : portrait;
    }

    /// <summary>
    /// Paper size whose portrait geometry is closest to a captured page (e.g. after orientation swaps).
    /// </summary>
    public static PrintPaperSizeKind KindForPageSize(Size pageSize)
    {
        // The shorter side is used, so landscape pages work too. Example: 1056 × 816 gives 816,
        // which is 0 from Letter and about 22.3 from A4, so Letter. An exact tie goes to A4.
        var portraitWidth = Math.Min(pageSize.Width, pageSize.Height);
        var distanceToLetter = Math.Abs(portraitWidth - LetterPortrait.Width);
        var distanceToA4 = Math.Abs(portraitWidth - A4Portrait.Width);
        return distanceToLetter < distanceToA4 ? PrintPaperSizeKind.Letter : PrintPaperSizeKind.A4;
    }

    public static string DisplayName(PrintPaperSizeKind kind) =>
        kind == PrintPaperSizeKind.Letter ? "US Letter" : "A4";

    /// <summary>
    /// Paper kinds other than Letter and A4, an invalid printer, or an exception from the printing
    /// API all move on to the region check.
    /// </summary>
    private static PrintPaperSizeKind SeedFromSystem()
    {
        try
        {
            var printerSettings = new PrinterSettings();
            if (printerSettings.IsValid)
            {
                var paperKind = printerSettings.DefaultPageSettings.PaperSize.Kind;
                if (paperKind == PaperKind.Letter)
                {
                    return PrintPaperSizeKind.Letter;
                }

                if (paperKind == PaperKind.A4)
                {
                    return PrintPaperSizeKind.A4;
                }
            }
        }
        catch
        {
            // Fall back to regional heuristics below.
        }

        try
        {
            var region = RegionInfo.CurrentRegion.TwoLetterISORegionName;
            if (Array.IndexOf(LetterRegions, region) >= 0)
            {
                return PrintPaperSizeKind.Letter;
            }
        }
        catch
        {
            // Fall through to global default.
        }

        return PrintPaperSizeKind.A4;
    }
}
