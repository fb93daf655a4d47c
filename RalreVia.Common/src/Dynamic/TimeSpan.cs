using System;

using RalreVia.Common.Planets;
using RalreVia.Common.ChartFiles;

namespace RalreVia.Common.Dynamic
{
#if false // duplicate left out of the build; the copy kept is in Dynamic/AstroTypes.cs
    public enum TDurationUnits { DU_Years, DU_Months, DU_Days, DU_Hours, DU_Minutes, DU_Seconds }
#endif

#if false // duplicate left out of the build; the copy kept is in Dynamic/AstroTypes.cs
    public enum TimeSpanBaseDateType
    {
        /// <summary>
        /// The calculation can adopt a base date that is the date the user executes it.
        /// </summary>
        TimeSpanBaseDate_UseCurrentDate,

        /// <summary>
        /// The calculation uses a date specified in the .di file. This is usually more meaningful.
        /// </summary>
        TimeSpanBaseDate_UseSpecifiedDate
    };
#endif

    public class TimeSpan
    {
        public string timezoneAbbr { get; set; } = "";
        public double timezoneHours { get; set; }

        public DateTime specifiedDateTime
        {
            get
            {
                return _specifiedExactDateTimeUtc ?? _specifiedEventDetails.dateUtc;
            }

            set
            {
                var newDateTime = value.Kind == DateTimeKind.Unspecified ?
                    DateTime.SpecifyKind(value, DateTimeKind.Local).ToUniversalTime() : value.ToUniversalTime();

                _specifiedEventDetails = new ETEventDetails("",
                    new ETPlace(),
                    ETDateTimeMachineLocal(newDateTime),
                    new ETTimeZone(timezoneAbbr, (float)timezoneHours),
                    (byte)0
                    );
                _specifiedExactDateTimeUtc = newDateTime;

                timezoneHours = _specifiedEventDetails.TimeZone.Zone; // reset the timezone
                timezoneAbbr = _specifiedEventDetails.TimeZone.ZoneMnemonic;
            }
        }

        public ETDateTime specifiedCalendarDate
        {
            get
            {
                return specifiedEventDetails.DateTime;
            }
            set
            {
                specifiedEventDetails = new ETEventDetails("",
                    new ETPlace(),
                    new ETDateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute, value.Second),
                    new ETTimeZone(timezoneAbbr, (float)timezoneHours),
                    (byte)0);
            }
        }
        public ETEventDetails specifiedEventDetails
        {
            get
            {
                return _specifiedEventDetails;
            }
            set
            {
                _specifiedEventDetails = value?.Clone() ?? new ETEventDetails();
                _specifiedExactDateTimeUtc = null; // we don't know for sure what kind of input they're using. So null it to ensure that it won't be used.
                timezoneHours = _specifiedEventDetails.TimeZone.Zone; // reset the timezone
                timezoneAbbr = _specifiedEventDetails.TimeZone.ZoneMnemonic;
            }
        }
        public TDurationUnits durationUnits { get; set; }
        public int duration { get; set; }
        public TimeSpanBaseDateType baseDateType { get; set; }
        public bool gotoStartOf { get; set; }
        public TTimeAdjustUnits startOfUnit { get; set; }
        public bool thenAdjust { get; set; }
        public TTimeAdjustUnits adjustUnits { get; set; }
        public int adjustAmount { get; set; }
        private ETEventDetails _specifiedEventDetails = new ETEventDetails();

        /// <summary>
        /// If specified (use DateTime.SpecifyKind), then this is converted to the null-safe _specifiedEventDetails
        /// </summary>
        private DateTime? _specifiedExactDateTimeUtc = null; // when the user specifies an exact date and time, we may need to convert the time zone abbreviation when they use a different format


        public TimeSpan()
        {
            setDefaultTimeSpan();
        }

