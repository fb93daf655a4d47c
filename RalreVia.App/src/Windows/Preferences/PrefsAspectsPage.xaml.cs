/*
 * Loading fills the set combo, takes the default aspect set with its minor aspects added, and
 * builds one AspectRow per aspect for the chosen chart type. Every row edit calls SaveSet, which
 * writes the whole set to its file, reloads the sets and invalidates the selected charts.
 * _suppressEvents is raised during Load, so selections made by code neither save nor notify.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using RalreVia.Common.Aspects;
using RalreVia.Common.Settings;

namespace RalreVia.App.Windows.Preferences;

/// <summary>
/// Preferences ▸ Aspects — the default aspect set (<see cref="AppDefaults.defAspectFile"/>), and in it the orb
/// option, which aspects are on and their orbs (luminaries / others, applying / separating) for natal,
/// progressed or transit charts. An edit is written back to the set's .asp file through <see cref="TAspectSet.toData"/>.
/// </summary>
public partial class PrefsAspectsPage : UserControl
{
    private readonly AppDefaults _defaults = AppDefaults.shared;
    /// <summary>
    /// This is replaced on every Load. The rows and the orb option change this object before
    /// SaveSet writes it.
    /// </summary>
    private TAspectSet _set = new();
    private bool _suppressEvents;

    public event EventHandler? PreferencesChanged;

    public PrefsAspectsPage()
    {
        InitializeComponent();
        // Option i of aspectSetOptionNames is cast to AspectOptionsAG value i, so list order must
        // match the enum.
        PrefsHelpers.SetOptions(OrbOptionsCombo, TAspectSet.aspectSetOptionNames
            .Select((name, i) => new OptionItem<AspectOptionsAG>(name, (AspectOptionsAG)i)).ToList());
        PrefsHelpers.SetOptions(ChartTypeCombo, new[]
        {
            new OptionItem<TAspChartType>("Natal", TAspChartType.AS_Natal),
            new OptionItem<TAspChartType>("Progressed", TAspChartType.AS_Prog),
            new OptionItem<TAspChartType>("Transits", TAspChartType.AS_Tran),
        });
        // Natal is preselected. The SelectionChanged this raises comes before the page is loaded
        // and is ignored.
        ChartTypeCombo.SelectedIndex = 0;
        Loaded += (_, _) => Load();
    }

    private void Load()
    {
        _suppressEvents = true;
        try
        {
            PrefsHelpers.SetOptions(AspectSetCombo, Aspects.shared.aspectFiles
                .Select(a => new OptionItem<string>(Path.GetFileNameWithoutExtension(a.filename), a.filename)).ToList());
            _set = Aspects.shared.defaultAspectSet;
            // Minor aspects are added before the rows are built, so they get rows of their own.
            _set.addMinorAspectsFromDicts(TAspectSet.minorAspectDicts);
            // These selections are made under suppression, so their SelectionChanged handlers
            // return early.
            AspectSetCombo.SelectedValue = _set.filename;
            OrbOptionsCombo.SelectedValue = _set.aspectOptions;
            LoadRows();
        }
        finally { _suppressEvents = false; }
    }

    private void LoadRows()
    {
        // When nothing is selected, natal orbs are shown.
        var chartType = ChartTypeCombo.SelectedValue is TAspChartType t ? t : TAspChartType.AS_Natal;
        // Each row keeps the chart type it was built with, so a change of chart type needs new
        // rows.
        AspectsGrid.ItemsSource = _set.AspectRecs.Select(defn => new AspectRow(defn, chartType, SaveSet)).ToList();
    }

    /// <summary>Writes the edited set to its file and reloads the sets, so the charts are recalculated with it.</summary>
    private void SaveSet()
    {
        if (_suppressEvents) return;
        // The whole set is serialized and overwrites its file under the settings root, named by
        // the set's filename.
        File.WriteAllBytes(Path.Combine(SettingsPaths.Root, _set.filename), _set.toData());
        Aspects.shared.reloadAspectSets();
        Changed();
    }

    private void Changed()
    {
        AppController.shared.invalidateSelectedCharts();
        PreferencesChanged?.Invoke(this, EventArgs.Empty);
    }

    private void AspectSetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A new set becomes the default and is saved after 250 ms. Load then reads
        // Aspects.shared.defaultAspectSet again and rebuilds the rows.
        if (_suppressEvents || AspectSetCombo.SelectedValue is not string filename) return;
        _defaults.defAspectFile = filename;
        _defaults.SaveDebounced(250);
        Load();
        Changed();
    }

    private void OrbOptionsCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressEvents || OrbOptionsCombo.SelectedValue is not AspectOptionsAG options) return;
        // The option is applied to the set in memory, then written and reloaded through SaveSet.
        _set.setOptions(options);
        SaveSet();
    }

    private void ChartTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The IsLoaded guard skips the event raised by the constructor's SelectedIndex, because
        // Load builds the rows then.
        if (IsLoaded) LoadRows();
    }

    /// <summary>One aspect of the set as a grid row: on/off and the four orbs of one chart type.</summary>
    public sealed class AspectRow(TAspectDefn defn, TAspChartType chartType, Action changed)
    {
        public string Name => defn.Name;
        public double Angle => defn.Angle;

        public bool IsOn
        {
            get => defn.IsOn;
            // Each toggle writes the set file at once through the changed callback.
            set { defn.IsOn = value; changed(); }
        }

        public double LuminaryApplying { get => Orb(TAspMotion.AS_Applying, TAspPlanetType.AS_Luminary); set => SetOrb(TAspMotion.AS_Applying, TAspPlanetType.AS_Luminary, value); }
        public double LuminarySeparating { get => Orb(TAspMotion.AS_Separating, TAspPlanetType.AS_Luminary); set => SetOrb(TAspMotion.AS_Separating, TAspPlanetType.AS_Luminary, value); }
        public double OtherApplying { get => Orb(TAspMotion.AS_Applying, TAspPlanetType.AS_Other); set => SetOrb(TAspMotion.AS_Applying, TAspPlanetType.AS_Other, value); }
        public double OtherSeparating { get => Orb(TAspMotion.AS_Separating, TAspPlanetType.AS_Other); set => SetOrb(TAspMotion.AS_Separating, TAspPlanetType.AS_Other, value); }

        private double Orb(TAspMotion motion, TAspPlanetType planetType) => defn.orbForMotionType(motion, planetType, chartType);

        private void SetOrb(TAspMotion motion, TAspPlanetType planetType, double orb)
        {
            // The orb slot is picked by motion, planet type and chart type. Negative input is
            // stored as 0, so -2 becomes 0.
            defn.AspectDefn.Orb[TSFAspectDefn.OrbIndex(motion, planetType, chartType)] = Math.Max(0, orb);
            changed();
        }
    }
}
