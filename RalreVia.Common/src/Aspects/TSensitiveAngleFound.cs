using RalreVia.Common.Aspects;
namespace RalreVia.Common.Aspects
{
	/// <summary>
	/// Result of testing whether an angle is within orb of a sensitive angle.
	/// </summary>
	public struct TSensitiveAngleFound
	{
		/// <summary>
		/// Whether or not the angle was found
		/// </summary>
		public bool found;

		/// <summary>
		/// The orb of the angle in degrees
		/// </summary>
		public double orb;

		/// <summary>
		/// Whether the angle was applying or separating.
		/// </summary>
		public TAspMotion aspMotion;
	}
}
