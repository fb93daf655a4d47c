/*
 * Implements a WPF panel that searches backward or forward from an event's date and time for the
 * nearest occurrence of one chosen kind of event: an aspect between two points, a point at a
 * longitude, sign or house cusp, a point's return or station, or a lunation or eclipse. The popups
 * are filled from the radix chart's point definitions. Each popup item's tag is the index into
 * those definitions, and the selections are saved in AppDefaults. ActionPrev and ActionNext stop
 * any search that is still running, save the popups, build one DynReportJob and run it through
 * DynamicRun on a worker thread. Progress and finish callbacks come back through
 * IDynamicRunProgressUpdateProtocol and are marshalled to the UI thread. ProcessRunFinished picks
 * the event closest to the start time, moves _event to it, and tells the delegate.
 */
using RalreVia.AcsAtlas;
using RalreVia.Common;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Dynamic;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RalreVia.App.Windows;

/// <summary>
/// Interaction logic for EventSelectorVC.xaml
/// </summary>
public partial class EventSelectorVC : UserControl, IDynamicRunProgressUpdateProtocol
{
    /// <summary>
    /// Tag used by the "any" entry in the sign and house cusp popups; sign tags run 0 to 11 and
    /// house tags 1 to 12, so -1 never collides with them.
    /// </summary>
    private const int kTagAnyCusp = -1;
    /// <summary>
    /// 1 / 86400 ≈ 0.0000115741 days, added to a found event's Julian day before it is handed to
    /// the delegate.
    /// </summary>
    private const double kOneSecondInDays = 1.0 / (24 * 60 * 60);   // in Julian days

    /// <summary>
    /// Longitude aspect set with the minor aspects added. It feeds the aspect popup, the radix
    /// chart calculation and, as a clone, the station search.
    /// </summary>
    private TAspectSet _aspectSetAll = new();
    /// <summary>
    /// Created on the first search and reused afterwards, with this control as its progress target.
    /// </summary>
    private DynamicRun? _dynamicRun;
    /// <summary>
    /// Holds at most one job; SetupDynamicJob replaces it for every search.
    /// </summary>
    private List<DynReportJob> _jobs = new();
    /// <summary>
    /// Kept as a clone of what callers pass in and recalculated in SetRadixChart.
    /// </summary>
    private CalculatedChart _radixChart = new();
    /// <summary>
    /// Working copy of the event; a successful search overwrites its date, time and zone.
    /// </summary>
    private ETEventDetails _event = new();
    /// <summary>
    /// Every point popup's tag indexes this list, so the popups must be rebuilt whenever the list
    /// is.
    /// </summary>
    private List<TChartPointDefinition> _radixPointDefns = new();
    private List<TChartPointDefinition> _transitingPointDefns = new();

    /// <summary>
    /// True from the start of a run until ProcessRunFinished or a failure clears it. SearchForEvent
    /// polls it to wait for a previous run to end.
    /// </summary>
    private bool _reportIsRunning = false;
    /// <summary>
    /// Set by SearchForEvent to stop a run in progress and exposed through abortRun(); it is
    /// cleared again before the next run starts.
    /// </summary>
    private bool _abortRun = false;

    /// <summary>
    /// Direction of the current search; it selects the ReturnCycleType and how ProcessRunFinished
    /// picks the closest event.
    /// </summary>
    private bool _lookingForwardInTime = false;
    /// <summary>
    /// Remembered from the job setup so DynEventAsText can choose between the mundane and the radix
    /// wording.
    /// </summary>
    private bool _doMundaneSearch = false;

    /// <summary>
    /// True while the constructor fills the controls, so the selection and text handlers don't save
    /// half-built state to AppDefaults.
    /// </summary>
    private bool _isLoading = false;
    /// <summary>
    /// Longitude typed into TextPosition, parsed by TChartPoint.angleFromText; it is used only by
    /// the point-at-position search.
    /// </summary>
    private double _positionToFind = 0;

    /// <summary>
    /// The tag of each entry is its array index, and SearchForEvent casts it to LunEclType, so this
    /// order must line up with that enum.
    /// </summary>
    internal static readonly string[] lunEclTypeName = 
    {
        "New or Full Moon",
        "New Moon",
        "Full Moon",
        "Any Eclipse",
        "Solar Eclipse",
        "Lunar Eclipse",
        "Total Solar Eclipse",
        "Total Lunar Eclipse"
    };

    /// <summary>
    /// Receives the found time via eventDateTimeDidChangeTo, or noEventWasFound; it may be null, in
    /// which case nothing is notified.
    /// </summary>
    public IEventSelectorVCDelegate? @delegate { get; set; }
    public string caption 
    { 
        get 
        { 
            return TextFieldCaption.Text; 
        } 
        set 
        { 
            TextFieldCaption.Text = value; 
        }
    }

    /// <summary>
    /// Both directions go through Clone, so callers never hold _event itself. Setting a new event
    /// also clears the previous search result.
    /// </summary>
    public ETEventDetails @event 
    { 
        get 
        { 
            return _event.Clone(); 
        } 
        set
        { 
            _event = value.Clone();
            resetStatusLabelForNewEvent();
        }
    }

