namespace RalreVia.Common
{
    /// <summary>
    /// <see cref="DateTime"/> arithmetic that never throws for out-of-range
    /// results, instead clamping to <see cref="DateTime.MinValue"/> /
    /// <see cref="DateTime.MaxValue"/>.
    /// </summary>
    public static class DateTimeSafe
    {
        public static DateTime AddSecondsClamped(DateTime d, double seconds) =>
            TryAdd(() => d.AddSeconds(seconds), d.Kind, below: seconds < 0);

        public static DateTime AddDaysClamped(DateTime d, double days) =>
            TryAdd(() => d.AddDays(days), d.Kind, below: days < 0);

        public static DateTime AddYearsClamped(DateTime d, int years) =>
            TryAdd(() => d.AddYears(years), d.Kind, below: years < 0);

        /// <summary>
        /// AddMonths also throws for counts beyond ±120000, so those clamp by sign too.
        /// </summary>
        public static DateTime AddMonthsClamped(DateTime d, int months) =>
            TryAdd(() => d.AddMonths(months), d.Kind, below: months < 0);

        /// <summary>
        /// Days in <paramref name="year"/>/<paramref name="month"/>, never throwing.
        /// Out-of-range inputs clamp to the nearest valid month rather than throwing.
        /// For in-range inputs this is exactly <see cref="DateTime.DaysInMonth"/>.
        /// </summary>
        public static int DaysInMonthClamped(int year, int month) =>
            DateTime.DaysInMonth(Math.Clamp(year, 1, 9999), Math.Clamp(month, 1, 12));

        /// <summary>
        /// Any ArgumentOutOfRangeException from add becomes a sentinel. below picks MinValue for
        /// negative offsets and MaxValue otherwise, so the sign of the offset decides the bound.
        /// </summary>
        private static DateTime TryAdd(Func<DateTime> add, DateTimeKind kind, bool below)
        {
            try
            {
                return add();
            }
            catch (ArgumentOutOfRangeException)
            {
                return Sentinel(kind, below);
            }
        }

        // An Unspecified kind falls back to Utc.
        private static DateTime Sentinel(DateTimeKind kind, bool below)
        {
            // The sentinel keeps the input's Kind, so a Local input yields a Local MinValue or
            // MaxValue.
            var k = kind == DateTimeKind.Unspecified ? DateTimeKind.Utc : kind;
            return DateTime.SpecifyKind(below ? DateTime.MinValue : DateTime.MaxValue, k);
        }
    }
}
