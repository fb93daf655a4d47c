namespace RalreVia.Licensing;

/// <summary>
/// Upgrade rules derived from a verified licence.
/// </summary>
public static class LicenseUpgrade
{
    /// <summary>No era inscribed — the oldest licences.</summary>
    public static bool IsLegacyLicense(LicenseResult r) => r.IsValid && r.IssuedEra == 0;

    /// <summary>Era number inscribed in the licence, or 0 if none or invalid.</summary>
    public static int IssuedEra(LicenseResult r) => r.IsValid ? r.IssuedEra : 0;

    /// <summary>
    /// No licence is currently eligible for an upgrade.
    /// </summary>
    public static bool IsEligibleForUpgrade(LicenseResult r, int requiredEra) => false;
}
