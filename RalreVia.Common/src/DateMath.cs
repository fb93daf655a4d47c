/*
 * Leap-year and month-length helpers. daysInMonth reads a 12-entry table at month-1, so month must
 * be 1 to 12, and it adds a day only to February of a leap year.
 */
namespace RalreVia.Common
{
    public static class DateMath
    {
        private static readonly int[] monthLength = new int[] { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };

        /// <summary>
        /// Every year divisible by 4 up to 1582 counts as leap; after that, 1900 fails at the %100
        /// check while 2000 passes at %400.
        /// </summary>
        public static bool isLeapYear(int year)
        {
            // Check if evenly divisible by 4.
            if (year % 4 != 0)
                return false;

            // Always leap before the Gregorian reform.
            if (year <= 1582)
                return true;

            // Is it a centurial year?
            if (year % 400 == 0)
                return true;

            if (year % 100 == 0)
                return false;

            return true;
        }

        public static int daysInMonth(int year, int month)
        {
            int leap = 0;
            if (isLeapYear(year) && month == 2)
                leap = 1;
            return monthLength[month - 1] + leap;
        }
    }
}
