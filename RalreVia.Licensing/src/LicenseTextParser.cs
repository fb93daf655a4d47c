/*
 * Extracts a licence name and code from pasted text. A single line is treated as a link, a code or
 * a name. Several lines are read by their "License Name:" and "License:" labels, or else as name
 * then code. Links go through ParseUrl, whose name segment may be Base64 or percent-encoded, and
 * only ParseUrl sets the last ParsedLicense argument to true.
 */
using System;
using System.Linq;
using System.Text;

namespace RalreVia.Licensing;

/// <summary>
/// Reads a licence name and code from pasted licence text or a licence link.
/// </summary>
public static class LicenseTextParser
{
    private const string SchemePrefix = "com.telvotia.RalreVia.lic://";
    private const string HttpsPrefix = "https://";
    private const string LabelName = "License Name:";
    private const string LabelCode = "License:";

    public static ParsedLicense Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return ParsedLicense.Empty;

        // Splitting on both '\r' and '\n' and then dropping empty lines handles CRLF text without
        // producing blank entries.
        var lines = text.Trim()
            .Split(new[] { '\r', '\n' })
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToArray();

        if (lines.Length == 0) return ParsedLicense.Empty;

        if (lines.Length == 1)
        {
            var only = StripHttpsPrefix(lines[0]);
            if (IsLink(only)) return ParseUrl(only);
            if (LooksLikeCode(only)) return new ParsedLicense(null, only, false);
            return new ParsedLicense(only, null, false);
        }

        string? name = null;
        string? code = null;
        var sawLabel = false;
        // A later labelled line overwrites an earlier one, unlabelled lines are ignored, and a
        // label that never appears leaves its field null.
        foreach (var line in lines)
        {
            if (StartsWithLabel(line, LabelName, out var value))
            {
                name = value;
                sawLabel = true;
            }
            else if (StartsWithLabel(line, LabelCode, out value))
            {
                code = value;
                sawLabel = true;
            }
        }
        if (sawLabel) return new ParsedLicense(name, code, false);

        // Reached only with two or more lines and no labels; any lines after the second are
        // ignored.
        return new ParsedLicense(lines[0], lines[1], false);
    }

    public static ParsedLicense ParseUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return ParsedLicense.Empty;

        var u = StripHttpsPrefix(url.Trim());
        // The scheme is compared case-insensitively, and the rest must split into exactly two
        // parts on '/', name then code, or the result is Empty.
        var parts = u.Split(new[] { "://" }, 2, StringSplitOptions.None);
        if (parts.Length != 2) return ParsedLicense.Empty;
        if (!parts[0].Equals("com.telvotia.RalreVia.lic", StringComparison.OrdinalIgnoreCase))
            return ParsedLicense.Empty;

        var segments = parts[1].Split('/');
        if (segments.Length != 2) return ParsedLicense.Empty;

        var name = DecodeNameSegment(segments[0]);
        var code = segments[1].Trim();
        return new ParsedLicense(name, code, true);
    }

    private static string DecodeNameSegment(string segment)
    {
        var s = segment.Trim();
        // Base64 is tried before percent-decoding, so a plain name that is valid Base64 and
        // decodes to valid UTF-8 without control characters is returned as the decoded text.
        if (TryDecodeBase64Utf8(s, out var b64)) return b64;
        return Uri.UnescapeDataString(s);
    }

    private static bool TryDecodeBase64Utf8(string s, out string decoded)
    {
        decoded = "";
        if (s.Length == 0) return false;
        try
        {
            var padded = s;
            var mod = padded.Length % 4;
            // Pads to a multiple of four: a 6-character segment gets two '='. A 5-character
            // segment gets three, which FromBase64String rejects, so the method returns false.
            if (mod != 0) padded = padded.PadRight(padded.Length + (4 - mod), '=');
            var bytes = Convert.FromBase64String(padded);
            if (bytes.Length == 0) return false;
            // This decoder throws on invalid UTF-8 byte sequences, and the catch turns that into
            // false.
            var strict = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
            var text = strict.GetString(bytes);
            if (text.Any(ch => char.IsControl(ch) && ch != '\t')) return false;
            decoded = text;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsLink(string line) =>
        line.StartsWith(SchemePrefix, StringComparison.OrdinalIgnoreCase);

    private static string StripHttpsPrefix(string s) =>
        s.StartsWith(HttpsPrefix, StringComparison.OrdinalIgnoreCase) ? s[HttpsPrefix.Length..] : s;

    private static bool StartsWithLabel(string line, string label, out string value)
    {
        if (line.StartsWith(label, StringComparison.OrdinalIgnoreCase))
        {
            value = line[label.Length..].Trim();
            return true;
        }
        value = "";
        return false;
    }

    private static bool LooksLikeCode(string token)
    {
        if (token.Contains(' ')) return false;
        var stripped = token.Replace("-", "");
        if (stripped.Length < 20) return false;
        // A code has no spaces, at least 20 characters once dashes are removed, and only A–Z and
        // 2–9. That is the Base32 alphabet plus the 8 and 9 the verifier maps back to O and I.
        return stripped.All(c => (char.IsAsciiLetterUpper(c)) || (c >= '2' && c <= '9'));
    }
}