        public TimeSpan(TimeSpan other)
        {
            _specifiedEventDetails = other._specifiedEventDetails.Clone();
            _specifiedExactDateTimeUtc = other._specifiedExactDateTimeUtc;
            timezoneHours = other.timezoneHours;
            timezoneAbbr = other.timezoneAbbr;

            durationUnits = other.durationUnits;
            duration = other.duration;

            baseDateType = other.baseDateType;
            gotoStartOf = other.gotoStartOf;
            startOfUnit = other.startOfUnit;
            thenAdjust = other.thenAdjust;
            adjustUnits = other.adjustUnits;
            adjustAmount = other.adjustAmount;
        }

        public TimeSpan Clone()
        {
            return new TimeSpan(this);
        }

        public void setDefaultTimeSpan()
        {
            timezoneHours = -TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalHours;
            timezoneAbbr = TimeZoneInfo.Local.IsDaylightSavingTime(DateTime.Now) ?
                TimeZoneInfo.Local.DaylightName :
                TimeZoneInfo.Local.StandardName;

            _specifiedEventDetails = new ETEventDetails("",
                new ETPlace(),
                ETDateTimeMachineLocal(DateTime.UtcNow), // attempt to get "now" from the current computer's time zone... .NET is pretty crappy at helping with this.
                new ETTimeZone(timezoneAbbr, (float)timezoneHours),
                (byte)0
                );
            _specifiedExactDateTimeUtc = null; // this will make it so it won't be used.

            durationUnits = TDurationUnits.DU_Years;
            duration = 1;

            baseDateType = TimeSpanBaseDateType.TimeSpanBaseDate_UseCurrentDate;
            gotoStartOf = true;
            startOfUnit = TTimeAdjustUnits.TA_Months; ;  // start of month in which you are - months are on whole numbers here, so all months are 30 days long in this calculation
            thenAdjust = false;
            adjustUnits = TTimeAdjustUnits.TA_Months;
            adjustAmount = -1;
        }
        public void setTimeSpanNowPlusMinusMonths(int months)
        {
            duration = months * 2;
            durationUnits = TDurationUnits.DU_Months;
            gotoStartOf = true;
            startOfUnit = TTimeAdjustUnits.TA_Days;
            thenAdjust = true;
            adjustAmount = -months;
            adjustUnits = TTimeAdjustUnits.TA_Months;
        }

        public void setTimeSpanNowPlusMinusDays(int days)
        {
            duration = days * 2;
            durationUnits = TDurationUnits.DU_Days;
            gotoStartOf = false;
            startOfUnit = TTimeAdjustUnits.TA_Days;
            thenAdjust = true;
            adjustAmount = -days;
            adjustUnits = TTimeAdjustUnits.TA_Days;
        }
        public void setTimeSpanToday()
        {
            duration = 1;
            durationUnits = TDurationUnits.DU_Days;
            gotoStartOf = true;
            startOfUnit = TTimeAdjustUnits.TA_Days;
            thenAdjust = false;
            adjustAmount = 0;
            adjustUnits = TTimeAdjustUnits.TA_Days;
        }

        /// <summary>
        /// Gets the duration for a starting date. Returns a float value for precision, as you might want to know the difference between two dates
        /// </summary>
        public float getDurationInDays(DateTime startDate)
        {
            var jdStart = ETEventDetails.jdFromDateTimeUtc(startDate);
            return getDurationInDaysForStartJDUT(jdStart);
        }

        public float getDurationInDaysForStartJDUT(double startJDUT)
        {
            ETDateTime edt = new();
            edt.setFromJD(startJDUT - (timezoneHours / 24.0));
            ETEventDetails ed = new ETEventDetails("", new ETPlace(), edt, new ETTimeZone(timezoneAbbr, (float)timezoneHours), (byte)0);
            return getDurationInDaysForStartEvent(ed);
        }

