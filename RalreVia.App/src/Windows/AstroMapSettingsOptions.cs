/*
 * A mutable bag of astro map line display settings, whose `Clone` returns an independent copy for
 * editing without touching the original. `ShowMcLines`, `ShowIcLines`, `ShowAscLines` and
 * `ShowDscLines` start true, every other `Show` flag starts false, `ParanLimitOfLatitude` starts
 * at 60 and `AspectIds` starts as a one-item list. `AspectIds` is the only member that needs more
 * than a plain assignment to copy.
 */
using System.Collections.Generic;
using System.Linq;

namespace RalreVia.App.Windows;

internal sealed class AstroMapSettingsOptions
{
	public AstroMapLineSystem LineSystem { get; set; }

	public AstroMapZodiacType ZodiacType { get; set; }

	public double GeodeticStartPoint { get; set; }

	public bool GeodeticReversed { get; set; }

	public double MruGeodeticOffset { get; set; }

	public bool ShowMcLines { get; set; } = true;

	public bool ShowIcLines { get; set; } = true;

	public bool ShowAscLines { get; set; } = true;

	public bool ShowDscLines { get; set; } = true;

	public bool ShowLocalDirectionsLines { get; set; }

	public bool ShowEquatorLines { get; set; }

	public bool ShowTropicsLines { get; set; }

	public bool ShowEclipticLines { get; set; }

	public bool ShowSignsCulminatingLines { get; set; }

	public bool ShowSignsRisingLines { get; set; }

	public bool ShowParanRiseSetToRiseSetLines { get; set; }

	public bool ShowParanRiseSetToMcIcLines { get; set; }

	public bool ParanRSRSOnly { get; set; }

	public bool ParanRSCAOnly { get; set; }

	public bool ParanToPointOnly { get; set; }

	public long ParansToPointSortIndex { get; set; }

	public double ParanLimitOfLatitude { get; set; } = 60.0;

	public bool ShowAspectLines { get; set; }

	/// <summary>
	/// Starts holding the single id 1, so a fresh instance already has one aspect selected.
	/// </summary>
	public List<int> AspectIds { get; set; } = new List<int> { 1 };

	public bool ShowMidpointLines { get; set; }

	public int LineSettingsTabIndex { get; set; }

	/// <summary>
	/// Assigns each of the 26 properties across directly, except `AspectIds`, which `ToList` copies
	/// into a new list. Adding or removing ids on the clone therefore leaves the source list
	/// unchanged. `AspectIds` must not be null here, since `ToList` throws on a null source.
	/// </summary>
	public AstroMapSettingsOptions Clone()
	{
		return new AstroMapSettingsOptions
		{
			LineSystem = LineSystem,
			ZodiacType = ZodiacType,
			GeodeticStartPoint = GeodeticStartPoint,
			GeodeticReversed = GeodeticReversed,
			MruGeodeticOffset = MruGeodeticOffset,
			ShowMcLines = ShowMcLines,
			ShowIcLines = ShowIcLines,
			ShowAscLines = ShowAscLines,
			ShowDscLines = ShowDscLines,
			ShowLocalDirectionsLines = ShowLocalDirectionsLines,
			ShowEquatorLines = ShowEquatorLines,
			ShowTropicsLines = ShowTropicsLines,
			ShowEclipticLines = ShowEclipticLines,
			ShowSignsCulminatingLines = ShowSignsCulminatingLines,
			ShowSignsRisingLines = ShowSignsRisingLines,
			ShowParanRiseSetToRiseSetLines = ShowParanRiseSetToRiseSetLines,
			ShowParanRiseSetToMcIcLines = ShowParanRiseSetToMcIcLines,
			ParanRSRSOnly = ParanRSRSOnly,
			ParanRSCAOnly = ParanRSCAOnly,
			ParanToPointOnly = ParanToPointOnly,
			ParansToPointSortIndex = ParansToPointSortIndex,
			ParanLimitOfLatitude = ParanLimitOfLatitude,
			ShowAspectLines = ShowAspectLines,
			AspectIds = AspectIds.ToList(),
			ShowMidpointLines = ShowMidpointLines,
			LineSettingsTabIndex = LineSettingsTabIndex
		};
	}
}
