/*
 * Turns the events of a dynamic run into iCalendar text. ExportableEvents keeps only events that
 * are not null, not of an excluded type and not dated before "now". CreateEntry turns each kept
 * event into a start time, a title and a description. The list overload of CreateICalendar wraps
 * the entries in a VCALENDAR, and AddEvent writes each entry as a VEVENT with escaped and folded
 * text lines. Optional clock, timestamp and UID-factory parameters let callers make the output
 * repeatable.
 */
using System.Text;
using RalreVia.Common.ChartFiles;
using static RalreVia.Common.Dynamic.DynamicConstants;

namespace RalreVia.Common.Dynamic
{
    public static class DynamicCalendarExportService
    {
        private static string EntryAssemblyVersion()
        {
            Version? version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
            // Version.Build is -1 when it is unset, so Math.Max turns it into 0; for example, 2.3
            // gives "2.3.0", and a missing entry assembly gives "0.0.0".
            return version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
        }

        /// <summary>
        /// This is set once, when the type is initialised, so the version string is read only once
        /// per process.
        /// </summary>
        public static readonly DynamicCalendarProductInfo DefaultProductInfo =
            new("Example Publisher", "RalreVia", EntryAssemblyVersion());

        /// <summary>
        /// This applies the same filter as the export, so with the same nowUtc and a non-null
        /// dynReportRun the count equals the number of VEVENTs that CreateICalendar writes.
        /// </summary>
        public static int CountExportableEvents(
            DynamicRun dynamicRun,
            DateTime? nowUtc = null) => ExportableEvents(dynamicRun, nowUtc).Count();

        /// <summary>
        /// This is a lazy iterator, so nothing is filtered until the caller enumerates it, and
        /// "now" is captured on the first MoveNext. ToUniversalTime treats an Unspecified nowUtc as
        /// local time.
        /// </summary>
        public static IEnumerable<TDynamicEvent> ExportableEvents(
            DynamicRun dynamicRun,
            DateTime? nowUtc = null)
        {
            if (dynamicRun.dynReportEvents is null)
                yield break;

            DateTime effectiveNow = (nowUtc ?? DateTime.UtcNow).ToUniversalTime();

            // dynamicEventsEx holds nullable structs, and null slots are skipped rather than
            // exported.
            foreach (TDynamicEvent? dynEvent in dynamicRun.dynReportEvents.dynamicEventsEx)
            {
                if (dynEvent is null)
                    continue;

                TDynamicEvent evt = dynEvent.Value;
                if (IsEventExportable(evt, effectiveNow))
                    yield return evt;
            }
        }

        public static bool IsEventExportable(TDynamicEvent dynEvent, DateTime nowUtc)
        {
            if (ExcludedEventTypes.Contains(dynEvent.dynEventType))
                return false;

            // The comparison uses >=, so an event dated exactly at nowUtc is still exported.
            return ETEventDetails.dateFromJDUT(dynEvent.julDayUT) >= nowUtc.ToUniversalTime();
        }

        public static DynamicCalendarExportResult CreateICalendar(
            DynamicRun dynamicRun,
            DynamicCalendarExportOptions options,
            DynamicCalendarProductInfo productInfo,
            Func<TDynamicEvent, DynamicRun, string>? interpretationProvider = null,
            DateTime? nowUtc = null,
            DateTime? timestampUtc = null,
            Func<Guid>? uidFactory = null)
        {
            // Without a report run there is nothing to build entries from, but callers still get a
            // valid calendar with its header and footer and zero events.
            if (dynamicRun.dynReportRun is null)
                return CreateICalendar(Array.Empty<DynamicCalendarExportEntry>(), options.AlarmSettings, productInfo, timestampUtc, uidFactory);

            // ToList materialises the filtered events so that the list overload can report
            // entries.Count.
            List<DynamicCalendarExportEntry> entries = ExportableEvents(dynamicRun, nowUtc)
                .Select(dynEvent => CreateEntry(dynamicRun, dynamicRun.dynReportRun, dynEvent, options, interpretationProvider))
                .ToList();

            return CreateICalendar(entries, options.AlarmSettings, productInfo, timestampUtc, uidFactory);
        }

