/*
 * Decodes standard Base32 text into bytes at five bits per character. Lowercase letters are
 * accepted, whitespace is skipped, and decoding stops at the first '=' padding character.
 */
using System;

namespace RalreVia.Licensing;

public static class Base32
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static byte[] Decode(string input)
    {
        if (input == null)
        {
            throw new ArgumentNullException(nameof(input));
        }

        // The size comes from the full input length, which also counts skipped and padding
        // characters, so the array can be too long and is trimmed at the end.
        var bytes = new byte[input.Length * 5 / 8];
        int byteIndex = 0;
        int buffer = 0;
        int bitsLeft = 0;

        foreach (var rawChar in input)
        {
            if (rawChar == '=') break;
            if (char.IsWhiteSpace(rawChar)) continue;

            var c = char.ToUpperInvariant(rawChar);
            var value = Alphabet.IndexOf(c);
            if (value < 0)
            {
                throw new FormatException($"Illegal Base32 character '{rawChar}'.");
            }

            // Bits collect at the low end of the buffer. For "ME" (values 12 and 4) the buffer
            // becomes 388 with 10 bits, so one byte, 97, is emitted, and the 2 leftover bits never
            // form a byte.
            buffer = (buffer << 5) | value;
            bitsLeft += 5;
            if (bitsLeft >= 8)
            {
                bitsLeft -= 8;
                bytes[byteIndex++] = (byte)((buffer >> bitsLeft) & 0xFF);
            }
        }

        if (byteIndex == bytes.Length)
        {
            return bytes;
        }

        var result = new byte[byteIndex];
        Array.Copy(bytes, result, byteIndex);
        return result;
    }
}