        public float getDurationInDaysForStartEvent(ETEventDetails startEvent)
        {
            switch (durationUnits)
            {
                case TDurationUnits.DU_Years:
                case TDurationUnits.DU_Months:
                    int durationMonths = durationUnits == TDurationUnits.DU_Years ? duration * 12 : duration;

                    int endYear = startEvent.DateTime.Year;
                    int endMonth = startEvent.DateTime.Month + durationMonths;

                    for (; endMonth > 12; endMonth -= 12)
                        endYear++;

                    for (; endMonth < 1; endMonth += 12)
                        endYear--;

                    var endDate = new ETDateTime(endYear, (byte)endMonth,
                        startEvent.DateTime.Day, startEvent.DateTime.Hour,
                        startEvent.DateTime.Minute, (byte)startEvent.DateTime.Second);

                    return (float)(endDate.JD - startEvent.DateTime.JD);
                case TDurationUnits.DU_Days:
                    return duration;
                case TDurationUnits.DU_Hours:
                    return duration / 24.0f;
                case TDurationUnits.DU_Minutes:
                    return duration / 1440.0f;
                case TDurationUnits.DU_Seconds:
                    return duration / 86400.0f;
                default:
                    return 0.0f;
            }
        }

        // get a human readable string for the time duration
        public string getTimeDurationString()
        {
            return $"{duration} {DynamicConstants.DurationUnitNames[(int)durationUnits]}";
        }

        /// <summary>
        /// Calculate the start date for a report using the time span. This ignores any timezones! This is a local time value.
        /// </summary>
        public DateTime getReportStartDateLocalTZ()
        {
            return getReportStartDateUsingUT(false);
        }

        public DateTime getReportStartDateUsingUT(bool useUT)
        {
            return ETEventDetails.dateFromJDUT(getReportStartJDUTUsingUT(useUT));
        }

        public ETEventDetails getReportStartEventLocalTZ()
        {
            return getReportStartEventUsingUT(false);
        }

        public ETEventDetails getReportStartEventUsingUT(bool useUT)
        {
            ETDateTime startDate;
            switch (baseDateType)
            {
                case TimeSpanBaseDateType.TimeSpanBaseDate_UseSpecifiedDate:
                    startDate = _specifiedEventDetails.DateTime;
                    break;
                case TimeSpanBaseDateType.TimeSpanBaseDate_UseCurrentDate:
                default:
                    var jdUT = ETEventDetails.jdFromDateTimeUtc(DateTime.UtcNow);
                    startDate = new ETDateTime();
                    startDate.setFromJD(jdUT - (timezoneHours / 24.0)); // get local system date and time using UT we will need to recompute the actual date using a new time zone
                    break;
            }

            int startYear = startDate.Year;
            int startMonth = startDate.Month;
            int startDay = startDate.Day;
            int startHour = 0;
            int startMinute = 0;
            int startSecond = 1;

            if (gotoStartOf)
                switch (startOfUnit)
                {
                    case TTimeAdjustUnits.TA_Months:
                        startDay = 1; break;   // start of month
                    case TTimeAdjustUnits.TA_Quarters:
                        startDay = 1;
                        startMonth = (startMonth - 1) / 3 * 3 + 1; break; // start of quarter
                    case TTimeAdjustUnits.TA_Years:
                        startDay = 1; // start of year
                        startMonth = 1;
                        break;
                    default:
                        break; // start of day?? doesn't do anything because the time is set to midnight
                }

            if (thenAdjust)
                switch (adjustUnits)
                {
                    case TTimeAdjustUnits.TA_Years:
                        startYear += adjustAmount; break;
                    case TTimeAdjustUnits.TA_Quarters:
                        startMonth += adjustAmount * 3; break;
                    case TTimeAdjustUnits.TA_Months:
                        startMonth += adjustAmount; break;
                    case TTimeAdjustUnits.TA_Days:
                        startDay += adjustAmount; break;
                    default:
                        break;
                }

            // ensure months stay in range, can't be negative.
            while (startMonth > 12)
            {
                startYear++;
                startMonth -= 12;
            }
            for (; startMonth < 1; startMonth += 12)
                startYear--;

            // take into account time zone (if we aren't using UT)
            var localStartTime = DynamicDateTimeFromFields(startYear, startMonth, startDay, startHour, startMinute, startSecond);
            var timeZone = useUT ? new ETTimeZone("UT", 0) : new ETTimeZone(timezoneAbbr, (float)timezoneHours);

            return new ETEventDetails("", new ETPlace(), localStartTime, timeZone, (byte)0);
        }

