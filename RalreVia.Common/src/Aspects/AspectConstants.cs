namespace RalreVia.Common.Aspects
{
	/// <summary>
	/// Constant values for aspects and aspect files.
	/// </summary>
	public static class AspectConstants
	{
		public const string kAspectFileInitialDefault = "Standard.asp";
		public const string kFixedStarAspectFileWithExt = "FixedStars.asp";
		public const string kEclipseAspectFileWithExt = "Eclipses.asp";
		public const string kMinorsAspectFileWithExt = "MinorsOnly.asp";

		/// <summary>
		/// Maximum number of aspects in an aspect set.
		/// </summary>
		public const int AspectLimit = 50;

		public const double kMaxDynamicOrbDegs = 2d;

		/// <summary>
		/// VBTrue and VBFalse follow the Visual Basic convention of -1 for true and 0 for false,
		/// held as short.
		/// </summary>
		public const short VBTrue = -1;
		public const short VBFalse = 0;
	}
}
