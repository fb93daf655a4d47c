namespace RalreVia.Common.ChartCalcs
{
	/// <summary>
	/// Variations of the firdaria sequence.
	/// </summary>
	public enum FirdariaType  // (FirdariaType)
	{
		/// <summary>
		/// Firdaria by listed sequence only
		/// </summary>
		FirdariaType_Normal = 0,
		/// <summary>
		/// Firdaria variations based upon open nodal axis chart
		/// </summary>
		FirdariaType_NodalVariation
	}

	/// <summary>
	/// Describes a number of days that a point travels in a particular sign, for annual planetary period longevity calculations.
	/// </summary>
	public struct PointDaySpan
		{
			/// <summary>
			/// ID of the point involved
			/// </summary>
			public int pointID;
			/// <summary>
			/// Whether the point changes signs.
			/// </summary>
			public bool changesSign;
			/// <summary>
			/// An index of the start day for a point travelling within a sign, normally equal to zero.
			/// </summary>
			public int signDayStart;
			/// <summary>
			/// An index of the end day for a point travelling within a sign.
			/// Normally this value will be 0 <= signDayStart < signDayEnd <= 365.
			/// This is a one-based index of the end day within the sign.  For example,
			/// any number of days that the planet spends between 5 degrees and 10 degrees of 
			/// a sign would be 6 days, described by signDayStart = 0, signDayEnd = 5.
			/// </summary>
			public int signDayEnd;
			/// <summary>
			/// A 0-based offset of the hour of change from static object
			/// </summary>
			public int hourOfChange; // 0-based offset of hour of change
			/// <summary>
			/// A 0-based offset of the minute of change from static object
			/// </summary>
			public int minuteOfChange;
		}
}
