namespace RalreVia.Common.Aspects
{
	/// <summary>
	/// Options for handling colors of aspect lines.
	/// </summary>
	public enum AspectColorsMode // (TAspectColors)
	{
		/// <summary>
		/// Aspect colors based on the chosen aspect definition file.
		/// </summary>
		AspectColors_FromAspectFile,
		/// <summary>
		/// All aspect colors in black.
		/// </summary>
		AspectColors_AllBlack
	}

	/// <summary>
	/// Describes the filter type by which to filter the aspect grid.
	/// </summary>
	public enum AspectCoordType // (TAspCoordType)
	{
		/// <summary>
		/// Filter uses longitude only
		/// </summary>
		AspectCoord_LongitudeOnly = 0,
		
		/// <summary>
		/// Filter uses declination only
		/// </summary>
		AspectCoord_DeclinationOnly
	}

	/// <summary>
	/// Defines types of filters for applying or separating aspects.
	/// </summary>
	public enum AspectFilterASFlag // (TAFilterASFlag)
	{
		/// <summary>
		/// Includes both applying and separating aspects
		/// </summary>
		ASFlag_All = 0,
		/// <summary>
		/// Includes only applying aspects.
		/// </summary>
		ASFlag_AppOnly,
		/// <summary>
		/// Includes only separating aspects
		/// </summary>
		ASFlag_SepOnly
	}

	/// <summary>
	/// Describes aspect grid filtering algorithms.
	/// </summary>
	public enum AspectFilterType // (TAspectFilter)
	{
		/// <summary>
		/// Exclude no aspects.
		/// </summary>
		AFA_None = 0,
		/// <summary>
		/// Exclude applying or separating aspects.
		/// </summary>
		AFA_AppSep,
		/// <summary>
		/// Exclude aspects larger than a percentage of their allowable orb.
		/// </summary>
		AFA_PercentOrb,
		/// <summary>
		/// Exclude aspects larger than an absolute value in degrees.
		/// </summary>
		AFA_AbsOrb,
		/// <summary>
		/// Exclude aspects not part of a particular harmonic group.
		/// </summary>
		AFA_Harmonic,
		/// <summary>
		/// Exclude aspects not of a particular type.
		/// </summary>
		AFA_Aspect,
		/// <summary>
		/// Exclude aspects not involving a particular planet.
		/// </summary>
		AFA_Point
	}
	
	/// <summary>
	/// Algorithm used for highlighting of aspect lines in relation to how close they match their theoretical (exact) angle.
	/// </summary>
	public enum AspectHighlightingAlgorithm  // (TAspectHighlightingAlg)
	{
		/// <summary>
		/// Calculate aspect line highlighting linearly.
		/// </summary>
		AspectHighlightingAlgorithm_Linear,
		/// <summary>
		/// Calculate aspect line highlighting using the square of the proportion of closeness.
		/// </summary>
		AspectHighlightingAlgorithm_Square,
		/// <summary>
		/// Calculate aspect line highlighting using the fourth power of the proportion of closeness.
		/// </summary>
		AspectHighlightingAlgorithm_FourthPower
	}
	
	/// <summary>
	/// Bitflag options for highlighting algorithms used to highlight aspect lines in a wheel.
	/// </summary>
	[System.Flags]
	public enum AspectHighlightingOptionFlags // (TAspectHighlightingOptions)
	{
		/// <summary>
		/// No highlighting.
		/// </summary>
		AspectHighlighting_None = 0x00,  // no highlighting
		
		/// <summary>
		/// Highlight by thickness only.
		/// </summary>
		AspectHighlighting_Thickness = 0x01,  // thickness only
		
		/// <summary>
		/// Highlight by transparency only.
		/// </summary>
		AspectHighlighting_Transparency = 0x02  // tranparency only
		// other allowed values could include 3 = (0x01 + 0x02) = thickness and transparency
	}
	
	/// <summary>
	/// Options for calculation of aspect angles and orbs from the aspect file in use, for determining whether an aspect is valid or not.
	/// </summary>
	public enum AspectOptionsAG // (TASOption)
	{
		/// <summary>
		/// Use the aspect definition file.
		/// </summary>
		AspectOptionsAG_Standard = 0,
		
