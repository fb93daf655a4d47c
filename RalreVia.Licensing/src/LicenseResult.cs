namespace RalreVia.Licensing;

/// <summary>The outcome of checking a name and licence code.</summary>
/// <param name="IsValid">The code is a valid signature of the name.</param>
/// <param name="Name">The trimmed name the code was checked for.</param>
/// <param name="IssuedEra">The era inscribed in the licence; 0 for a legacy licence.</param>
/// <param name="IsLegacyProductCode">The code signs the legacy product code (no era).</param>
public sealed record LicenseResult(bool IsValid, string Name, int IssuedEra, bool IsLegacyProductCode)
{
    public static LicenseResult Invalid { get; } = new(false, "", 0, false);
}

/// <summary>A name and licence code read from pasted text or a licence link; either may be missing.</summary>
public sealed record ParsedLicense(string? Name, string? Code, bool FromLink)
{
    public static ParsedLicense Empty { get; } = new(null, null, false);
}
