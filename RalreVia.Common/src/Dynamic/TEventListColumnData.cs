/*
 * Defines event list column and time zone records, and builds the time zone table that maps a UT
 * Julian day to the offset and abbreviation used for display. eventListLocationFor picks one
 * source in order. With no range it uses UT or local mean time; otherwise it tries the atlas
 * callbacks when they resolve the place, then UT when fallbackToUT is set, and last the machine's
 * local zone searched for DST changes. Each source appends entries after the default UT entry the
 * list starts with. getLocationTZEntry returns the last entry that has begun by a given instant.
 */
using RalreVia.Common.Planets;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalreVia.Common.Dynamic;

#region TEventListColumnData
/// <summary>
/// Describes one column of an event list; the defaults give centered text and a width ratio of 1.
/// </summary>
public class TEventListColumnData {
    public string text { get; set; } = "";
    public TChartPointDefinition pointDefinition { get; set; }
    public int color { get; set; } = -16777216;
    public float widthRatio { get; set; } = 1.0f;
    public char glyph { get; set; }
    public bool useGlyphFont { get; set; }
    public NSTextAlignment textAlignment { get; set; } = NSTextAlignment.Center;
}
/// <summary>
/// One row of the time zone table: zoneHrs and zoneAbbr apply from tzStartJDUT until the next row's
/// start, and the defaults describe UT from 0.
/// </summary>
public class TEventListTimeZone {
    public double tzStartJDUT { get; set; }
    public double zoneHrs { get; set; }
    public string zoneAbbr { get; set; } = "UT";
}
/// <summary>
/// Used for event lists, which is a spreadsheet of event details
/// such as transit events, directions, etc.
/// </summary>
public class TEventListLocation {
    /// <summary>
    /// Resolves the atlas time zone for an event.
    /// </summary>
    public static Func<RalreVia.Common.ChartFiles.ETEventDetails, bool> atlasLookupTimeZoneForEvent;

    /// <summary>
    /// Next local DST/standard transition after the given instant.
    /// </summary>
    public static Func<System.DateTime, RalreVia.Common.ChartFiles.ETPlace, System.DateTime?> atlasNextDaylightSavingTimeTransitionAfterDate;
    public string name { get; set; } = "Generic";
    /// <summary>
    /// Starts with one default UT entry at 0, so a lookup before the first appended entry gets UT;
    /// the builders append after it.
    /// </summary>
    public List<TEventListTimeZone> eventListTimeZones { get; set; } 
        = new List<RalreVia.Common.Dynamic.TEventListTimeZone> { new TEventListTimeZone() };

    // return generic UT event list location
    public static TEventListLocation eventListLocationForUT() {
        TEventListLocation tEventListLocation = new TEventListLocation();
        return tEventListLocation;
    }

    // return an event list time zone table
    public static TEventListLocation eventListLocationFor(RalreVia.Common.ChartFiles.ETPlace location,
        double jdutStart, double jdutEnd, bool fallbackToUT) {
        TEventListLocation eventListLoc = new TEventListLocation();
        RalreVia.Common.ChartFiles.ETDateTime dt = new ChartFiles.ETDateTime();
        TEventListTimeZone eventListTZ = new TEventListTimeZone();
        // Julian days count whole days, so the first entry begins one day before jdutStart and
        // already covers the start of the range.
        eventListTZ.tzStartJDUT = jdutStart - 1;
        dt.setFromJD(eventListTZ.tzStartJDUT);
        // A range needs both ends above zero; otherwise a single fixed offset is produced.
        bool rangeIsSpecified = jdutStart > 0.0 && jdutEnd > 0.0;

        // Wall clock form of the first entry's start, used as the starting point for the DST
        // searches.
        DateTime walkDate = WallClockFromFields(dt);

        RalreVia.Common.ChartFiles.ETEventDetails eventDetails =
            RalreVia.Common.ChartFiles.ETEventDetails.CreateTransitsForPlaceWithDefaultTZ(location);
        eventDetails.DateTime.setFromDateTime(dt);

        if (!rangeIsSpecified) {
            if (location.isNullPlace || fallbackToUT) {
                eventListTZ.zoneHrs = 0.0;
                eventListTZ.zoneAbbr = "UT";
            }
            else {
                // Local mean time from longitude at 15 degrees per hour with the sign flipped:
                // Longi 75 gives zoneHrs -5.
                eventListTZ.zoneHrs = -location.Longi / 15.0;
                eventListTZ.zoneAbbr = "LMT";
            }
            eventListLoc.eventListTimeZones.Add(eventListTZ);
            return eventListLoc;
        }

        bool walk = rangeIsSpecified;
        // A null callback counts as failure; on success eventDetails.TimeZone is read, and its
        // Zone has the opposite sign to zoneHrs.
        if (atlasLookupTimeZoneForEvent?.Invoke(eventDetails) ?? false) {
            eventListTZ.zoneHrs = -eventDetails.TimeZone.Zone;
            eventListTZ.zoneAbbr = eventDetails.TimeZone.ZoneMnemonic;
            eventListLoc.eventListTimeZones.Add(eventListTZ);
            while (walk) {
                DateTime? nextWall = atlasNextDaylightSavingTimeTransitionAfterDate?.Invoke(walkDate, location);
                if (!nextWall.HasValue) {
                    break;
                }
                // The next search and the zone lookup both start 86400 seconds after the
                // transition, so the same transition is not found again and the lookup sees the
                // new offset.
                walkDate = DateTimeSafe.AddSecondsClamped(nextWall.Value, 86400.0);
                dt.setFromDateTime(ETDateTimeFromWallClock(nextWall.Value));
                double transitJDUT = dt.JD;
                // Transitions after the range end are not added; the entry's start is the
                // transition's wall clock fields read as a Julian day.
                if (transitJDUT > jdutEnd) {
                    break;
                }
                eventListTZ = new TEventListTimeZone { tzStartJDUT = transitJDUT };
                dt.setFromDateTime(ETDateTimeFromWallClock(walkDate));
                eventDetails.DateTime.setFromDateTime(dt);
                atlasLookupTimeZoneForEvent?.Invoke(eventDetails);
                eventListTZ.zoneHrs = -eventDetails.TimeZone.Zone;
                eventListTZ.zoneAbbr = eventDetails.TimeZone.ZoneMnemonic;
                eventListLoc.eventListTimeZones.Add(eventListTZ);
            }
            return eventListLoc;
        }

        // Reached when a range is given but the atlas lookup failed or has no callback.
        if (fallbackToUT) {
            eventListTZ.zoneHrs = 0.0;
            eventListTZ.zoneAbbr = "UT";
            eventListLoc.eventListTimeZones.Add(eventListTZ);
            return eventListLoc;
        }

        // Last resort: the machine's own time zone, probed at walkDate.
        TimeZoneInfo localZone = TimeZoneInfo.Local;
        eventListTZ.zoneHrs = localZone.GetUtcOffset(walkDate).TotalHours;
        eventListTZ.zoneAbbr = LocalZoneAbbr(localZone, walkDate);
        eventListLoc.eventListTimeZones.Add(eventListTZ);
        while (walk) {
            DateTime? nextWall = NextLocalDstTransitionAfter(localZone, walkDate, jdutEnd);
            if (!nextWall.HasValue) {
                break;
            }
            // Searching again from the transition finds the following change, because the next
            // search compares against the offset in force at that moment.
            walkDate = nextWall.Value;
            dt.setFromDateTime(ETDateTimeFromWallClock(walkDate));
            double transitJDUT = dt.JD;
            if (transitJDUT > jdutEnd) {
                break;
            }
            eventListTZ = new TEventListTimeZone { tzStartJDUT = transitJDUT };
            eventListTZ.zoneHrs = localZone.GetUtcOffset(walkDate).TotalHours;
            eventListTZ.zoneAbbr = LocalZoneAbbr(localZone, walkDate);
            eventListLoc.eventListTimeZones.Add(eventListTZ);
        }
        return eventListLoc;
    }