        static ETDateTime DynamicDateTimeFromFields(int year, int month, int day, int hour, int minute, int second)
        {
            var dt = new ETDateTime(year, (byte)month, 1, 0, 0, 0);
            double time = hour + minute / 60.0 + second / 3600.0;

            // JD of date
            var jd = dt.JD;

            // add the days and time elapsed since the start of the month
            double JDAtReport = jd + (day - 1) + time / 24.0;
            var retETDateTime = new ETDateTime();
            retETDateTime.setFromJD(JDAtReport);
            return retETDateTime;
        }

        /// <summary>
        /// Calculate the start date for a report using the time span. This ignores any timezones! This is a local time value.
        /// </summary>
        public double getReportStartJDUTLocalTZ()
        {
            return getReportStartJDUTUsingUT(false);
        }

        public double getReportStartJDUTUsingUT(bool useUT)
        {
            return getReportStartEventUsingUT(useUT).JDUT;
        }

        public double getExactSpecifiedStartJDUT()
        {
            if (_specifiedEventDetails == null)
                return getReportStartJDUTLocalTZ();

            var jdet = _specifiedEventDetails.DateTime.JD;
            return jdet + (timezoneHours / 24.0);
        }

        /// <summary>
        /// Create a new time span for a specified stationary period around a chart point.
        /// </summary>
        /// <returns>New TimeSpan</returns>
        public static TimeSpan createTimeSpanForPointStation(TChartPointDefinition pointDef, ETEventDetails ev, ReturnCycleType whichReturn)
        {
            TimeSpan newTimeSpan = new TimeSpan();
            newTimeSpan.baseDateType = TimeSpanBaseDateType.TimeSpanBaseDate_UseSpecifiedDate; // specified date from report detail file.

            var evDate = ev.Clone(); // event details cloned
            evDate.DateTime.setFromJD(ev.DateTime.JD + (whichReturn == ReturnCycleType.ReturnCycle_Next ? 60.0 : -60.0) / (60.0 * 60.0 * 24.0)); // go back or forward 60 secs, depending
            newTimeSpan.specifiedEventDetails = evDate; // use the specified event cloned

            var startAmount = whichReturn switch
            {
                ReturnCycleType.ReturnCycle_Previous => -1.0,
                ReturnCycleType.ReturnCycle_Nearest => (-0.5),
                _ => 0.0,
            };
            // set the duration units to months
            newTimeSpan.durationUnits = TDurationUnits.DU_Months;

            newTimeSpan.duration = pointDef.pointType switch
            {
                TChartPointType.CP_Point or TChartPointType.CP_Star => pointDef.pointID1 switch
                {
                    5 => 4,
                    6 => 24,
                    7 => 30,
                    _ => 14,
                },
                _ => 14,
            };
            newTimeSpan.gotoStartOf = false;
            newTimeSpan.startOfUnit = TTimeAdjustUnits.TA_Days;
            newTimeSpan.thenAdjust = true;
            newTimeSpan.adjustAmount = (int)Math.Round(newTimeSpan.duration * startAmount);
            newTimeSpan.adjustUnits = TTimeAdjustUnits.TA_Months;
            return newTimeSpan;
        }