        public static DynamicCalendarExportResult CreateICalendar(
            IReadOnlyList<DynamicCalendarExportEntry> entries,
            CalendarAlarmSettings alarmSettings,
            DynamicCalendarProductInfo productInfo,
            DateTime? timestampUtc = null,
            Func<Guid>? uidFactory = null)
        {
            // Every VEVENT in one call shares this DTSTAMP. makeUid is called once per entry, in
            // order, so a deterministic factory gives identical output.
            DateTime effectiveTimestamp = (timestampUtc ?? DateTime.UtcNow).ToUniversalTime();
            Func<Guid> makeUid = uidFactory ?? Guid.NewGuid;
            List<string> lines = new()
            {
                "BEGIN:VCALENDAR",
                $"PRODID:-//{CleanProdId(productInfo.Publisher)}//{CleanProdId(productInfo.AppName)} v{CleanProdId(productInfo.Version)}//EN",
                "VERSION:2.0",
                "METHOD:PUBLISH",
            };

            foreach (DynamicCalendarExportEntry entry in entries)
                AddEvent(lines, entry, alarmSettings, effectiveTimestamp, makeUid());

            lines.Add("END:VCALENDAR");

            // Lines are joined with CRLF, and a CRLF is also added after END:VCALENDAR.
            return new DynamicCalendarExportResult(string.Join("\r\n", lines) + "\r\n", entries.Count);
        }

        public static DynamicCalendarExportEntry CreateEntry(
            DynamicRun dynamicRun,
            DynReportRun dynReportRun,
            TDynamicEvent dynEvent,
            DynamicCalendarExportOptions options,
            Func<TDynamicEvent, DynamicRun, string>? interpretationProvider = null)
        {
            string title = EventTitle(dynEvent, dynReportRun, options.EventTitleSettings);
            string details = FullEventText(dynEvent, dynReportRun);
            // When the job or the chart is missing, fixed fallback names are used instead, so the
            // description is never built from null.
            string jobName = dynReportRun.dynReportJob?.name ?? "Dynamic Listing";
            string chartName = dynReportRun.radixPosChart?.chart?.StoredChart.NatalDetails.ChartName ?? "Chart";
            // The raw \n characters here are turned into literal "\n" sequences later by
            // EscapeICalendarText.
            string description = $"{details}\n\nJob: {jobName}\nFor: {chartName}";

            if (options.IncludeInterpretations && interpretationProvider is not null)
            {
                string interpretation = interpretationProvider(dynEvent, dynamicRun);
                // The interpretation is appended only when it is not blank, so an empty provider
                // result leaves the description unchanged.
                if (!string.IsNullOrWhiteSpace(interpretation))
                    description += "\nInterpretation: " + interpretation;
            }

            return new DynamicCalendarExportEntry(ETEventDetails.dateFromJDUT(dynEvent.julDayUT), title, description);
        }

        public static string EventTitle(
            TDynamicEvent dynEvent,
            DynReportRun dynReportRun,
            CalendarEventTitleSettings settings)
        {
            if (settings.EventTitleType == CalendarEventTitleType.FixedText)
                return string.IsNullOrWhiteSpace(settings.FixedTitle) ? "Astro Event" : settings.FixedTitle.Trim();

            TEventListColumns columns = new();
            columns.setDefaultReportColumnsDynamicListing();

            bool abbreviated = settings.EventTitleType == CalendarEventTitleType.Abbreviated;
            // This is true only when the title is not abbreviated and the job has exactly one
            // method selection; with a null job the nullable comparison is false.
            bool useMethodInsteadOfMethod = !abbreviated && dynReportRun.dynReportJob?.dynMethodSelections.Count == 1;
            string title = columns.reportEventAsText(dynEvent, dynReportRun, abbreviated, useMethodInsteadOfMethod);
            return string.IsNullOrWhiteSpace(title) ? "Dynamic Event" : title.Trim();
        }

        public static string AlarmTriggerText(CalendarAlarmSettings alarmSettings)
        {
            // The interval is clamped to zero or more, and zero means the alarm fires at the
            // start. A negative duration fires before the start: 2 Hours gives "-PT2H", 3 Days
            // gives "-P3D", and any other unit is treated as minutes.
            int interval = Math.Max(0, alarmSettings.Interval);
            if (interval == 0)
                return "PT0M";

            return alarmSettings.Unit switch
            {
                CalendarAlarmUnit.Hours => "-PT" + interval.ToString(System.Globalization.CultureInfo.InvariantCulture) + "H",
                CalendarAlarmUnit.Days => "-P" + interval.ToString(System.Globalization.CultureInfo.InvariantCulture) + "D",
                _ => "-PT" + interval.ToString(System.Globalization.CultureInfo.InvariantCulture) + "M",
            };
        }

        public static string EscapeICalendarText(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";

            // Backslashes are doubled first so that the backslashes inserted afterwards are not
            // doubled again. CRLF and lone CR are normalised to LF before LF becomes a literal
            // "\n"; for example, "a;b\r\nc" becomes "a\;b\nc".
            return value
                .Replace("\\", "\\\\", StringComparison.Ordinal)
                .Replace("\r\n", "\n", StringComparison.Ordinal)
                .Replace("\r", "\n", StringComparison.Ordinal)
                .Replace("\n", "\\n", StringComparison.Ordinal)
                .Replace(";", "\\;", StringComparison.Ordinal)
                .Replace(",", "\\,", StringComparison.Ordinal);
        }