		/// <summary>
		/// Use the aspect definition file and check for crossing signs.
		/// </summary>
		AspectOptionsAG_StandardBySign = 1,
		
		/// <summary>
		/// Use the aspect definition file with aspect ratios.
		/// </summary>
		AspectOptionsAG_OrbRatios = 2,
		
		/// <summary>
		/// Use the aspect definition file with aspect ratios and check for crossing signs.
		/// </summary>
		AspectOptionsAG_OrbRatiosBySign = 3,
		
		/// <summary>
		/// Use the aspect definition file with moieties.
		/// </summary>
		AspectOptionsAG_Moieties = 4,
		
		/// <summary>
		/// Use the aspect definition file with moieties and check for crossing signs.
		/// </summary>
		AspectOptionsAG_MoietiesBySign = 5,
		
		/// <summary>
		/// Ignore the aspect definition file and check each aspect by-sign only.
		/// </summary>
		AspectOptionsAG_BySignOnly = 6
	}

	/// <summary>
	/// Defines how the aspect grid will be sorted.
	/// </summary>
	public enum AspectSortOrder // (TAspectSortOrder)
	{
		/// <summary>
		/// Aspect grid is unsorted.
		/// </summary>
		AspectSort_Unsorted,
		/// <summary>
		/// Aspect grid is sorted by orbs.
		/// </summary>
		AspectSort_ByOrb,
		/// <summary>
		/// Aspect grid is sorted by absolute orbs.
		/// </summary>
		AspectSort_ByOrbAbsolute,
		/// <summary>
		/// Aspect grid is sorted by the first point of the aspect pair.
		/// </summary>
		AspectSort_ByPoint1,
		/// <summary>
		/// Aspect grid is sorted by the second point of the aspect pair.
		/// </summary>
		AspectSort_ByPoint2
	}

	/// <summary>
	/// Denotes the chart type at each point used in the aspect calculation.
	/// </summary>
	public enum TAspChartType // (TAspectChartType)
	{
		/// <summary>
		/// A natal chart.
		/// </summary>
		AS_Natal,
		/// <summary>
		/// A secondary progressions chart.
		/// </summary>
		AS_Prog,
		/// <summary>
		/// A transit chart.
		/// </summary>
		AS_Tran
	}

	/// <summary>
	/// Denotes whether an aspect is applying or separating.
	/// </summary>
	public enum TAspMotion   // (TAspectMotion)
	{
		/// <summary>
		/// The aspect is or will be exact.
		/// </summary>
		AS_Applying,
		/// <summary>
		/// The aspect is going or was exact.
		/// </summary>
		AS_Separating
	}

	/// <summary>
	/// Describes types of celestial objects by which aspects can grouped, used in the ASOptionsAG.Moieties method, for selecting the correct set of orbs. 
	/// </summary>
	public enum TAspPlanetType // (TAspectPlanetType)
	{
		/// <summary>
		/// The sun or the moon.
		/// </summary>
		AS_Luminary,

		/// <summary>
		/// One of the other 8 planets.
		/// </summary>
		AS_Other
	}
	
	/// <summary>
	/// Aspect identifier constant values, compatible with Hermetic Systems Software (HSS).
	/// </summary>
	public enum TAspectID
	{
		/// <summary>
		/// Only NoAspect has an explicit value, so the rest count up from it: Conjunction is 1 and
		/// CParallel is 26. Inserting or reordering a member shifts every later ID, including any
		/// value held in a short AspectID.
		/// </summary>
		NoAspect = 0,
		Conjunction,
		Opposition,
		Trine,
		Square,
		Sextile,
		Semisquare,
		Sesquisquare,
		Semisextile,
		Quincunx,
		Quintile,
		BiQuintile,
		SemiQuintile,
		SesquiQuintile,
		Septile,
		BiSeptile,
		TriSeptile,
		Novile,
		BiNovile,
		QuadriNovile,
		Undecagon,
		BiUndecagon,
		TriUndecagon,
		QuadriUndecagon,
		QuinqueUndecagon,
		/// <summary>
		/// Parallel (25) and CParallel (26) lie beyond the 24 of MaxSFAspects, so only the extended
		/// limit MaxSFAspects2 covers them.
		/// </summary>
		Parallel,
		CParallel,
		/// <summary>
		/// MaxSFAspects shares the value 24 with QuinqueUndecagon, and MaxSFAspects2 shares 26 with
		/// CParallel. ToString or Enum.GetName on those numbers may return either name,
		/// Enum.GetValues lists them twice, and a switch cannot have a case for both names of a
		/// pair.
		/// </summary>
		MaxSFAspects=24,  // standard hermetic software SF file supports up to 24 aspect definitions
		MaxSFAspects2=26  // extended hermetic software SF file supports up to 26 aspect definitions
	}

