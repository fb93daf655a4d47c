/*
 * Checks registration codes as DSA signatures over the SHA-1 hash of a UTF-8 string. SetPublicKey
 * must run first: it strips the PEM armor, Base64-decodes the DER SubjectPublicKeyInfo and reads
 * p, q, g and y through the nested DerReader. VerifyRegCode then normalises the code,
 * Base32-decodes it into a DER SEQUENCE holding r and s, and checks the signature with BigInteger
 * arithmetic. Any parse or arithmetic failure during verification becomes false instead of an
 * exception.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace RalreVia.Licensing;

public sealed class CFobLicVerifier
{
    /// <summary>
    /// Stays null until SetPublicKey succeeds, and VerifyRegCode returns false while it is null.
    /// </summary>
    private DsaPublicKey? _publicKey;

    public void SetPublicKey(string pemPublicKey)
    {
        if (string.IsNullOrWhiteSpace(pemPublicKey))
        {
            throw new ArgumentException("Invalid key.", nameof(pemPublicKey));
        }

        // Invalid Base64 or malformed DER throws here before the field is assigned, so a failed
        // call keeps any earlier key.
        var derEncoding = Convert.FromBase64String(StripPemArmor(pemPublicKey));
        _publicKey = DsaPublicKey.FromSubjectPublicKeyInfo(derEncoding);
    }

    public bool VerifyRegCode(string regCode, string name)
    {
        if (_publicKey is null)
        {
            return false;
        }

        if (string.IsNullOrEmpty(regCode) || string.IsNullOrEmpty(name))
        {
            return false;
        }

        try
        {
            var signature = Base32.Decode(regCode.Replace("9", "I").Replace("8", "O").Replace("-", ""));
            var message = Encoding.UTF8.GetBytes(name);
            return VerifySha1DsaSignature(_publicKey, message, signature);
        }
        catch
        {
            // Catches Base32 format errors, DER structure errors and a missing modular inverse, so
            // callers only ever see true or false.
            return false;
        }
    }

    private static bool VerifySha1DsaSignature(DsaPublicKey publicKey, byte[] message, byte[] signature)
    {
        // DSA requires both r and s to lie in 1..q-1, and these checks reject anything outside
        // that range before any arithmetic runs.
        var (r, s) = ReadDsaSignature(signature);
        if (r <= BigInteger.Zero || r >= publicKey.Q)
        {
            return false;
        }

        if (s <= BigInteger.Zero || s >= publicKey.Q)
        {
            return false;
        }

        var messageHash = FromUnsignedBigEndian(SHA1.HashData(message));
        // Standard DSA verification: w = s⁻¹ mod q, u1 = H·w mod q, u2 = r·w mod q, and v = (g^u1
        // · y^u2 mod p) mod q. The signature is valid only when v equals r.
        var w = ModInverse(s, publicKey.Q);
        var u1 = PositiveMod(messageHash * w, publicKey.Q);
        var u2 = PositiveMod(r * w, publicKey.Q);

        var left = BigInteger.ModPow(publicKey.G, u1, publicKey.P);
        var right = BigInteger.ModPow(publicKey.Y, u2, publicKey.P);
        var candidate = PositiveMod(PositiveMod(left * right, publicKey.P), publicKey.Q);

        return candidate == r;
    }

    private static (BigInteger R, BigInteger S) ReadDsaSignature(byte[] signature)
    {
        var reader = new DerReader(signature);
        var sequence = reader.ReadSequence();
        var r = sequence.ReadInteger();
        var s = sequence.ReadInteger();
        // Both checks reject trailing bytes, whether inside the sequence after s or after the
        // sequence itself.
        sequence.RequireFinished();
        reader.RequireFinished();
        return (r, s);
    }

    private static BigInteger PositiveMod(BigInteger value, BigInteger modulus)
    {
        // C# % keeps the sign of the dividend, so -7 % 5 gives -2, and adding 5 yields 3.
        var result = value % modulus;
        return result.Sign < 0 ? result + modulus : result;
    }

    private static BigInteger ModInverse(BigInteger value, BigInteger modulus)
    {
        // Extended Euclid that tracks only the coefficient of value. For 3 mod 7: quotient 2 gives
        // t = 1, -2 and r = 3, 1; quotient 3 gives t = -2, 7 and r = 1, 0. The loop ends with r =
        // 1 and t = -2, which becomes 5, and 3·5 = 15 ≡ 1.
        value = PositiveMod(value, modulus);
        BigInteger t = BigInteger.Zero, newT = BigInteger.One;
        BigInteger r = modulus, newR = value;

        while (newR != BigInteger.Zero)
        {
            var quotient = r / newR;
            (t, newT) = (newT, t - quotient * newT);
            (r, newR) = (newR, r - quotient * newR);
        }

        // A final remainder other than 1 means value and modulus share a factor, so no inverse
        // exists.
        if (r != BigInteger.One)
        {
            throw new ArgumentException("Value has no modular inverse.", nameof(value));
        }

        return t.Sign < 0 ? t + modulus : t;
    }

    private static BigInteger FromUnsignedBigEndian(ReadOnlySpan<byte> bytes) =>
        new(bytes, isUnsigned: true, isBigEndian: true);

    private static string StripPemArmor(string pem)
    {
        // Removes blank lines and any line starting with "-----". Trimming also removes the '\r'
        // from CRLF input, leaving only the Base64 body joined into one string.
        var builder = new StringBuilder(pem.Length);
        foreach (var rawLine in pem.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith("-----", StringComparison.Ordinal))
            {
                continue;
            }

            builder.Append(line);
        }

        return builder.ToString();
    }

    private sealed record DsaPublicKey(BigInteger P, BigInteger Q, BigInteger G, BigInteger Y)
    {
        public static DsaPublicKey FromSubjectPublicKeyInfo(byte[] spki)
        {
            // Expects SEQUENCE { SEQUENCE { algorithm OID, SEQUENCE { p, q, g } }, BIT STRING
            // wrapping INTEGER y }. The OID is skipped without being read.
            var outer = new DerReader(spki);
            var sequence = outer.ReadSequence();

            var algorithmIdentifier = sequence.ReadSequence();
            algorithmIdentifier.SkipElement();

            var algorithmParameters = algorithmIdentifier.ReadSequence();
            var p = algorithmParameters.ReadInteger();
            var q = algorithmParameters.ReadInteger();
            var g = algorithmParameters.ReadInteger();
            algorithmParameters.RequireFinished();
            algorithmIdentifier.RequireFinished();

            var publicKeyBits = sequence.ReadBitString();
            var publicKeyInteger = new DerReader(publicKeyBits);
            var y = publicKeyInteger.ReadInteger();
            publicKeyInteger.RequireFinished();

            sequence.RequireFinished();
            outer.RequireFinished();

            return new DsaPublicKey(p, q, g, y);
        }
    }

    /// <summary>
    /// A forward-only cursor over a byte array: each Read method consumes one element of the
    /// expected tag and advances the offset past it. ReadSequence returns a new reader over a copy
    /// of the contents, so nested reads stay inside that sequence.
    /// </summary>
    private sealed class DerReader(byte[] data)
    {
        private int _offset;

        public DerReader ReadSequence()
        {
            ReadElement(0x30, out var value);
            return new DerReader(value.ToArray());
        }

        public BigInteger ReadInteger()
        {
            ReadElement(0x02, out var value);
            return FromUnsignedBigEndian(TrimDerInteger(value));
        }

        public byte[] ReadBitString()
        {
            ReadElement(0x03, out var value);
            // The first content byte counts the unused bits, and only bit strings with zero unused
            // bits are accepted.
            if (value.Length == 0 || value[0] != 0)
            {
                throw new FormatException("Unsupported DER bit string.");
            }

            return value[1..].ToArray();
        }

        public void SkipElement()
        {
            // Accepts any tag and checks only that the element fits in the remaining data.
            ReadTagAndLength(out var _, out var length);
            _offset += length;
            if (_offset > data.Length)
            {
                throw new FormatException("Invalid DER length.");
            }
        }

        public void RequireFinished()
        {
            if (_offset != data.Length)
            {
                throw new FormatException("Trailing DER data.");
            }
        }

        private void ReadElement(byte expectedTag, out ReadOnlySpan<byte> value)
        {
            if (ReadTagAndLength(out var valueStart, out var length) != expectedTag)
            {
                throw new FormatException("Unexpected DER tag.");
            }

            value = data.AsSpan(valueStart, length);
            _offset = valueStart + length;
        }

        private byte ReadTagAndLength(out int valueStart, out int length)
        {
            if (_offset >= data.Length)
            {
                throw new FormatException("Unexpected end of DER data.");
            }

            var tag = data[_offset++];
            if (_offset >= data.Length)
            {
                throw new FormatException("Missing DER length.");
            }

            var first = data[_offset++];
            // Short form keeps the length in this byte (0x41 means 65). Long form gives a count of
            // the bytes that follow, so 0x82 0x01 0x00 means 256.
            if ((first & 0x80) == 0)
            {
                length = first;
            }
            else
            {
                var lengthBytes = first & 0x7F;
                if (lengthBytes == 0 || lengthBytes > 4 || _offset + lengthBytes > data.Length)
                {
                    throw new FormatException("Invalid DER length.");
                }

                length = 0;
                for (var i = 0; i < lengthBytes; i++)
                {
                    length = (length << 8) | data[_offset++];
                }
            }

            valueStart = _offset;
            // A four-byte length with its top bit set shifts into a negative int, and this check
            // rejects it.
            if (length < 0 || valueStart + length > data.Length)
            {
                throw new FormatException("Invalid DER length.");
            }

            return tag;
        }

        private static ReadOnlySpan<byte> TrimDerInteger(ReadOnlySpan<byte> value)
        {
            if (value.Length == 0) throw new FormatException("Invalid DER integer.");
            // Strips the leading zero bytes DER adds for sign, so 00 80 reads as 128. At least one
            // byte is kept, so a single 00 stays zero, and values are always read as unsigned.
            while (value.Length > 1 && value[0] == 0x00)
            {
                value = value[1..];
            }
            return value;
        }
    }
}
