using RalreVia.Common.Planets;
using System.Globalization;
using System.Text;

namespace RalreVia.Common
{
    public static class AngleFormatter
    {
        /// <summary>
        /// Formats angle in format "21°49'54"".
        /// </summary>
        public static string angleAsString(double angle)
        {
            // constants
            string[] sign = { "", "-" };

            int signCount = 0;

            var fAngle = (float)angle;

            if (fAngle < 0f)
            {
                signCount = 1;
                fAngle = -fAngle;
            }

            // Round to nearest 1/2 second of arc
            fAngle = (float)(fAngle + 1.0 / 7200.0);

            long nDegsCount = (long)Math.Truncate((double)fAngle);
            fAngle -= nDegsCount;
            fAngle = (float)(fAngle * 60.0);
            long nMinsCount = (long)Math.Truncate((double)fAngle);
            fAngle -= nMinsCount;
            fAngle = (float)(fAngle * 60.0);
            long nSecsCount = (long)Math.Truncate((double)fAngle);

            string secsStr = (nSecsCount == 0) ? "" : $"{nSecsCount:D2}\"";

            // format: 50°54'23"
            return $"{sign[signCount]}{nDegsCount}°{nMinsCount:D2}'{secsStr}";
        }

        /// <summary>
        /// Formats angle in format "21°49'".
        /// </summary>
        public static string angleAsStringMins(double angle)
        {
            // constants
            string[] sign = { "", "-" };

            int signCount = 0;

            var fAngle = (float)angle;

            if (fAngle < 0f)
            {
                signCount = 1;
                fAngle = -fAngle;
            }

            // Round to nearest 1/2 second of arc
            fAngle = (float)(fAngle + 1.0 / 7200.0);

            long nDegsCount = (long)Math.Truncate((double)fAngle);
            fAngle -= nDegsCount;
            fAngle = (float)(fAngle * 60.0);
            long nMinsCount = (long)Math.Truncate((double)fAngle);

            // format: 50°54'
            return $"{sign[signCount]}{nDegsCount}°{nMinsCount:D2}'";
        }

        /// <summary>
        /// Formats angle in format "+9°10'23"" (or negative).
        /// </summary>
        public static string angleTravelAsString(double angle)
        {
            // constants
            string[] sign = { "+", "-" };

            int signCount = 0;

            var fAngle = (float)angle;

            if (fAngle < 0f)
            {
                signCount = 1;
                fAngle = -fAngle;
            }

            // Round to nearest 1/2 second of arc
            fAngle = (float)(fAngle + 1.0 / 7200.0);

            long nDegsCount = (long)Math.Truncate((double)fAngle);
            fAngle -= nDegsCount;
            fAngle = (float)(fAngle * 60.0);
            long nMinsCount = (long)Math.Truncate((double)fAngle);
            fAngle -= nMinsCount;
            fAngle = (float)(fAngle * 60.0);
            long nSecsCount = (long)Math.Truncate((double)fAngle);

            // format: +50°54'23"
            return $"{sign[signCount]}{nDegsCount}°{nMinsCount:D2}'{nSecsCount:D2}\"";
        }

