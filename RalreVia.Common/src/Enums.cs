namespace RalreVia.Common
{
	/// <summary>
	/// Denotes the type of angle described.
	/// </summary>
	public enum AngleType //(TAngleType)
	{
		/// <summary>
		/// Longitude angle with standard formatting.
		/// </summary>
		Angle_Longitude,
		/// <summary>
		/// Latitude angle with standard formatting.
		/// </summary>
		Angle_Latitude,
		/// <summary>
		/// Right ascension with standard formatting.
		/// </summary>
		Angle_RightAscension,
		/// <summary>
		/// Declination with standard formatting.
		/// </summary>
		Angle_Declination,
		/// <summary>
		/// Azimuth with standard formatting.
		/// </summary>
		Angle_Azimith,
		/// <summary>
		/// Altitude (horizontal coordinate) with standard formatting.
		/// </summary>
		Angle_Altitude,
		/// <summary>
		/// Generic angle, with no special considerations.  Formatting is still standard.
		/// </summary>
		Angle_General,  
		/// <summary>
		/// Longitude angle with degrees only formatting.
		/// </summary>
		Angle_LongitudeDegsOnly
	}

	/// <summary>
	/// Identifies type of encoding for file writes and reads.
	/// </summary>
	public enum TEncoding // (TEncode)
	{ 
		/// <summary>
		/// File encoding is UTF-8 (7- or 8-bit).
		/// </summary>
		TEncoding_UTF8 = 0,  
		
		/// <summary>
		/// File encoding is legacy (7- or 8-bit).
		/// </summary>
		TEncoding_Legacy = 1
	}
}
