using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalreVia.AcsAtlas;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Settings;

namespace RalreVia.App.Windows;

/// <summary>
/// Picks a place from the atlas: a city typed in a country (or US state), each field listing the atlas's
/// matches in an <see cref="ACSAtlasFieldLookupPanel"/>. The picked place goes to its delegate: by default
/// the control itself, which keeps it as the home place (Preferences' Home page); a window that hosts the
/// control to pick another place sets itself as the delegate.
/// </summary>
public partial class AtlasSelectLocationVC : UserControl, IAtlasSelectLocationProtocol
{
    private readonly ACSAtlasFieldLookupPanel _cityPanel;
    private readonly ACSAtlasFieldLookupPanel _countryPanel;
    /// <summary>
    /// Set while the code itself writes a box, so LookupBox_TextChanged opens no lookup for text
    /// the user didn't type.
    /// </summary>
    private bool _settingText;

    public IAtlasSelectLocationProtocol @delegate { get; set; }

    public AtlasSelectLocationVC()
    {
        InitializeComponent();
        // By default a picked place becomes the home place; a host window replaces this delegate
        // to receive the pick itself.
        @delegate = this;
        _cityPanel = new ACSAtlasFieldLookupPanel(SelectCity);
        // The country lookup starts after one character. A picked country row is cut down to the
        // country name before it is written.
        _countryPanel = new ACSAtlasFieldLookupPanel(raw => SetText(CountryBox, CountryName(raw))) { minLookupChars = 1 };
        ShowPlace(AppDefaults.shared.defPlaceHome);
    }

    public void DidSelectPlace(ETPlace place) => AppDefaults.shared.defPlaceHome = place;

    public void ShowPlace(ETPlace place)
    {
        SetText(CityBox, place.placenameWithoutCounty());
        SetText(CountryBox, place.Country);
        PlaceText.Text = $"{place.longName()}   {place.latAsString()} {place.longAsString()}";
    }

    /// <summary>The favourite and recent places and the home place as a menu at <paramref name="target"/>; a place chosen there is shown and goes to the delegate.</summary>
    public void ShowPlacesMenu(FrameworkElement target, ETPlace current)
    {
        var menu = AppController.shared.getPlacesMenuWithCurrentPlace(current, true, false, place =>
        {
            ShowPlace(place);
            @delegate.DidSelectPlace(place);
        });
        menu.PlacementTarget = target;
        menu.IsOpen = true;
    }

    /// <summary>
    /// The event of <paramref name="template"/> at a local date and time typed as text, its zone looked up in the
    /// atlas for that date; where the atlas has no such place the template's zone stays and
    /// <paramref name="zoneFound"/> is false. Null where the date or time can't be read.
    /// </summary>
    public static ETEventDetails? EventAtLocalTime(ETEventDetails template, string date, string time, out bool zoneFound)
    {
        var ev = template.Clone();
        zoneFound = false;
        if (!ev.DateTime.setFromDateString(date) || !ev.DateTime.setFromTimeString(time))
            return null;
        // A duplicate place still counts as a zone found.
        zoneFound = ACSAtlas.shared.lookupTimeZoneForEvent(ev, false, false)
            is TimezoneLookupResult.TZR_OK or TimezoneLookupResult.TZR_DuplicatePlace;
        return ev;
    }

    /// <summary>The event of <paramref name="template"/> at a moment in UT, in the atlas's zone for its place then (else the template's zone).</summary>
    public static ETEventDetails EventAtUT(ETEventDetails template, double jdUT)
    {
        var zoned = template.Clone();
        zoned.DateTime.setFromJD(jdUT);
        if (ACSAtlas.shared.lookupTimeZoneForEvent(zoned, false, true) is TimezoneLookupResult.TZR_OK or TimezoneLookupResult.TZR_DuplicatePlace)
            return zoned;
        var ev = template.Clone();
        // Fallback in the template's zone, given in hours. For example, a Zone of 2 moves the JD
        // back by 2/24 = 0.0833 days.
        ev.DateTime.setFromJD(jdUT - template.TimeZone.Zone / 24.0);
        return ev;
    }

    /// <summary>The country a lookup row names: "Alt (Country)" gives Country, "State (USA)" stays.</summary>
    private static string CountryName(string raw)
    {
        int open = raw.IndexOf(" (", System.StringComparison.Ordinal);
        // For example, "Alt (Country)" gives "Country". "Texas (USA)" and a row without " (" stay
        // as they are.
        return open >= 0 && raw[open..] != " (USA)" && raw.EndsWith(')') ? raw[(open + 2)..^1] : raw;
    }

    private void SelectCity(string raw)
    {
        var part = raw.Split('|');
        // A city row is "text|city index|country index". Rows that don't parse are ignored.
        if (part.Length < 3 || !int.TryParse(part[1], out int city) || !int.TryParse(part[2], out int country))
            return;
        if (ACSAtlas.shared.createEntryForCityIndex(city, country) is not { } entry)
            return;
        // The admin area, where there is one, is appended after a '|'.
        var place = new ETPlace(entry.admin.Length > 0 ? $"{entry.place}|{entry.admin}" : entry.place,
            entry.country, (float)entry.longitude, (float)entry.latitude);
        ShowPlace(place);
        @delegate.DidSelectPlace(place);
    }

    private void SetText(TextBox box, string text)
    {
        _settingText = true;
        box.Text = text;
        _settingText = false;
    }

    private void LookupBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The lookup panels need a host window; without one, and while the code sets text, nothing
        // is looked up.
        if (_settingText || Window.GetWindow(this) is not { } window)
            return;
        bool city = sender == CityBox;
        var (box, panel) = city ? (CityBox, _cityPanel) : (CountryBox, _countryPanel);
        // Trimmed text shorter than the panel's minimum hides the list instead of searching.
        if (box.Text.Trim().Length < panel.minLookupChars)
            panel.hide();
        else
            panel.showResults(city ? ACSAtlas.shared.createArrayOfCityDescriptionsForLookupString(CityBox.Text, CountryBox.Text)
                : ACSAtlas.shared.createArrayOfCountryDescriptionsForLookupString(CountryBox.Text), box, window);
    }

    private void LookupBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var panel = sender == CityBox ? _cityPanel : _countryPanel;
        if (!panel.isVisible())
            return;
        switch (e.Key)
        {
            case Key.Down: panel.moveSelectionBy(1); break;
            case Key.Up: panel.moveSelectionBy(-1); break;
            case Key.Return: panel.acceptSelection(); break;
            case Key.Escape: panel.hide(); break;
            // Other keys go on to the box unhandled.
            default: return;
        }
        e.Handled = true;
    }
}