    /// <summary>
    /// The setter clones and recalculates the chart, then rebuilds the point popups.
    /// </summary>
    public CalculatedChart radixChart
    {
        get
        {
            return _radixChart;
        }
        set
        {
            SetRadixChart(value);
        }
    }

    /// <summary>
    /// Set only after ProcessRunFinished found an event; reset by resetStatusLabelForNewEvent and
    /// NoEventFound.
    /// </summary>
    public bool hasFoundAnEvent { get; private set; } = false;

    public string eventDescription { get; private set; } = "";

    /// <summary>
    /// Display text plus an integer tag. For point popups the tag is an index into
    /// _radixPointDefns; for the others it is an aspect ID, sign, house or type number.
    /// </summary>
    private sealed record PopupItem(string Title, int Tag);

    /// <summary>
    /// Order matters: the aspect set must exist before SetRadixChart calculates with it, and
    /// PopupPAspPType must be set before RepopulatePointsPopups, because the second aspect point
    /// list depends on it.
    /// </summary>
    public EventSelectorVC(ETEventDetails eventDetails, CalculatedChart radixChart)
    {
        InitializeComponent();

        _isLoading = true;
        _event = eventDetails.Clone();
        _aspectSetAll = new TAspectSet();
        _aspectSetAll.addMinorAspectsFromDicts(TAspectSet.minorAspectDicts);
        SetRadixChart(radixChart);

        // Clamped to 0..6 so a stale saved value still selects one of the tabs.
        SelectorTabControl.SelectedIndex = Math.Clamp(AppDefaults.shared.eventSelectorType, 0, 6);

        // True when the first selected chart is a transits chart. Combined with exactly one
        // selected chart, it forces both type popups to "Transiting".
        bool isTransitPlus = false;
        if (AppController.shared.numChartsSelected > 0)
        {
            isTransitPlus = AppController.shared.selectedCharts[0].chart?.StoredChart.isTransitsType() ?? false;
        }

        // Mundane or Transiting?
        bool isTransiting = isTransitPlus && AppController.shared.numChartsSelected == 1;

        // Each saved tag is reapplied after its popup is filled; SelectItemWithTag falls back to
        // the first item when the tag is no longer present.
        PopulatePopupWithAspects(PopupAspectAsp);
        SelectItemWithTag(PopupAspectAsp, AppDefaults.shared.popupAspectAsp);
        PopulatePopupWithType(PopupPAspPType);
        PopupPAspPType.SelectedIndex = Math.Clamp(AppDefaults.shared.popupPAspPType, 0, 1);
        if (isTransiting)
        {
            PopupPAspPType.SelectedIndex = 1; // mundane
        }

        PopulatePopupWithSigns(PopupSignCusp);
        SelectItemWithTag(PopupSignCusp, AppDefaults.shared.popupSignCusp);

        // The text is set while _isLoading is still true, so TextPosition_TextChanged doesn't
        // re-parse and re-save it.
        _positionToFind = AppDefaults.shared.positionToFind;
        TextPosition.Text = TChartPoint.angleAsText(_positionToFind, AngleType.Angle_Longitude, false, false, false);

        PopulatePopupWithHouseIngressTypes(PopupHouseCusp);
        SelectItemWithTag(PopupHouseCusp, AppDefaults.shared.popupHouseCusp);
        PopulatePopupWithType(PopupHouseType);
        PopupHouseType.SelectedIndex = Math.Clamp(AppDefaults.shared.popupHouseType, 0, 1);
        if (isTransiting)
        {
            PopupHouseType.SelectedIndex = 1; // mundane
        }

        PopulatePopupWithLunEclTypes(PopupLunEclType);
        SelectItemWithTag(PopupLunEclType, AppDefaults.shared.popupLunEclType);

        // Done after the type popups are set, since the second aspect popup lists all radix points
        // only when PopupPAspPType is 0.
        RepopulatePointsPopups();

        _isLoading = false;

        // Called after _isLoading is cleared only because it writes just the status label and
        // result fields.
        resetStatusLabelForNewEvent();
    }

    /// <summary>
    /// Shows the start point of the next search, for example "Search From" followed by the event's
    /// date, time and zone mnemonic.
    /// </summary>
    public void resetStatusLabelForNewEvent()
    {
        hasFoundAnEvent = false;
        eventDescription = "";
        StatusLabel.Text = $"Search From\n{_event.DateTime.dateAsString()} {_event.DateTime.timeAsString(false, false)} {_event.TimeZone.ZoneMnemonic}";
    }

    /// <summary>
    /// Calculates only when both the chart and its points are present. During construction, before
    /// IsInitialized, the constructor rebuilds the popups itself.
    /// </summary>
    private void SetRadixChart(CalculatedChart value)
    {
        _radixChart = value.Clone();
        if (_radixChart.chart != null && _radixChart.chartPoints != null)
        {
            _radixChart.calculateChart(_radixChart.chart, _radixChart.options, _radixChart.chartPoints, _aspectSetAll);
        }
        if (IsInitialized)
        {
            RepopulatePointsPopups();
        }
    }

