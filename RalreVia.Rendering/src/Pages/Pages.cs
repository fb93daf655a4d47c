/*
 * Shared page constants: the standard aspect ratio and the nominal width.
 */
namespace RalreVia.Rendering.Pages;

public sealed class Pages {
	public const double kAstroSheetStandardAspectRatio = 1.3;
	public const double kAstroSheetNominalWidth = 800;
}
