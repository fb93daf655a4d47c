using RalreVia.Common;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Planets;

namespace RalreVia.App.Windows;

/// <summary>The "Lunation / Eclipse" tab: the next or previous new or full moon, or eclipse of the chosen kind.</summary>
public partial class EventSelectorVC
{
    // Start the search one minute away from the current time, so a found event is not found again.
    private const double kLunEclSearchMarginDays = 60 * kOneSecondInDays;

    /// <summary>
    /// The search runs on a worker thread. _reportIsRunning stays true meanwhile, so a new search
    /// request waits until this one ends.
    /// </summary>
    private async void SearchForLunationOrEclipse(LunEclType lunEclType)
    {
        bool backward = !_lookingForwardInTime;
        // The start moves 60 seconds in the search direction. An event found exactly at the
        // current moment is therefore skipped on the next search.
        double jdStart = _event.JDUT + (backward ? -kLunEclSearchMarginDays : kLunEclSearchMarginDays);
        _reportIsRunning = true;
        StatusLabel.Text = "Searching...";
        (double jdUT, string description)? found;
        try
        {
            // The eclipse table is computed the first time it is used: off the UI thread.
            found = await Task.Run(() => FindLunationOrEclipse(lunEclType, jdStart, backward));
        }
        catch (Exception ex)
        {
            NoEventFound("Event search failed: " + ex.Message);
            return;
        }
        finally
        {
            // The flag is cleared even when the search throws, so waiting searches are not held
            // forever.
            _reportIsRunning = false;
        }

        if (found is not (double jdUT, string description))
        {
            NoEventFound("No event found");
            return;
        }
        hasFoundAnEvent = true;
        // As with the dynamic searches, the charts are stepped to one second after the exact
        // moment, while the selector's own event keeps the exact moment.
        @delegate?.eventDateTimeDidChangeTo(ETEventDetails.dateFromJDUT(jdUT + kOneSecondInDays));
        SetEventFromJDUT(jdUT);
        eventDescription = description;
        StatusLabel.Text = $"{eventDescription}\n{_event.DateTime.dateAsString()} {_event.DateTime.timeAsString(false, false)} {_event.TimeZone.ZoneMnemonic}";
    }

    private static (double jdUT, string description)? FindLunationOrEclipse(LunEclType lunEclType, double jdStart, bool backward)
    {
        // The three lunation kinds are computed directly. All other kinds go to the eclipse table.
        if (lunEclType is LunEclType.LunEcl_LunationNewOrFull or LunEclType.LunEcl_NewMoon or LunEclType.LunEcl_FullMoon)
        {
            // A phase angle below zero asks for whichever of new and full moon comes first.
            double phase = lunEclType switch { LunEclType.LunEcl_NewMoon => 0.0, LunEclType.LunEcl_FullMoon => 180.0, _ => -1.0 };
            TPointCalcResult lunation = TChartPoints.calcNextLunationFromJDUT(jdStart, phase, backward);
            // A dataFlag of 0 reports a new moon; any other value is taken as a full moon.
            string name = lunation.dataFlag == 0 ? "New Moon" : "Full Moon";
            return (lunation.JDUT, $"{name} at {TChartPoint.angleAsText(lunation.xxCelestial[0], AngleType.Angle_Longitude, false, false, true)}");
        }

        // A null result means no eclipse of an allowed type was found in that direction.
        TEclipse? eclipse = TEclipses.sharedInstance.getNextEclipseFromJD(jdStart, eclipseTypesFor(lunEclType), backward);
        if (eclipse is null)
            return null;
        return (eclipse.jdUT_exactPhase,
            $"{TEclipse.eclipseTypeName[(int)eclipse.type]} Eclipse at {TChartPoint.angleAsText(eclipse.longitudeTropicalExactPhase, AngleType.Angle_Longitude, false, false, true)}");
    }

    /// <summary>The eclipse types an eclipse kind allows; none listed means any eclipse.</summary>
    internal static EclipseType[] eclipseTypesFor(LunEclType lunEclType) => lunEclType switch
    {
        LunEclType.LunEcl_EclipseSolarAny => [EclipseType.EclipseSolar_Total, EclipseType.EclipseSolar_Annular, EclipseType.EclipseSolar_Hybrid, EclipseType.EclipseSolar_Partial],
        LunEclType.LunEcl_EclipseLunarAny => [EclipseType.EclipseLunar_Total, EclipseType.EclipseLunar_Partial, EclipseType.EclipseLunar_Penumbral],
        LunEclType.LunEcl_EclipseSolarTotal => [EclipseType.EclipseSolar_Total],
        LunEclType.LunEcl_EclipseLunarTotal => [EclipseType.EclipseLunar_Total],
        _ => [] // any eclipse
    };
}
