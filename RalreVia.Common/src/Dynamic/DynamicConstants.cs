/*
 * Holds shared name tables for dynamic listings and the TDynamicEvent record, which describes one
 * event found during a dynamic run. The string arrays are display names and abbreviations, and
 * several of them run in parallel, so the same position in each describes the same item.
 * TDynamicEvent is a mutable struct whose array fields must be allocated before use, which
 * CreateDefault does.
 */
using RalreVia.Common.Aspects;
using RalreVia.Common.Planets;

namespace RalreVia.Common.Dynamic
{
    public static class DynamicConstants
    {
        /// <summary>
        /// Because this is a const, its value is compiled into every caller, so changing it means
        /// rebuilding any assembly that reads it.
        /// </summary>
        public const bool kELEventsIncludeHousesAndSigns = false;

/// <summary>
/// The unit order Years, Quarters, Months, Days matches the singular TimeStartUnitNames on the next
/// line.
/// </summary>
public static readonly string[]  TimeAdjustUnitNames = [ "Years", "Quarters", "Months", "Days" ];


        public static readonly string[] TimeStartUnitNames = [ "Year", "Quarter", "Month", "Day" ];
        /// <summary>
        /// Durations go down to seconds, unlike the adjustment and start units.
        /// </summary>
        public static readonly string[] DurationUnitNames = [ "Years", "Months", "Days", "Hours", "Minutes", "Seconds" ];

        
        public static readonly string[] DynEventName = [ "House Ingress", "Sign Ingress", "Station", "Parallels Dec",
            "Parallels Lat", "Eclipse", "Enter/Leave", "Peri/Apo", "Pattern",
            "Houses at Start/End", "Signs at Start/End" ];

        /// <summary>
        /// ReportEventAbbr and ReportEventName each hold 24 entries in the same order; for example,
        /// position 14 pairs "SR" with "Turns Retrograde". The last five pattern entries reuse
        /// their abbreviations as names.
        /// </summary>
        public static readonly string[] ReportEventAbbr = ["X", "E", "L", "E..", "..L", "->H", "->S", "H->", "S->",
            "H..", "S..", "..H", "..S", "SD", "SR", "SEcl", "LEcl", "Peri", "Apo",
            "PatX", "PatE", "PatL", "PatE<", ">PatL"];
        public static readonly string[] ReportEventName = [ "Exact Hit", "Enters Orb", "Leaves Orb",
            "Already in Orb", "Still in Orb", "Enters House", "Enters Sign", "Leaves House", "Leaves Sign",
            "Enters House Before", "Enters Sign Before", "Leaves House After", "Leaves Sign After",
            "Turns Direct", "Turns Retrograde", "Solar Eclipse", "Lunar Eclipse", "Perigee", "Apogee",
            "PatX", "PatE", "PatL", "PatE<", ">PatL"];
        /// <summary>
        /// There are 39 entries, parallel to EventListColumnTypeToolTip, and some short names
        /// repeat for different column widths.
        /// </summary>
        public static readonly string[] EventListColumnTypeName = [ "Point", "Pnt", "P", "H", "S", "Aspect", "Asp",
            "Asp", "EventType", "Evt", "Method", "Meth", "Method", "Meth",
            "Age", "Date", "Dy", "Mn", "Yr", "Day", "Time", "Hr", "Mn", "Sc",
            "Zone", "Abbr", "Zone", "Pos", "Pos", "RD", "Orb", "Orb", "Speed", "Imm.",
            "Chart", "Cht", "!", "Date/Time", "" ];
        /// <summary>
        /// Some tooltips contain \n for multi-line text; the "Evt" tooltip lists the first
        /// ReportEventAbbr codes with their meanings.
        /// </summary>
        public static readonly string[] EventListColumnTypeToolTip = [ "Point", "Point", "Point", "House", "Sign", "Aspect", "Aspect", "Aspect",
            "Event Type", "Event Type\nX = Exact Hit\nE = Enters Orb\nL = Leaves orb\nE.. = Entered before\n..L = Leaves after\n->H = House Ingress\n->S = Sign Ingress",
            "Dynamic Method", "Dynamic Method\nTr = Transiting\nSp = Secondary Progressed\nSa = Solar Arc Directed",
            "Dynamic Method", "Dynamic Method\nTr = Transiting\nSp = Secondary Progressed\nSa = Solar Arc Directed\nRa = Radix",
            "Age at Event", "Date of Event", "Day", "Month", "Year", "Day", "Time of Event", "Hour", "Minute", "Second",
            "Zone", "Zone Abbreviation", "Zone", "Position of Point", "Position of Point", "Retro/Direct",
            "Orb", "Orb", "Speed", "Imminence", "Chart", "Chart", "Weighting", "Date/Time", "" ];
        public static readonly string[] PatternListColumnTypeName = [ "Pattern", "Pat", "Point", "Pnt", "P",  "EventType", "Evt", "Method", "Type",
            "Date", "Dy", "Mn", "Yr", "Day", "Time", "Hr", "Mn", "Sc",
            "Zone", "Abbr", "Zone", "AvgOrb", "RMSOrb", "MaxOrb", "MaxNrm", "Chart", "Cht" ];
        public static readonly string[] sortOrderName = [ "None", "Date", "EXL Event", "Point 1", "Point 2",
            "Pos 1", "Pos 2", "Aspect", "House 1", "House 2", "Method", "Chart", "Orb", "Speed", "Imminence", "Weighting", "EXL Group", "Age" ];
        public static readonly string[] PredefinedReportJobName = [ "Transits of Outer Planets", "Transits of Inner Planets",
            "Lunar Transits", "Transits/Progs 1 Yr", "Transits/Progs/Dirns 1 Yr",
            "Sec Progs 1 Yr", "Sol Arc Dirns 1 Yr", "Van Dam Primary Dirns 1Yr", "Major Lifetime Transits", "Mundane Transits of Outers 1 Yr",
            "Transiting Lunar Phases 1 Yr", "Progressed Lunar Phases (Lifetime)" ];