    /// <summary>
    /// Falls back step by step: default displayed points, else the radix chart's own points;
    /// default transiting points, else a copy of the radix list. For Coords 2 both lists are
    /// replaced by the pointDefinitionsHelio of a TChartPointSet built from them.
    /// </summary>
    private void SetBasePointDefinitions()
    {
        _radixPointDefns = TChartPointSets.shared.pointsDefaultDisplayed.Select(p => p.Clone()).ToList();
        _transitingPointDefns = TChartPointSets.shared.pointsDefaultTransiting.Select(p => p.Clone()).ToList();
        if (_radixPointDefns.Count == 0 && _radixChart.chartPoints != null)
        {
            _radixPointDefns = _radixChart.chartPoints?.points.Select(p => ((TChartPointDefinition)p).Clone()).ToList() ?? new();
        }
        if (_transitingPointDefns.Count == 0)
        {
            _transitingPointDefns = _radixPointDefns.Select(p => p.Clone()).ToList();
        }
        if (_radixChart.chart?.StoredChart.Coords == 2) // heliocentric -> only points and no angles
        {
            TChartPointSet radixPointSet = new TChartPointSet(_radixPointDefns, "");
            _radixPointDefns = radixPointSet.pointDefinitionsHelio.Select(p => p.Clone()).ToList();
            TChartPointSet transitingPointSet = new TChartPointSet(_transitingPointDefns, "");
            _transitingPointDefns = transitingPointSet.pointDefinitionsHelio.Select(p => p.Clone()).ToList();
        }
    }
    
    /// <summary>
    /// Rebuilds every point popup from fresh definitions and reselects the saved tags, so indices
    /// stay consistent with the new _radixPointDefns.
    /// </summary>
    private void RepopulatePointsPopups()
    {
        SetBasePointDefinitions();

        PopulatePopupWithNonAnglePoints(PopupAspectP1);
        SelectItemWithTag(PopupAspectP1, AppDefaults.shared.popupAspectP1);
        if (PopupPAspPType.SelectedIndex == 0)
        {
            PopulatePopupWithRadixPoints(PopupAspectP2);
        }
        else
        {
            PopulatePopupWithNonAnglePoints(PopupAspectP2);
        }
        SelectItemWithTag(PopupAspectP2, AppDefaults.shared.popupAspectP2);

        PopulatePopupWithStationingPoints(PopupStationP1);
        SelectItemWithTag(PopupStationP1, AppDefaults.shared.popupStationP1);

        PopulatePopupWithNonAnglePoints(PopupSignP1);
        SelectItemWithTag(PopupSignP1, AppDefaults.shared.popupSignP1);

        PopulatePopupWithNonAnglePoints(PopupPositionP1);
        SelectItemWithTag(PopupPositionP1, AppDefaults.shared.popupPositionP1);

        PopulatePopupWithNonAnglePoints(PopupHouseP1);
        SelectItemWithTag(PopupHouseP1, AppDefaults.shared.popupHouseP1);

        PopulatePopupWithReturnPoints(PopupReturnP1);
        SelectItemWithTag(PopupReturnP1, AppDefaults.shared.popupReturnP1);
    }

    /// <summary>
    /// Lists every definition, angles and nodes included, with the captured counter i making each
    /// tag equal to the list position.
    /// </summary>
    private void PopulatePopupWithRadixPoints(ComboBox popup)
    {
        int i = 0;
        popup.ItemsSource = _radixPointDefns.Select(pointDef =>
        {
            PopupItem item = new PopupItem(Title: pointDef.getNoTheNameFull(), Tag: i);
            i += 1;
            return item;
        }).ToList();
        SelectItemWithTag(popup, 0);
    }

    /// <summary>
    /// Skips chart angles. Non-CP_Point types are mapped to NullChartPoint and land in the default
    /// branch, so only CP_Point nodes are dropped.
    /// </summary>
    private void PopulatePopupWithNonAnglePoints(ComboBox popup)
    {
        List<PopupItem> popupItems = new List<PopupItem>();
        for (int i = 0; i < _radixPointDefns.Count; i++)
        {
            TChartPointDefinition pointDef = _radixPointDefns[i];
            if (!pointDef.isChartAngle)
            {
                // Tags keep the original index i, so they can have gaps where angles or nodes were
                // skipped.
                switch (pointDef.pointType == TChartPointType.CP_Point ? (ChartPoint)pointDef.pointID1 : ChartPoint.NullChartPoint)
                {
                    case ChartPoint.NorthNode: // nodes are not offered as options in a search
                    case ChartPoint.SouthNode:
                        break;

                    default:
                        popupItems.Add(new PopupItem(Title: pointDef.getNoTheNameFull(), Tag: i));
                        break;
                }
            }
        }
        popup.ItemsSource = popupItems;
        SelectItemWithTag(popup, 0);
    }