        public static string angleAsText(double angle, AngleType angleType,
            bool useSignGlyph, bool minutesOnly, bool forceSeconds)
        {
            string result = "?";
            bool bSouthernLatitude = false;
            bool bNegativeAltitude = false;

            if (angle < 0)
            {
                angle = -angle;
                bSouthernLatitude = true; // if latitude
                bNegativeAltitude = true; // if altitude
            }

            // Round to nearest 1/2 second of arc
            angle = angle + 1.0 / 7200.0;

            int iDegs = AngleMath.DegreeOfAngle(angle);
            int iMins = AngleMath.MinuteOfDegree(angle);
            int iSecs = AngleMath.SecondOfDegree(angle);

            string degSymbol = "°";

            switch (angleType)
            {
                case AngleType.Angle_Longitude: // planet/house longitude; display including zodiac sign designation.
                    {
                        int innerSign = AngleMath.InSign(angle); // 1...12.
                        string signStr = useSignGlyph ?
                            GlyphHelper.StringFromGlyphAsChar(PointTables.SignGlyph[innerSign]) :
                            PointTables.SignAbbr[innerSign];
                        if (useSignGlyph)
                            degSymbol = GlyphHelper.StringFromGlyphAsChar(165);
                        iDegs = AngleMath.DegreeOfSign(angle);
                        string degStr = $"{iDegs:D2}{degSymbol}";
                        string minStr = $"{iMins:D2}'";
                        string secStr = "";
                        if (!minutesOnly)
                        {
                            if (forceSeconds || iSecs != 0)
                                secStr = $"{iSecs:D2}''";
                        }
                        result = degStr + signStr + minStr + secStr;
                    }
                    break;
                case AngleType.Angle_LongitudeDegsOnly: // planet/house longitude; display as degrees only.
                    {
                        int innerSign = AngleMath.InSign(angle); // 1...12.
                        string signStr = useSignGlyph ?
                            GlyphHelper.StringFromGlyphAsChar(PointTables.SignGlyph[innerSign]) :
                            PointTables.SignAbbr[innerSign];
                        iDegs = AngleMath.DegreeOfSign(angle);
                        result = $"{iDegs:D2}{signStr}";
                    }
                    break;
                case AngleType.Angle_General:
                    {
                        iDegs = (int)angle;
                        string degStr = $"{iDegs:D2}{degSymbol}";
                        string minStr = $"{iMins:D2}'";
                        string secStr = "";
                        if (!minutesOnly)
                        {
                            if (forceSeconds || iSecs != 0)
                                secStr = $"{iSecs:D2}''";
                        }
                        result = degStr + minStr + secStr;
                    }
                    break;
                case AngleType.Angle_Altitude: // distance above the horizon
                case AngleType.Angle_Latitude: // geographical latitude
                    {
                        string degStr = $"{iDegs:D2}{degSymbol}";
                        string minStr = $"{iMins:D2}'";
                        string secStr = "";
                        if (!minutesOnly)
                        {
                            if (forceSeconds || iSecs != 0)
                                secStr = $"{iSecs:D2}''";
                        }
                        result = (bNegativeAltitude ? "-" : "+") + degStr + minStr + secStr;
                    }
                    break;
                case AngleType.Angle_RightAscension:
                case AngleType.Angle_Azimith:
                    {
                        string degStr = $"{iDegs:D3}{degSymbol}";
                        string minStr = $"{iMins:D2}'";
                        string secStr = "";
                        if (!minutesOnly)
                        {
                            if (forceSeconds || iSecs != 0)
                                secStr = $"{iSecs:D2}''";
                        }
                        result = degStr + minStr + secStr;
                    }
                    break;
                case AngleType.Angle_Declination:
                    {
                        string degStr = $"{iDegs:D2}{degSymbol}";
                        string minStr = $"{iMins:D2}'";
                        string secStr = "";
                        if (!minutesOnly)
                        {
                            if (forceSeconds || iSecs != 0)
                                secStr = $"{iSecs:D2}''";
                        }
                        var declinationSign = bSouthernLatitude ? "S" : "N";
                        result = degStr + declinationSign + minStr + secStr;
                    }
                    break;
            }
            return result;
        }

