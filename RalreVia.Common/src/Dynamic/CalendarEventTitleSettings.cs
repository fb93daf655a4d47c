namespace RalreVia.Common.Dynamic
{
	/// <summary>
	/// Port of: TCalendarEventTitleSettings = class; 
	/// </summary>

	using Dynamic;

	public sealed class CalendarEventTitleSettings
	{
		/// <summary>
		/// Unset, this is KeepDefaultTitle, the enum's zero value.
		/// </summary>
		public CalendarEventTitleType EventTitleType { get; set; }
		public string FixedTitle { get; set; } = "Astro Event";
	}

}