    /// <summary>
    /// Only definitions whose isReturnablePoint is true, tagged by their index in _radixPointDefns.
    /// </summary>
    private void PopulatePopupWithReturnPoints(ComboBox popup)
    {
        List<PopupItem> popupItems = new List<PopupItem>();
        for (int i = 0; i < _radixPointDefns.Count; i++)
        {
            TChartPointDefinition pointDef = _radixPointDefns[i];
            if (pointDef.isReturnablePoint)
            {
                popupItems.Add(new PopupItem(Title: pointDef.getNoTheNameFull(), Tag: i));
            }
        }
        popup.ItemsSource = popupItems;
        SelectItemWithTag(popup, 0);
    }

    /// <summary>
    /// Only definitions with isRetrograding set are offered for a station search.
    /// </summary>
    private void PopulatePopupWithStationingPoints(ComboBox popup)
    {
        List<PopupItem> popupItems = new List<PopupItem>();
        for (int i = 0; i < _radixPointDefns.Count; i++)
        {
            TChartPointDefinition pointDef = _radixPointDefns[i];
            if (pointDef.isRetrograding)
            {
                popupItems.Add(new PopupItem(Title: pointDef.getNoTheNameFull(), Tag: i));
            }
        }
        popup.ItemsSource = popupItems;
        SelectItemWithTag(popup, 0);
    }

    /// <summary>
    /// Tags are aspect IDs cast to int, which SetupDynamicJob casts back to TAspectID. An empty
    /// aspect list leaves nothing selected.
    /// </summary>
    private void PopulatePopupWithAspects(ComboBox popup)
    {
        List<PopupItem> popupItems = new List<PopupItem>();
        foreach (TAspectDefn aspectRec in _aspectSetAll.AspectRecsLongitude)
        {
            popupItems.Add(new PopupItem(Title: Aspects.aspectNameAsVerb(aspectRec.Name), Tag: (int)aspectRec.AspectID));
        }
        popup.ItemsSource = popupItems;
        if (popupItems.Count > 0)
        {
            SelectItemWithTag(popup, popupItems[0].Tag);
        }
    }

    /// <summary>
    /// First entry is "Any Hs Cusp" with kTagAnyCusp, followed by houses 1 to 12 tagged with their
    /// number, for example "3rd Hs Cusp" with tag 3.
    /// </summary>
    private static void PopulatePopupWithHouseIngressTypes(ComboBox popup)
    {
        List<PopupItem> popupItems = new List<PopupItem>
        {
            new PopupItem(Title: "Any Hs Cusp", Tag: kTagAnyCusp)
        };
        for (int i = 1; i <= 12; i++)
        {
            popupItems.Add(new PopupItem(Title: $"{OrdinalString(i)} Hs Cusp", Tag: i));
        }
        popup.ItemsSource = popupItems;
        SelectItemWithTag(popup, kTagAnyCusp);
    }

    /// <summary>
    /// First entry is "any sign" with kTagAnyCusp; sign i (0 to 11) is labelled with the longitude
    /// i * 30, so the list index is always tag + 1.
    /// </summary>
    private static void PopulatePopupWithSigns(ComboBox popup)
    {
        List<PopupItem> items = new List<PopupItem>
        {
            new PopupItem(Title: "0° Any Sign", Tag: kTagAnyCusp)
        };
        for (int i = 0; i <= 11; i++)
        {
            items.Add(new PopupItem(Title: TChartPoint.angleAsText(i * 30, AngleType.Angle_Longitude, false, false, false), Tag: i));
        }
        popup.ItemsSource = items;
        SelectItemWithTag(popup, kTagAnyCusp);
    }

    private static void PopulatePopupWithLunEclTypes(ComboBox popup)
    {
        popup.ItemsSource = lunEclTypeName.Select((name, i) => new PopupItem(Title: name, Tag: i)).ToList();
        SelectItemWithTag(popup, 0);
    }

    /// <summary>
    /// Index 0 is Radix and index 1 is Transiting; callers read SelectedIndex, not the tag, and the
    /// two are equal.
    /// </summary>
    private static void PopulatePopupWithType(ComboBox popup)
    {
        List<PopupItem> items = new List<PopupItem>
        {
            new PopupItem(Title:"Radix", 0),
            new PopupItem(Title:"Transiting", 1)
        };
        popup.ItemsSource = items;
        popup.SelectedIndex = 0;
    }

    /// <summary>
    /// Examples: 1 gives "1st", 2 gives "2nd", 11, 12 and 13 give "11th", "12th" and "13th" through
    /// the last-two-digit check, and 21 gives "21st".
    /// </summary>
    private static string OrdinalString(int n)
    {
        int lastTwoDig = n % 100;
        if (lastTwoDig >= 11 && lastTwoDig <= 13)
        {
            return $"{n}th";
        }
        else
        {
            return (n % 10) switch
            {
                1 => $"{n}st",
                2 => $"{n}nd",
                3 => $"{n}rd",
                _ => $"{n}th",
            };
        }
    }

