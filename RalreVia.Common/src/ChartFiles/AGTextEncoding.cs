using System.Buffers.Binary;
using System.Text;

namespace RalreVia.Common.ChartFiles;

/// <summary>
/// Encode/decode helpers for free-text fields.
/// Byte index 0 of a field may store a marker:
///   1 = modern UTF-8 (payload follows the marker)
///   anything else = legacy Latin1 (no marker, the whole field is text)
/// </summary>
public static class AGTextEncoding
{
    /// <summary>
    /// When false, text whose original encoding is TEncoding_Legacy is always
    /// written as Latin1 bytes, never converted to UTF-8.
    /// </summary>
    public static bool gUTF8EncodingEnabled { get; set; }

    /// <summary>
    /// Inspect the first byte (if any) of a field's data to determine which
    /// encoding to use when reading. Empty data defaults to Legacy.
    /// </summary>
    public static TEncoding encodingOfTextData(byte[] data)
    {
        TEncoding result = TEncoding.TEncoding_Legacy;
        // Empty data has no marker byte, so it reads as Legacy. data must not be null.
        int firstByte = data.Length == 0 ? 0 : data[0];
        // Only the exact byte 1 selects UTF-8. A Legacy field must never begin with byte 1, or it
        // reads back as UTF-8.
        if (firstByte == 1)
        {
            result = TEncoding.TEncoding_UTF8;
        }
        else
        {
            // anything other than the UTF-8 marker falls through to Legacy
            result = TEncoding.TEncoding_Legacy;
        }
        return result;
    }

    /// <summary>
    /// Decode a free-text field's bytes into a string, using the marker byte
    /// to choose encoding. Optionally trims whitespace.
    /// </summary>
    public static string textFromData(byte[] data, out TEncoding actualEncoding)
    {
        return textFromData(data, out actualEncoding, trimWhitespace: false);
    }

    public static string textFromData(byte[] data, out TEncoding actualEncoding, bool trimWhitespace)
    {
        string result = "";
        switch (encodingOfTextData(data))
        {
            case TEncoding.TEncoding_UTF8:
                if (data.Length > 1)
                {
                    // Strict UTF-8; invalid data falls back to empty rather than
                    // replacement characters.
                    try
                    {
                        // Offset 1 skips the marker. A failed strict decode still reports UTF-8 in
                        // actualEncoding.
                        result = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                            .GetString(data, 1, data.Length - 1);
                    }
                    catch (DecoderFallbackException)
                    {
                        result = "";
                    }
                    actualEncoding = TEncoding.TEncoding_UTF8;
                }
                else
                {
                    // Only the marker byte, no payload.
                    actualEncoding = TEncoding.TEncoding_UTF8;
                }
                break;

            case TEncoding.TEncoding_Legacy:
                if (data.Length > 0)
                {
                    // Latin1 maps every byte value to a character, so this decode cannot fail.
                    result = Encoding.Latin1.GetString(data);
                }
                actualEncoding = TEncoding.TEncoding_Legacy;
                break;

            // encodingOfTextData returns only the two values above. This branch keeps
            // actualEncoding assigned on every path.
            default:
                actualEncoding = TEncoding.TEncoding_Legacy;
                break;
        }

        // Trimming happens after decoding, so spaces added by padBlankToLength are removed here.
        if (trimWhitespace) result = result.Trim();

        return result;
    }

    /// <summary>
    /// Encode a string for storage.
    /// `originalEncoding` is the encoding the source data had when read.
    /// TEncoding_UTF8 always writes UTF-8 with a marker. TEncoding_Legacy writes
    /// Latin1 when gUTF8EncodingEnabled is false or the text fits in Latin1,
    /// otherwise UTF-8 with a marker.
    /// </summary>
    public static byte[] dataFromText(string? text, TEncoding originalEncoding, out TEncoding actualEncoding)
    {
        return dataFromText(text, originalEncoding, out actualEncoding, padBlankToLength: 0);
    }

    public static byte[] dataFromText(string? text, TEncoding originalEncoding, out TEncoding actualEncoding, int padBlankToLength)
    {
        var data = new List<byte>();
        text ??= "";
        if (text.Length > 0)
        {
            if (originalEncoding == TEncoding.TEncoding_UTF8)
            {
                data.Add(1);
                data.AddRange(Encoding.UTF8.GetBytes(text));
                actualEncoding = TEncoding.TEncoding_UTF8;
            }
            else if (originalEncoding == TEncoding.TEncoding_Legacy)
            {
                // With UTF-8 disabled, text outside Latin1 also takes this branch. There .NET's
                // Latin1 encoder writes '?' for each character above U+00FF.
                if (!gUTF8EncodingEnabled)
                {
                    // UTF-8 disabled - write legacy bytes only (no marker).
                    data.AddRange(Encoding.Latin1.GetBytes(text));
                    actualEncoding = TEncoding.TEncoding_Legacy;
                }
                else if (CanEncodeLatin1(text))
                {
                    data.AddRange(Encoding.Latin1.GetBytes(text));
                    actualEncoding = TEncoding.TEncoding_Legacy;
                }
                else
                {
                    // Legacy would mojibake — force UTF-8 with marker
                    data.Add(1);
                    data.AddRange(Encoding.UTF8.GetBytes(text));
                    actualEncoding = TEncoding.TEncoding_UTF8;
                }
            }
            else
            {
                actualEncoding = TEncoding.TEncoding_Legacy;
            }
        }
        else
        {
            // No bytes are written here, so a later read reports Legacy whatever encoding is
            // passed through.
            actualEncoding = originalEncoding;
        }

        if (padBlankToLength > 0)
        {
            // The result is always exactly padBlankToLength bytes. Longer data is cut and then
            // space-filled if the cut moved back. Shorter data is only space-filled.
            if (padBlankToLength < data.Count)
            {
                int cut = padBlankToLength;
                // data[cut] is the first byte to be dropped. While it is a continuation byte
                // (10xxxxxx), the cut moves left so the whole sequence goes. cut stays above 0,
                // which keeps the marker. Example: 01 C3 A9 with length 2 gives cut 1, so the
                // result is 01 20.
                if (actualEncoding == TEncoding.TEncoding_UTF8)
                {
                    // Do not split a multi-byte UTF-8 sequence.
                    while (cut > 1 && (data[cut] & 0xC0) == 0x80) cut--;
                }
                data.RemoveRange(cut, data.Count - cut);
                while (data.Count < padBlankToLength) data.Add((byte)' ');
            }
            else
            {
                while (data.Count < padBlankToLength) data.Add((byte)' ');
            }
        }

        return data.ToArray();
    }

    /// <summary>
    /// True if every code point in `text` is in U+0000..U+00FF, i.e. .NET's
    /// Latin1 encoder would produce a faithful round-trip.
    /// </summary>
    private static bool CanEncodeLatin1(string text)
    {
        // This checks UTF-16 code units, so any surrogate pair fails because its units are above
        // 0xFF.
        foreach (var ch in text)
        {
            if (ch > 0xFF) return false;
        }
        return true;
    }
}
