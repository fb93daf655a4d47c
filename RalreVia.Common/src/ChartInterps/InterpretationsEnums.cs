namespace RalreVia.Common.ChartInterps
{
	/// <summary>
	/// Defines how many status display bars that interpretations will show.
	/// </summary>
	public enum InterpsEmphasis // (TInterpsEmphasis)
	{
		/// <summary>
		/// Select only keywords and definitions portion of interpretations. Suitable for beginning interpretation of a chart.
		/// </summary>
		Emphasis_Definition = 1,
		/// <summary>
		/// Select keywords, definitions, and weak portion of interpretations. Suitable for intermediate interpretation of a chart.
		/// </summary>
		Emphasis_Weak = 2,
		/// <summary>
		/// Select all of keywords, definitions, weak, and strong portions of interpretations. Suitable for advanced interpretation of a chart.
		/// </summary>
		Emphasis_Strong = 3
	}

	/// <summary>
	/// Type of astrological interpretation that will be performed on a chart.
	/// </summary>
	public enum InterpsType // (TInterpsType)
	{ 
		/// <summary>
		/// Natal chart interpretation
		/// </summary>
		InterpsType_Natal = 0,
		/// <summary>
		/// Synastry interpretation
		/// </summary>
		InterpsType_Synastry = 1,
		/// <summary>
		/// Transits to natal chart interpretation
		/// </summary>
		InterpsType_TransitsToNatal = 2,
		/// <summary>
		/// Progressions (secondary/tertiary/etc.) to natal chart interpretation
		/// </summary>
		InterpsType_ProgsToNatal = 3,
		/// <summary>
		/// Directions to natal chart interpretation
		/// </summary>
		InterpsType_DirectionsToNatal = 4,
		/// <summary>
		/// Solar return chart interpretation
		/// </summary>
		InterpsType_SolarReturn = 5,
		/// <summary>
		/// Lunar return chart interpretation
		/// </summary>
		InterpsType_LunarReturn = 6,
		/// <summary>
		/// Relocated / map chart interpretation
		/// </summary>
		InterpsType_Maps = 7,
		/// <summary>
		/// Midpoint topical definitions
		/// </summary>
		InterpsType_MidpointDefinitions = 8,
		/// <summary>
		/// Internal value: count of options above
		/// </summary>
		InterpsType_Count = 9,
		/// <summary>
		/// Internal value: count of options 
		/// </summary>
		InterpsType_CountEditable = 9,  // set this value to one less than there are menu items
		/// <summary>
		/// External interpretation type.
		/// </summary>
		InterpsType_External = 99
	}
	
	/// <summary>
	/// Represents a number of interpretation samples that are accessible via the interpretations format code InterpsFormat.
	/// </summary>
	public enum TInterpKey200 // (TInterData)
	{ 
		/// <summary>
		/// Title of version of interpretations file [format code ~A]
		/// </summary>
		TI200_Title = 0,
		/// <summary>
		/// Copyright statement [format code ~B]
		/// </summary>
		TI200_Copyright = 1,
		/// <summary>
		/// General introductory statement [format code ~C]
		/// </summary>
		TI200_Introduction = 2,
		/// <summary>
		/// Degree interpretation [format code ~D]
		/// </summary>
		TI200_DegreeDef = 3,
		/// <summary>
		/// Decanate interpretation [format code ~E]
		/// </summary>
		TI200_DecanateDef = 4,
		/// <summary>
		/// Quadrant interpretation [format code ~F]
		/// </summary>
		TI200_QuadrantDef = 5,
		/// <summary>
		/// Hemisphere interpretation [format code ~G]
		/// </summary>
		TI200_HemiDef = 6,
		/// <summary>
		/// Element interpretation [format code ~H]
		/// </summary>
		TI200_ElementDef = 7,
		/// <summary>
		/// Sign mode interpretation [format code ~I]
		/// </summary>
		TI200_ModeDef = 8,
		/// <summary>
		/// Analytic ray interpretation [format code ~J]
		/// </summary>
		TI200_RayDef = 9,
		/// <summary>
		/// Aspect interpretation [format code ~K]
		/// </summary>
		TI200_AspectDef = 10,
		/// <summary>
		/// Lunar phase interpretation [format code ~L]
		/// </summary>
		TI200_LunPhaseDef = 11,
		/// <summary>
		/// House interpretation [format code ~M]
		/// </summary>
		TI200_HouseDef = 12,
		/// <summary>
		/// Point in zodiac sign interpretation [format code ~N]
		/// </summary>
		TI200_SignDef = 13,

		/// <summary>
		/// Point in chart interpretation [format code ~O]
		/// </summary>
		TI200_PointDef = 14,
		/// <summary>
		/// Point-in-house interpretation [format code ~P]
		/// </summary>
		TI200_PointInHouseDef = 15,
		/// <summary>
		/// Point in sign interpretation [format code ~Q]
		/// </summary>
		TI200_PointInSignDef = 16,
		/// <summary>
		/// Sign on house interpretation [format code ~R]
		/// </summary>
		TI200_SignOnHouseDef = 17,
		/// <summary>
		/// Point-aspect-point interpretation [format code ~S]
		/// </summary>
		TI200_PointAspectPointDef = 18,

		/// <summary>
		/// Chart to chart interpretation [format code ~T]
		/// </summary>
		TI200_InterChartDef = 19,
		/// <summary>
		/// Count of items above
		/// </summary>
		TInterpKey200_Count 
	}
	
	/// <summary>
	/// Represents a number of interpretation samples that are accessible via the interpretations format code InterpsFormat.
	/// </summary>
	public enum TInterpKey300 // (TInterData)
	{ 
		/// <summary>
		/// Title of version of interpretations file [format code ~A]
		/// </summary>
		Title = 0,
		/// <summary>
		/// Copyright statement [format code ~B]
		/// </summary>
		CopyrightDef = 1,
		/// <summary>
		/// General introductory statement [format code ~C]
		/// </summary>
		Introduction = 2,
		/// <summary>
		/// Degree interpretation [format code ~D]
		/// </summary>
		DegreeDef = 3,
		/// <summary>
		/// Decanate interpretation [format code ~E]
		/// </summary>
		DecanateDef = 4,
		/// <summary>
		/// Quadrant interpretation [format code ~F]
		/// </summary>
		QuadrantDef = 5,
		/// <summary>
		/// Hemisphere interpretation [format code ~G]
		/// </summary>
		HemiDef = 6,
		/// <summary>
		/// Element interpretation [format code ~H]
		/// </summary>
		ElementDef = 7,
		/// <summary>
		/// Sign mode interpretation [format code ~I]
		/// </summary>
		ModeDef = 8,
		/// <summary>
		/// Analytic ray interpretation [format code ~J]
		/// </summary>
		RayDef = 9,
		/// <summary>
		/// Aspect interpretation [format code ~K]
		/// </summary>
		AspectDef = 10,
		/// <summary>
		/// Lunar phase interpretation [format code ~L]
		/// </summary>
		LunPhaseDef = 11,
		/// <summary>
		/// House interpretation [format code ~M]
		/// </summary>
		HouseDef = 12,
		/// <summary>
		/// Point in zodiac sign interpretation [format code ~N]
		/// </summary>
		SignDef = 13,


		/// <summary>
		/// Point in chart interpretation [format code ~O]
		/// </summary>
		PointDef = 14,
		/// <summary>
		/// Point-in-house interpretation [format code ~P]
		/// </summary>
		PointInHouseDef = 15,
		/// <summary>
		/// Point in sign interpretation [format code ~Q]
		/// </summary>
		PointInSignDef = 16,
		/// <summary>
		/// Sign on house interpretation [format code ~R]
		/// </summary>
		SignOnHouseDef = 17,
		/// <summary>
		/// Point-aspect-point interpretation [format code ~S]
		/// </summary>
		PointAspectPointDef = 18,


		/// <summary>
		/// Midpoint interpretation [format code ~U]
		/// </summary>
		MidPointKey = 19,
		/// <summary>
		/// Point on midpoint interpretation [format code ~V]
		/// </summary>
		PointOnMidpointKey = 20,
		/// <summary>
		/// Midpoint on point interpretation [format code ~W]
		/// </summary>
		MidPointOnPointKey = 21,


		/// <summary>
		/// Chart to chart interpretation [format code ~T]
		/// </summary>
		InterChartDef = 22,
		/// <summary>
		/// Count of items above
		/// </summary>
		TInterpKey300_Count,
		/// <summary>
		/// TInterpKey_First and TInterpKey_Last share their values with Title (0) and
		/// MidPointOnPointKey (21). ToString or Enum.GetName on those numbers may return either
		/// name, and Enum.GetValues lists those values twice.
		/// </summary>
		TInterpKey_First = Title,
		/// <summary>
		/// An inclusive loop from TInterpKey_First to TInterpKey_Last visits 0 to 21, so it stops
		/// before InterChartDef (22). TInterpKey300_Count follows InterChartDef implicitly and is
		/// 23. The numeric order of the members does not follow the order of their format letters,
		/// because InterChartDef (~T) comes after ~U to ~W.
		/// </summary>
		TInterpKey_Last = MidPointOnPointKey
	}
}