	/// <summary>
	/// Draw style constant for aspect grid and horoscope.
	/// </summary>
	public enum TDrawStyle  // (TDrawStyle)
	{
		/// <summary>
		/// DrawStyle_None (0) separates the positive pattern styles (1 to 4) from the negative
		/// line-count styles (-1 to -4), so the sign of a value tells the two families apart.
		/// </summary>
		DrawStyle_None = 0,
		/// <summary>
		/// Draws a solid line.
		/// </summary>
		DrawStyle_Solid = 1,
		/// <summary>
		/// Draws a dashed line.
		/// </summary>
		DrawStyle_Dashed = 2,
		/// <summary>
		/// Draws a dotted line.
		/// </summary>
		DrawStyle_Dotted = 3,
		/// <summary>
		/// Draws a dash-dotted-line.
		/// </summary>
		DrawStyle_DashDotted = 4,

		/// <summary>
		/// Draws a single solid line the width of this value
		/// </summary>
		DrawStyle_Single = -1,
		/// <summary>
		/// Draws a double solid line the width of this value
		/// </summary>
		DrawStyle_Double = -2,
		/// <summary>
		/// Draws a triple solid line the width of this value
		/// </summary>
		DrawStyle_Triple = -3,
		/// <summary>
		/// Draws a quadruple solid line the width of this value
		/// </summary>
		DrawStyle_Quadruple = -4
	}

	/// <summary>
	/// Aspect angles (positive relative angles) that are transited for getting more accurate start and end dates.
	/// Not all of these are aspects in a chart; they could be used for identifying dates of change of two objects.
	/// For aspect angles, where there are both applying and separating inherent aspects (i.e. quincunx, semisquare, 
	/// and sesquisquare) the "enter" and "leave" angles are either enter direct/leave retro, or enter retro/leave 
	/// direct.  Therefore, the values below will always be > 0 for aspect angles.
	/// </summary>
	public enum TEnterLeaveOrb  // (TAspectAngle)
	{
		/// <summary>
		/// Only EL_Exact has an explicit value, so the rest follow as 1 to 6 in declaration order.
		/// Reordering the members changes the number each one stands for.
		/// </summary>
		EL_Exact = 0,
		/// <summary>
		/// EL_EnterDLeaveR and EL_LeaveDEnterR (1 and 2) are the combined enter/leave pairs
		/// described above for aspects with both applying and separating inherent angles.
		/// </summary>
		EL_EnterDLeaveR,
		EL_LeaveDEnterR,
		/// <summary>
		/// EL_EnterDirect through EL_LeaveRetro (3 to 6) each name a single crossing and direction,
		/// unlike the combined pairs before them.
		/// </summary>
		EL_EnterDirect,
		EL_EnterRetro,
		EL_LeaveDirect,
		EL_LeaveRetro
	}

	/// <summary>
	/// Describes custom orb type settings and calculations.
	/// </summary>
	[System.Flags]
	public enum TOrbType  // (TOrbType)
	{
		/// <summary>
		/// Luminaries and other planets use different orbs.
		/// </summary>
		orbLumOth = 0x0,
		
		/// <summary>
		/// Use orbs by ratios.
		/// </summary>
		orbRatios = 0x1,
		
		/// <summary>
		/// Use orbs by sign.
		/// </summary>
		orbBySign = 0x2,

		/// <summary>
		/// Use orbs both by ratios and by sign.
		/// </summary>
		orbBySignAlso = 0x4
	}
}
