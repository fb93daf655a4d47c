// All angles are in degrees, unless otherwise noted.

namespace RalreVia.Common
{
    public static class AngleMath
    {
        public const double dRA_dT = 360.98564736599997;

        /// <summary>
        /// Floor-based remainder that takes the sign of y, unlike C#'s %; modulus(-30, 360) = -30 -
        /// 360·floor(-0.083) = 330.
        /// </summary>
        public static double modulus(double x, double y)
        {
            return x - y * Math.Floor((x / y));
        }

        public static double mod360(double x)
        {
            return modulus(x, 360.0);
        }

        /// <summary>
        /// Maps x into [-180, 180); for example 190 becomes modulus(370, 360) - 180 = -170.
        /// </summary>
        public static double range180(double x)
        {
            return modulus(x + 180.0, 360.0) - 180.0;
        }

        /// <summary>
        /// Midpoint of the shorter arc between A and B; for A=350 and B=10, the plain average gives
        /// 180, which is 170° from A, so it flips to 0.
        /// </summary>
        public static double ShortArcMP(double A, double B)
        {
            double Mid = modulus((A + B) * 0.5, 360.0);
            if (modulus(Math.Abs(A - Mid), 360.0) > 90.0)
                Mid = modulus(Mid + 180.0, 360.0);
            return Mid;
        }

        public static bool InsideShortArc(double TestPos, double Pos1, double Pos2)
        {
            // ArcW is the forward span from Pos1 to Pos2; a span of 180 or more means the short
            // arc runs from Pos2 forward to Pos1 instead. Endpoints are excluded: Pos1=10,
            // Pos2=350, TestPos=0 gives Test 350 > 340, so true.
            double ArcW = mod360(Pos2 - Pos1);
            double Test = mod360(TestPos - Pos1);
            return ArcW < 180.0 ? Test < ArcW : Test > ArcW;
        }

        /// <summary>
        /// X1 must differ from X2, since their difference is the divisor.
        /// </summary>
        public static double LinearInterpY(double X1, double Y1, double X2, double Y2, double X)
        {
            return Y1 + (Y2 - Y1) * (X - X1) / (X2 - X1);
        }

        public static int modIncrement(int amount, int mod, int increment)
        {
            // Wraps negative sums upward before taking %; with mod 12, modIncrement(0, 12, -1)
            // gives 11.
            int result = amount + increment;
            while (result < 0)
                result += mod;
            return result % mod;
        }

        public static int DegreeOfAngle(double longitude)
        {
            // Floors rather than truncates, so negative input rounds down; angleAsText passes only
            // non-negative angles.
            return (int)Math.Floor(longitude);
        }

        /// <summary>Sign of the longitude. Range 1…12.</summary>
        public static int InSign(double longitude)
        {
            // For example, 45° gives floor(1.5) + 1 = 2, and 360° wraps to 1.
            return ((int)Math.Floor(mod360(longitude) / 30.0)) + 1;
        }

        public static int DegreeOfSign(double longitude)
        {
            return (int)Math.Floor(modulus(longitude, 30.0));
        }

        public static int MinuteOfDegree(double longitude)
        {
            return (int)Math.Truncate(modulus(longitude, 1.0) * 60.0);
        }

        public static int SecondOfDegree(double longitude)
        {
            // The remainder inside the current arc-minute (1/60°), times 3600, gives whole
            // seconds; 12.5125° leaves 0.0125°, which is 45".
            double remainingSeconds = modulus(longitude, 1.0 / 60.0);
            return (int)Math.Truncate(remainingSeconds * 3600.0);
        }

        // Trig functions that take degrees instead of radians.

        public static double SinDeg(double degs)
        {
            return Math.Sin(degs * Math.PI / 180.0);
        }

        public static double CosDeg(double degs)
        {
            return Math.Cos(degs * Math.PI / 180.0);
        }

        public static double TanDeg(double degs)
        {
            return Math.Tan(degs * Math.PI / 180.0);
        }

        public static double AcosDeg(double x)
        {
            // Input outside [-1, 1] yields NaN, which is why AngularSep clamps first.
            return Math.Acos(x) * 180.0 / Math.PI;
        }

        public static double AzimuthFromTo(double long1, double lat1, double long2, double lat2)
        {
            double dx = long2 - long1;
            double y = CosDeg(dx) * SinDeg(lat1) - TanDeg(lat2) * CosDeg(lat1);

            // mod360 keeps the result in [0, 360).
            return mod360(180.0 - Math.Atan2(SinDeg(dx), y) * 180.0 / Math.PI);
        }

        // Compute angular separation in degrees between two points
        public static double AngularSep(double long1, double lat1, double long2, double lat2)
        {
            // Spherical law of cosines; the clamp stops rounding drift past ±1 from turning acos
            // into NaN.
            double degs =
                AcosDeg(Math.Clamp(SinDeg(lat1) * SinDeg(lat2) +
                        CosDeg(lat1) * CosDeg(lat2) * CosDeg(long1 - long2), -1.0, 1.0));

            // Near zero, acos of a value close to 1 loses precision, so a flat approximation is
            // used with longitude scaled by the cosine of the mean latitude. range180 treats
            // 359.99 and 0.01 as 0.02 apart.
            if (degs < 0.1)
            {
                double coslat = CosDeg(0.5 * (lat1 + lat2));
                degs = Math.Sqrt(Math.Pow(lat2 - lat1, 2.0) +
                                 Math.Pow(range180(long2 - long1) * coslat, 2.0));
            }

            return degs;
        }
    }
}
