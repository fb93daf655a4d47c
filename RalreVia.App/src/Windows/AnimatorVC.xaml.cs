/*
 * Provides the chart animation toolbar and mirrors the state of the shared AppController into its
 * buttons. The control listens for AnimationStateChanged only while it is loaded, and it closes
 * its popovers when it unloads. Buttons forward clock, step, play and stop requests to the
 * controller. The calendar, interval and search buttons each open a date window or a popover, and
 * opening one first closes the others. The date window and the event selector report a chosen date
 * back through the delegate methods, which stop the animation and step the charts to that date if
 * stepping is permitted.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RalreVia.App.Controls;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;

namespace RalreVia.App.Windows;

public partial class AnimatorVC : UserControl, IDateSelectorDelegate, IEventSelectorVCDelegate
{
    /// <summary>
    /// Each popover field is set to null when its window or popup closes, so a non-null value means
    /// it is open.
    /// </summary>
    private DateSelectorWindow? _dateSelectorWindow;
    private System.Windows.Controls.Primitives.Popup? _eventSelectorPopup;
    private System.Windows.Controls.Primitives.Popup? _stepSelectorPopup;

    public AnimatorVC() {
        InitializeComponent();
        Loaded += AnimatorVC_Loaded;
        Unloaded += AnimatorVC_Unloaded;
        // Syncs once at construction so the buttons are correct even before Loaded.
        SyncStateFromAppController();
    }

    private void AnimatorVC_Loaded(object sender, RoutedEventArgs e) {
        AppController.shared.AnimationStateChanged += AppController_AnimationStateChanged;
        SyncStateFromAppController();
    }

    private void AnimatorVC_Unloaded(object sender, RoutedEventArgs e) {
        // Unsubscribing lets the shared controller stop referring to this control after unload.
        AppController.shared.AnimationStateChanged -= AppController_AnimationStateChanged;
        CloseAllPopovers();
    }

    private void AppController_AnimationStateChanged(object? sender, EventArgs e) {
        SyncStateFromAppController();
    }

    private void SyncStateFromAppController() {
        // The state event may be raised on another thread, so the update is posted to the UI
        // thread.
        if (!Dispatcher.CheckAccess()) {
            Dispatcher.BeginInvoke(SyncStateFromAppController);
            return;
        }

        var ac = AppController.shared;
        ClockButton.IsChecked = ac.clockIsRunning;
        // The play buttons stay unchecked while the realtime clock runs, even if chartIsAnimating
        // is true; Stop is still enabled then.
        bool isActualAnimation = ac.chartIsAnimating && !ac.clockIsRunning;
        PlayBackwardButton.IsChecked = isActualAnimation && ac.animateInReverse;
        PlayForwardButton.IsChecked = isActualAnimation && !ac.animateInReverse;
        StopButton.IsEnabled = ac.chartIsAnimating;
        IntervalButton.Content = AppController.currentStepIntervalTitle();
    }

    private void ClockButton_Click(object sender, RoutedEventArgs e) {
        // The toggle has already flipped, so its new checked state turns the clock on or off.
        AppController.shared.startRealtimeClock(ClockButton.IsChecked == true);
    }

    private void NowButton_Click(object sender, RoutedEventArgs e) {
        AppController.shared.stepToNow();
    }

    private void CalendarButton_Click(object sender, RoutedEventArgs e) {
        CloseEventSelectorPopover();
        CloseStepSelectorPopover();

        var window = Window.GetWindow(this);
        if (window == null)
            return;

        var ac = AppController.shared;
        ETEventDetails? trans = ac.getEventDetailsOfSelectedChartForStepping();
        int chartIndex = ac.getIndexOfSelectedChartForEventSearchRadix();
        ETEventDetails? natalDetails = null;
        // Natal details are used only when the radix index points into selectedCharts; otherwise,
        // or if that entry has no chart, they stay null.
        if (chartIndex >= 0 && chartIndex < ac.selectedCharts.Count)
            natalDetails = ac.selectedCharts[chartIndex].chart?.StoredChart.NatalDetails;

        // Any earlier date window is closed before a new one replaces it.
        _dateSelectorWindow?.CloseFromOwner();
        _dateSelectorWindow = DateSelectorWindow.ShowForTarget(window, CalendarButton, trans, natalDetails, this);
        _dateSelectorWindow.Closed += (_, _) => _dateSelectorWindow = null;
    }

    private void IntervalButton_Click(object sender, RoutedEventArgs e) {
        CloseDateSelectorPopover();
        CloseEventSelectorPopover();
        CloseStepSelectorPopover();

        // When the step changes, a resync refreshes the interval button's title.
        var stepSelector = new StepSelectorVC {
            stepWasChanged = () => SyncStateFromAppController()
        };
        var chrome = PopupHosting.CreateStandardChrome();
        var popoverHost = new Grid { Width = 292, Height = 154 };
        popoverHost.Children.Add(chrome);
        // The same margin is given to the content and to CreatePopover.
        stepSelector.Margin = new Thickness(14, 4, 14, 20);
        popoverHost.Children.Add(stepSelector);
        _stepSelectorPopup = PopupHosting.CreatePopover(
            IntervalButton, popoverHost, chrome, stepSelector,
            new Thickness(14, 4, 14, 20),
            PopoverPreferredPlacement.Above);
        _stepSelectorPopup.Closed += (_, _) => _stepSelectorPopup = null;
        PopupHosting.OpenDeferred(_stepSelectorPopup);
    }

    private void SearchButton_Click(object sender, RoutedEventArgs e) {
        CloseDateSelectorPopover();
        CloseStepSelectorPopover();
        CloseEventSelectorPopover();

        var ac = AppController.shared;
        // Charts are calculated first because the radix chart is read from calculatedCharts below.
        ac.calculateSelectedChartsIfNeeded();
        ETEventDetails? eventDetails = ac.getEventDetailsOfSelectedChartForStepping();
        int chartIndex = ac.getIndexOfSelectedChartForEventSearchRadix();
        // With no usable radix chart the search popover is not opened, and the click does nothing.
        if (chartIndex < 0 || chartIndex >= ac.calculatedCharts.Count)
            return;

        CalculatedChart? calcChart = ac.calculatedCharts[chartIndex];
        if (calcChart?.chart == null)
            return;

        var eventSelector = new EventSelectorVC(eventDetails, calcChart) {
            caption = "Step Charts to Event",
            @delegate = this
        };
        var chrome = PopupHosting.CreateStandardChrome();
        var popoverHost = new Grid { Width = 560, Height = 208 };
        popoverHost.Children.Add(chrome);
        eventSelector.Margin = new Thickness(14, 10, 14, 20);
        popoverHost.Children.Add(eventSelector);
        _eventSelectorPopup = PopupHosting.CreatePopover(
            SearchButton, popoverHost, chrome, eventSelector,
            new Thickness(14, 10, 14, 20),
            PopoverPreferredPlacement.Above);
        _eventSelectorPopup.Closed += (_, _) => _eventSelectorPopup = null;
        PopupHosting.OpenDeferred(_eventSelectorPopup);
        eventSelector.Focus();
    }

    private void PlayBackwardButton_Click(object sender, RoutedEventArgs e) {
        // Clicking flips the toggle first; checked means run backward and unchecked means stop.
        // The state event then resyncs both play buttons.
        if (PlayBackwardButton.IsChecked == true)
            AppController.shared.runChart(reverse: true);
        else
            AppController.shared.stopAnimation();
    }

    private void StepBackwardButton_Click(object sender, RoutedEventArgs e) {
        AppController.shared.stepChart(reverse: true);
    }

    private void StopButton_Click(object sender, RoutedEventArgs e) {
        AppController.shared.stopAnimation();
    }

    private void StepForwardButton_Click(object sender, RoutedEventArgs e) {
        AppController.shared.stepChart(reverse: false);
    }

    private void PlayForwardButton_Click(object sender, RoutedEventArgs e) {
        if (PlayForwardButton.IsChecked == true)
            AppController.shared.runChart(reverse: false);
        else
            AppController.shared.stopAnimation();
    }

    public void DateTimeDidChangeTo(DateTime dateUtc) {
        AppController ac = AppController.shared;
        // The animation stops even when stepping is not permitted and the date is then ignored.
        ac.stopAnimation();
        if (ac.havePermissionForChartStepping(AppController.ChartSteppingType.ChartSteppingType_SetDate))
            ac.stepChartsToDate(dateUtc);
    }

    public void eventDateTimeDidChangeTo(DateTime dateUtc) {
        // An event found by the search takes the same path as a date picked in the date window.
        DateTimeDidChangeTo(dateUtc);
    }

    /// <summary>
    /// Nothing is done when the search finds no event.
    /// </summary>
    public void noEventWasFound() { }

    private void CloseAllPopovers() {
        CloseDateSelectorPopover();
        CloseEventSelectorPopover();
        CloseStepSelectorPopover();
    }

    private void CloseDateSelectorPopover() {
        _dateSelectorWindow?.CloseFromOwner();
        _dateSelectorWindow = null;
    }

    private void CloseEventSelectorPopover() {
        if (_eventSelectorPopup != null) {
            // Setting IsOpen to false closes the popup; the field is cleared here and again by the
            // Closed handler.
            _eventSelectorPopup.IsOpen = false;
            _eventSelectorPopup = null;
        }
    }

    private void CloseStepSelectorPopover() {
        if (_stepSelectorPopup != null) {
            _stepSelectorPopup.IsOpen = false;
            _stepSelectorPopup = null;
        }
    }
}
