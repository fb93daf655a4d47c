namespace RalreVia.Common.Colors
{
	/// <summary>
	/// Options for handling colors of planet symbols in a wheel.
	/// </summary>
	public enum ColorsMode //(TColorsMode)
	{
		/// <summary>
		/// Colors used are based upon point and chart markings settings in preferences.
		/// </summary>
		Colors_FromFile = 0,
		/// <summary>
		/// All colors are drawn as black.
		/// </summary>
		Colors_AllBlack   
	}
}