    /// <summary>
    /// Selects the item with a matching tag; otherwise it selects the first item, or nothing when
    /// the popup is empty.
    /// </summary>
    private static void SelectItemWithTag(ComboBox popup, int tag)
    {
        if (popup.ItemsSource is IEnumerable<PopupItem> items)
        {
            PopupItem? item = items.FirstOrDefault(i => i.Tag == tag);
            if (item != null)
            {
                popup.SelectedItem = item;
                return;
            }
        }

        popup.SelectedIndex = popup.Items.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// Has a side effect: when nothing is selected but items exist, it selects the first one and
    /// returns its tag. An empty popup returns 0.
    /// </summary>
    private static int SelectedTag(ComboBox popup)
    {
        if (popup.SelectedItem is PopupItem item)
        {
            return item.Tag;
        }

        if (popup.Items.Count > 0)
        {
            popup.SelectedIndex = 0;
            PopupItem? selected = popup.SelectedItem as PopupItem;
            if (selected != null)
            {
                return selected.Tag;
            }
        }

        return 0;
    }

    /// <summary>
    /// async void because it is a WPF click handler; the search direction must be set before
    /// SearchForEvent reads it.
    /// </summary>
    private async void ActionPrev(object sender, RoutedEventArgs e)
    {
        _lookingForwardInTime = false;
        await SearchForEvent();
    }

    private async void ActionNext(object sender, RoutedEventArgs e)
    {
        _lookingForwardInTime = true;
        await SearchForEvent();
    }

    /// <summary>
    /// A second click while a run is active raises the abort flag and polls every 20 ms until the
    /// run clears _reportIsRunning, so two runs never share _dynamicRun.
    /// </summary>
    private async Task SearchForEvent()
    {
        _abortRun = true;
        while (_reportIsRunning)
        {
            await Task.Delay(20);
        }

        // Persisting first means the tags read below match what AppDefaults holds.
        SavePopupSelections();

        // Lunation and eclipse searches don't use a dynamic job; SetupDynamicJob would throw for
        // this tab.
        if (SelectorTabControl.SelectedIndex == (int)EventSelectorType.EventSelector_LunationAndEclipse)
        {
            SearchForLunationOrEclipse((LunEclType)SelectedTag(PopupLunEclType));
            return;
        }
        SetupDynamicJob();
        await RunSelectedDynamicJob();
    }

    /// <summary>
    /// Builds exactly one job for the current tab. The direction becomes ReturnCycle_Next or
    /// ReturnCycle_Previous, and every point popup tag is used directly as an index into
    /// _radixPointDefns.
    /// </summary>
    private void SetupDynamicJob()
    {
        DynReportJob? job = null;
        int point1Tag;
        ReturnCycleType returnCycle = _lookingForwardInTime ? ReturnCycleType.ReturnCycle_Next : ReturnCycleType.ReturnCycle_Previous;
        EventSelectorType eventType = (EventSelectorType)SelectorTabControl.SelectedIndex;

        switch (eventType)
        {
            case EventSelectorType.EventSelector_PointAspectPoint:
                point1Tag = SelectedTag(PopupAspectP1);
                // point1Tag is reused for the second point, so p1 must be built before it is
                // overwritten.
                TChartPoint p1 = new TChartPoint(_radixPointDefns[point1Tag]);
                point1Tag = SelectedTag(PopupAspectP2);
                TChartPoint p2 = new TChartPoint(_radixPointDefns[point1Tag]);
                TAspectID AspectID = (TAspectID)SelectedTag(PopupAspectAsp);
                _doMundaneSearch = PopupPAspPType.SelectedIndex == 1;
                job = DynReportJob.createJobForPointAspectPoint(_radixChart, p1, AspectID, p2, _event, returnCycle, _doMundaneSearch);
                _jobs = new List<DynReportJob> { job };
                break;

            case EventSelectorType.EventSelector_PointAtPosition:
                point1Tag = SelectedTag(PopupPositionP1);
                TChartPoint point = new TChartPoint(_radixPointDefns[point1Tag]);
                job = DynReportJob.createJobForPointReturn(_radixChart,
                                                           point,
                                                           _positionToFind,
                                                           _event,
                                                           returnCycle,
                                                           1);
                _jobs = new List<DynReportJob> { job };
                break;

            case EventSelectorType.EventSelector_PointAtSign:
                point1Tag = SelectedTag(PopupSignP1);
                point = new TChartPoint(_radixPointDefns[point1Tag]);
                // "Any sign" becomes an ingress job. Otherwise the list index gives the longitude:
                // index 3, which is tag 2, gives (3 - 1) * 30 = 60°, searched as a point return.
                if (SelectedTag(PopupSignCusp) == kTagAnyCusp)
                {
                    job = DynReportJob.createJobForAnySignIngress(_radixChart, point, _event, returnCycle);
                }
                else
                {
                    double position = (PopupSignCusp.SelectedIndex - 1) * 30;
                    job = DynReportJob.createJobForPointReturn(_radixChart,
                                                                   point,
                                                                   position,
                                                                   _event,
                                                                   returnCycle,
                                                                   1);
                }
                _jobs = new List<DynReportJob> { job };
                break;

            case EventSelectorType.EventSelector_PointAtCusp:
                point1Tag = SelectedTag(PopupHouseP1);
                point = new TChartPoint(_radixPointDefns[point1Tag]);
                // Index 1 in the type popup selects a mundane search; a house tag of kTagAnyCusp
                // is passed through unchanged.
                _doMundaneSearch = PopupHouseType.SelectedIndex == 1;
                int hsCusp = SelectedTag(PopupHouseCusp);
                job = DynReportJob.createJobForAnyHouseIngress(_radixChart,
                                                               point,
                                                               hsCusp,
                                                               _event,
                                                               returnCycle,
                                                               _doMundaneSearch);
                _jobs = new List<DynReportJob> { job };
                break;

            // Uses the calculated radix point, if found by isSamePoint, so the natal longitude is
            // known; otherwise it falls back to an uncalculated point built from the definition.
            case EventSelectorType.EventSelector_PointReturn:
                point1Tag = SelectedTag(PopupReturnP1);
                TChartPointDefinition pointDef = _radixPointDefns[point1Tag];
                TChartPoint? foundPoint = _radixChart.chartPoints?.points.FirstOrDefault(point => point.isSamePoint(pointDef));
                foundPoint ??= new TChartPoint(pointDef);
                point = foundPoint;
                double posToFind = point.positionCelestial.longitude;
                // A longitude of -1 is searched as 0°.
                if (posToFind == -1)
                {
                    posToFind = 0;
                }
                job = DynReportJob.createJobForPointReturn(_radixChart,
                                                           point,
                                                           posToFind,
                                                           _event,
                                                           returnCycle,
                                                           1);
                _jobs = new List<DynReportJob> { job };
                break;

            // The method selection is built by hand with the progressions type, the stationary
            // event only, and a single point. pointDefinitionsTo is set to the same list object as
            // pointDefinitionsFrom.
            case EventSelectorType.EventSelector_PointAtStation:
                DynMethodSelection dynMethodSelection = new DynMethodSelection();
                dynMethodSelection.setDefaultMethodWithDynamicType(TDynamicType.Dyn_Progs);
                point1Tag = SelectedTag(PopupStationP1);
                dynMethodSelection.dynEvents = new HashSet<TDynEvent> { TDynEvent.Evt_Stationary };
                dynMethodSelection.pointDefinitionsFrom.Clear();
                dynMethodSelection.pointDefinitionsFrom.Add(_radixPointDefns[point1Tag]);
                dynMethodSelection.pointDefinitionsTo = dynMethodSelection.pointDefinitionsFrom;
                // The aspects are switched off on the clone rather than on _aspectSetAll, which
                // the aspect popup and the radix chart still use.
                TAspectSet aspectSet = _aspectSetAll.Clone();
                // Switch off all aspects
                foreach (TAspectDefn aspectRec in aspectSet.AspectRecsLongitude)
                {
                    aspectRec.IsOn = false;
                }
                dynMethodSelection.aspectSet = aspectSet;
                RalreVia.Common.Dynamic.TimeSpan timeSpan = RalreVia.Common.Dynamic.TimeSpan.createTimeSpanForPointStation(
                    _radixPointDefns[point1Tag],
                    _event,
                    returnCycle);
                job = new DynReportJob("EventSelector", "", timeSpan, new List<DynMethodSelection> { dynMethodSelection });

                _jobs = new List<DynReportJob> { job };
                break;

            // Reached for the lunation and eclipse tab or any index without a case here.
            default:
                throw new InvalidOperationException("Invalid value for eventSelectorType - does not work with dynamic job.");
        }
    }

    /// <summary>
    /// Runs the single job on a worker thread. Results are not handled after the await but in
    /// ProcessRunFinished, reached through runFinished on the UI thread.
    /// </summary>
    private async Task RunSelectedDynamicJob()
    {
        if (_jobs.Count == 0)
        {
            SetupDynamicJob();
        }
        // Created once with this control as the progress, abort and finish target.
        _dynamicRun ??= new DynamicRun(this);

        DynReportJob? dynReportJob = _jobs[0].Clone();
        _dynamicRun.setupWithJob(dynReportJob, _radixChart, AppDefaults.shared.defPlaceHome);

        // Cleared only now, after SearchForEvent has waited for the previous run to stop.
        _abortRun = false;
        _reportIsRunning = true;
        StatusLabel.Text = "";
        ProgressIndicator.Value = 0;
        ProgressIndicator.Visibility = Visibility.Visible;
        try
        {
            await Task.Run(() =>
            {
                _dynamicRun.runSearchGoingForward(_lookingForwardInTime);
            });
        }
        catch (Exception ex)
        {
            _reportIsRunning = false;
            ProgressIndicator.Visibility = Visibility.Hidden;
            NoEventFound("Event search failed: " + ex.Message);
        }
    }

    //
    // IDynamicRunProgressUpdateProtocol implementations
    //

    public void dynamicRunProgressUpdate(string methodName, string status, float itemsToDo, float itemsDone)
    {
        // Called from the worker thread, so UI updates are queued to the dispatcher. itemsToDo of
        // 0 skips the division; 25 of 200 gives 12.5%.
        Dispatcher.BeginInvoke(() =>
        {
            StatusLabel.Text = "Searching...";
            if (itemsToDo > 0)
            {
                ProgressIndicator.Value = Math.Clamp((itemsDone / itemsToDo) * 100.0, 0.0, 100.0);
            }
        });
    }

    /// <summary>
    /// Read by the running search and set by SearchForEvent when a new search preempts the current
    /// one.
    /// </summary>
    public bool abortRun()
    {
        return _abortRun;
    }

    /// <summary>
    /// Marshals to the UI thread, since ProcessRunFinished touches controls and _event.
    /// </summary>
    public void runFinished()
    {
        Dispatcher.BeginInvoke(ProcessRunFinished);
    }

    /// <summary>
    /// Sorts the events by date and counts those before the start Julian day. For events at 10, 20
    /// and 30 with a start of 25, the count is 2: a forward search takes 30 and a backward one
    /// takes 20. A start of 5 gives -1 backward, and a start of 35 gives 3 forward; both fall
    /// outside the list and are reported as not found.
    /// </summary>
    private void ProcessRunFinished()
    {
        _abortRun = false;
        _reportIsRunning = false;
        ProgressIndicator.Visibility = Visibility.Hidden;

        if (_dynamicRun?.dynReportEvents is not DynamicReportEvents dynEvents)
        {
            NoEventFound("No event found");
            return;
        }

        dynEvents.setSortOrder(TSortOrder.Sort_Date, null);
        double julDayStart = _event.JDUT;
        int indexClosestEvent = 0;

        // Find the event closest to _event.JDUT:
        // the one immediately before _event.JDUT if going backwards in time, or the one at or immediately after it

        foreach (TDynamicEvent selectedEvent in dynEvents.dynamicEvents)
        {
            if (selectedEvent.julDayUT >= julDayStart)
            {
                break;
            }
            indexClosestEvent += 1;
        }

        if (!_lookingForwardInTime)
        {
            indexClosestEvent -= 1;
        }

        if (indexClosestEvent >= 0 && indexClosestEvent < dynEvents.dynamicEvents.Count)
        {
            TDynamicEvent dynEvent = dynEvents.dynamicEvents[indexClosestEvent];
            // The delegate gets a time one second after the event, while SetEventFromJDUT stores
            // the exact Julian day in _event.
            DateTime timeFound = ETEventDetails.dateFromJDUT(dynEvent.julDayUT + kOneSecondInDays);
            hasFoundAnEvent = true;
            @delegate?.eventDateTimeDidChangeTo(timeFound);
            SetEventFromJDUT(dynEvent.julDayUT);
            eventDescription = DynEventAsText(dynEvent);
            StatusLabel.Text = $"{eventDescription}\n{_event.DateTime.dateAsString()} {_event.DateTime.timeAsString(false, false)} {_event.TimeZone.ZoneMnemonic}";
        }
        else
        {
            // The run status distinguishes a search that ran past the ephemeris from one that
            // simply found nothing.
            NoEventFound(_dynamicRun.runStatus == DynamicRunStatus.DynamicRun_TerminatedEphemerisOutOfBounds
                ? "Beyond ephemeris range"
                : "No event found");
        }
    }

    /// <summary>
    /// methodID indexes the job's method selections and dynPointID indexes their point lists.
    /// Returns "" when the run has no job.
    /// </summary>
    private string DynEventAsText(TDynamicEvent dynEvent)
    {
        if (_dynamicRun?.dynReportRun?.dynReportJob is not DynReportJob dynReportJob)
        {
            return "";
        }

        DynMethodSelection dynMethodSelection = dynReportJob.dynMethodSelections[dynEvent.methodID];
        TChartPointDefinition point1 = dynMethodSelection.pointDefinitionsFrom[dynEvent.dynPointID[0]];
        EventSelectorType eventType = (EventSelectorType)SelectorTabControl.SelectedIndex;

        switch (eventType)
        {
            case EventSelectorType.EventSelector_PointAspectPoint:
                string aspectName = dynMethodSelection.aspectSet?.aspectDefnForID(dynEvent.dynAspectID)?.Abbr ?? "";
                TChartPointDefinition point2 = dynMethodSelection.pointDefinitionsTo[dynEvent.dynPointID[1]];
                // A mundane search names both points. A radix search gives the second point as its
                // longitude, taken from dynPos[1].
                if (_doMundaneSearch)
                {
                    return $"{point1.abbrFull} {aspectName} {point2.abbrFull}";
                }
                return $"{point1.getAbbrFull()} {aspectName} {TChartPoint.angleAsText(dynEvent.dynPos[1], AngleType.Angle_Longitude, false, false, true)}";

            case EventSelectorType.EventSelector_PointAtStation:
                // Hit_StationDirect gives "Direct"; every other station event type is worded as
                // "Retro".
                return $"{point1.getAbbrFull()} turns {(dynEvent.dynEventType == TReportEvent.Hit_StationDirect ? "Direct" : "Retro")} at {TChartPoint.angleAsText(dynEvent.dynPos[0], AngleType.Angle_Longitude, false, false, true)}";

            case EventSelectorType.EventSelector_PointAtSign:
            case EventSelectorType.EventSelector_PointAtPosition:
                return $"{point1.getAbbrFull()} at {TChartPoint.angleAsText(dynEvent.dynPos[0], AngleType.Angle_Longitude, false, false, false)}";

            case EventSelectorType.EventSelector_PointAtCusp:
                return $"{point1.getAbbrFull()} at {TChartPoint.angleAsText(dynEvent.dynPos[0], AngleType.Angle_Longitude, false, false, true)}";

            case EventSelectorType.EventSelector_PointReturn:
                return $"{point1.getAbbrFull()} returns to {TChartPoint.angleAsText(dynEvent.dynPos[0], AngleType.Angle_Longitude, false, false, true)}";

            default:
                return "Invalid Dynamic Type";
        }
    }

    /// <summary>
    /// The zone is set to UT first so setFromJD reads the Julian day as UT. The atlas lookup then
    /// replaces the zone; if it throws, the event keeps UT.
    /// </summary>
    private void SetEventFromJDUT(double jdUT)
    {
        _event.TimeZone.setFromString("UT", _event.Place.Longi);
        _event.DateTime.setFromJD(jdUT);
        try
        {
            ACSAtlas.shared.lookupTimeZoneForEvent(_event, false, true);
        }
        catch { } // Ignore lack of Internet or Atlas error
    }

    /// <summary>
    /// Clears the result state so hasFoundAnEvent and eventDescription never describe an earlier
    /// search.
    /// </summary>
    private void NoEventFound(string text)
    {
        StatusLabel.Text = text;
        eventDescription = "";
        hasFoundAnEvent = false;
        @delegate?.noEventWasFound();
    }

    //
    // SelectionChanged actions
    //

    private void SelectorTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged is a bubbling routed event, so changes in the ComboBoxes inside the
        // tabs also arrive here; only the tab control's own changes are saved.
        if (_isLoading || e.OriginalSource != SelectorTabControl)
        {
            return;
        }
        AppDefaults.shared.eventSelectorType = SelectorTabControl.SelectedIndex;
        AppDefaults.shared.Save();
    }