        public static TimeSpan createTimeSpanForPointReturn(
            ChartCalcs.CalculatedChart calculatedChart,
            TChartPoint chartPoint,
            ETEventDetails ev,
            ReturnCycleType whichReturn)
        {
            TimeSpan newTimeSpan = new();

            double typicalSpeed = chartPoint.getTypicalSpeedDegPerDay();
            typicalSpeed = typicalSpeed == 0.0 ? 1.0 : typicalSpeed; // fall back in case the point doesn't have a typical speed value, and don't wnat a div0
            double numOrbSunMovesPerOrb = 0.25;
            if (typicalSpeed < 1.5) numOrbSunMovesPerOrb = 0.75;
            int numDays = (int)(360.0 / typicalSpeed * (1 + numOrbSunMovesPerOrb * 2));
            if (numDays % 2 != 0) numDays = numDays + 1; // always want even number of days, represents per days either side of a date

            // then work out whether user will set visible previous, nearest, or next
            int startDay = 0;
            if (whichReturn == ReturnCycleType.ReturnCycle_Previous) // get something visible at start of time period
            {
                startDay = -numDays;
            }
            else if (whichReturn == ReturnCycleType.ReturnCycle_Nearest) // set in mid of time period
            {
                startDay = (int)(-numDays / 2.0);
            }
            else // get something visible at end of time period
            {
                // we start exactly at the specified date
                startDay = 0;
            }
            newTimeSpan.duration = numDays;
            newTimeSpan.durationUnits = TDurationUnits.DU_Days;
            newTimeSpan.gotoStartOf = false;
            newTimeSpan.startOfUnit = TTimeAdjustUnits.TA_Days;
            newTimeSpan.thenAdjust = false;
            newTimeSpan.adjustAmount = 0;
            newTimeSpan.adjustUnits = TTimeAdjustUnits.TA_Days;
            newTimeSpan.baseDateType = TimeSpanBaseDateType.TimeSpanBaseDate_UseSpecifiedDate;
            ETEventDetails evDate = ev.Clone(); // dates of the event cloned
            evDate.DateTime.setFromJD(ev.DateTime.JD + startDay);

            if (calculatedChart.chart?.StoredChart.NatalDetails is ETEventDetails natDetails)
                evDate.TimeZone = new ETTimeZone(natDetails.TimeZone.ZoneMnemonic, natDetails.TimeZone.Zone);
            newTimeSpan.specifiedEventDetails = evDate; // set the new specified event cloned

            return newTimeSpan;
        }

        /// <summary>
        /// Used for chart angle cycle returns - this is more fool proof than based on moon rising time
        /// </summary>
        public static TimeSpan createTimeSpanForChartAngles(ChartCalcs.CalculatedChart calculatedChart, ETEventDetails ev, ReturnCycleType whichReturn)
        {
            TimeSpan newTimeSpan = new();

            // the numDays and startDay shown works for this function.
            int numDays = 4; // always want even number of days, represents per days either side of a date
            int startDay = -1;

            newTimeSpan.duration = numDays;
            newTimeSpan.durationUnits = TDurationUnits.DU_Days;
            newTimeSpan.gotoStartOf = false;
            newTimeSpan.startOfUnit = TTimeAdjustUnits.TA_Days;
            newTimeSpan.thenAdjust = true;
            newTimeSpan.adjustAmount = startDay;
            newTimeSpan.adjustUnits = TTimeAdjustUnits.TA_Days;
            newTimeSpan.baseDateType = TimeSpanBaseDateType.TimeSpanBaseDate_UseSpecifiedDate;
            ETEventDetails evDate = ev.Clone(); // dates of the event cloned
            evDate.DateTime.setFromJD(ev.DateTime.JD + startDay);

            if (calculatedChart.chart?.StoredChart.NatalDetails is ETEventDetails natDetails)
                evDate.TimeZone = new ETTimeZone(natDetails.TimeZone.ZoneMnemonic, natDetails.TimeZone.Zone);
            newTimeSpan.specifiedEventDetails = evDate; // set the new specified event cloned

            return newTimeSpan;
        }
        static ETDateTime ETDateTimeMachineLocal(DateTime utc)
        {
            var machine = TimeZoneInfo.ConvertTimeFromUtc(utc.ToUniversalTime(), TimeZoneInfo.Local);

            return new ETDateTime(machine.Year,
                (byte)machine.Month,
                (byte)machine.Day,
                (byte)machine.Hour,
                (byte)machine.Minute,
                (byte)machine.Second);
        }
    }
}
