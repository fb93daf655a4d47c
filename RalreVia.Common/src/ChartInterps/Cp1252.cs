/*
 * Converts between strings and single-byte CP1252 text, one byte per UTF-16 char in each
 * direction. Bytes 0x80–0x9F use the HighCodePoints table, and every other byte value equals its
 * char value.
 */
using System;
using System.Linq;
using System.Text;

namespace RalreVia.Common.ChartInterps;

internal static class Cp1252 {
    // Code page CP1252 is mostly the same as Latin-1 except for 32 code points at 128...159 which are replaced here:
    private static readonly int[] HighCodePoints = [
        0x20AC, 0x0081, 0x201A, 0x0192, 0x201E, 0x2026, 0x2020, 0x2021,
        0x02C6, 0x2030, 0x0160, 0x2039, 0x0152, 0x008D, 0x017D, 0x008F,
        0x0090, 0x2018, 0x2019, 0x201C, 0x201D, 0x2022, 0x2013, 0x2014,
        0x02DC, 0x2122, 0x0161, 0x203A, 0x0153, 0x009D, 0x017E, 0x0178
    ];

    public static string GetString(byte[] data, int offset, int length) {
        char[] chars = new char[length];
        for (int i = 0; i < length; i++) {
            byte b = data[offset + i];
            // Bytes 0x80–0x9F index the table at b - 0x80, e.g. byte 0x85 reads entry 5; all other
            // bytes become the char with the same value.
            chars[i] = (char)((b >= 0x80 && b <= 0x9F) ? HighCodePoints[b - 0x80] : b);
        }
        return new string(chars);
    }

    public static byte[] GetBytes(string text) {
        var bytes = new byte[text.Length];
        for (int i = 0; i < text.Length; i++) {
            int c = text[i];
            if (c <= 127 || (c >= 160 && c <= 255)) { bytes[i] = (byte)c; continue; }
            int j = Array.IndexOf(HighCodePoints, c);
            // Chars in neither range nor the table become '?', so the output length always equals
            // text.Length.
            bytes[i] = j >= 0 ? (byte)(0x80 + j) : (byte)'?';
        }
        return bytes;
    }

    public static byte[] GetTrimmedBytesOmittingUnencodable(string text) {
        var sb = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++) {
            int c = text[i];
            bool encodable = c <= 127 || (c >= 160 && c <= 255) || Array.IndexOf(HighCodePoints, c) >= 0;
            if (encodable) sb.Append(text[i]);
        }
        // Unencodable chars are dropped before trimming, so GetBytes writes no '?' in their place.
        return GetBytes(sb.ToString().Trim());
    }
}
