/*
 * Builds a signed, coarse duration label from a day count, showing only the largest unit that is
 * at least one.
 */
namespace RalreVia.Common
{
    public static class Utils
    {
        /// <summary>
        /// Returns a prettily formatted duration of time.
        /// </summary>
        public static string durationString(double durationDays)
        {
            bool kPositiveSign = durationDays >= 0;

            durationDays = Math.Abs(durationDays);

            int iDays = (int)Math.Truncate(durationDays);
            double remainingDays = AngleMath.modulus(durationDays, 1.0);
            // Each unit is truncated, not rounded; 0.75 days gives 18 hours, so "+18 hrs".
            int iHours = (int)Math.Truncate(remainingDays * 24.0);
            // The fractional part of the total hours gives minutes within the hour; 0.01 days is
            // 0.24 h, so 14 minutes and "+14 mins".
            double remainingHours = AngleMath.modulus(durationDays * 24.0, 1.0);
            int iMins = (int)Math.Truncate(remainingHours * 60.0);

            string timingStr;
            if (iDays >= 1)
                timingStr = $"{iDays} days";
            else if (iHours >= 1)
                timingStr = $"{iHours} hrs";
            else
                timingStr = $"{iMins} mins";

            // Zero counts as positive and prints "+0 mins"; 1.5 days prints "+1 days".
            return (kPositiveSign ? "+" : "-") + timingStr;
        }
    }
}
