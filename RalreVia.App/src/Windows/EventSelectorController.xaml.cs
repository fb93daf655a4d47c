using System;
using System.Media;
using System.Windows;
using RalreVia.Common.ChartCalcs;

namespace RalreVia.App.Windows;

/// <summary>The Search for Events window: the event selector searches from the stepping chart's moment, around the
/// event-search radix chart, and each event it finds steps the charts to its moment.</summary>
public partial class EventSelectorController : Window, IEventSelectorVCDelegate
{
    private readonly EventSelectorVC _eventSelector;

    public EventSelectorController()
    {
        InitializeComponent();
        // The selector starts from the stepping chart's event and searches around the radix chart.
        // Its results come back through eventDateTimeDidChangeTo and noEventWasFound.
        _eventSelector = new EventSelectorVC(AppController.shared.getEventDetailsOfSelectedChartForStepping(), radixChart())
        {
            caption = "Step Charts to Event",
            @delegate = this
        };
        SelectorHost.Content = _eventSelector;
    }

    /// <summary>The selected charts changed: search again from the stepping chart's moment, around the radix chart.</summary>
    public void invalidateCharts()
    {
        _eventSelector.radixChart = radixChart();
        _eventSelector.@event = AppController.shared.getEventDetailsOfSelectedChartForStepping();
    }

    /// <summary>The calculated chart the searches are made for (an empty one when no chart is selected).</summary>
    internal static CalculatedChart radixChart()
    {
        AppController ac = AppController.shared;
        ac.calculateSelectedChartsIfNeeded();
        int index = ac.getIndexOfSelectedChartForEventSearchRadix();
        // An index past the end, or a null entry, gives an empty chart, so the selector always has
        // a chart to work with.
        return (index < ac.calculatedCharts.Count ? ac.calculatedCharts[index] : null) ?? new CalculatedChart();
    }

    /// <summary>Steps the charts to a found moment, as the animator's date and event selectors do.</summary>
    internal static void stepChartsTo(DateTime dateUtc)
    {
        AppController ac = AppController.shared;
        // The animation is stopped first. The charts move only when date stepping is permitted;
        // otherwise the found moment is not applied.
        ac.stopAnimation();
        if (ac.havePermissionForChartStepping(AppController.ChartSteppingType.ChartSteppingType_SetDate))
            ac.stepChartsToDate(dateUtc);
    }

    public void eventDateTimeDidChangeTo(DateTime dateUtc) => stepChartsTo(dateUtc);

    // The selector already says why in its status line.
    public void noEventWasFound() => SystemSounds.Beep.Play();
}