        public static IEnumerable<string> FoldICalendarLine(string line)
        {
            // The limit is measured in UTF-8 bytes, not chars, and the leading space of a
            // continuation line counts toward the 75.
            const int maxBytes = 75;
            if (Encoding.UTF8.GetByteCount(line) <= maxBytes)
            {
                yield return line;
                yield break;
            }

            StringBuilder current = new();
            int currentBytes = 0;
            int limit = maxBytes;
            foreach (char ch in line)
            {
                // Each char is measured on its own, so a multibyte char is moved whole to the next
                // line. For example, 100 ASCII chars give one line of 75 and a second line made of
                // a space plus 25 chars.
                int charBytes = Encoding.UTF8.GetByteCount(ch.ToString());
                if (currentBytes > 0 && currentBytes + charBytes > limit)
                {
                    yield return current.ToString();
                    current.Clear();
                    current.Append(' ');
                    currentBytes = 1;
                    limit = maxBytes;
                }

                current.Append(ch);
                currentBytes += charBytes;
            }

            if (current.Length > 0)
                yield return current.ToString();
        }

        /// <summary>
        /// DTSTART and DTEND are the same instant, and TRANSP:TRANSPARENT stops the event from
        /// blocking time as busy. Only the free-text SUMMARY and DESCRIPTION lines are folded; the
        /// other lines are short and fixed in form.
        /// </summary>
        private static void AddEvent(
            List<string> lines,
            DynamicCalendarExportEntry entry,
            CalendarAlarmSettings alarmSettings,
            DateTime timestampUtc,
            Guid uid)
        {
            string stamp = FormatUtc(timestampUtc);
            string dt = FormatUtc(entry.StartUtc);

            lines.Add("BEGIN:VEVENT");
            lines.Add("UID:" + uid.ToString().ToUpperInvariant());
            lines.Add("DTSTAMP:" + stamp);
            AddFolded(lines, "SUMMARY:" + EscapeICalendarText(entry.Title));
            AddFolded(lines, "DESCRIPTION:" + EscapeICalendarText(entry.Description));
            lines.Add("DTSTART:" + dt);
            lines.Add("DTEND:" + dt);
            lines.Add("TRANSP:TRANSPARENT");

            if (alarmSettings.Enabled)
            {
                lines.Add("BEGIN:VALARM");
                lines.Add("TRIGGER;RELATED=START:" + AlarmTriggerText(alarmSettings));
                lines.Add("ACTION:DISPLAY");
                // The alarm reuses the event title as its display text, not the longer
                // description.
                AddFolded(lines, "DESCRIPTION:" + EscapeICalendarText(entry.Title));
                lines.Add("END:VALARM");
            }

            lines.Add("END:VEVENT");
        }

        private static void AddFolded(List<string> lines, string line)
        {
            foreach (string folded in FoldICalendarLine(line))
                lines.Add(folded);
        }

        /// <summary>
        /// The full event text is always unabbreviated, whatever the title settings are.
        /// </summary>
        private static string FullEventText(TDynamicEvent dynEvent, DynReportRun dynReportRun)
        {
            TEventListColumns columns = new();
            columns.setDefaultReportColumnsDynamicListing();
            return columns.reportEventAsText(dynEvent, dynReportRun, false, false);
        }

        /// <summary>
        /// Boundary events are left out of the export: those already or still in orb, houses and
        /// signs at the start or end, and pattern tightest, enter and leave events.
        /// </summary>
        private static readonly HashSet<TReportEvent> ExcludedEventTypes = new()
        {
            TReportEvent.Hit_InOrbAtStart,
            TReportEvent.Hit_InOrbAtEnd,
            TReportEvent.Hit_HouseAtEnd,
            TReportEvent.Hit_SignAtEnd,
            TReportEvent.Hit_HouseAtStart,
            TReportEvent.Hit_SignAtStart,
            TReportEvent.Hit_TightestPattern,
            TReportEvent.Hit_EnterPattern,
            TReportEvent.Hit_LeavePattern,
            TReportEvent.Hit_PatternInOrbAtStart,
            TReportEvent.Hit_PatternInOrbAtEnd,
        };

        private static string FormatUtc(DateTime dateTime) =>
            dateTime.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", System.Globalization.CultureInfo.InvariantCulture);

        private static string CleanProdId(string value) =>
            (value ?? "").Replace("\r", "", StringComparison.Ordinal).Replace("\n", "", StringComparison.Ordinal).Trim();
    }
}
