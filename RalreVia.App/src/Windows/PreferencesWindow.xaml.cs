/*
 * Shows a preferences window with a list of sections and one page per section in PageHost. Every
 * page is created once in the constructor and cached in _pages, so switching sections swaps
 * between the same page instances. Each page's PreferencesChanged is relayed through this window's
 * own event. The selected section's key is saved in AppDefaults and restored when the window
 * opens.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using RalreVia.Common.Settings;
using RalreVia.App.Windows.Preferences;

namespace RalreVia.App.Windows;

public partial class PreferencesWindow : Window
{
    /// <summary>
    /// Raised with the window as sender whenever any page raises PreferencesChanged. The page's
    /// sender and event args are not passed on.
    /// </summary>
    public event EventHandler? PreferencesChanged;

    private sealed record PreferenceSection(string Key, string Title);

    /// <summary>
    /// Keyed by the same keys as the section list, with case-sensitive lookup. A section whose key
    /// has no entry leaves PageHost unchanged.
    /// </summary>
    private readonly Dictionary<string, UIElement> _pages = new();

    public PreferencesWindow()
    {
        InitializeComponent();
        // Pages must exist before a section is selected, because SectionsListBox_SelectionChanged
        // looks pages up in _pages.
        BuildPages();

        var sections = new[]
        {
            new PreferenceSection("home", "Home"),
            new PreferenceSection("displayed", "Displayed"),
            new PreferenceSection("aspected", "Aspected"),
            new PreferenceSection("aspects", "Aspects"),
            new PreferenceSection("wheels", "Wheels"),
            new PreferenceSection("colors", "Colors"),
            new PreferenceSection("calcs", "Calcs"),
            new PreferenceSection("dynamic", "Dynamic"),
        };

        SectionsListBox.ItemsSource = sections;
        var remembered = AppDefaults.shared.prefsSelectedTab;
        // Matching ignores case, and a missing or unknown key gives -1, which selects the first
        // section. A stored "Wheels" matches the wheels section, and the selection handler then
        // stores "wheels" back, because its comparison is exact.
        var rememberedIndex = Array.FindIndex(sections, s => string.Equals(s.Key, remembered, StringComparison.OrdinalIgnoreCase));
        SectionsListBox.SelectedIndex = rememberedIndex >= 0 ? rememberedIndex : 0;
    }

    private void BuildPages()
    {
        var homePage = new PrefsHomePage();
        homePage.PreferencesChanged += OnPageChanged;
        _pages["home"] = homePage;

        var displayedPage = new PrefsDisplayedPage();
        displayedPage.PreferencesChanged += OnPageChanged;
        _pages["displayed"] = displayedPage;

        var aspectedPage = new PrefsAspectedPage();
        aspectedPage.PreferencesChanged += OnPageChanged;
        _pages["aspected"] = aspectedPage;

        var aspectsPage = new PrefsAspectsPage();
        aspectsPage.PreferencesChanged += OnPageChanged;
        _pages["aspects"] = aspectsPage;

        var wheelsPage = new PrefsWheelsPage();
        wheelsPage.PreferencesChanged += OnPageChanged;
        _pages["wheels"] = wheelsPage;

        var colorsPage = new PrefsColorsPage();
        colorsPage.PreferencesChanged += OnPageChanged;
        _pages["colors"] = colorsPage;

        var calcsPage = new PrefsCalcsPage();
        calcsPage.PreferencesChanged += OnPageChanged;
        _pages["calcs"] = calcsPage;

        var dynamicPage = new PrefsDynamicPage();
        dynamicPage.PreferencesChanged += OnPageChanged;
        _pages["dynamic"] = dynamicPage;
    }

    private void OnPageChanged(object? sender, EventArgs e)
    {
        PreferencesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Does nothing if the wheels entry is missing or is not a PrefsWheelsPage.
    /// </summary>
    public void RefreshWheelDesigns()
    {
        if (_pages.TryGetValue("wheels", out var page) && page is PrefsWheelsPage wheelsPage)
        {
            wheelsPage.RefreshWheelDesigns();
        }
    }

    private void SectionsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SectionsListBox.SelectedItem is PreferenceSection section &&
            _pages.TryGetValue(section.Key, out var page))
        {
            PageHost.Content = page;

            // Writing and saving happen only when the key actually changes, so re-selecting the
            // same section schedules no save.
            if (AppDefaults.shared.prefsSelectedTab != section.Key)
            {
                AppDefaults.shared.prefsSelectedTab = section.Key;
                AppDefaults.shared.SaveDebounced(250);
            }
        }
    }
}
