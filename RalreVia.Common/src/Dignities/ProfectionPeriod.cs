/*
 * Data holders for profection periods: single periods, per-level lists with a current-item marker,
 * and a container of all levels with their year, month and day types.
 */
using System;
using System.Collections.Generic;

namespace RalreVia.Common.Dignities;

public class ProfectionPeriodItem
{
    /// <summary>
    /// Defaults to the moment the item is created, in UTC.
    /// </summary>
    public DateTime startDateTime {  get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Derived on each read: days become seconds, so 1.5 days gives 129600 s, which are added to
    /// startDateTime through the clamping helper.
    /// </summary>
    public DateTime endDateTime => DateTimeSafe.AddSecondsClamped(startDateTime,durationDays * 86400);
    public int sign_0Based { get; set; }
    public int house_0Based { get; set; }
    public double durationDays { get; set; }
}

public class ProfectionPeriodsListForLevel
{
    public ProfectionLevel level { get; set; }
    public List<ProfectionPeriodItem> items { get; set; } = new List<ProfectionPeriodItem>();
    /// <summary>
    /// Defaults to -1, which lies outside any valid index of items.
    /// </summary>
    public int indexofCurrentItem { get; set; } = -1;
}


public class ProfectionPeriodsListsAllLevels
{
    public ProfectionYearType yearType {  get; set; }
    public ProfectionMonthType monthType { get; set; }
    public ProfectionDayType dayType { get; set; }
    public List<ProfectionPeriodsListForLevel> listByLevel { get; set; } = new List<ProfectionPeriodsListForLevel>();
}