    private static DateTime WallClockFromFields(RalreVia.Common.ChartFiles.ETDateTime dt) {
        // Fields below 1 are raised to 1 because the DateTime constructor throws for them, for
        // example for a year before 1.
        return new DateTime(System.Math.Max((int)dt.Year, 1), System.Math.Max((int)dt.Month, 1), System.Math.Max((int)dt.Day, 1),
            dt.Hour, dt.Minute, dt.Second);
    }

    private static RalreVia.Common.ChartFiles.ETDateTime ETDateTimeFromWallClock(DateTime d) {
        // The month, day and time parts of a DateTime always fit in a byte, so the casts keep
        // their values.
        return new RalreVia.Common.ChartFiles.ETDateTime(d.Year, (byte)d.Month, (byte)d.Day,
            (byte)d.Hour, (byte)d.Minute, (byte)d.Second);
    }

    private static string LocalZoneAbbr(TimeZoneInfo zone, DateTime at) {
        // Returns TimeZoneInfo's full standard or daylight name, which may be longer than a short
        // abbreviation.
        return zone.IsDaylightSavingTime(at) ? zone.DaylightName : zone.StandardName;
    }

    private static DateTime? NextLocalDstTransitionAfter(TimeZoneInfo zone, DateTime after, double jdutEnd) {
        // Scanning stops two days past the range end, so a transition just after jdutEnd can still
        // be found and is then rejected by the caller.
        DateTime rangeCap = DateTimeSafe.AddDaysClamped(RalreVia.Common.ChartFiles.ETEventDetails.dateFromJDUT(jdutEnd), 2);
        System.TimeSpan currentOffset = zone.GetUtcOffset(after);
        DateTime cursor = after;
        while (cursor < rangeCap) {
            DateTime nextDay = DateTimeSafe.AddDaysClamped(cursor, 1);
            // Day steps find the day in which the offset changes, and bisection then narrows it:
            // 1440 minutes halved 11 times gives about 0.7 minutes.
            if (zone.GetUtcOffset(nextDay) != currentOffset) {
                DateTime lo = cursor;
                DateTime hi = nextDay;
                while ((hi - lo).TotalMinutes > 1) {
                    DateTime mid = lo.AddTicks((hi - lo).Ticks / 2);
                    if (zone.GetUtcOffset(mid) == currentOffset) {
                        lo = mid;
                    } else {
                        hi = mid;
                    }
                }
                // hi is the earliest probed moment with the new offset, at most one minute after
                // the actual change.
                return hi;
            }
            // AddDaysClamped can stop at its limit; if the cursor cannot move, the scan ends
            // instead of looping forever.
            if (nextDay == cursor) {
                break;
            }
            cursor = nextDay;
        }
        return null;
    }
    // return the entry for a given date
    public static TEventListTimeZone getLocationTZEntry(TEventListLocation eventListLocation, double jdut) {
        // An empty table yields a fresh UT entry rather than an exception.
        if (eventListLocation.eventListTimeZones.Count == 0) {
            return new TEventListTimeZone();
        }
        TEventListTimeZone result = eventListLocation.eventListTimeZones[0];
        // Expects entries sorted by start and keeps the last one already begun: with starts 0, 100
        // and 200 and jdut 150 it returns the entry at 100. A jdut below every start gets the
        // first entry.
        foreach (TEventListTimeZone e in eventListLocation.eventListTimeZones) {
            if (!(e.tzStartJDUT <= jdut)) {
                break;
            }
            result = e;
        }
        return result;
    }
}
#endregion
