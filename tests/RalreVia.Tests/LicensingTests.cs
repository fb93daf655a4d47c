/*
 * Tests license codes in three ways. LicenseManager rejects codes not signed by its own key. A
 * verifier given a freshly generated DSA public key accepts only codes signed for the exact
 * message. LicenseTextParser extracts a name and code from pasted text or a link. SignCode
 * produces codes in the same text form as real ones, so the verifier's decoding is exercised along
 * with the signature check.
 */
using System.Security.Cryptography;
using System.Text;
using RalreVia.Licensing;

namespace RalreVia.Tests;

public class LicensingTests
{
    private const string Name = "Jane Doe";

    /// <summary>A code in the program's form (Base32 of the DER signature, I→9, O→8, in dashed groups), signed with the test's own key.</summary>
    private static string SignCode(DSA key, string message)
    {
        byte[] signature = key.SignData(Encoding.UTF8.GetBytes(message), HashAlgorithmName.SHA1, DSASignatureFormat.Rfc3279DerSequence);
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (byte b in signature)
        {
            // Each byte shifts eight more bits into the buffer, and a letter is emitted for every
            // full 5-bit group from the top. At most 12 bits are ever pending, so bits pushed out
            // of the top of the int never reach the output.
            buffer = (buffer << 8) | b;
            for (bits += 8; bits >= 5; bits -= 5)
                sb.Append(alphabet[(buffer >> (bits - 5)) & 31]);
        }
        // Leftover bits are padded with zeros on the right. For example, a 1-byte signature gives
        // one letter from its top 5 bits and a second from its last 3 bits followed by two zeros.
        if (bits > 0) sb.Append(alphabet[(buffer << (5 - bits)) & 31]);
        string code = sb.ToString().Replace('I', '9').Replace('O', '8');
        // The code is split into groups of five characters joined by dashes; the last group may be
        // shorter.
        return string.Join("-", code.Chunk(5).Select(c => new string(c)));
    }

    private static (DSA key, CFobLicVerifier verifier) OwnKeyVerifier()
    {
        var key = DSA.Create(1024);
        var verifier = new CFobLicVerifier();
        verifier.SetPublicKey(key.ExportSubjectPublicKeyInfoPem());
        return (key, verifier);
    }

    [Fact]
    public void LicenseManagerRefusesMadeUpCodes()
    {
        var manager = new LicenseManager();
        var (key, _) = OwnKeyVerifier();
        // A well-formed code signed by a key the manager doesn't hold must fail.
        string codeFromAnotherKey = SignCode(key, LicenseManager.BuildSignedString(LicenseManager.LegacyProductCode, Name));
        Assert.False(manager.VerifyLicense(Name, codeFromAnotherKey).IsValid);
        // A code-shaped string that is not a signature at all must fail too.
        Assert.False(manager.VerifyLicense(Name, "GAYDAMBQGAYDAMBQGAYDAMBQGAYDAMBQGAYDAMBQ").IsValid);
    }

    [Fact]
    public void VerifierAcceptsItsSignaturesForNameAndEraOnly()
    {
        var (key, verifier) = OwnKeyVerifier();
        string legacyMessage = LicenseManager.BuildSignedString(LicenseManager.CodeForEra(0), Name);
        string legacy = SignCode(key, legacyMessage);
        Assert.True(verifier.VerifyRegCode(legacy, legacyMessage));
        // Verification ignores letter case.
        Assert.True(verifier.VerifyRegCode(legacy.ToLowerInvariant(), legacyMessage));
        // The same code is refused for a different name.
        Assert.False(verifier.VerifyRegCode(legacy, LicenseManager.BuildSignedString(LicenseManager.LegacyProductCode, "John Doe")));

        string eraMessage = LicenseManager.BuildSignedString(LicenseManager.CodeForEra(3), Name);
        // The signed message is the era's product code and the name, joined by a comma.
        Assert.Equal("RALREVIA_ERA3,Jane Doe", eraMessage);
        string era = SignCode(key, eraMessage);
        Assert.True(verifier.VerifyRegCode(era, eraMessage));
        Assert.False(verifier.VerifyRegCode(era, legacyMessage));

        // Changing the first character after the first dash to a different letter breaks the
        // signature.
        int i = era.IndexOf('-') + 1;
        string changed = era[..i] + (era[i] == 'A' ? 'B' : 'A') + era[(i + 1)..];
        Assert.False(verifier.VerifyRegCode(changed, eraMessage));
    }

    [Fact]
    public void ParserTakesNameAndCodeFromTextAndLinks()
    {
        const string code = "GAWAEFAHJ2DFGKNB4FBCH5Q2GOBXT3GFVFAJSQOS3ATJ6TBTAAL2NGE6MKIR4EXH7BWK";
        var fromText = LicenseTextParser.Parse($"Thank you!\nLicense Name: {Name}\nLicense: {code}\n");
        Assert.Equal((Name, code, false), (fromText.Name, fromText.Code, fromText.FromLink));

        // Links carry the name as Base64 with the padding stripped.
        string encodedName = Convert.ToBase64String(Encoding.UTF8.GetBytes(Name)).TrimEnd('=');
        var fromLink = LicenseTextParser.Parse($"https://com.telvotia.RalreVia.lic://{encodedName}/{code}");
        Assert.Equal((Name, code, true), (fromLink.Name, fromLink.Code, fromLink.FromLink));

        // Blank text and a link with the wrong scheme both give ParsedLicense.Empty.
        Assert.Equal(ParsedLicense.Empty, LicenseTextParser.Parse("   "));
        Assert.Equal(ParsedLicense.Empty, LicenseTextParser.ParseUrl("mailto://someone/else"));
    }
}
