namespace RalreVia.Common.Aspects
{
	/// <summary>
	/// Describes the individual data used for a chart aspect distance.
	/// Stores distance (angle) data for a single aspect.
	/// </summary>
	public struct TSFAspectDefn
		{
			/// <summary>
			/// Aspect identifier <see cref="TAspectID"/>
			/// </summary>
			public short AspectID;
			/// <summary>
			/// Aspect long name
			/// </summary>
			public string Name;
			/// <summary>
			/// Aspect abbreviation
			/// </summary>
			public string Abbr;
			/// <summary>
			/// Aspect character (as used in alphabet15.fnt)
			/// </summary>
			public byte FontChar;
			/// <summary>
			/// Default Aspect distance (angle)
			/// </summary>
			public double Angle;
			/// <summary>
			/// Aspect weighting
			/// </summary>
			public short Weight;
			/// <summary>
			/// Harmonic set this distance is part of
			/// </summary>
			public float HarmonicSet;
			/// <summary>
			/// On/Off status of the aspect
			/// Yes = 1
			/// No  = 0;
			/// </summary>
			public short IsOn;
			/// <summary>
			/// Color of the aspect
			/// </summary>
			public int Color;
			/// <summary>
			/// Style in which the aspect should be drawn
			/// <see cref="TDrawStyle"/>
			/// </summary>
			public short DrawStyle;

			// custom orbs start here
			public double[] Orb;

			// call this if you use ASOrbType = Moieties, to calculate the index for the OrbMat matrix
			public static int OrbIndex(TAspMotion motion, TAspPlanetType planetType, TAspChartType chartType)
			{
				// The index lays out a 2 x 2 x 3 block: motion strides by 6, planet type by 3 and
				// chart type by 1, giving 0 to 11. For example, AS_Separating (1), AS_Other (1)
				// and AS_Tran (2) give 6 + 3 + 2 = 11, so Orb needs at least 12 entries for this
				// index. Adding an enum member changes the strides.
				return (int)motion * (3 * 2) + (int)planetType * 3 + (int)chartType;
			}
		}

	/// <summary>
	/// Describes the orb ratios of each aspect in an aspect set.
	/// </summary>
	public struct TSFOrbRatios
	{
		/// <summary>
		/// Orb ratio for each aspect.
		/// </summary>
		public float[] Ratio;

		/// <summary>
		/// Create a set of orb ratios with every ratio set to 1.
		/// </summary>
		public static TSFOrbRatios CreateDefault()
		{
			TSFOrbRatios ratios = new TSFOrbRatios();
			// One ratio slot for each possible aspect, so the length is AspectLimit (50).
			ratios.Ratio = new float[AspectConstants.AspectLimit];
			for (int i = 0; i < ratios.Ratio.Length; i++)
			{
				// Each ratio is set to 1f explicitly because a new float array starts with every
				// element at 0.
				ratios.Ratio[i] = 1f;
			}
			return ratios;
		}
	}

	/// <summary>
	/// Describes the header data of an aspect set.
	/// </summary>
	public struct TSFAspectSetDefn
	{
		public short Version;
		public string Desc;
		public short OrbTypes;
		public short UseMoeity;
		public short TrueBody;
		public short UniDirect;
		public short NumAspects;
	}
}
