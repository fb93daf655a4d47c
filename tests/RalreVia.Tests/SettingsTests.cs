using RalreVia.Common.Planets;
using RalreVia.Common.Settings;

namespace RalreVia.Tests;

/// <summary>
/// Checks that the zodiac, house system and station method defaults survive a save and a reload of
/// the preferences file, then writes the original values back. The collection turns off parallel
/// running because its tests read and write the same shared preferences.
/// </summary>
[CollectionDefinition("Preferences file", DisableParallelization = true)]
public class PreferencesFileCollection { }

[Collection("Preferences file")]
public class SettingsTests
{
    [Fact]
    public void ZodiacHousesAndStationOptionsSurviveASaveAndALoad()
    {
        var defaults = AppDefaults.shared;
        var (planetOptions, stationOptions) = (defaults.defPlanetOptions, defaults.defStationCalcOptions);
        var changed = planetOptions;
        (changed.Zodiac, changed.HSystem) = (TZodiacType.zodLahiri, THouseSystem.KochHouses);
        var changedStations = stationOptions;
        changedStations.stationMethod = TStationMethod.station_speed_ratio;
        (defaults.defPlanetOptions, defaults.defStationCalcOptions) = (changed, changedStations);
        defaults.Save();
        // Resetting makes the next read of AppDefaults.shared come from the saved file rather than
        // from the instance just changed.
        AppDefaults.ResetForTesting();

        var loaded = AppDefaults.shared;
        Assert.Equal(TZodiacType.zodLahiri, loaded.defPlanetOptions.Zodiac);
        Assert.Equal(THouseSystem.KochHouses, loaded.defPlanetOptions.HSystem);
        Assert.Equal(TStationMethod.station_speed_ratio, loaded.defStationCalcOptions.stationMethod);
        (loaded.defPlanetOptions, loaded.defStationCalcOptions) = (planetOptions, stationOptions);
        loaded.Save();
    }
}
