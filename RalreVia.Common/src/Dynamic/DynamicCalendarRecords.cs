namespace RalreVia.Common.Dynamic
{
    /// <summary>Whether an exported calendar event carries an alarm, and how long before the event it sounds.</summary>
    public record CalendarAlarmSettings(bool Enabled, int Interval, CalendarAlarmUnit Unit);

    /// <summary>The PRODID parts of an exported calendar.</summary>
    public record DynamicCalendarProductInfo(string Publisher, string AppName, string Version);

    /// <summary>One event of a dynamic report as a calendar entry.</summary>
    public record DynamicCalendarExportEntry(DateTime StartUtc, string Title, string Description);

    /// <summary>iCalendar text and the number of events in it.</summary>
    public record DynamicCalendarExportResult(string Text, int EventCount);
}
