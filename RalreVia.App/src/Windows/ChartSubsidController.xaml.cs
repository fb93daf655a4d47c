/*
 * Builds a subsidiary chart from one of the selected charts and puts it in a chart slot. The type
 * combo decides which option rows Options_SelectionChanged shows. CreateButton_Click then reads
 * those rows, turns the typed date and time into an event with the atlas zone, and dispatches to
 * one Make method per chart type. Each Make method gets its record from Derived, which copies the
 * natal chart's options and sets the natal event as base; any further fields are set afterwards.
 * The base and partner lists follow AppController's selected charts and are refreshed whenever
 * those are invalidated while the window is open.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalreVia.Common;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Dynamic;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;

namespace RalreVia.App.Windows;

/// <summary>
/// Makes a subsidiary chart of a selected chart — dynamic (progressed, directed, transits, solar and
/// lunar return), point or lunar phase return, composite, Davison, harmonic or antiscia transform,
/// relocated — as a chart record that Common's calculation turns into that chart, and puts it in a slot.
/// </summary>
public partial class ChartSubsidController : Window, IAtlasSelectLocationProtocol
{
    /// <summary>
    /// The order follows SubsidChartType: subsidChartType casts TypeCombo's index straight to that
    /// enum.
    /// </summary>
    private static readonly string[] TypeNames =
        ["Dynamic", "Point Return", "Lunar Phase Return", "Composite", "Davison Relationship", "Transform", "Relocated"];

    /// <summary>Indexed by <see cref="SubsidDynamicType"/>.</summary>
    private static readonly (string Name, SFChartType Type, SFChartMethod Method)[] DynamicTypes =
    [
        ("Transits", SFChartType.ctTransits, SFChartMethod.cmNoMethod),
        ("Secondary Progressions", SFChartType.ctSecProg, SFChartMethod.cmNoMethod),
        ("Tertiary Progressions (Mean)", SFChartType.ctTertProg, SFChartMethod.cmNoMethod),
        ("Tertiary Progressions (True)", SFChartType.ctTrueTertProg, SFChartMethod.cmNoMethod),
        ("Minor Progressions (Mean)", SFChartType.ctMinorProg, SFChartMethod.cmNoMethod),
        ("Solar Arc Directions", SFChartType.ctArcDirected, SFChartMethod.cmSolarArc),
        ("Ascendant Arc Directions", SFChartType.ctArcDirected, SFChartMethod.cmAscArc),
        ("Vertex Arc Directions", SFChartType.ctArcDirected, SFChartMethod.cmVtxArc),
        ("Annual Profections", SFChartType.ctArcDirected, SFChartMethod.cmProfectedAnnual),
        ("Monthly Profections", SFChartType.ctArcDirected, SFChartMethod.cmProfectedMonthly),
        ("Annual Profections (Whole Sign)", SFChartType.ctArcDirected, SFChartMethod.cmProfectedAnnualWholeSign),
        ("Monthly Profections (Whole Sign)", SFChartType.ctArcDirected, SFChartMethod.cmProfectedMonthlyWholeSign),
        ("Van Dam Directions", SFChartType.ctArcDirected, SFChartMethod.cmVanDam),
        ("Solar Return", SFChartType.ctAnyReturn, SFChartMethod.cmSolar),
        ("Lunar Return", SFChartType.ctAnyReturn, SFChartMethod.cmLunar),
    ];

    /// <summary>Indexed by <see cref="SubsidTransformType"/>.</summary>
    private static readonly (string Name, SFChartType Type, SFChartMethod Method)[] TransformTypes =
    [
        ("Harmonic", SFChartType.ctHarmonic, SFChartMethod.cmNoMethod),
        ("Harmonic of Age", SFChartType.ctHarmonic, SFChartMethod.cmAge),
        ("Harmonic of Age + 1", SFChartType.ctHarmonic, SFChartMethod.cmAgePlus1),
        ("Antiscia", SFChartType.ctAntiscia, SFChartMethod.cmAntCap),
        ("Contra-Antiscia", SFChartType.ctAntiscia, SFChartMethod.cmAntAri),
        ("Duads (Portman)", SFChartType.ctHarmonic, SFChartMethod.cmDuads),
    ];

    /// <summary>
    /// Place for the "Other place" option; it starts as the home place and changes only through
    /// DidSelectPlace.
    /// </summary>
    private ETPlace _otherPlace = AppDefaults.shared.defPlaceHome;

    public ChartSubsidController()
    {
        InitializeComponent();
        TypeCombo.ItemsSource = TypeNames;
        DynamicCombo.ItemsSource = DynamicTypes.Select(t => t.Name).ToList();
        TransformCombo.ItemsSource = TransformTypes.Select(t => t.Name).ToList();
        ActionCombo.ItemsSource = new[] { "Relocate and list it", "Relocate the chart" }; // indexed by RelocationAction
        // The order follows LocationOption, which LocationEvent casts from this combo's index.
        LocationCombo.ItemsSource = new[] { "Natal place", "Home place", "Other place" };
        TargetCombo.ItemsSource = Enumerable.Range(1, AppController.kMaxCharts).Select(i => $"Chart {i}").ToList();
        // Each combo starts on its first entry: the first chart type, dynamic type and transform,
        // and the natal place.
        TypeCombo.SelectedIndex = DynamicCombo.SelectedIndex = TransformCombo.SelectedIndex = LocationCombo.SelectedIndex = 0;
        // Relocate is preselected by its enum value, since the labels follow RelocationAction's
        // order.
        ActionCombo.SelectedIndex = (int)RelocationAction.Relocate;
        var now = new ETDateTime();
        DateBox.Text = now.dateAsString();
        TimeBox.Text = now.timeAsString(false, false);
        PlaceVC.@delegate = this;
        ShowSelectedCharts();
        AppController.shared.SelectedChartsInvalidated += SelectedChartsInvalidated;
        // The handler is removed on close so that the shared controller stops calling into this
        // window once it is gone.
        Closed += (_, _) => AppController.shared.SelectedChartsInvalidated -= SelectedChartsInvalidated;
    }

    public SubsidChartType subsidChartType
    {
        // Math.Max maps no selection (-1) to index 0, the first type.
        get => (SubsidChartType)Math.Max(0, TypeCombo.SelectedIndex);
        set => TypeCombo.SelectedIndex = (int)value;
    }

    /// <summary>No base chart chosen yet: the user picks one of the selected charts.</summary>
    public void SetForGenericFileOpen()
    {
        ShowSelectedCharts();
        // -1 leaves no base chart chosen, and SourceCombo_SelectionChanged disables Create for
        // that.
        SourceCombo.SelectedIndex = -1;
    }

    public void SetWithChartSelectionId(int slotIndex, SubsidChartType chartType)
    {
        ShowSelectedCharts();
        // A slot past the listed charts leaves no base chart chosen.
        SourceCombo.SelectedIndex = slotIndex < SourceCombo.Items.Count ? slotIndex : -1;
        subsidChartType = chartType;
        // The result goes to the next slot, clamped: slot 0 writes Chart 2, and the last slot
        // writes to itself.
        TargetCombo.SelectedIndex = Math.Clamp(slotIndex + 1, 0, AppController.kMaxCharts - 1);
    }

    public void DidSelectPlace(ETPlace place)
    {
        _otherPlace = place;
        AppController.shared.mruPlaces.setAsLatestUsedPlace(place.Clone());
    }

    private void PlacesButton_Click(object sender, RoutedEventArgs e) => PlaceVC.ShowPlacesMenu(PlacesButton, _otherPlace);

    /// <summary>
    /// Defers the refresh to the window's dispatcher instead of running it inside the event.
    /// </summary>
    private void SelectedChartsInvalidated(object? sender, EventArgs e) => Dispatcher.BeginInvoke(ShowSelectedCharts);

    /// <summary>Lists the selected charts as base and partner charts, keeping the choices where they still exist.</summary>
    private void ShowSelectedCharts()
    {
        var ac = AppController.shared;
        // Entries read "1: name"; a slot without a chart shows just its number.
        var names = ac.selectedCharts.Select((sc, i) => $"{i + 1}: " + (sc.chart?.StoredChart.captionStringForItem(ChartCaptionItemType.ccNameAndOptionalType) ?? "")).ToList();
        // The choices are read before ItemsSource is replaced, so they can be restored afterwards.
        int source = SourceCombo.SelectedIndex, partner = PartnerCombo.SelectedIndex;
        SourceCombo.ItemsSource = names;
        PartnerCombo.ItemsSource = names;
        SourceCombo.SelectedIndex = source < names.Count ? source : -1;
        // A valid partner is kept; otherwise index 1 with two or more charts, 0 with one, and -1
        // with none (Math.Min(1, -1)).
        PartnerCombo.SelectedIndex = partner >= 0 && partner < names.Count ? partner : Math.Min(1, names.Count - 1);
        if (TargetCombo.SelectedIndex < 0)
            TargetCombo.SelectedIndex = Math.Min(ac.numChartsSelected, AppController.kMaxCharts - 1);
    }

    private void SourceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var ac = AppController.shared;
        int source = SourceCombo.SelectedIndex;
        // Calculates first so that calculatedCharts has points for the chosen chart.
        ac.calculateSelectedChartsIfNeeded();
        // The point list for point returns; it is empty when that index has no calculated chart.
        PointCombo.ItemsSource = source >= 0 && source < ac.calculatedCharts.Count ? ac.calculatedCharts[source]?.chartPoints.points : null;
        PointCombo.SelectedIndex = PointCombo.Items.Count > 0 ? 0 : -1;
        CreateButton.IsEnabled = source >= 0;
    }

    private void Options_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var type = subsidChartType;
        // The harmonics of age need a date to measure the age at, so they show the date row like
        // the timed types do.
        bool ageTransform = type == SubsidChartType.SubsidChartType_Transform
            && (SubsidTransformType)TransformCombo.SelectedIndex is SubsidTransformType.SubsidTransformType_HarmonicAge or SubsidTransformType.SubsidTransformType_HarmonicAgePlus1;
        bool timed = type is SubsidChartType.SubsidChartType_Dynamic or SubsidChartType.SubsidChartType_ReturnPoint or SubsidChartType.SubsidChartType_ReturnPhase;
        Show(DynamicRow, type == SubsidChartType.SubsidChartType_Dynamic);
        Show(PointRow, type == SubsidChartType.SubsidChartType_ReturnPoint);
        Show(PartnerRow, type is SubsidChartType.SubsidChartType_Composite or SubsidChartType.SubsidChartType_Davison);
        Show(TransformRow, type == SubsidChartType.SubsidChartType_Transform);
        Show(HarmonicLabel, (SubsidTransformType)TransformCombo.SelectedIndex == SubsidTransformType.SubsidTransformType_Harmonic);
        // The number box follows its label: only plain Harmonic asks for a number.
        Show(HarmonicBox, HarmonicLabel.Visibility == Visibility.Visible);
        Show(ActionRow, type == SubsidChartType.SubsidChartType_Relocated);
        Show(DateRow, timed || ageTransform);
        Show(LocationRow, timed || type == SubsidChartType.SubsidChartType_Relocated);
        // The place picker shows only for the Other place option, and only where a location
        // applies.
        Show(PlaceRow, LocationRow.Visibility == Visibility.Visible && (LocationOption)LocationCombo.SelectedIndex == LocationOption.LocationOption_Other);
    }

    private static void Show(UIElement element, bool visible) => element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        var ac = AppController.shared;
        int source = SourceCombo.SelectedIndex;
        // Nothing happens without a chosen base slot that holds a chart.
        if (source < 0 || source >= ac.selectedCharts.Count || ac.selectedCharts[source].chart is not { } chart)
            return;
        // Calculated points are needed by MakePointReturn.
        ac.calculateSelectedChartsIfNeeded();
        var natal = chart.StoredChart;
        var type = subsidChartType;
        // The natal event at the chosen location, used by the dynamic, return and relocated
        // charts; composite, Davison and transform charts don't use it.
        var template = LocationEvent(natal);
        ETEventDetails? typed = null;
        if (DateRow.Visibility == Visibility.Visible)
        {
            // Transforms read the date in the natal place and zone, since the location row is
            // hidden for them; the other types read it at the chosen location. Whether the zone
            // was found is ignored here.
            typed = AtlasSelectLocationVC.EventAtLocalTime(type == SubsidChartType.SubsidChartType_Transform ? natal.NatalDetails : template,
                DateBox.Text, TimeBox.Text, out _);
            if (typed == null)
            {
                MessageBox.Show(this, "The date or time can't be read.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // In the demo the typed moment may not lie after the present, compared in UT.
            if (ac.isDemo && typed.dateUtc > DateTime.UtcNow)
            {
                ac.showDemoLimitationMessage("Chart may not be stepped or run beyond the current date.", this);
                return;
            }
        }
        // typed is set for the dynamic and return types because their date row is always shown;
        // Transform gets null unless its date row is visible.
        TSF6Chart? made = type switch
        {
            SubsidChartType.SubsidChartType_Dynamic => MakeDynamic(chart, template, typed!),
            SubsidChartType.SubsidChartType_ReturnPoint => MakePointReturn(natal, ac.calculatedCharts[source], template, typed!),
            SubsidChartType.SubsidChartType_ReturnPhase => MakePhaseReturn(chart, template, typed!),
            SubsidChartType.SubsidChartType_Composite or SubsidChartType.SubsidChartType_Davison => MakeCombined(natal),
            SubsidChartType.SubsidChartType_Transform => MakeTransform(natal, typed),
            _ => MakeRelocated(natal, template),
        };
        if (made == null)
            return;
        int target = TargetCombo.SelectedIndex;
        // target is zero-based, so writing to slot 3 needs at least 4 selected charts.
        ac.increaseSelectedChartCountIfNecessary(target + 1);
        ac.setChartInSlot(target, made);
        // "Relocate and list it" also opens the reports window once the chart is set.
        if (type == SubsidChartType.SubsidChartType_Relocated && ActionCombo.SelectedIndex == (int)RelocationAction.Report)
            ac.showReportsWindow(this);
    }

    /// <summary>A chart of <paramref name="type"/> and <paramref name="method"/> for <paramref name="ev"/>, keeping the natal chart's options, with the natal event as its base.</summary>
    private static TSF6Chart Derived(SF5ChartRecord natal, SFChartType type, SFChartMethod method, ETEventDetails ev, ETEventDetails? baseDetails = null) =>
        new(new SF5ChartRecord
        {
            ChartType = type,
            ChartMethod = method,
            EventType = natal.EventType,
            HouseSystem = natal.HouseSystem,
            Zodiac = natal.Zodiac,
            UserSVP = natal.UserSVP,
            Coords = natal.Coords,
            EventDetails = ev,
            BaseDetails = baseDetails ?? natal.NatalDetails.Clone(),
        });

    /// <summary>The natal event moved to the chosen location; away from the natal place, the computer's zone until the atlas gives one.</summary>
    private ETEventDetails LocationEvent(SF5ChartRecord natal)
    {
        var ev = natal.NatalDetails.Clone();
        var option = (LocationOption)LocationCombo.SelectedIndex;
        if (option != LocationOption.LocationOption_Natal)
        {
            ev.Place = option == LocationOption.LocationOption_Home ? AppDefaults.shared.defPlaceHome : _otherPlace.Clone();
            // Away from the natal place the natal zone no longer applies, so the computer's zone
            // stands until EventAtLocalTime or EventAtUT finds the atlas zone.
            ev.TimeZone = ETTimeZone.CreateLocalZone();
        }
        return ev;
    }

    /// <summary>The dynamic chart for the date typed; for the solar and lunar returns, the return in force then.</summary>
    private TSF6Chart MakeDynamic(TSF6Chart chart, ETEventDetails template, ETEventDetails ev)
    {
        var dynamicType = (SubsidDynamicType)DynamicCombo.SelectedIndex;
        // The combo index is the SubsidDynamicType, which also indexes DynamicTypes; e.g. index 5
        // gives Solar Arc Directions, which is ctArcDirected with cmSolarArc.
        var (_, type, method) = DynamicTypes[(int)dynamicType];
        var options = AppDefaults.shared.defPlanetOptions;
        // Only solar and lunar returns get a moment of their own: the previous return before the
        // typed date, which is the one in force then.
        double? returnJD = dynamicType switch
        {
            SubsidDynamicType.SubsidDynamicType_SolarReturn => TChartPoints.calcSolarReturnForChart(chart, -1.0, ev, ReturnCycleType.ReturnCycle_Previous).JDUT,
            SubsidDynamicType.SubsidDynamicType_LunarReturn => TChartPoints.calcLunarReturnForChart(chart, options, ev, ReturnCycleType.ReturnCycle_Previous).JDUT,
            _ => null,
        };
        // A return is set at its moment in UT, zoned for the chosen location; every other dynamic
        // chart keeps the typed event.
        return Derived(chart.StoredChart, type, method, returnJD is { } jd ? AtlasSelectLocationVC.EventAtUT(template, jd) : ev);
    }

    private TSF6Chart? MakePointReturn(SF5ChartRecord natal, CalculatedChart? calculated, ETEventDetails template, ETEventDetails from)
    {
        if (calculated == null || PointCombo.SelectedItem is not TChartPoint point)
            return null;
        // The job searches from the typed date for the next return of the point to its natal
        // celestial longitude.
        var job = DynReportJob.createJobForPointReturn(calculated, point, point.positionCelestial.longitude, from, ReturnCycleType.ReturnCycle_Next, 1);
        if (job == null)
            return null;
        // The dialog runs the search and lets the user pick one of the returns found; cancelling
        // or picking none makes no chart.
        var found = new ReturnSelectController { Owner = this, returnChartPoint = point };
        var run = new DynamicRun(found);
        // The search runs for the chosen location's place.
        run.setupWithJob(job, calculated, template.Place);
        found.dynamicRun = run;
        if (found.ShowDialog() != true || found.selectedDynamicEvent is not { } returnEvent)
            return null;

        bool isPlanet = point.pointType == TChartPointType.CP_Point;
        // For CP_Point points, Sun gives cmSolar, Moon gives cmLunar and any other point gives
        // cmOtherRet; other point types always give cmOtherRet.
        var method = !isPlanet ? SFChartMethod.cmOtherRet
            : point.pointID1 == (int)ChartPoint.Sun ? SFChartMethod.cmSolar
            : point.pointID1 == (int)ChartPoint.Moon ? SFChartMethod.cmLunar
            : SFChartMethod.cmOtherRet;
        var made = Derived(natal, SFChartType.ctAnyReturn, method, AtlasSelectLocationVC.EventAtUT(template, returnEvent.julDayUT));
        // For a CP_Point that is neither Sun nor Moon, its id records which point returned; other
        // point types store none.
        if (isPlanet && method == SFChartMethod.cmOtherRet)
            made.StoredChart.RetOrArcPlanet1 = (byte)point.pointID1;
        return made;
    }

    /// <summary>The next return of the Moon to its natal phase from the Sun, from the date typed.</summary>
    private static TSF6Chart MakePhaseReturn(TSF6Chart chart, ETEventDetails template, ETEventDetails from)
    {
        // The search starts at the typed date and goes forward to the next phase return.
        double jd = TChartPoints.calcLunarPhaseReturnForChart(chart, -1.0, AppDefaults.shared.defPlanetOptions, from, ReturnCycleType.ReturnCycle_Next).JDUT;
        var made = Derived(chart.StoredChart, SFChartType.ctAnyReturn, SFChartMethod.cmOtherRet, AtlasSelectLocationVC.EventAtUT(template, jd));
        // Moon and Sun record the pair whose phase angle returns.
        made.StoredChart.RetOrArcPlanet1 = (byte)ChartPoint.Moon;
        made.StoredChart.RetOrArcPlanet2 = (byte)ChartPoint.Sun;
        return made;
    }

    /// <summary>Composite (midpoints of the two charts) or Davison (the chart of the midpoint in time and space).</summary>
    private TSF6Chart? MakeCombined(SF5ChartRecord natal)
    {
        var ac = AppController.shared;
        int partnerIndex = PartnerCombo.SelectedIndex;
        // The partner must exist and must differ from the base chart.
        if (partnerIndex < 0 || partnerIndex == SourceCombo.SelectedIndex || ac.selectedCharts[partnerIndex].chart is not { } partnerChart)
        {
            MessageBox.Show(this, "Choose a second, different chart to combine with.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
        ETEventDetails a = natal.NatalDetails, b = partnerChart.StoredChart.NatalDetails;
        // Named after both charts, e.g. "A & B".
        string name = $"{a.ChartName} & {b.ChartName}";
        if (subsidChartType == SubsidChartType.SubsidChartType_Composite)
        {
            // Composite keeps the base chart's event under the joint name and passes the partner's
            // event as base details; cmMidPoints selects the midpoint calculation.
            var composite = a.Clone();
            composite.ChartName = name;
            return Derived(natal, SFChartType.ctCombined, SFChartMethod.cmMidPoints, composite, b.Clone());
        }
        var place = new ETPlace();
        // Latitude is the plain mean, e.g. 40 and 50 give 45. The longitudes are brought into
        // 0..360 before their midpoint is taken, then into ±180, and the result is negated before
        // setFromLatLon.
        place.setFromLatLon((a.Place.Lati + b.Place.Lati) / 2.0, -AngleMath.range180(AngleMath.ShortArcMP(AngleMath.mod360(a.Place.Longi), AngleMath.mod360(b.Place.Longi))));
        // The template's zone is UT with offset 0, so where the atlas has no zone for this place,
        // EventAtUT keeps the time in UT.
        var template = new ETEventDetails(name, place, new ETDateTime(), new ETTimeZone("UT", 0), 0);
        // The moment is the mean of the two UT Julian days, e.g. 2451545.0 and 2451547.0 give
        // 2451546.0.
        return Derived(natal, SFChartType.ctCombined, SFChartMethod.cmDavison, AtlasSelectLocationVC.EventAtUT(template, (a.JDUT + b.JDUT) / 2.0), b.Clone());
    }

    /// <summary>A harmonic or antiscia chart of the natal chart; the harmonics of age at the date typed.</summary>
    private TSF6Chart? MakeTransform(SF5ChartRecord natal, ETEventDetails? typed)
    {
        var transform = (SubsidTransformType)TransformCombo.SelectedIndex;
        // The combo index is the SubsidTransformType, which also indexes TransformTypes.
        var (_, type, method) = TransformTypes[(int)transform];
        double harmonic = 0;
        // Only plain Harmonic reads a number, in the user's culture format, and it must be above
        // 0; the other transforms keep 0.
        if (transform == SubsidTransformType.SubsidTransformType_Harmonic
            && (!double.TryParse(HarmonicBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out harmonic) || harmonic <= 0))
        {
            MessageBox.Show(this, "Enter a harmonic number greater than zero.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
        // Without a date row, the transform uses the natal event itself.
        var made = Derived(natal, type, method, typed ?? natal.NatalDetails.Clone());
        // MultiPurpose carries the harmonic number, which is 0 for the age harmonics, antiscia and
        // duads.
        made.StoredChart.MultiPurpose = harmonic;
        return made;
    }

    /// <summary>The natal moment at the chosen location.</summary>
    private static TSF6Chart MakeRelocated(SF5ChartRecord natal, ETEventDetails template)
    {
        // The natal moment in UT, set at the chosen place, with its zone looked up for that place.
        var made = Derived(natal, SFChartType.ctNatal, SFChartMethod.cmRelocatedChart, AtlasSelectLocationVC.EventAtUT(template, natal.NatalDetails.JDUT));
        // The flag marks the natal-type chart as relocated.
        made.StoredChart.IsRelocated = true;
        return made;
    }
}
