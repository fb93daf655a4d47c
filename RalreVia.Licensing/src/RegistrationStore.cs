using RalreVia.Common.Settings;

namespace RalreVia.Licensing;

/// <summary>
/// Persists the registered name and code, together with the era the licence was issued for.
/// </summary>
public sealed class RegistrationStore
{
    public int Version { get; set; } = 2;
    public string RegName { get; set; } = "";
    public string RegCode { get; set; } = "";

    /// <summary>Era the licence was issued for; 0 if none.</summary>
    public int IssuedEra { get; set; }

    public static RegistrationStore Load() =>
        AppSettings.LoadOrDefault<RegistrationStore>(SettingsPaths.RegistrationFile);

    public static bool Save(RegistrationStore store) =>
        AppSettings.Save(SettingsPaths.RegistrationFile, store);
}
