/*
 * Tests the ACS atlas: city search with and without a country, time zone lookups that fill in an
 * event's coordinates and zone, daylight saving history, zone changes within event lists, and how
 * the personal atlas handles a file it cannot parse. One atlas is initialised from the test
 * binaries' folder and shared by all the tests.
 */
using RalreVia.AcsAtlas;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Dynamic;

namespace RalreVia.Tests;

/// <summary>The atlas over the stand-in ACS library (stubs/acsatlas), initialised as the program does.</summary>
public class AtlasTests
{
    /// <summary>
    /// Static, so Initialize runs once for the class and every test queries the same instance.
    /// </summary>
    private static readonly ACSAtlas Atlas = ACSAtlas.Initialize(AppContext.BaseDirectory);

    /// <summary>
    /// The place starts at 0,0 with an empty time zone, so every coordinate and zone the tests
    /// check was written by a lookup.
    /// </summary>
    private static ETEventDetails Event(string city, string country, int year, int month, int day, int hour) =>
        new("", new ETPlace(city, country, 0, 0), new ETDateTime(year, (byte)month, (byte)day, (byte)hour, 0, 0), new ETTimeZone(), 0);

    [Fact]
    public void FindsCitiesWithAndWithoutTheirCountry()
    {
        var paris = Assert.Single(Atlas.arrayOfCitiesMatching("Paris", "France"));
        var entry = Atlas.createEntryForCityIndex(paris.cityIndex, paris.countryIndex)!;
        // Longitudes here are positive west and negative east: Paris at 2.33° E reads −2.3333.
        Assert.Equal((48.8667, -2.3333), (Math.Round(entry.latitude, 4), Math.Round(entry.longitude, 4)));

        var londons = Atlas.arrayOfCitiesMatching("London", null);
        // With no country, each country's London is a separate hit.
        Assert.Equal(2, londons.Count);
        Assert.Contains(londons, hit => hit.countryIndex == Atlas.getCountryIndexFromName("United Kingdom"));
        Assert.Contains(londons, hit => hit.countryIndex == Atlas.getCountryIndexFromName("Ohio (USA)"));

        var ev = Event("Sydney", "Australia", 2000, 1, 1, 12);
        Assert.Equal(TimezoneLookupResult.TZR_OK, Atlas.lookupTimeZoneForEvent(ev, true, false));
        Assert.Equal((-33.8667f, -151.2167f), (MathF.Round(ev.Place.Lati, 4), MathF.Round(ev.Place.Longi, 4)));
        Assert.Equal(-10f, ev.TimeZone.Zone);
    }

    [Fact]
    public void UnknownCityOrCountryIsNotFound()
    {
        // An unknown city in a known country and a known city in an unknown country both give
        // TZR_PlaceNotFound.
        Assert.Equal(TimezoneLookupResult.TZR_PlaceNotFound, Atlas.lookupTimeZoneForEvent(Event("Atlantis", "France", 1990, 1, 1, 0), false, false));
        Assert.Equal(TimezoneLookupResult.TZR_PlaceNotFound, Atlas.lookupTimeZoneForEvent(Event("Paris", "Narnia", 1990, 1, 1, 0), false, false));
        Assert.Equal(-1, Atlas.getCountryIndexFromName("Narnia"));
        Assert.Empty(Atlas.arrayOfCitiesMatching("Atlantis", null));
    }

    [Fact]
    public void NewYorkZoneFollowsDaylightSavingAndLocalMeanTimeBefore1883()
    {
        var summer = Event("New York", "NY", 1990, 7, 4, 12);
        Assert.Equal(TimezoneLookupResult.TZR_OK, Atlas.lookupTimeZoneForEvent(summer, false, false));
        Assert.Equal((4f, "EDT"), (summer.TimeZone.Zone, summer.TimeZone.ZoneMnemonic));

        var winter = Event("New York", "NY", 1990, 1, 4, 12);
        Atlas.lookupTimeZoneForEvent(winter, false, false);
        Assert.Equal((5f, "EST"), (winter.TimeZone.Zone, winter.TimeZone.ZoneMnemonic));

        var old = Event("New York", "NY", 1850, 6, 1, 12);
        Atlas.lookupTimeZoneForEvent(old, true, false);
        Assert.Equal("LMT", old.TimeZone.ZoneMnemonic);
        // Local mean time is the longitude in hours: 74.007° W / 15 = 4.9338 h.
        Assert.Equal(old.Place.Longi / 15f, old.TimeZone.Zone, 4);
        Assert.Equal(4.9338f, old.TimeZone.Zone, 3);

        // Given in UT, local mean time at 75° W is 5 h earlier: 12:00 UT is 07:00 LMT.
        var givenInUT = Event("New York", "NY", 1850, 6, 1, 12);
        // Setting the longitude to exactly 75° makes the local mean time zone a whole 5 h, which
        // keeps the expected clock time exact.
        givenInUT.Place.Longi = 75;
        // Apart from the zone, this lookup also rewrites the event's date and time, as the 07:00
        // checked next shows.
        Assert.Equal(TimezoneLookupResult.TZR_OK, Atlas.lookupOlsenTimeZoneForEvent(givenInUT, "America/New_York", true));
        Assert.Equal((5f, 1850, 6, 1, 7, 0), (givenInUT.TimeZone.Zone, givenInUT.DateTime.Year, givenInUT.DateTime.Month,
            givenInUT.DateTime.Day, givenInUT.DateTime.Hour, givenInUT.DateTime.Minute));
    }

