/*
 * Wraps the DSA verifier with the embedded public key and finds the era a licence was signed for.
 * Each check verifies the code against "<product code>,<name>", where the product code is either
 * the legacy code or the era prefix followed by a number.
 */
using System;

namespace RalreVia.Licensing;

/// <summary>
/// Licence verification against the embedded DSA public key.
/// </summary>
public sealed class LicenseManager
{
    public const string LegacyProductCode = "RALREVIA";
    public const string EraCodePrefix = "RALREVIA_ERA";
    public const int FirstEra = 1;
    /// <summary>
    /// Limits the search in VerifyLicense, so codes signed for a later era can pass only through
    /// VerifyLicenseForEra.
    /// </summary>
    public const int MaxQueriedEra = 20;

    public const string WebStoreUrl = "https://sites.fastspring.com/ralrevia/product/ralrevia";
    public const string UrlScheme = "com.telvotia.RalreVia.lic";

    private const string EmbeddedPublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MIHxMIGoBgcqhkjOOAQBMIGcAkEAmr9X1f3avd4WzYiVAy12xTi+SP808tjzDAV0
        H6pfU4BjiJnK5HrEnhl6ZY9pebMbxqQcZ+8wkktm4mtsWeusywIVAOFxYD4vTWdy
        EECrRqM3nY1F1Tu/AkBTHlQIzZF2DAH66YGBuPp00hdV2yjZxtuJyKgqRd7idTvm
        oT3+EEbbqwtJ3eIJBv9ZiGxILQxNnnE7C0V1MORDA0QAAkEAkshoHlmBaNRZ8XL5
        K9iLlj+23uTqoPf04u+Q4RG5mhxi83beMbx6lKwdXYkwuzt9pKECGb+aY/U7WyzI
        E9xv0w==
        -----END PUBLIC KEY-----

        """;

    private readonly CFobLicVerifier _verifier;

    public LicenseManager()
    {
        _verifier = new CFobLicVerifier();
        // The embedded key is parsed here, so a malformed key makes construction throw.
        _verifier.SetPublicKey(EmbeddedPublicKeyPem);
    }

    /// <summary>Era below 1: the legacy product code. Era N: "RALREVIA_ERA" + N.</summary>
    public static string CodeForEra(int era) =>
        era >= FirstEra ? EraCodePrefix + era : LegacyProductCode;

    /// <summary>The exact string signed inside a licence code.</summary>
    public static string BuildSignedString(string codePrefix, string name) =>
        codePrefix + "," + name;

    /// <summary>Verifies a name against any known era; the legacy product code is tried first.</summary>
    public LicenseResult VerifyLicense(string? name, string? regCode)
    {
        // Both inputs are trimmed, and a null or whitespace-only input returns Invalid without any
        // signature check.
        var nm = (name ?? "").Trim();
        var code = (regCode ?? "").Trim();
        if (nm.Length == 0 || code.Length == 0) return LicenseResult.Invalid;

        if (_verifier.VerifyRegCode(code, BuildSignedString(LegacyProductCode, nm)))
            return new LicenseResult(true, nm, 0, true);

        // Makes up to 21 signature checks and the first match wins. A code for era 3 fails the
        // legacy check, era 1 and era 2, then returns era 3 with the final flag false.
        for (var era = FirstEra; era <= MaxQueriedEra; era++)
        {
            if (_verifier.VerifyRegCode(code, BuildSignedString(CodeForEra(era), nm)))
                return new LicenseResult(true, nm, era, false);
        }
        return LicenseResult.Invalid;
    }

    /// <summary>Verifies the code against one specific era's product code only.</summary>
    public LicenseResult VerifyLicenseForEra(string? name, string? regCode, int era)
    {
        var nm = (name ?? "").Trim();
        var code = (regCode ?? "").Trim();
        if (nm.Length == 0 || code.Length == 0) return LicenseResult.Invalid;

        // An era below 1 tests the legacy code and is reported as era 0 with the final flag true,
        // so -2 gives era 0, true.
        if (_verifier.VerifyRegCode(code, BuildSignedString(CodeForEra(era), nm)))
            return new LicenseResult(true, nm, Math.Max(era, 0), era < FirstEra);

        return LicenseResult.Invalid;
    }
}
