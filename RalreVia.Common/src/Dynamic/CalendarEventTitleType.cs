namespace RalreVia.Common.Dynamic
{
	/// <summary>
	/// Port of: TCalendarEventTitleType; 
	/// </summary>
	public enum CalendarEventTitleType
	{
		/// <summary>
		/// Declaration order fixes the numeric values; KeepDefaultTitle is zero, the default.
		/// </summary>
		KeepDefaultTitle,
		UsePlanetNameAsTitle,
		UsePlanetNameAndEventText,
		UseFixedTitle
	}

}