    private void PopupItemSelected(object sender, SelectionChangedEventArgs e)
    {
        if (_isLoading)
        {
            return;
        }
        // Changing the aspect type switches the second point popup between all radix points and
        // non-angle points, so the point popups are rebuilt before saving.
        if (sender == PopupPAspPType)
        {
            RepopulatePointsPopups();
            AppDefaults.shared.popupPAspPType = PopupPAspPType.SelectedIndex;
            AppDefaults.shared.Save();
        }
        else
        {
            SavePopupSelections();
        }
    }

    /// <summary>
    /// Point and house tags are saved as indices into _radixPointDefns, so they keep meaning only
    /// while that list keeps the same order.
    /// </summary>
    private void SavePopupSelections()
    {
        AppDefaults.shared.popupAspectP1 = SelectedTag(PopupAspectP1);
        AppDefaults.shared.popupAspectAsp = SelectedTag(PopupAspectAsp);
        AppDefaults.shared.popupAspectP2 = SelectedTag(PopupAspectP2);
        // The two type popups are stored by SelectedIndex rather than tag; for them the two values
        // are equal.
        AppDefaults.shared.popupPAspPType = PopupPAspPType.SelectedIndex;
        AppDefaults.shared.popupStationP1 = SelectedTag(PopupStationP1);
        AppDefaults.shared.popupSignP1 = SelectedTag(PopupSignP1);
        AppDefaults.shared.popupSignCusp = SelectedTag(PopupSignCusp);
        AppDefaults.shared.popupPositionP1 = SelectedTag(PopupPositionP1);
        AppDefaults.shared.popupHouseP1 = SelectedTag(PopupHouseP1);
        AppDefaults.shared.popupHouseCusp = SelectedTag(PopupHouseCusp);
        AppDefaults.shared.popupHouseType = PopupHouseType.SelectedIndex;
        AppDefaults.shared.popupReturnP1 = SelectedTag(PopupReturnP1);
        AppDefaults.shared.popupLunEclType = SelectedTag(PopupLunEclType);
        AppDefaults.shared.Save();
    }

    /// <summary>
    /// Re-parses and saves on every keystroke; this includes the text written back by
    /// FormatPositionText.
    /// </summary>
    private void TextPosition_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isLoading)
        {
            return;
        }
        _positionToFind = TChartPoint.angleFromText(TextPosition.Text);
        AppDefaults.shared.positionToFind = _positionToFind;
        AppDefaults.shared.Save();
    }

    /// <summary>
    /// Leaving the field normalises the typed angle to the standard longitude text.
    /// </summary>
    private void TextPosition_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        FormatPositionText();
    }

    /// <summary>
    /// Enter normalises the text and drops focus; marking the event handled keeps the key from
    /// reaching other handlers.
    /// </summary>
    private void TextPosition_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        FormatPositionText();
        Keyboard.ClearFocus();
        e.Handled = true;
    }

    /// <summary>
    /// Setting Text triggers TextPosition_TextChanged, which parses the formatted text again and
    /// saves it.
    /// </summary>
    private void FormatPositionText()
    {
        _positionToFind = TChartPoint.angleFromText(TextPosition.Text);
        TextPosition.Text = TChartPoint.angleAsText(_positionToFind, AngleType.Angle_Longitude, false, false, false);
    }
}
