namespace RalreVia.Common
{
    /// <summary>
    /// .NET equivalents of Foundation's NSString numeric conversions
    /// <c>-[NSString intValue]</c> and <c>-[NSString floatValue]</c>. They take no
    /// culture: "." is always the radix point and "+"/"-" the sign.
    ///
    /// Both use prefix parsing (leading whitespace, optional sign, longest numeric
    /// prefix) rather than strict <c>Parse</c>, so input without digits reads as 0.
    /// </summary>
    public static class NSStringUtils
    {
        /// <summary>
        /// Equivalent of <c>-[NSString intValue]</c>: leading whitespace, optional
        /// sign, then digits until the first non-digit; clamped to 32-bit range.
        /// "", nil-ish, or no digits → 0.
        /// </summary>
        public static int NSStringIntValue(string s)
        {
            if (s is null)
                return 0;

            int i = 0;
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;

            bool negative = false;
            if (i < s.Length && (s[i] == '+' || s[i] == '-'))
            {
                negative = s[i] == '-';
                i++;
            }

            // A long holds one step past int.MaxValue (at most int.MaxValue * 10 + 9), so the
            // check below sees the overflow before it wraps.
            long value = 0;
            bool any = false;
            while (i < s.Length && s[i] >= '0' && s[i] <= '9')
            {
                any = true;
                value = value * 10 + (s[i] - '0');
                // Clamp rather than overflow; intValue saturates at Int32 bounds.
                if (value > int.MaxValue)
                    return negative ? int.MinValue : int.MaxValue;
                // "-2147483648" reaches 2147483648 here and returns int.MinValue through the
                // clamp.
                i++;
            }

            // A lone "+" or "-" also ends here.
            if (!any)
                return 0;

            // value is at most int.MaxValue here, so negating and casting always fit.
            return (int)(negative ? -value : value);
        }

        /// <summary>
        /// Equivalent of <c>-[NSString floatValue]</c>: leading whitespace, optional
        /// sign, then the longest prefix of "<c>[0-9]+(\.[0-9]*)?</c>". The invariant
        /// radix point is ".". "", nil-ish, or no digits → 0.
        /// </summary>
        public static float NSStringFloatValue(string s)
        {
            TryNSStringFloatValue(s, out float value);
            return value;
        }

        /// <summary>
        /// Returns false when the string contains no valid <c>float</c> prefix.
        /// <c>value</c> holds the prefix-parsed result, matching
        /// <see cref="NSStringFloatValue"/>.
        /// </summary>
        public static bool TryNSStringFloatValue(string s, out float value)
        {
            // Every false return leaves value at 0, which NSStringFloatValue relies on.
            value = 0f;
            if (s is null)
                return false;

            int i = 0;
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;

            bool negative = false;
            if (i < s.Length && (s[i] == '+' || s[i] == '-'))
            {
                negative = s[i] == '-';
                i++;
            }

            // Accumulates in double and casts once. A result beyond float range becomes infinity.
            double result = 0;
            bool any = false;
            while (i < s.Length && s[i] >= '0' && s[i] <= '9')
            {
                any = true;
                result = result * 10 + (s[i] - '0');
                i++;
            }

            // Digits on either side of the dot are enough: ".5" gives 0.5 and "5." gives 5, but
            // "." alone fails. Exponents are not read, so "1e5" gives 1.
            if (i < s.Length && s[i] == '.')
            {
                i++;
                double factor = 0.1;
                while (i < s.Length && s[i] >= '0' && s[i] <= '9')
                {
                    any = true;
                    result += (s[i] - '0') * factor;
                    factor /= 10;
                    i++;
                }
            }

            if (!any)
                return false;

            value = (float)(negative ? -result : result);
            return true;
        }
    }
}
