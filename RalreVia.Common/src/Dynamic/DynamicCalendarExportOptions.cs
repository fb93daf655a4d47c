/*
 * Holds the settings for a dynamic calendar export: whether interpretations are included, the
 * alarm settings, and how each event title is chosen.
 */
namespace RalreVia.Common.Dynamic
{
	/// <summary>
	/// Port of: TDynamicCalendarExportOptions = class
	/// </summary>
	public sealed class DynamicCalendarExportOptions
	{
		public bool IncludeInterpretations { get; set; }

		public CalendarAlarmSettings AlarmSettings { get; set; } = new CalendarAlarmSettings(false, 0, CalendarAlarmUnit.Mins);
		public CalendarEventTitleSettings EventTitleSettings { get; set; } = new CalendarEventTitleSettings();
	}
}