    [Fact]
    public void ListsTheDaylightSavingChangesOfAYear()
    {
        var ny = Atlas.arrayOfCitiesMatching("New York", "NY").Single();
        var changes = ACSAtlas.getAllDSTChangesForEntry(Atlas.createEntryForCityIndex(ny.cityIndex, ny.countryIndex)!)
            .Where(c => c.StartsWith("1990 ")).ToList();
        // Each entry reads date|local time|zone, with a trailing D when daylight saving is in
        // force: +4 in summer, +5 from late October.
        Assert.Equal(["1990 Apr 1|02:00|+4:00 D", "1990 Oct 28|02:00|+5:00 "], changes);

        // The October change at 02:00 EDT (+4) comes back as 06:00, that is, in UT.
        var next = Atlas.nextDaylightSavingTimeTransitionAfterDate(new DateTime(1990, 5, 1), new ETPlace("New York", "NY", 74, 40.7f));
        Assert.Equal(new DateTime(1990, 10, 28, 6, 0, 0), next);
    }

    [Fact]
    public void EventListsChangeZoneAtTheDaylightSavingChange()
    {
        // These are static hooks, so the atlas wiring set here stays for any later user of
        // TEventListLocation.
        TEventListLocation.atlasLookupTimeZoneForEvent = ev => Atlas.lookupTimeZoneForEvent(ev, false, false) == TimezoneLookupResult.TZR_OK;
        TEventListLocation.atlasNextDaylightSavingTimeTransitionAfterDate = Atlas.nextDaylightSavingTimeTransitionAfterDate;
        var loc = TEventListLocation.eventListLocationFor(new ETPlace("New York", "NY", 74, 40.7f),
            new ETDateTime(1990, 3, 1, 0, 0, 0).JD, new ETDateTime(1990, 5, 1, 0, 0, 0).JD, false);
        // The April change at 02:00 EST is 07:00 UT, so 06:00 falls before it and 12:00 after it.
        Assert.Equal("EST", TEventListLocation.getLocationTZEntry(loc, new ETDateTime(1990, 4, 1, 6, 0, 0).JD).zoneAbbr);
        Assert.Equal("EDT", TEventListLocation.getLocationTZEntry(loc, new ETDateTime(1990, 4, 1, 12, 0, 0).JD).zoneAbbr);
    }

    [Fact]
    public void PersonalAtlasLeavesAFileItCannotReadAsItIs()
    {
        var lyon = new AtlasEntry("Lyon", "", "France", "Lyon", "Lyon", 45.75, -4.85, "", 0, 0);
        string path = Path.Combine(Directory.CreateTempSubdirectory("atlas").FullName, "personalAtlas.json");
        // The file is deliberately cut-off JSON; addPlace must leave it byte for byte as it was
        // rather than overwrite it.
        File.WriteAllText(path, "[{\"place\":\"Paris\"");
        new PersonalAtlas(path).addPlace(lyon);
        Assert.Equal("[{\"place\":\"Paris\"", File.ReadAllText(path));

        string fresh = Path.Combine(Directory.CreateTempSubdirectory("atlas").FullName, "personalAtlas.json");
        // With no file at the path, addPlace creates one, and a second instance reading it finds
        // the single entry.
        new PersonalAtlas(fresh).addPlace(lyon);
        Assert.Single(new PersonalAtlas(fresh).entriesAsDicts);
    }
}
