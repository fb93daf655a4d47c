/*
 * Shows one interpretation entry in a small WebView2 window. The same entry can also be rendered
 * through the shared HTML renderer for the report. Static helpers turn dynamic events, or a group
 * of events from a run's report grouping, into a ReportEntry. This entry holds event detail lines
 * and interpretation text looked up by event type. The helpers then hand it to a popup obtained
 * from AppController. Every re-render goes through NavigateToReportEntry, whether it comes from
 * setting an entry or from an appearance change that AppController broadcasts. After each
 * successful navigation, a script measures the content and the browser height is clamped to the
 * frame limits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using RalreVia.Common;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartInterps;
using RalreVia.Common.Dynamic;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;

namespace RalreVia.App.Windows;

/// <summary>
/// Single-entry popup analogue of the HTML interpretation report. It intentionally
/// has no tabs, splitter, or tree, to support transit/progressed/solar arc detail rows
/// cleanly. It renders through <see cref="InterpsHtmlRenderer"/>, so the visual appearance
/// follows the HTML template files rather than a hand-built WPF rendering.
/// </summary>
public partial class InterpsPopupController : Window
{
    /// <summary>
    /// Limits for the browser's height, in WPF units; the measured content height plus the fudge
    /// value is clamped into this range.
    /// </summary>
    private const double kFrameHeightMin = 100.0;
    private const double kFrameHeightMax = 400.0;
    private const double kContentHeightFudge = 0.0;

    /// <summary>
    /// Lowercase property names match the object returned by the measuring script, since
    /// System.Text.Json matches names case-sensitively by default.
    /// </summary>
    private sealed class Size2
    {
        public double w { get; set; }
        public double h { get; set; }
    }

    /// <summary>
    /// Kept so appearance changes can regenerate the page for the entry currently shown.
    /// </summary>
    private ReportEntry? _reportEntry;

    public InterpsPopupController()
    {
        InitializeComponent();
        // Starts at the minimum height until the first navigation reports the real content height.
        PopupBrowser.Height = kFrameHeightMin;
        // Unsubscribing on Closed stops the shared controller from calling into a window that has
        // already closed.
        Closed += (_, _) => AppController.shared.ChartAppearanceInvalidated -= AppController_ChartAppearanceInvalidated;
        AppController.shared.ChartAppearanceInvalidated += AppController_ChartAppearanceInvalidated;
    }

    public void invalidateAppearance()
    {
        if (_reportEntry != null)
        {
            NavigateToReportEntry(_reportEntry);
        }
    }

    private void AppController_ChartAppearanceInvalidated(object? sender, EventArgs e)
    {
        invalidateAppearance();
    }

    public ReportEntry? ReportEntry => _reportEntry;

    /// <summary>
    /// Positions the window at the given screen point, or centres it, and shows it modelessly.
    /// </summary>
    public static InterpsPopupController ShowReportEntry(Window? owner, ReportEntry reportEntry, Point? screenLocation = null)
    {
        InterpsPopupController popup = new InterpsPopupController();
        popup.SetReportEntry(reportEntry);

        if (screenLocation.HasValue)
        {
            popup.Left = screenLocation.Value.X;
            popup.Top = screenLocation.Value.Y;
        }
        else
        {
            popup.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        popup.Show();
        return popup;
    }

    /// <summary>
    /// Shows the event's detail lines, including its title line, above its interpretation text.
    /// </summary>
    public static InterpsPopupController? ShowDynInterpsForEvent(Window? owner, TDynamicEvent dynEvent, DynamicRun dynamicRun, TEventListColumns eventListColumns)
    {
        string eventDetailText = eventDetailTextForDynEvent(dynEvent, dynamicRun, eventListColumns, omitEventTitle: false);
        return dynEventInterps(dynEvent, eventDetailText, dynamicRun, owner);
    }

    /// <summary>
    /// Builds combined details for all events at <paramref name="itemId"/> in
    /// <c>dynamicRun.dynReportEvents.exlGroupsEx</c> (listbox/report grouping), then
    /// resolves interpretations using the last event at that row.
    /// </summary>
    public static InterpsPopupController? ShowDynInterpsForGroup(
        Window? owner,
        int itemId,
        DynamicRun dynamicRun,
        TEventListColumns eventListColumns)
    {
        // An index outside the grouping list, or a run with no report events, yields no popup.
        if (dynamicRun.dynReportEvents == null
            || itemId < 0
            || itemId >= dynamicRun.dynReportEvents.exlGroupsEx.Count)
        {
            return null;
        }

        List<TDynamicEvent>? events = dynamicRun.dynReportEvents.exlGroupsEx[itemId];
        if (events == null || events.Count == 0)
        {
            return null;
        }

        StringBuilder allEventDetails = new StringBuilder();
        TDynamicEvent firstDynEvent = events[0];
        // Only the first event's details include the title line; later events add just their date,
        // time and position lines.
        bool omitTitleForSubsequentLines = false;

        foreach (TDynamicEvent dynEvent in events)
        {
            // After the loop this variable holds the last event, and that event alone selects the
            // interpretation. For three grouped events, the text holds three detail blocks, each
            // followed by a blank line, and the interpretation comes from events[2].
            firstDynEvent = dynEvent;
            string detail = eventDetailTextForDynEvent(
                firstDynEvent,
                dynamicRun,
                eventListColumns,
                omitTitleForSubsequentLines);
            omitTitleForSubsequentLines = true;
            allEventDetails.Append(detail);
            allEventDetails.Append("\n\n");
        }

        return dynEventInterps(firstDynEvent, allEventDetails.ToString(), dynamicRun, owner);
    }

    /// <summary>
    /// Attempts to read transit interpretation text for an event. Returns false when the
    /// event does not have standard planetary transit interpretations.
    /// </summary>
    public static bool TryGetDynEventInterpText(
        TDynamicEvent dynEvent,
        DynamicRun dynamicRun,
        out string interpText)
    {
        StringBuilder sb = new StringBuilder();
        bool hasInterps = dynEventInterps(dynEvent, dynamicRun, sb);
        // On failure the out text is empty, even when the buffer holds the "no interpretations"
        // message.
        interpText = hasInterps ? sb.ToString() : "";
        return hasInterps;
    }

    public void SetReportEntry(ReportEntry reportEntry)
    {
        _reportEntry = reportEntry;
        // An empty title falls back to a generic window title.
        Title = reportEntry.title.Length == 0 ? "Interpretation" : reportEntry.title;
        NavigateToReportEntry(reportEntry);

        // Activation is only meaningful once the window is shown; a popup not yet shown is
        // activated by Show.
        if (IsVisible)
        {
            Activate();
        }
    }

    private static string eventDetailTextForDynEvent(
        TDynamicEvent dynEvent,
        DynamicRun dynamicRun,
        TEventListColumns eventListColumns,
        bool omitEventTitle)
    {
        // Without a report run no columns can be read, so the detail is empty.
        if (dynamicRun.dynReportRun == null)
        {
            return "";
        }

        StringBuilder sb = new StringBuilder();
        if (!omitEventTitle)
        {
            sb.Append(eventListColumns.reportEventAsText(dynEvent, dynamicRun.dynReportRun, false, false));
            sb.Append('\n');
        }

        // One definition and one data object are reused for every column; only columnType, and
        // later PID, change between reads.
        TEventListColumnData data = new TEventListColumnData();
        TEventListColumnDef def = new TEventListColumnDef
        {
            LocationID = 0,
            PID = 0
        };

        def.columnType = TEventListColumnType.elct_Date;
        eventListColumns.getEventListColumnDataForColumnDef(def, dynEvent, dynamicRun.dynReportRun, data);
        sb.Append(data.text);

        def.columnType = TEventListColumnType.elct_Time;
        eventListColumns.getEventListColumnDataForColumnDef(def, dynEvent, dynamicRun.dynReportRun, data);
        sb.AppendFormat("\n{0}", data.text);

        def.columnType = TEventListColumnType.elct_ZoneAbbr;
        eventListColumns.getEventListColumnDataForColumnDef(def, dynEvent, dynamicRun.dynReportRun, data);
        sb.AppendFormat("  {0}", data.text);

        def.columnType = TEventListColumnType.elct_ZoneHrs;
        eventListColumns.getEventListColumnDataForColumnDef(def, dynEvent, dynamicRun.dynReportRun, data);
        sb.AppendFormat("  [{0}]", data.text);

        def.columnType = TEventListColumnType.elct_PointName;
        eventListColumns.getEventListColumnDataForColumnDef(def, dynEvent, dynamicRun.dynReportRun, data);
        sb.AppendFormat("\n{0}", data.text);

        def.columnType = TEventListColumnType.elct_PositionMins;
        eventListColumns.getEventListColumnDataForColumnDef(def, dynEvent, dynamicRun.dynReportRun, data);
        sb.AppendFormat(" {0}", data.text);

        def.columnType = TEventListColumnType.elct_Direction;
        eventListColumns.getEventListColumnDataForColumnDef(def, dynEvent, dynamicRun.dynReportRun, data);
        sb.Append(data.text);

        def.columnType = TEventListColumnType.elct_House;
        eventListColumns.getEventListColumnDataForColumnDef(def, dynEvent, dynamicRun.dynReportRun, data);
        // The house column is shown as an ordinal in brackets only when its text parses as an
        // integer; otherwise nothing is appended.
        if (int.TryParse(data.text, out int relativeNum))
        {
            sb.AppendFormat(" [{0}]", GlyphHelper.OrdinalString(relativeNum));
        }

        // Ingress, egress, at-start or at-end, station and eclipse events involve one point, so
        // they stop here. Every other event type adds a second line for the second point.
        switch (dynEvent.dynEventType)
        {
            case TReportEvent.Hit_SignIngress:
            case TReportEvent.Hit_HouseIngress:
            case TReportEvent.Hit_SignEgress:
            case TReportEvent.Hit_HouseEgress:
            case TReportEvent.Hit_SignAtStart:
            case TReportEvent.Hit_HouseAtStart:
            case TReportEvent.Hit_SignAtEnd:
            case TReportEvent.Hit_HouseAtEnd:
            case TReportEvent.Hit_StationRetro:
            case TReportEvent.Hit_StationDirect:
            case TReportEvent.Hit_EclipseSolar:
            case TReportEvent.Hit_EclipseLunar:
                break;

            default:
                // PID 1 selects the second point of the event.
                def.PID = 1;
                // The pointDefinition value left from the first point's reads is cleared before
                // the second point's columns are read into the same data object.
                data.pointDefinition = null;

                def.columnType = TEventListColumnType.elct_PointName;
                eventListColumns.getEventListColumnDataForColumnDef(def, dynEvent, dynamicRun.dynReportRun, data);
                sb.AppendFormat("\n{0}", data.text);

                def.columnType = TEventListColumnType.elct_PositionMins;
                eventListColumns.getEventListColumnDataForColumnDef(def, dynEvent, dynamicRun.dynReportRun, data);
                sb.AppendFormat(" {0}", data.text);

                def.columnType = TEventListColumnType.elct_Direction;
                eventListColumns.getEventListColumnDataForColumnDef(def, dynEvent, dynamicRun.dynReportRun, data);
                sb.Append(data.text);

                def.columnType = TEventListColumnType.elct_House;
                eventListColumns.getEventListColumnDataForColumnDef(def, dynEvent, dynamicRun.dynReportRun, data);
                if (int.TryParse(data.text, out int ppRelativeNum))
                {
                    sb.AppendFormat(" [{0}]", GlyphHelper.OrdinalString(ppRelativeNum));
                }
                break;
        }

        return sb.ToString();
    }

    private static bool dynEventInterps(TDynamicEvent dynEvent, DynamicRun dynamicRun, StringBuilder interpText)
    {
        // The event's methodID must index the job's method selections; otherwise the buffer is
        // replaced by the apology text.
        if (dynamicRun.dynReportRun?.dynReportJob == null
            || dynEvent.methodID < 0
            || dynEvent.methodID >= dynamicRun.dynReportRun.dynReportJob.dynMethodSelections.Count)
        {
            interpText.Clear();
            interpText.Append("Sorry! There are no interpretations for events of this type.");
            return false;
        }

        DynMethodSelection dynMethodSelection =
            dynamicRun.dynReportRun.dynReportJob.dynMethodSelections[dynEvent.methodID];

        string userInterpsPath = Path.Combine(SettingsPaths.Root, "Interpretations");
        // A new interpretation source is built on each call from the bundled files and the user's
        // Interpretations folder under the settings root.
        InterpsWithUserEdits interps = new InterpsWithUserEdits(AppContext.BaseDirectory, userInterpsPath);

        // The "from" side of the method picks the interpretation set: progressions, directions, or
        // transits for anything else.
        if (dynMethodSelection.dynTypeFrom.dynamicType == TDynamicType.Dyn_Progs)
        {
            interps.interpsType = InterpsType.InterpsType_ProgsToNatal;
        }
        else if (dynMethodSelection.dynTypeFrom.dynamicType == TDynamicType.Dyn_Dirns)
        {
            interps.interpsType = InterpsType.InterpsType_DirectionsToNatal;
        }
        else
        {
            interps.interpsType = InterpsType.InterpsType_TransitsToNatal;
        }

        bool hasInterps;
        switch (dynEvent.dynEventType)
        {
            case TReportEvent.Hit_ExactAsp:
            case TReportEvent.Hit_EnterAsp:
            case TReportEvent.Hit_LeaveAsp:
            case TReportEvent.Hit_InOrbAtStart:
            case TReportEvent.Hit_InOrbAtEnd:
                TChartPointDefinition? ppDef1 = PointDefinitionAt(dynMethodSelection.pointDefinitionsFrom, dynEvent.dynPointID[0]);
                TAspectDefn? ppAspectDefn = dynMethodSelection.aspectSet?.aspectDefnForID(dynEvent.dynAspectID);
                TChartPointDefinition? ppDef2 = PointDefinitionAt(dynMethodSelection.pointDefinitionsTo, dynEvent.dynPointID[1]);

                // Aspect text needs both points to be plain points and the aspect ID to be found
                // in the method's aspect set.
                if (ppDef1 != null && ppDef1.pointType == TChartPointType.CP_Point
                    && ppDef2 != null && ppDef2.pointType == TChartPointType.CP_Point
                    && ppAspectDefn != null)
                {
                    hasInterps = interps.getInterpText(
                        TInterpKey300.PointAspectPointDef,
                        ppDef1.pointID1,
                        (int)ppAspectDefn.AspectID,
                        ppDef2.pointID1,
                        interpText);
                }
                else
                {
                    hasInterps = false;
                }
                break;

            case TReportEvent.Hit_SignIngress:
            case TReportEvent.Hit_SignEgress:
            case TReportEvent.Hit_SignAtStart:
            case TReportEvent.Hit_SignAtEnd:
                TChartPointDefinition? signDef = PointDefinitionAt(dynMethodSelection.pointDefinitionsFrom, dynEvent.dynPointID[0]);
                // For sign events the sign number is taken from houseP[0], not from the point IDs.
                int signNum = dynEvent.houseP[0];
                if (signDef != null && signDef.pointType == TChartPointType.CP_Point)
                {
                    hasInterps = interps.getInterpText(
                        TInterpKey300.PointInSignDef,
                        signDef.pointID1,
                        signNum,
                        0,
                        interpText);
                }
                else
                {
                    hasInterps = false;
                }
                break;

            case TReportEvent.Hit_HouseIngress:
            case TReportEvent.Hit_HouseEgress:
            case TReportEvent.Hit_HouseAtStart:
            case TReportEvent.Hit_HouseAtEnd:
                TChartPointDefinition? housePointDef = PointDefinitionAt(dynMethodSelection.pointDefinitionsFrom, dynEvent.dynPointID[0]);
                // For house events the second point ID slot carries the house number.
                int houseNum = dynEvent.dynPointID[1];

                if (housePointDef != null && housePointDef.pointType == TChartPointType.CP_Point)
                {
                    hasInterps = interps.getInterpText(
                        TInterpKey300.PointInHouseDef,
                        housePointDef.pointID1,
                        houseNum,
                        0,
                        interpText);
                }
                else
                {
                    hasInterps = false;
                }
                break;

            // Only unmatched event types write the apology here. The false branches above leave
            // the buffer as it was passed in.
            default:
                hasInterps = false;
                interpText.Clear();
                interpText.Append("Sorry! There are no interpretations for events of this type.");
                break;
        }

        return hasInterps;
    }

    /// <summary>
    /// Builds a title-less entry whose text is the detail block followed by whatever the lookup
    /// wrote. That can be interpretation text, the apology, or nothing, because the lookup's return
    /// value is ignored here.
    /// </summary>
    private static InterpsPopupController? dynEventInterps(
        TDynamicEvent dynEvent,
        string info,
        DynamicRun dynamicRun,
        Window? owner)
    {
        ReportEntry entry = new ReportEntry
        {
            title = ""
        };

        StringBuilder interpTextSb = new StringBuilder();
        dynEventInterps(dynEvent, dynamicRun, interpTextSb);

        if (info.Length > 0)
        {
            // The detail text is wrapped in a centred div, and the renderer later turns its
            // newlines into line breaks inside the section.
            entry.text = $"<div class=centered>{info}</div>{interpTextSb}";
        }
        else
        {
            entry.text = interpTextSb.ToString();
        }

        InterpsPopupController popup = AppController.shared.showInterpsPopupWindow(typeof(InterpsPopupController), owner);
        popup.SetReportEntry(entry);
        return popup;
    }

    private static TChartPointDefinition? PointDefinitionAt(
        IList<TChartPointDefinition> pointDefinitions,
        int index)
    {
        // Out-of-range indices, including negative ones, give null, so callers treat them as "no
        // point".
        if (index < 0 || index >= pointDefinitions.Count)
        {
            return null;
        }

        return pointDefinitions[index];
    }


    /// <summary>
    /// Regenerates the rendered HTML after preference changes such as reverse video.
    /// </summary>
    public void InvalidateAppearance()
    {
        if (_reportEntry != null)
        {
            NavigateToReportEntry(_reportEntry);
        }
    }

    /// <summary>
    /// The WebView2 core is created once, with the shared environment. Later calls reuse it and
    /// only navigate again.
    /// </summary>
    private async void NavigateToReportEntry(ReportEntry reportEntry)
    {
        try
        {
            if (PopupBrowser.CoreWebView2 == null)
            {
                await PopupBrowser.EnsureCoreWebView2Async(await WebView2EnvironmentFactory.EnvironmentAsync());
            }

            Microsoft.Web.WebView2.Core.CoreWebView2? core = PopupBrowser.CoreWebView2;
            if (core == null)
            {
                return;
            }

            // These settings are reapplied on every navigation.
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsZoomControlEnabled = false;

            core.NavigateToString(InterpsHtmlRenderer.HtmlForPopupReportEntry(reportEntry));

            // A successful navigation swaps the browser back in, in case an earlier failure showed
            // the error text.
            PopupBrowser.Visibility = Visibility.Visible;
            PopupBrowserErrorText.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            ShowBrowserError(ex);
        }
    }

    private void ShowBrowserError(Exception ex)
    {
        PopupBrowser.Visibility = Visibility.Collapsed;
        PopupBrowserErrorText.Text =
            "Unable to initialize the interpretations browser.\n\n" +
            "This can happen when the Microsoft Edge WebView2 Runtime is missing or damaged. " +
            "Please reinstall RalreVia using the setup installer, or install the Microsoft Edge WebView2 Runtime, " +
            "then reopen this window.\n\n" +
            ex.Message;
        PopupBrowserErrorText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Height is fitted only after a successful navigation, so a failed load keeps the current
    /// height.
    /// </summary>
    private async void PopupBrowser_NavigationCompleted(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!e.IsSuccess)
        {
            return;
        }

        try
        {
            Microsoft.Web.WebView2.Core.CoreWebView2? core = PopupBrowser.CoreWebView2;
            if (core == null)
            {
                return;
            }

            // The script measures the first element with the section class, or the body when there
            // is none, and adds the body's bottom and right padding. The result is rounded up.
            string json = await core.ExecuteScriptAsync(
                "(function() {" +
                "    var body = document.body;" +
                "    var bodyStyle = window.getComputedStyle(body);" +
                "    var bottomPadding = parseFloat(bodyStyle.paddingBottom) || 0;" +
                "    var rightPadding = parseFloat(bodyStyle.paddingRight) || 0;" +
                "    var section = document.querySelector('.section');" +
                "    var target = section || body;" +
                "    var rect = target.getBoundingClientRect();" +
                "" +
                "    return {" +
                "        w: Math.ceil(rect.right + rightPadding)," +
                "        h: Math.ceil(rect.bottom + bottomPadding)" +
                "    };" +
                "})()");

            Size2? size = DeserializeSize(json);
            if (size == null || size.h <= 0)
            {
                return;
            }

            // Worked clamp: a measured h of 250 gives 250, 600 gives 400, and 60 gives 100. The
            // measured width is not used.
            double desiredHeight = Math.Max(kFrameHeightMin, Math.Min(kFrameHeightMax, size.h + kContentHeightFudge));
            PopupBrowser.Height = desiredHeight;
        }
        catch
        {
            // The static .NET frame height remains a safe fallback.
        }
    }

    /// <summary>
    /// ExecuteScriptAsync returns the result as JSON, so an object result parses directly. If the
    /// JSON is a string, it is unwrapped and parsed again. Null is returned when both attempts
    /// fail.
    /// </summary>
    private static Size2? DeserializeSize(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<Size2>(json);
        }
        catch
        {
            try
            {
                string? text = JsonSerializer.Deserialize<string>(json);
                return text == null ? null : JsonSerializer.Deserialize<Size2>(text);
            }
            catch
            {
                return null;
            }
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes the popup and marks the key handled so it goes no further.
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
    }
}
