using System;
using System.Collections.Generic;

namespace RalreVia.Common.Dignities;

public class ZodiacalReleasingItem
{
    /// <summary>
    /// Starts at the current UTC time until a start is assigned.
    /// </summary>
    public DateTime startDateTime { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Recomputed on each read from start and duration; a 2.5-day unit times 8 ends 20 days, or
    /// 1,728,000 seconds, after the start.
    /// </summary>
    public DateTime endDateTime => DateTimeSafe.AddSecondsClamped(startDateTime, durationDays * 86400);
    public int sign_0Based { get; set; }
    /// <summary>
    /// Compared with sign_0Based % 3, so only 0..2 can mark a peak: 1 marks Taurus, Leo, Scorpio
    /// and Aquarius.
    /// </summary>
    public int signPeak0Based { get; set; }
    public double durationDays { get; set; }
    public bool isLoosingOfBond { get; set; }
    /// <summary>A peak period: the sign is angular to the Lot of Fortune's sign.</summary>
    public bool isPeakPeriod => sign_0Based % 3 == signPeak0Based;
}

public class ZodiacalReleasingListForLevel
{
    public int level_0Based { get; set; }
    public List<ZodiacalReleasingItem> items { get; set; } = new List<ZodiacalReleasingItem>();
    /// <summary>
    /// -1 while no item is current.
    /// </summary>
    public int indexofCurrentItem { get; set; } = -1;
}

public class ZodiacalReleasingListsAllLevels
{
    public List<ZodiacalReleasingListForLevel> listByLevel { get; set; } = new List<ZodiacalReleasingListForLevel>();
}

/// <summary>Valens' zodiacal releasing periods.</summary>
public static class ZodiacalReleasingTables
{
    /// <summary>Days in one period unit at each level: a 360-day year, a 30-day month, 2.5 days, 5 hours.</summary>
    public static readonly double[] releasingDaysPerPeriodForLevel = [360.0, 30.0, 2.5, 5.0 / 24.0];

    /// <summary>Period units of each sign (0 = Aries): the minor years of its ruler, Capricorn 27 and Aquarius 30.</summary>
    public static readonly int[] releasingPeriodCountForSign = [15, 8, 20, 25, 19, 20, 8, 15, 12, 27, 30, 12];
}