        public static double angleFromText(string text)
        {
            string[] signGlyphs = { "AR", "TA", "GE", "CN", "LE", "VI", "LI", "SC", "SG", "CP", "AQ", "PI" };
            string[] signNames = { "ARIES", "TAURUS", "GEMINI", "CANCER", "LEO", "VIRGO", "LIBRA", "SCORPIO", "SAGITTARIUS", "CAPRICORN", "AQUARIUS", "PISCES" };
            string[] signDegrees = { "N", "S" };

            var strTest = text.Trim().ToUpperInvariant();

            // Separate numbers from letters
            var strSpace = new StringBuilder(strTest);
            bool wasNumber = false;
            for (int i = 0; i < strSpace.Length; i++)
            {
                char ch = strSpace[i];
                bool isNumber = "+-0123456789.".IndexOf(ch) >= 0;
                if (ch == ' ') wasNumber = false;
                if (isNumber != wasNumber)
                {
                    strSpace.Insert(i, ' ');
                    i++;
                }
                wasNumber = isNumber;
            }
            strTest = strSpace.ToString();

            // Extract the zodiac sign (0 for none)
            int sectionCount = 0, len;
            for (int i = 0; i < signNames.Length; i++)
            {
                len = signNames[i].Length;
                int pos = strTest.IndexOf(signNames[i], StringComparison.Ordinal);
                if (pos >= 0)
                {
                    sectionCount = i;
                    strTest = strTest.Remove(pos, len);
                    break;
                }
            }
            for (int i = 0; i < signGlyphs.Length; i++)
            {
                len = signGlyphs[i].Length;
                int pos = strTest.IndexOf(signGlyphs[i], StringComparison.Ordinal);
                if (pos >= 0)
                {
                    sectionCount = i;
                    strTest = strTest.Remove(pos, len);
                    break;
                }
            }

            // Extract sign
            int sign = 0, pos2;
            for (int i = 0; i < signDegrees.Length; i++)
            {
                len = signDegrees[i].Length;
                pos2 = strTest.IndexOf(signDegrees[i], StringComparison.Ordinal);
                if (pos2 >= 0)
                {
                    if (i == 1)
                        sign = 1;
                    strTest = strTest.Remove(pos2, len);
                }
            }

            // Replace non-numeral characters with spaces
            var strRes = new StringBuilder(strTest.Length);
            foreach (char c in strTest)
                strRes.Append("°:/\\,;@\'”’\"".IndexOf(c) >= 0 ? ' ' : c);
            strTest = strRes.ToString();

            // Get data from string
            int i2 = 0;
            var aData = new int[4];
            var aDataEnd = new int[4];
            char lastC = ' ';

            for (int i = 0; i < strTest.Length; i++)
            {
                char c = strTest[i];
                if (lastC == ' ' && c != ' ')
                {
                    i2++;
                    if (i2 > 3)
                        break; // Only interested in d:m:s
                    aData[i2] = i;
                }
                if (lastC != ' ' || i == strTest.Length - 1)
                {
                    if (c == ' ')
                        aDataEnd[i2] = i - 1;
                    else if (i == strTest.Length - 1)
                        aDataEnd[i2] = i;
                }
                lastC = c;
            }

            int deg = 0, min = 0, sec = 0;
            if (i2 > 0)
            {
                string strVal = strTest.Substring(aData[1], aDataEnd[1] - aData[1] + 1);
                if (i2 == 1)
                {
                    // degrees expressed as decimal
                    double dCoord = ParseDoubleOrZero(strVal) + sectionCount * 30.0;
                    if (sign == 1 && dCoord > 0)
                        dCoord = -dCoord;
                    return dCoord;
                }
                deg = ParseIntOrZero(strVal);
                if (strVal.StartsWith("-", StringComparison.Ordinal)) { deg = -deg; sign = 1; }
                deg += sectionCount * 30;
            }
            if (i2 > 1)
                min = ParseIntOrZero(strTest.Substring(aData[2], aDataEnd[2] - aData[2] + 1));
            if (i2 > 2)
                sec = ParseIntOrZero(strTest.Substring(aData[3], aDataEnd[3] - aData[3] + 1));

            double dAngle = deg + min / 60.0 + sec / 3600.0;
            if (sign == 1)
                dAngle = -dAngle;

            return dAngle;
        }

        /// <summary>
        /// Parses an integer with the invariant culture; returns 0 if it cannot be parsed.
        /// </summary>
        private static int ParseIntOrZero(string s)
        {
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : 0;
        }

        /// <summary>
        /// Parses a double with the invariant culture; returns 0.0 if it cannot be parsed.
        /// </summary>
        private static double ParseDoubleOrZero(string s)
        {
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : 0.0;
        }
    }

#if false // duplicate left out of the build; the copy kept is in Enums.cs
    public enum AngleType
    {
        Angle_General,
        Angle_Longitude,
        Angle_LongitudeDegsOnly,
        Angle_Azimith,
        Angle_Altitude,
        Angle_Latitude,
        Angle_RightAscension,
        Angle_Declination
    }
#endif

}