        public static readonly string[] PredefinedReportJobName2 = [ "Transits Outers ±6 months", "Transits Inners ±1 month", "Transits Lunar ±2 days",
            "Nearby Events ±6 months", "Mundane Outer Transits", "Mundane Inner Transits", "Mundane Lunar Transits", "Mundane Lunar Phases" ];
    }

    /// <summary>
    /// Copying this struct copies only the array references, so copies share and can change the
    /// same arrays. default(TDynamicEvent) leaves every array null.
    /// </summary>
    public struct TDynamicEvent
    {
        public TReportEvent dynEventType;
        public int[] dynPointID;
        public float[] dynPointWeight;
        public long[] dynPointSortIndex;
        public TAspectID dynAspectID;
        /// <summary>
        /// The export service converts this value with ETEventDetails.dateFromJDUT, both to filter
        /// events and to set DTSTART.
        /// </summary>
        public double julDayUT;
        public double[] dynPos;
        public double[] dynSpeed;
        public int[] houseP;
        public double orb;
        public TAspMotion aspMotion;
        public TPositionCoordinate positionCoordinate;
        public int methodID;
        public int exlGroupID;
        public double juldayUTExlGroupFirstItem;
        public double juldayUTExlGroupFirstNonELItem;
        public double juldayUTExlGroupLastItem;

        /// <summary>
        /// Every array gets two slots, the aspect is NoAspect and the coordinate is PC_Long; all
        /// other fields keep their zero values.
        /// </summary>
        public static TDynamicEvent CreateDefault() => new TDynamicEvent
        {
            dynPointID = new int[2],
            dynPointWeight = new float[2],
            dynPointSortIndex = new long[2],
            dynPos = new double[2],
            dynSpeed = new double[2],
            houseP = new int[2],
            dynAspectID = TAspectID.NoAspect,
            positionCoordinate = TPositionCoordinate.PC_Long
        };
    }

}
