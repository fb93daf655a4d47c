/*
 * Shows the selected charts in one of three interchangeable displays inside a single host Grid: a
 * chart wheel, a dial whose draggable pointer overlay sits above a second wheel view, or an aspect
 * grid. Setting pageType or calling setupChartAndPage rebuilds the active display from
 * AppController.shared.calculatedCharts, but only when charts were recalculated or the appearance
 * flag is set, and views are created once and then reused. Mouse input on each view is hit-tested
 * against its hot spots: a single click schedules a delayed hint popup, a double click opens an
 * interpretation window, and a right click builds a context menu for styles, aspect sets, point
 * sets and dial settings. Per-mode style overrides, the pending-hint timer and the open popup are
 * shared fields that these paths read and reset. createPageFromMainView turns the current display
 * into an AGPage built from copies of the charts.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalreVia.Common;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Planets;
using RalreVia.Rendering;
using RalreVia.Common.Settings;
using RalreVia.Rendering.Pages;
using RalreVia.Rendering.Wheels;
using RalreVia.App.Windows;
using WheelsModule = RalreVia.Rendering.Wheels;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;

namespace RalreVia.App.Controls {

    public class PageViewControl : UserControl {
        /// <summary>
        /// Per-mode style overrides, stored as wheel filenames. Empty means follow the default from
        /// AppDefaults. They are set from the style menu and reset to empty when a file fails to
        /// load or does not match the current chart count.
        /// </summary>
        private string _wheelDefinitionFilename = "";
        private string _dialDefinitionFilename = "";
        /// <summary>
        /// Delay before a single click on a point or aspect line shows its hint. A second click on
        /// the same hot spot inside this window is treated as a double click by
        /// OnWheelLeftMouseDown.
        /// </summary>
        private const int WheelHintDelayMilliseconds = 500;

        /// <summary>
        /// The dial uses its own ChartWheelView, separate from cwv, so both views can exist
        /// together and each is reused when the page type switches back.
        /// </summary>
        private ChartWheelView _dialView;
        /// <summary>
        /// Holds the dial view at child index 0 and the pointer overlay above it at ZIndex 1, so
        /// the overlay receives mouse input first.
        /// </summary>
        private Grid _dialHost;
        private Popup _hintPopup;
        /// <summary>
        /// The window whose PreviewMouseDown is subscribed while a hint is open. It is kept so the
        /// handler can be removed from that same window later, even if the control has moved.
        /// </summary>
        private Window _hintOwner;
        /// <summary>
        /// Wheel view whose hot spot was pinned for the open hint. ClearHintPopupState unpins it
        /// and resets this field.
        /// </summary>
        private ChartWheelView _hintPinnedWheelView;
        /// <summary>
        /// Set when a mouse-down opened an interpretation window. The matching mouse-up then only
        /// clears it, instead of scheduling a hint for the same click.
        /// </summary>
        private bool _suppressNextWheelMouseUp;
        /// <summary>
        /// The timer, view and hot spot below describe one click that is waiting for its hint. They
        /// are null or None when no hint is pending, and CancelPendingWheelHotSpotInfo resets all
        /// three together.
        /// </summary>
        private DispatcherTimer _wheelHintTimer;
        private ChartWheelView _pendingWheelHintView;
        private FoundHotSpot _pendingWheelHintHotSpot = FoundHotSpot.None;

        private PageTypeMainView _pageType;

        private PageTypeMainView _pageTypePrevious;

        private AspectFilter _aspectFilter;
        /// <summary>
        /// The chart-wheel view. It is created on the first wheel setup, then only has its charts,
        /// wheel and filter replaced.
        /// </summary>
        public ChartWheelView? cwv {get; private set;}

        public ChartGridView? cgv {get; private set;}

        /// <summary>
        /// Pointer overlay for the dial. addDial recreates it and removeDial sets it to null, so it
        /// is non-null only while the dial page is built.
        /// </summary>
        public DialPointerView? dialPointerView {get; private set;}
        private readonly Grid _host;
        
        // MARK: CONSTRUCTORS

        public PageViewControl()
        {
            // The host grid is the only content. ShowOnly swaps the active view in and out of it.
            _host = new Grid();
            Content = _host;
            // Focusable lets the control receive the key events handled in OnPreviewKeyDown.
            Focusable = true;
            PreviewKeyDown += OnPreviewKeyDown;
            // Closing the hint on unload also unsubscribes from the owner window's
            // PreviewMouseDown.
            Unloaded += (_, _) => DismissHintPopup();
        }

        public PageTypeMainView pageType
        {
            get {
                return _pageType; 
            }
            // The appearance is invalidated before setup so that setupChartAndPage rebuilds for
            // the new type even when no chart needs recalculating.
            set {
                _pageType = value;

                invalidateChartAppearance();  // prompts a recalc of the chart if needed.

                setupChartAndPageInBackgroundThread();
             }
        }

        /// <summary>
        /// Starts true, so the first setupChartAndPage always builds a view. setupPageType clears
        /// it after each build.
        /// </summary>
        private bool _chartAppearanceMayHaveChanged = true;
        public void invalidateChartAppearance()
        {
            _chartAppearanceMayHaveChanged = true;
        }

        public ChartUpdateType chartUpdateType {get; set;}
        /// <summary>
        /// Given the view's chart index and the clicked point (which may be null). Returning true
        /// tells OnWheelLeftMouseUp the click was consumed, so no hint is scheduled.
        /// </summary>
        public Func<int, TChartPoint?, bool>? chartInfoPointRequested { get; set; }

        public AspectFilter aspectFilter
        {
            get {
                return _aspectFilter;
            }
            // The setter pushes the filter to the wheel and dial views only. The grid view is not
            // given this filter.
            set {
                _aspectFilter = value;
                ApplyAspectFilter();
            }
        }

        /// <summary>
        /// Always false, so the guard in actionChangePageType never returns early.
        /// </summary>
        public bool isAwaitingBackgroundThread { get { return false; } }

        /// <summary>
        /// Runs setupChartAndPage directly on the calling thread.
        /// </summary>
        public void setupChartAndPageInBackgroundThread()
        {
            setupChartAndPage();
        }

        public void setupChartAndPage()
        {
            // calculateSelectedChartsIfNeeded is the left operand of &&, so it runs on every call.
            // The rebuild is skipped only when that call returns false and no invalidation is
            // pending.
            if (!AppController.shared.calculateSelectedChartsIfNeeded() && !_chartAppearanceMayHaveChanged) {
                return;
            }

            setupPageType();
        }

        private void setupPageType()
        {
            // For any other value the host keeps whatever it showed before, and the appearance
            // flag is still cleared below.
            switch (_pageType) {
                case PageTypeMainView.PageType_ChartWheel:
                    setupChartWheel();
                    break;
                case PageTypeMainView.PageType_Dial:
                    setupDial();
                    break;
                case PageTypeMainView.PageType_Grid:
                    setupGrid();
                    break;
                default:
                    break;
            }

            _pageTypePrevious = _pageType;
            _chartAppearanceMayHaveChanged = false;
        }

        /// <summary>
        /// Builds a new list on each read with null slots dropped, so views receive a list without
        /// null entries.
        /// </summary>
        private List<CalculatedChart> activeCharts {
            get {
                var charts = new List<CalculatedChart>();
                foreach (var chart in AppController.shared.calculatedCharts) {
                    if (chart != null) {
                        charts.Add(chart);
                    }
                }
                return charts;
            }
        }

        // MARK: SETUP CHART

        private void setupChartWheel()
        {
            // With no calculated charts the host is emptied and any previous view is removed.
            var charts = activeCharts;
            if (charts.Count == 0) {
                ShowOnly(null);
                return;
            }

            // Leaving dial mode drops the pointer overlay and its handlers. The dial view and dial
            // host stay cached for the next dial setup.
            removeDial();
            // The wheel is chosen for the number of non-null charts, clamped to 1 to 4 inside
            // ResolveWheelDefinition.
            WheelDefinition wheelDefinition = ResolveWheelDefinition(charts.Count, false);

            // The first call creates the view and wires mouse handling. Later calls only replace
            // its charts, wheel and filter, so handlers are attached once.
            if (cwv == null) {
                cwv = new ChartWheelView {
					CalculatedCharts = charts,
					Wheel = wheelDefinition,
                    BorderFraction = 0.01,
				};
                cwv.AspectFilter = _aspectFilter;
                AttachWheelInteraction(cwv);
			} else {
                cwv.CalculatedCharts = charts;
                cwv.Wheel = wheelDefinition;
                cwv.AspectFilter = _aspectFilter;
            }

            ShowOnly(cwv);
        }

        private void setupDial()
        {
            var charts = activeCharts;
            if (charts.Count == 0) {
                ShowOnly(null);
                return;
            }

            // isDial true selects a dial-type definition and applies the saved dial modulus.
            WheelDefinition wheelDefinition = ResolveWheelDefinition(charts.Count, true);

            // BorderFraction 0.025 here versus 0.01 for the wheel. addDial copies this value to
            // the overlay so both share one geometry.
            if (_dialView == null) {
                _dialView = new ChartWheelView {
                    CalculatedCharts = charts,
                    Wheel = wheelDefinition,
                    BorderFraction = 0.025,
                };
                _dialView.AspectFilter = _aspectFilter;
                AttachWheelInteraction(_dialView);
            } else {
                _dialView.CalculatedCharts = charts;
                _dialView.Wheel = wheelDefinition;
                _dialView.AspectFilter = _aspectFilter;
            }

            // The host grid is created once. The Contains check stops repeated setups from
            // inserting the dial view twice, and inserting at index 0 keeps it beneath the
            // overlay.
            if (_dialHost == null) {
                _dialHost = new Grid();
            }
            if (!_dialHost.Children.Contains(_dialView)) {
                _dialHost.Children.Insert(0, _dialView);
            }
            // The overlay is rebuilt on every dial setup so it takes the wheel and charts just
            // assigned to the dial view.
            addDial();
            ShowOnly(_dialHost);
        }

        private void setupGrid()
        {
            AppController app = AppController.shared;
            var allCharts = app.calculatedCharts;
            // Unlike activeCharts, this count includes null slots, so a list of only nulls reaches
            // the gridCharts check below.
            if (allCharts.Count == 0) {
                ShowOnly(null);
                return;
            }

            removeDial();
            var gridCharts = new List<CalculatedChart>();
            // At most two charts go to the grid. With three or more, the first and last are used;
            // for example, with four charts slots 0 and 3 are used, and either is skipped if null.
            if (allCharts.Count <= 2) {
                foreach (var chart in allCharts) {
                    if (chart != null) {
                        gridCharts.Add(chart);
                    }
                }
            } else {
                if (allCharts[0] != null) {
                    gridCharts.Add(allCharts[0]);
                }
                if (allCharts[allCharts.Count - 1] != null) {
                    gridCharts.Add(allCharts[allCharts.Count - 1]);
                }
            }

            if (gridCharts.Count == 0) {
                ShowOnly(null);
                return;
            }

            // The grid type follows numChartsSelected, not gridCharts.Count. So two selected
            // charts with one null slot still request the two-chart grid.
            var gridType = app.numChartsSelected >= 2 ? TGridType.GridType_FullTwoCharts : TGridType.GridType_FullSingleChart;

            if (cgv == null) {
                cgv = new ChartGridView {
                    GridType = gridType,
                    CalculatedCharts = gridCharts,
                };
                // Grid views get a right-click menu and left-click interpretation, but no delayed
                // hints.
                AttachGridInteraction(cgv);
            } else {
                cgv.GridType = gridType;
                cgv.CalculatedCharts = gridCharts;
            }

            ShowOnly(cgv);
        }



        public void addDial()
        {
            // Does nothing until setupDial has created the dial view and its host.
            if (_dialView == null || _dialHost == null) {
                return;    // pageType must be selected first, which adds the chart wheel objects.
            }

            removeDial();       // ensure no prior dial remains.

            var defaults = AppDefaults.shared;
            // The overlay copies wheel, charts, aspect set, border fraction and radius ratio from
            // the dial view, so its pointer is drawn over the same circle. Its starting angle is
            // the saved dialPointerPos.
            dialPointerView = new DialPointerView {
                Wheel = _dialView.Wheel,
                CalculatedCharts = _dialView.CalculatedCharts,
                CustomAspectSet = _dialView.CustomAspectSet,
                ReverseVideo = defaults.defReverseVideo,
                PointerPos360 = defaults.dialPointerPos,
                BorderFraction = _dialView.BorderFraction,
                RadiusRatio = _dialView.RadiusRatio,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            dialPointerView.PointerPos360Changed += OnDialPointerPos360Changed;
            dialPointerView.PreviewMouseRightButtonUp += OnDialPointerRightMouseUp;
            dialPointerView.PreviewMouseLeftButtonDown += OnDialPointerLeftMouseDown;
            dialPointerView.PreviewMouseLeftButtonUp += OnDialPointerLeftMouseUp;
            dialPointerView.MouseMove += OnDialPointerMouseMove;
            dialPointerView.MouseLeave += OnDialPointerMouseLeave;
            // ZIndex 1 keeps the overlay above the dial view at index 0, so clicks and moves reach
            // the overlay handlers.
            Panel.SetZIndex(dialPointerView, 1);
            _dialHost.Children.Add(dialPointerView);
        }

        public void removeDial() 
        {
            if (dialPointerView == null) {
                return;
            }
            // The handlers are unsubscribed before the overlay is dropped, so a discarded overlay
            // cannot keep writing the pointer position.
            dialPointerView.PointerPos360Changed -= OnDialPointerPos360Changed;
            dialPointerView.PreviewMouseRightButtonUp -= OnDialPointerRightMouseUp;
            dialPointerView.PreviewMouseLeftButtonDown -= OnDialPointerLeftMouseDown;
            dialPointerView.PreviewMouseLeftButtonUp -= OnDialPointerLeftMouseUp;
            dialPointerView.MouseMove -= OnDialPointerMouseMove;
            dialPointerView.MouseLeave -= OnDialPointerMouseLeave;
            _dialHost?.Children.Remove(dialPointerView);
            dialPointerView = null;
        }

        /// <summary>
        /// Each pointer change is written to AppDefaults through SaveDebounced(250), while
        /// OnDialPointerLeftMouseUp calls the full Save.
        /// </summary>
        private void OnDialPointerPos360Changed(object? sender, double pointerPos360)
        {
            var defaults = AppDefaults.shared;
            defaults.dialPointerPos = pointerPos360;
            defaults.SaveDebounced(250);
        }

        /// <summary>
        /// An open hint is dismissed before its target view may be removed from the host. Passing
        /// null leaves the host empty.
        /// </summary>
        private void ShowOnly(FrameworkElement? activeView)
        {
            DismissHintPopup();
            _host.Children.Clear();
            if (activeView != null) {
                _host.Children.Add(activeView);
            }
        }

        private void ApplyAspectFilter()
        {
            if (cwv != null)
                cwv.AspectFilter = _aspectFilter;
            if (_dialView != null)
                _dialView.AspectFilter = _aspectFilter;
        }

        private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
        {
            // Ctrl+C is only marked handled, so it does not travel on to other handlers.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control
                && e.Key == Key.C) {
                e.Handled = true;
            }
        }

        public void actionChangePageType()
        {
            if (isAwaitingBackgroundThread) {
                return;
            }

            // Computes (current + 1) % 2, so the result is always 0 or 1. For example, 0 becomes 1
            // and 1 becomes 0. Assigning pageType triggers the rebuild.
            int index = ((int)_pageType + 1) % 2;
            pageType = (PageTypeMainView)index;
        }

        public void startActivityIndicator()
        {}

        public void stopActivityIndicator()
        {}

        /// <summary>
        /// Each handler is removed before it is added, so attaching to a reused view never
        /// subscribes it twice.
        /// </summary>
        private void AttachWheelInteraction(ChartWheelView view)
        {
            view.PreviewMouseRightButtonUp -= OnWheelRightMouseUp;
            view.PreviewMouseRightButtonUp += OnWheelRightMouseUp;
            view.MouseLeftButtonDown -= OnWheelLeftMouseDown;
            view.MouseLeftButtonDown += OnWheelLeftMouseDown;
            view.MouseLeftButtonUp -= OnWheelLeftMouseUp;
            view.MouseLeftButtonUp += OnWheelLeftMouseUp;
        }

        private void AttachGridInteraction(ChartGridView view)
        {
            view.PreviewMouseRightButtonUp -= OnGridRightMouseUp;
            view.PreviewMouseRightButtonUp += OnGridRightMouseUp;
            view.MouseLeftButtonUp -= OnGridLeftMouseUp;
            view.MouseLeftButtonUp += OnGridLeftMouseUp;
        }

        private void OnWheelRightMouseUp(object? sender, MouseButtonEventArgs e)
        {
            // The same handler serves the wheel and dial views. Comparing with _dialView selects
            // the dial menu items.
            if (!(sender is ChartWheelView view)) {
                return;
            }

            // A pending single-click hint is dropped so it cannot pop up over the context menu.
            CancelPendingWheelHotSpotInfo();
            ShowWheelContextMenu(view, e.GetPosition(view), view, view == _dialView);
            e.Handled = true;
        }

        private void OnWheelLeftMouseUp(object? sender, MouseButtonEventArgs e)
        {
            if (!(sender is ChartWheelView view)) {
                return;
            }

            // Swallows the mouse-up that follows a double click which already opened an
            // interpretation window.
            if (_suppressNextWheelMouseUp) {
                _suppressNextWheelMouseUp = false;
                e.Handled = true;
                return;
            }

            FoundHotSpot found = view.HitTestHotSpot(e.GetPosition(view));
            if (found.IsNone) {
                return;
            }

            // On the dial, clicking a point moves the pointer to that point's longitude instead of
            // showing a hint.
            if (view == _dialView && found.HotSpotType == HotSpotType.Point) {
                SetDialPointerFromPointHotSpot(found);
                e.Handled = true;
            } else if (found.HotSpotType == HotSpotType.Point || found.HotSpotType == HotSpotType.AspectLine) {
                // The external chartInfoPointRequested callback gets first chance at point clicks.
                // Aspect lines always go to the delayed hint.
                if (found.HotSpotType == HotSpotType.Point
                    && TryRequestChartInfoPoint(view, found)) {
                    e.Handled = true;
                    return;
                }

                // The hint waits WheelHintDelayMilliseconds, so a second click in time becomes a
                // double click instead.
                ScheduleWheelHotSpotInfo(view, found);
                e.Handled = true;
            }
        }

        private void OnWheelLeftMouseDown(object? sender, MouseButtonEventArgs e)
        {
            if (!(sender is ChartWheelView view)) {
                return;
            }

            FoundHotSpot found = view.HitTestHotSpot(e.GetPosition(view));
            // Clicking anywhere other than a point or aspect line cancels a hint still waiting
            // from an earlier click.
            if (found.HotSpotType != HotSpotType.Point
                && found.HotSpotType != HotSpotType.AspectLine) {
                CancelPendingWheelHotSpotInfo();
                return;
            }

            // A double click is either WPF's ClickCount of 2 or more, or a new press on the same
            // view and hot spot whose hint is still pending from the first click's mouse-up.
            bool isInterpsDoubleClick = e.ClickCount >= 2 || PendingWheelHintMatches(view, found);
            // A plain first press cancels any hint waiting from a previous click. Its own mouse-up
            // then schedules a new one.
            if (!isInterpsDoubleClick) {
                if (_pendingWheelHintView != null) {
                    CancelPendingWheelHotSpotInfo();
                }
                return;
            }

            CancelPendingWheelHotSpotInfo();
            DismissHintPopup();
            if (view == _dialView && found.HotSpotType == HotSpotType.Point) {
                SetDialPointerFromPointHotSpot(found);
            }

            // The mouse-up is suppressed only when an interpretation window was actually opened.
            if (ShowWheelHotSpotInterpretation(view, found)) {
                _suppressNextWheelMouseUp = true;
                e.Handled = true;
            }
        }

        private void ScheduleWheelHotSpotInfo(ChartWheelView view, FoundHotSpot found)
        {
            // Only one hint can be pending, so scheduling replaces any earlier one.
            CancelPendingWheelHotSpotInfo();

            _pendingWheelHintView = view;
            _pendingWheelHintHotSpot = found;

            // A new timer is created per click on this control's dispatcher at Input priority.
            var timer = new DispatcherTimer(DispatcherPriority.Input, Dispatcher) {
                Interval = TimeSpan.FromMilliseconds(WheelHintDelayMilliseconds),
            };
            _wheelHintTimer = timer;

            timer.Tick += (_, _) =>
            {
                // Ignores a tick from a timer that has since been replaced or cancelled, because
                // each lambda captures its own timer.
                if (_wheelHintTimer != timer) {
                    return;
                }

                // Stopping on the first tick makes the timer fire once.
                timer.Stop();
                _wheelHintTimer = null;

                // The pending values are copied to locals before the fields are cleared, because
                // showing the popup runs DismissHintPopup, which resets these fields again.
                var pendingView = _pendingWheelHintView;
                var pendingHotSpot = _pendingWheelHintHotSpot;
                _pendingWheelHintView = null;
                _pendingWheelHintHotSpot = FoundHotSpot.None;

                if (pendingView != null && !pendingHotSpot.IsNone) {
                    ShowWheelHotSpotInfo(pendingView, pendingHotSpot);
                }
            };

            timer.Start();
        }

        private bool PendingWheelHintMatches(ChartWheelView view, FoundHotSpot found)
        {
            // Matching relies on FoundHotSpot.Equals, so a press on a different point of the same
            // view does not count as a double click.
            return _pendingWheelHintView == view && found.Equals(_pendingWheelHintHotSpot);
        }

        private bool TryRequestChartInfoPoint(ChartWheelView view, FoundHotSpot found)
        {
            // Returns false without a callback or when the index lies outside PointInRingHotSpots,
            // which lets the caller fall back to the hint.
            if (chartInfoPointRequested == null
                || found.HotSpotIndex < 0
                || found.HotSpotIndex >= view.HotSpots.PointInRingHotSpots.Count) {
                return false;
            }

            PointInRingHotSpot spot = view.HotSpots.PointInRingHotSpots[found.HotSpotIndex];
            return chartInfoPointRequested(spot.ChartIndex, spot.PlottedPoint?.ChartPoint);
        }

        private void CancelPendingWheelHotSpotInfo()
        {
            // Stopping the timer and nulling the field makes any tick already queued fail the
            // guard in ScheduleWheelHotSpotInfo.
            _wheelHintTimer?.Stop();
            _wheelHintTimer = null;
            _pendingWheelHintView = null;
            _pendingWheelHintHotSpot = FoundHotSpot.None;
        }

        /// <summary>
        /// The overlay covers the dial view, so its right click builds the dial menu for the dial
        /// view. Mouse coordinates are taken relative to the dial view, and the menu is anchored on
        /// the overlay.
        /// </summary>
        private void OnDialPointerRightMouseUp(object? sender, MouseButtonEventArgs e)
        {
            if (_dialView == null || dialPointerView == null) {
                return;
            }

            ShowWheelContextMenu(_dialView, e.GetPosition(_dialView), dialPointerView, true);
            e.Handled = true;
        }

        private void OnDialPointerLeftMouseDown(object? sender, MouseButtonEventArgs e)
        {
            if (_dialView == null) {
                return;
            }

            // Hit testing uses the dial view under the overlay, since only that view holds the hot
            // spots.
            FoundHotSpot found = _dialView.HitTestHotSpot(e.GetPosition(_dialView));
            if (found.HotSpotType != HotSpotType.Point) {
                // Non-point presses are left unhandled, so the overlay can process them itself.
                return;
            }

            CancelPendingWheelHotSpotInfo();
            DismissHintPopup();
            // The pointer jumps to the point on press and again on release, so a small drag still
            // ends on the point.
            SetDialPointerFromPointHotSpot(found);
            e.Handled = true;
        }

        private void OnDialPointerLeftMouseUp(object? sender, MouseButtonEventArgs e)
        {
            if (_dialView == null) {
                return;
            }

            FoundHotSpot found = _dialView.HitTestHotSpot(e.GetPosition(_dialView));
            if (found.HotSpotType == HotSpotType.Point) {
                SetDialPointerFromPointHotSpot(found);
                e.Handled = true;
            }

            // Every left release on the overlay, point or not, ends with a full settings save,
            // which commits the pointer angle.
            var defaults = AppDefaults.shared;
            defaults.Save();
        }

        private void OnDialPointerMouseMove(object? sender, MouseEventArgs e)
        {
            if (_dialView == null) {
                return;
            }

            Point point = e.GetPosition(_dialView);
            // Hover is forwarded to the dial view because the overlay receives every mouse move
            // over the dial.
            _dialView.UpdateHoverHotSpot(point);
        }

        private void OnDialPointerMouseLeave(object? sender, MouseEventArgs e)
        {
            // Passing null clears the dial view's hover highlight when the mouse leaves.
            _dialView?.UpdateHoverHotSpot((Point?)null);
        }

        private void OnGridRightMouseUp(object? sender, MouseButtonEventArgs e)
        {
            if (!(sender is ChartGridView view)) {
                return;
            }

            ShowGridContextMenu(view, e.GetPosition(view), view);
            e.Handled = true;
        }

        private void OnGridLeftMouseUp(object? sender, MouseButtonEventArgs e)
        {
            if (!(sender is ChartGridView view)) {
                return;
            }

            FoundHotSpot found = view.HitTestHotSpot(e.GetPosition(view));
            // Only aspect-grid cells react to a left click. They open the interpretation at once,
            // with no delayed hint.
            if (found.HotSpotType != HotSpotType.AspectGrid) {
                return;
            }

            DismissHintPopup();
            ShowGridHotSpotInterpretation(view, found);
            e.Handled = true;
        }

        private void ShowWheelContextMenu(ChartWheelView view, Point point, FrameworkElement placementTarget, bool isDial)
        {
            var menu = new ContextMenu();
            // The clicked hot spot picks the chart. If nothing chart-specific was hit and the view
            // shows one chart, chart 0 is used. The view index is then mapped to an AppController
            // slot, which can be -1.
            int wheelChartIndex = WheelChartIndexForHotSpot(view, view.HitTestHotSpot(point));
            if (wheelChartIndex < 0 && (view.CalculatedCharts?.Count ?? 0) == 1) {
                wheelChartIndex = 0;
            }
            int wheelSlotIndex = SelectedSlotForViewChart(view, wheelChartIndex);
            if (wheelChartIndex >= 0) {
                // Disabled item used as a caption. The slot is shown one-based, so slot 0 reads
                // "Chart 1".
                menu.Items.Add(new MenuItem {
                    Header = $"Chart {wheelSlotIndex + 1} - {ChartNameForViewChart(view, wheelChartIndex)}",
                    IsEnabled = false,
                });
                menu.Items.Add(BuildDisplayedPointsMenuItem(wheelSlotIndex));
                var openChart = new MenuItem { Header = "Open Chart Here..." };
                // The click lambdas capture wheelSlotIndex as it was when the menu was built.
                openChart.Click += (_, _) => AppController.shared.showChartOpenWindow(Window.GetWindow(this), wheelSlotIndex, genericOpen: false);
                var subsidChart = new MenuItem { Header = "Subsidiary Chart Here..." };
                subsidChart.Click += (_, _) => AppController.shared.showChartSubsidWindow(Window.GetWindow(this), wheelSlotIndex);
                menu.Items.Add(openChart);
                menu.Items.Add(subsidChart);
                // ElementAtOrDefault yields null for slot -1 or a slot past the end, which leaves
                // both checkmarks off.
                var slotChart = AppController.shared.selectedCharts.ElementAtOrDefault(wheelSlotIndex);
                var favoriteChart = new MenuItem { Header = "Favorite Chart", IsChecked = slotChart?.IsFavorite == true };
                favoriteChart.Click += (_, _) => AppController.shared.toggleFavorite(wheelSlotIndex);
                var workingChart = new MenuItem {
                    Header = "Working Chart",
                    IsChecked = slotChart != null && AppController.shared.wrkSelCharts.selChartIsInList(slotChart),
                };
                workingChart.Click += (_, _) => AppController.shared.toggleWorking(wheelSlotIndex);
                menu.Items.Add(favoriteChart);
                menu.Items.Add(workingChart);
                menu.Items.Add(new Separator());
            }
            menu.Items.Add(BuildWheelStyleMenuItem(view, isDial));
            // Aspect sets are offered only for wheels, and only if the wheel definition has an
            // aspectarian.
            if (!isDial && WheelHasAspectarian(view)) {
                menu.Items.Add(BuildAspectSetMenuItem(view.CustomAspectSet, set =>
                {
                    view.CustomAspectSet = set;
                    view.InvalidateVisual();
                }));
            }
            if (isDial) {
                menu.Items.Add(BuildDialPointerMenuItem(view));
                menu.Items.Add(BuildDialModulusMenuItem(view));
                menu.Items.Add(BuildDialOrbMenuItem());
            }
            OpenContextMenu(menu, placementTarget);
        }

        private void ShowGridContextMenu(ChartGridView view, Point point, FrameworkElement placementTarget)
        {
            var menu = new ContextMenu();
            FoundHotSpot found = view.HitTestHotSpot(point);
            // Only a click on a chart caption adds the chart-specific section. The index is
            // range-checked before use.
            if (found.HotSpotType == HotSpotType.ChartCaption
                && found.HotSpotIndex >= 0
                && found.HotSpotIndex < view.HotSpots.ChartCaptionHotSpots.Count) {
                int gridChartIndex = view.HotSpots.ChartCaptionHotSpots[found.HotSpotIndex].ChartIndex;
                int gridSlotIndex = SelectedSlotForViewChart(view, gridChartIndex);
                menu.Items.Add(new MenuItem {
                    Header = $"Chart {gridSlotIndex + 1} - {ChartNameForViewChart(view, gridChartIndex)}",
                    IsEnabled = false,
                });
                menu.Items.Add(BuildDisplayedPointsMenuItem(gridSlotIndex));
                menu.Items.Add(new Separator());
            }
            // The chosen aspect set is stored on the grid view and the view redrawn.
            menu.Items.Add(BuildAspectSetMenuItem(view.CustomAspectSet, set =>
            {
                view.CustomAspectSet = set;
                view.InvalidateVisual();
            }));
            OpenContextMenu(menu, placementTarget);
        }

        private static void OpenContextMenu(ContextMenu menu, FrameworkElement target)
        {
            menu.PlacementTarget = target;
            menu.Placement = PlacementMode.MousePoint;
            // The menu is also assigned as the target's ContextMenu, then opened at the mouse
            // position relative to PlacementTarget.
            target.ContextMenu = menu;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Maps a hot spot to the chart index it belongs to within the view. It returns -1 for no
        /// hit, an out-of-range index or any other hot-spot type, and an aspect line reports the
        /// chart of its first point.
        /// </summary>
        private static int WheelChartIndexForHotSpot(ChartWheelView view, FoundHotSpot found)
        {
            if (found.IsNone) {
                return -1;
            }

            switch (found.HotSpotType) {
            case HotSpotType.Point:
                if (found.HotSpotIndex < view.HotSpots.PointInRingHotSpots.Count) {
                    return view.HotSpots.PointInRingHotSpots[found.HotSpotIndex].ChartIndex;
                }
                break;
            case HotSpotType.ChartRing:
                if (found.HotSpotIndex < view.HotSpots.ChartRingHotSpots.Count) {
                    return view.HotSpots.ChartRingHotSpots[found.HotSpotIndex].ChartIndex;
                }
                break;
            case HotSpotType.ChartCaption:
                if (found.HotSpotIndex < view.HotSpots.ChartCaptionHotSpots.Count) {
                    return view.HotSpots.ChartCaptionHotSpots[found.HotSpotIndex].ChartIndex;
                }
                break;
            case HotSpotType.AspectLine:
                if (found.HotSpotIndex < view.HotSpots.AspectLineHotSpots.Count) {
                    return view.HotSpots.AspectLineHotSpots[found.HotSpotIndex].ChartIndexPoint1;
                }
                break;
            }

            return -1;
        }

        private MenuItem BuildDisplayedPointsMenuItem(int slotIndex)
        {
            var pointSetMenu = new MenuItem { Header = "Displayed Points" };
            var app = AppController.shared;
            // A slot outside selectedCharts still yields a disabled item, so the menu layout stays
            // the same.
            if (slotIndex < 0 || slotIndex >= app.selectedCharts.Count) {
                pointSetMenu.IsEnabled = false;
                return pointSetMenu;
            }

            SelectedChart selectedChart = app.selectedCharts[slotIndex];
            // currentIndex -1 checks the default item. int.MaxValue switches its label to "Apply
            // Default". A value from 0 up checks the matching entry of pointSetsDisplayed.
            int currentIndex = TChartPointSets.shared.indexOfSelectedPointsInDisplayedPointSets(selectedChart.customPointDefinitions);
            string applyHeader = currentIndex == int.MaxValue ? "Apply Default" : "Follow Default";
            // With no chart the method is default(ChartTypeMethod), and no suffix is added to the
            // label.
            ChartTypeMethod chartTypeMethod = selectedChart.chart?.getChartTypeMethod() ?? default(ChartTypeMethod);
            if (chartTypeMethod != default(ChartTypeMethod)) {
                applyHeader += $" ({ChartTypeMethodMenuName(chartTypeMethod)})";
            }
            var applyItem = new MenuItem {
                Header = applyHeader,
                IsCheckable = true,
                IsChecked = currentIndex == -1,
            };
            applyItem.Click += (_, _) =>
            {
                // -1 resets the slot to the default. The flag is set before setupChartAndPage, so
                // the view rebuilds even if no chart is recalculated.
                app.setDisplayedPointSetForSlot(slotIndex, -1);
                invalidateChartAppearance();
                setupChartAndPage();
            };
            pointSetMenu.Items.Add(applyItem);
            pointSetMenu.Items.Add(new Separator());

            for (int index = 0; index < TChartPointSets.shared.pointSetsDisplayed.Count; index++) {
                // Copying the loop index gives each click lambda its own value, not the final one.
                int capturedIndex = index;
                TChartPointSet pointSet = TChartPointSets.shared.pointSetsDisplayed[index];
                var item = new MenuItem {
                    Header = pointSet.name,
                    IsCheckable = true,
                    IsChecked = currentIndex == index,
                };
                item.Click += (_, _) =>
                {
                    app.setDisplayedPointSetForSlot(slotIndex, capturedIndex);
                    invalidateChartAppearance();
                    setupChartAndPage();
                };
                pointSetMenu.Items.Add(item);
            }

            return pointSetMenu;
        }

        private MenuItem BuildAspectSetMenuItem(TAspectSet? current, Action<TAspectSet?> apply)
        {
            var aspectMenu = new MenuItem { Header = "Aspect Set" };
            var follow = new MenuItem {
                Header = $"Follow Default ({AppDefaults.shared.defAspectFile})",
                IsCheckable = true,
                IsChecked = current == null,
            };
            // null in the callback means follow the default set named in the header.
            follow.Click += (_, _) => apply(null);
            aspectMenu.Items.Add(follow);
            aspectMenu.Items.Add(new Separator());

            for (int index = 0; index < Aspects.shared.aspectFiles.Count; index++) {
                TAspectSet set = Aspects.shared.aspectFiles[index];
                var item = new MenuItem {
                    Header = AspectSetTitle(set),
                    IsCheckable = true,
                    IsChecked = current != null && string.Equals(current.filename, set.filename, StringComparison.OrdinalIgnoreCase),
                };
                // The set is looked up again by filename at click time and not taken from the loop
                // variable.
                item.Click += (_, _) => apply(Aspects.shared.aspectSetForFilename(set.filename));
                aspectMenu.Items.Add(item);
            }

            return aspectMenu;
        }

        private MenuItem BuildWheelStyleMenuItem(ChartWheelView view, bool isDial)
        {
            // The chart count picks which style files are offered. It is clamped to 1 to 4, and a
            // null chart list counts as 1; for example, 6 charts list the 4-chart styles.
            int chartCount = Math.Clamp(view.CalculatedCharts?.Count ?? 1, 1, 4);
            string defaultStyle = DefaultWheelStyleName(chartCount, isDial);
            string currentStyle = CurrentWheelStyleOverride(isDial);
            var menu = new MenuItem { Header = isDial ? "Dial Style" : "Wheel Style" };
            var follow = new MenuItem {
                Header = $"Follow Default ({defaultStyle})",
                IsCheckable = true,
                IsChecked = string.IsNullOrWhiteSpace(currentStyle),
            };
            // An empty filename clears the override so the default style is used.
            follow.Click += (_, _) => ApplyWheelStyle(view, chartCount, isDial, "");
            menu.Items.Add(follow);
            menu.Items.Add(new Separator());

            // Only files of the matching type and chart count are listed, so the override always
            // fits the view it came from.
            foreach (string name in WheelStyleFilesFor(chartCount, isDial)) {
                var item = new MenuItem {
                    Header = name,
                    IsCheckable = true,
                    IsChecked = string.Equals(currentStyle, name, StringComparison.OrdinalIgnoreCase),
                };
                item.Click += (_, _) => ApplyWheelStyle(view, chartCount, isDial, name);
                menu.Items.Add(item);
            }

            return menu;
        }

        private MenuItem BuildDialPointerMenuItem(ChartWheelView view)
        {
            var menu = new MenuItem { Header = "Dial Pointer" };
            if (dialPointerView == null || view.CalculatedCharts == null) {
                menu.IsEnabled = false;
                return menu;
            }

            for (int index = 0; index < view.CalculatedCharts.Count; index++) {
                int capturedIndex = index;
                var item = new MenuItem {
                    Header = ChartNameForViewChart(view, index),
                    IsCheckable = true,
                    IsChecked = dialPointerView.DialChartIndex == index,
                };
                item.Click += (_, _) =>
                {
                    dialPointerView.DialChartIndex = capturedIndex;
                    dialPointerView.InvalidateVisual();
                };
                menu.Items.Add(item);
            }

            return menu;
        }

        private MenuItem BuildDialModulusMenuItem(ChartWheelView view)
        {
            var menu = new MenuItem { Header = "Dial Modulus" };
            // Fixed modulus choices in degrees. The header format drops trailing zeros, so 22.5
            // shows as 22.5° and 30 as 30°.
            double[] values = { 22.5, 30, 45, 60, 90, 120, 180, 360 };
            for (int index = 0; index < values.Length; index++) {
                double value = values[index];
                var item = new MenuItem {
                    Header = $"{value:0.###}°",
                    IsCheckable = true,
                    IsChecked = Math.Abs(AppDefaults.shared.defDialModulus - value) < 0.001,
                };
                item.Click += (_, _) =>
                {
                    var defaults = AppDefaults.shared;
                    defaults.defDialModulus = value;
                    defaults.SaveDebounced(250);
                    // The current wheel definition is updated for the new modulus, and the overlay
                    // is handed the same definition so both redraw with it.
                    view.Wheel?.UpdateDialForModulus(value);
                    if (dialPointerView != null) {
                        dialPointerView.Wheel = view.Wheel;
                    }
                    view.InvalidateVisual();
                    dialPointerView?.InvalidateVisual();
                };
                menu.Items.Add(item);
            }

            return menu;
        }

        private MenuItem BuildDialOrbMenuItem()
        {
            var menu = new MenuItem { Header = "Dial Orb" };
            (string label, double value)[] values = {
                ("0°15'", 0.25), ("0°30'", 0.5), ("1°00'", 1), ("1°30'", 1.5),
                ("2°00'", 2), ("2°30'", 2.5), ("5°00'", 5), ("10°00'", 10),
            };
            for (int index = 0; index < values.Length; index++) {
                var (label, value) = values[index];
                var item = new MenuItem {
                    Header = label,
                    IsCheckable = true,
                    IsChecked = Math.Abs(AppDefaults.shared.defDialMaxOrb - value) < 0.001,
                };
                item.Click += (_, _) =>
                {
                    var defaults = AppDefaults.shared;
                    defaults.defDialMaxOrb = value;
                    defaults.SaveDebounced(250);
                    // Only the overlay is redrawn, since the orb setting is used by the pointer
                    // drawing, not by the wheel.
                    dialPointerView?.InvalidateVisual();
                };
                menu.Items.Add(item);
            }

            menu.Items.Add(new Separator());
            var custom = new MenuItem { Header = "Custom Orb..." };
            custom.Click += (_, _) =>
            {
                // Cancelling the dialog leaves the orb unchanged.
                if (!TryPromptDouble("Custom Dial Orb", "Orb in degrees:", AppDefaults.shared.defDialMaxOrb, out double newValue)) {
                    return;
                }

                var defaults = AppDefaults.shared;
                // The entered orb is clamped to 0 through 30 degrees; for example, 45 is stored as
                // 30 and -2 as 0.
                defaults.defDialMaxOrb = Math.Clamp(newValue, 0, 30);
                defaults.SaveDebounced(250);
                dialPointerView?.InvalidateVisual();
            };
            menu.Items.Add(custom);

            return menu;
        }

        private void ApplyWheelStyle(ChartWheelView view, int chartCount, bool isDial, string filename)
        {
            try {
                // The override is recorded before loading. If loading or applying throws, the
                // catch resets it to empty so the next setup uses the default.
                SetWheelStyleOverride(isDial, filename);
                WheelDefinition wheelDef = string.IsNullOrWhiteSpace(filename)
                    ? WheelDefinition.PickForChartCount(chartCount, isDial)
                    : ChartWheels.shared.wheelDefinitionFromFilename(filename);
                // The loaded definition's dial flag is set from the mode, and dials get the saved
                // modulus applied.
                wheelDef.isDial = isDial;
                if (isDial) {
                    wheelDef.UpdateDialForModulus(AppDefaults.shared.defDialModulus);
                }
                view.Wheel = wheelDef;
                if (isDial && dialPointerView != null) {
                    dialPointerView.Wheel = wheelDef;
                }
                view.InvalidateVisual();
                dialPointerView?.InvalidateVisual();
            } catch (Exception ex) {
                SetWheelStyleOverride(isDial, "");
                MessageBox.Show("Could not load chart style '" + filename + "'.\n\n" + ex.Message,
                    "Chart Style", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Order of choice: a saved override whose name carries the right marker and loads with at
        /// least one circle; otherwise the default for the clamped count. An override that fails
        /// either test is cleared. For example, a ".wh2" override with 3 charts is dropped and the
        /// 3-chart default is used.
        /// </summary>
        private WheelDefinition ResolveWheelDefinition(int chartCount, bool isDial)
        {
            chartCount = Math.Clamp(chartCount, 1, 4);
            string selected = CurrentWheelStyleOverride(isDial);
            if (!string.IsNullOrWhiteSpace(selected) && WheelStyleFilenameMatchesChartCount(selected, chartCount, isDial)) {
                var chosen = ChartWheels.shared.wheelDefinitionFromFilename(selected);
                // A definition with zero circles counts as a failed load.
                if (chosen.wheel.NumCircles > 0) {
                    chosen.isDial = isDial;
                    if (isDial) {
                        chosen.UpdateDialForModulus(AppDefaults.shared.defDialModulus);
                    }
                    return chosen;
                }
                SetWheelStyleOverride(isDial, "");
            } else if (!string.IsNullOrWhiteSpace(selected)) {
                SetWheelStyleOverride(isDial, "");
            }
            WheelDefinition wheel = WheelDefinition.PickForChartCount(chartCount, isDial);
            if (isDial) {
                wheel.UpdateDialForModulus(AppDefaults.shared.defDialModulus);
            }
            return wheel;
        }

        private static IEnumerable<string> WheelStyleFilesFor(int chartCount, bool isDial)
        {
            return ChartWheels.shared.wheelFilenamesOfType(isDial ? WheelType.WheelType_Dial : WheelType.WheelType_Wheel, chartCount);
        }

        /// <summary>
        /// Checks the last ".whN" or ".diN" marker, ignoring case, and requires it to end the name
        /// or be followed by '.'. For example, with N = 2, "Style.wh2" and "Style.WH2.x" match, but
        /// "Style.wh23" does not, since '3' follows the marker.
        /// </summary>
        private static bool WheelStyleFilenameMatchesChartCount(string name, int chartCount, bool isDial)
        {
            string marker = isDial ? $".di{chartCount}" : $".wh{chartCount}";
            int index = name.LastIndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index < 0) {
                return false;
            }
            int boundary = index + marker.Length;
            if (boundary == name.Length) {
                return true;
            }
            return name[boundary] == '.';
        }

        private string CurrentWheelStyleOverride(bool isDial)
        {
            // Returns the stored override for the mode, which may be empty.
            return isDial ? _dialDefinitionFilename : _wheelDefinitionFilename;
        }

        private void SetWheelStyleOverride(bool isDial, string filename)
        {
            if (isDial) {
                _dialDefinitionFilename = filename;
            } else {
                _wheelDefinitionFilename = filename;
            }
        }

        /// <summary>
        /// Builds a printable page for the current mode. Wheel and dial pick the Uni, Bi, Tri or
        /// Quad layout from numChartsSelected, and any count other than 2 to 4 gives Uni. The grid
        /// uses Bi for two or more charts. Any other page type returns null.
        /// </summary>
        public AGPage? createPageFromMainView()
        {
            AppController app = AppController.shared;
            int numCharts = app.numChartsSelected;
            bool isDial = _pageType == PageTypeMainView.PageType_Dial;
            AGPage pageOut;

            switch (_pageType) {
                case PageTypeMainView.PageType_ChartWheel:
                case PageTypeMainView.PageType_Dial:
                    pageOut = AGPage.pageWithType(numCharts switch {
                        2 => PageType.PageType_WheelBi,
                        3 => PageType.PageType_WheelTri,
                        4 => PageType.PageType_WheelQuad,
                        _ => PageType.PageType_WheelUni
                    });
                    var wheelObject = pageOut.pageObjects.OfType<AGPageObjectWheel>().FirstOrDefault();
                    if (wheelObject != null) {
                        // The page keeps the user's style override, if any, for its first wheel
                        // object.
                        string selected = CurrentWheelStyleOverride(isDial);
                        if (!string.IsNullOrWhiteSpace(selected)) {
                            wheelObject.wheelDefinitionFilename = selected;
                        }
                        // The aspect set is taken from cwv in both wheel and dial modes.
                        if (cwv?.CustomAspectSet != null) {
                            wheelObject.customAspectSet = cwv.CustomAspectSet;
                        }
                    }
                    break;
                case PageTypeMainView.PageType_Grid:
                    pageOut = AGPage.pageWithType(numCharts >= 2 ? PageType.PageType_GridBi : PageType.PageType_GridUni);
                    var gridObject = pageOut.pageObjects.OfType<AGPageObjectGrid>().FirstOrDefault();
                    if (gridObject != null) {
                        if (cgv?.CustomAspectSet != null) {
                            gridObject.customAspectSet = cgv.CustomAspectSet;
                        }
                    }
                    break;
                default:
                    return null;
            }

            // These calls run for every page type that reaches this point, grid included, and set
            // the dial or wheel type and the saved pointer angle on the page's wheel objects.
            pageOut.setAllWheelObjectsToWheelDialType(isDial ? WheelDialType.WheelDial_Dial : WheelDialType.WheelDial_Wheel);
            pageOut.setAllWheelObjectsToPointerPos360(AppDefaults.shared.dialPointerPos);

            // all objects are the same chart set; use a copy of the current view charts.
            var charts = new List<CalculatedChart>();
            foreach (var chart in app.calculatedCharts) {
                if (chart != null) {
                    var copy = chart.Clone();
                    copy.usesCustomPointSet = true;
                    charts.Add(copy);
                }
            }
            pageOut.calculatedCharts = charts;
            return pageOut;
        }

        private static string DefaultWheelStyleName(int chartCount, bool isDial)
        {
            var defaults = AppDefaults.shared;
            // Counts above 4 use the four-chart defaults and counts below 1 the one-chart
            // defaults.
            switch (Math.Clamp(chartCount, 1, 4)) {
            case 1:
                return isDial ? defaults.defDialStyleUni : defaults.defWheelStyleUni;
            case 2:
                return isDial ? defaults.defDialStyleBi : defaults.defWheelStyleBi;
            case 3:
                return isDial ? defaults.defDialStyleTri : defaults.defWheelStyleTri;
            default:
                return isDial ? defaults.defDialStyleQuad : defaults.defWheelStyleQuad;
            }
        }

        private static bool WheelHasAspectarian(ChartWheelView view)
        {
            if (view.Wheel == null) return false;
            TAspectarian aspectarian = view.Wheel.wheel.Aspectarian;
            // A wheel counts as having an aspectarian only when both CircleNum entries are
            // nonzero.
            return aspectarian.CircleNum[0] != 0 && aspectarian.CircleNum[1] != 0;
        }

        /// <summary>
        /// Resolves a view chart index to a slot number, or returns -1 when the view has no charts
        /// or the index is outside its list.
        /// </summary>
        private int SelectedSlotForViewChart(ChartWheelView view, int viewChartIndex)
        {
            var charts = view.CalculatedCharts;
            if (charts == null || viewChartIndex < 0 || viewChartIndex >= charts.Count) {
                return -1;
            }
            return SelectedSlotForCalculatedChart(charts[viewChartIndex]);
        }

        private int SelectedSlotForViewChart(ChartGridView view, int viewChartIndex)
        {
            var charts = view.CalculatedCharts;
            if (charts == null || viewChartIndex < 0 || viewChartIndex >= charts.Count) {
                return -1;
            }
            return SelectedSlotForCalculatedChart(charts[viewChartIndex]);
        }

        /// <summary>
        /// The first pass matches the exact CalculatedChart object in calculatedCharts. The second
        /// matches the underlying chart reference in selectedCharts. Either loop's index is
        /// returned as the slot, and -1 means no match.
        /// </summary>
        private static int SelectedSlotForCalculatedChart(CalculatedChart? chart)
        {
            if (chart == null) {
                return -1;
            }

            var app = AppController.shared;
            for (int index = 0; index < app.calculatedCharts.Count; index++) {
                if (ReferenceEquals(app.calculatedCharts[index], chart)) {
                    return index;
                }
            }
            for (int index = 0; index < app.selectedCharts.Count; index++) {
                if (ReferenceEquals(app.selectedCharts[index].chart, chart.chart)) {
                    return index;
                }
            }
            return -1;
        }

        /// <summary>
        /// Falls back to "Chart" for an index outside the view's charts. ChartName also returns
        /// "Chart" when the chart or its chart is null.
        /// </summary>
        private static string ChartNameForViewChart(ChartWheelView view, int viewChartIndex)
        {
            var charts = view.CalculatedCharts;
            if (charts == null || viewChartIndex < 0 || viewChartIndex >= charts.Count) {
                return "Chart";
            }
            return ChartName(charts[viewChartIndex]);
        }

        private static string ChartNameForViewChart(ChartGridView view, int viewChartIndex)
        {
            var charts = view.CalculatedCharts;
            if (charts == null || viewChartIndex < 0 || viewChartIndex >= charts.Count) {
                return "Chart";
            }
            return ChartName(charts[viewChartIndex]);
        }

        private static string ChartName(CalculatedChart? chart)
        {
            return chart?.chart?.StoredChart.captionStringForItem(ChartCaptionItemType.ccName) ?? "Chart";
        }

        private static string AspectSetTitle(TAspectSet set)
        {
            if (!string.IsNullOrWhiteSpace(set.filename)) {
                return set.filename;
            }
            return "Aspect Set";
        }

        private static string ChartTypeMethodMenuName(ChartTypeMethod ctm)
        {
            // Short label for the default point-set menu item. Any method not listed shows
            // "Displayed".
            return ctm switch {
                ChartTypeMethod.ChartTypeMethod_Transits => "Transits",
                ChartTypeMethod.ChartTypeMethod_Progressions => "Progressed",
                ChartTypeMethod.ChartTypeMethod_Directions => "Directed",
                ChartTypeMethod.ChartTypeMethod_ReturnOrIngress => "Return/Ingress",
                ChartTypeMethod.ChartTypeMethod_Combined => "Combined",
                ChartTypeMethod.ChartTypeMethod_Transform => "Transform",
                _ => "Displayed",
            };
        }

        private void SetDialPointerFromPointHotSpot(FoundHotSpot found)
        {
            // Does nothing unless both dial views exist and the index refers to a plotted point.
            if (_dialView == null || dialPointerView == null) {
                return;
            }
            if (found.HotSpotIndex < 0 || found.HotSpotIndex >= _dialView.HotSpots.PointInRingHotSpots.Count) {
                return;
            }

            PointInRingHotSpot spot = _dialView.HotSpots.PointInRingHotSpots[found.HotSpotIndex];
            if (spot.PlottedPoint == null) {
                return;
            }

            // The pointer is set through PointerPosModulus from the point's actual longitude. The
            // overlay's resulting PointerPos360 is then read back and saved like any other pointer
            // change.
            dialPointerView.PointerPosModulus = spot.PlottedPoint.ActualLongitude;
            OnDialPointerPos360Changed(dialPointerView, dialPointerView.PointerPos360);
        }

        private void ShowWheelHotSpotInfo(ChartWheelView view, FoundHotSpot found)
        {
            // Other hot-spot types show no hint.
            switch (found.HotSpotType) {
            case HotSpotType.Point:
                if (found.HotSpotIndex >= 0 && found.HotSpotIndex < view.HotSpots.PointInRingHotSpots.Count) {
                    ShowPointInfo(view, found, view.HotSpots.PointInRingHotSpots[found.HotSpotIndex]);
                }
                break;
            case HotSpotType.AspectLine:
                if (found.HotSpotIndex >= 0 && found.HotSpotIndex < view.HotSpots.AspectLineHotSpots.Count) {
                    ShowAspectInfo(view, view.HotSpots.AspectLineHotSpots[found.HotSpotIndex]);
                }
                break;
            }
        }

        private bool ShowWheelHotSpotInterpretation(ChartWheelView view, FoundHotSpot found)
        {
            switch (found.HotSpotType) {
            case HotSpotType.Point:
                return ShowWheelPointInterpretation(view, found);
            case HotSpotType.AspectLine:
                return ShowWheelAspectInterpretation(view, found);
            default:
                return false;
            }
        }

        private bool ShowWheelPointInterpretation(ChartWheelView view, FoundHotSpot found)
        {
            if (found.HotSpotIndex < 0 || found.HotSpotIndex >= view.HotSpots.PointInRingHotSpots.Count) {
                return false;
            }

            PointInRingHotSpot spot = view.HotSpots.PointInRingHotSpots[found.HotSpotIndex];
            TChartPoint? point = spot.PlottedPoint?.ChartPoint;
            IList<CalculatedChart>? charts = view.CalculatedCharts;
            // The view's chart list and the point's chart index must agree before the chart is
            // read.
            if (point == null || charts == null || spot.ChartIndex < 0 || spot.ChartIndex >= charts.Count) {
                return false;
            }

            CalculatedChart sourceChart = charts[spot.ChartIndex];
            // For a dynamic stored chart, the interpretation runs against the view's first chart
            // while the clicked chart stays the source. For example, a point in chart 1 of a
            // transit chart is interpreted against chart 0. charts.Count > 0 always holds here
            // because ChartIndex was range-checked.
            CalculatedChart interpretationChart = sourceChart.chart?.StoredChart.isDynamicType() == true && charts.Count > 0
                ? charts[0]
                : sourceChart;
            // Point interpretations use the chart's own aspect set or the shared default. The
            // view's custom set is not used here.
            TAspectSet aspectSet = sourceChart.aspectSet ?? Aspects.shared.defaultAspectSet;

            // Only the source chart is passed in the list, and the window is then scrolled to the
            // clicked point.
            InterpsController window = InterpsWindowService.ShowForCharts(
                Window.GetWindow(this), new[] { sourceChart }, interpretationChart, aspectSet);
            window.HighlightEntryForChartPoint(point);
            return true;
        }

        private bool ShowWheelAspectInterpretation(ChartWheelView view, FoundHotSpot found)
        {
            if (found.HotSpotIndex < 0 || found.HotSpotIndex >= view.HotSpots.AspectLineHotSpots.Count) {
                return false;
            }

            AspectLineHotSpot spot = view.HotSpots.AspectLineHotSpots[found.HotSpotIndex];
            // Both aspect endpoints must resolve to real points before any window opens.
            if (!TryGetAspectHotSpotPoints(view.CalculatedCharts,
                spot.ChartIndexPoint1, spot.IndexPoint1,
                spot.ChartIndexPoint2, spot.IndexPoint2,
                out TChartPoint point1, out TChartPoint point2)) {
                return false;
            }

            IList<CalculatedChart>? charts = view.CalculatedCharts;
            var viewCharts = charts?.ToList() ?? new List<CalculatedChart>();
            // The source chart is the chart of the first endpoint, clamped into range. The view's
            // first chart serves as the interpretation chart.
            CalculatedChart sourceChart = viewCharts[Math.Clamp(spot.ChartIndexPoint1, 0, viewCharts.Count - 1)];
            CalculatedChart interpretationChart = viewCharts.FirstOrDefault() ?? sourceChart;
            // Aspect interpretations prefer the view's custom aspect set, then the chart's set,
            // then the shared default.
            TAspectSet aspectSet = view.CustomAspectSet ?? sourceChart.aspectSet ?? Aspects.shared.defaultAspectSet;
            InterpsController window = InterpsWindowService.ShowForCharts(
                Window.GetWindow(this), viewCharts, interpretationChart, aspectSet);
            window.HighlightEntryForAspectPoint1(point1, point2);
            return true;
        }

        private void ShowPointInfo(ChartWheelView view, FoundHotSpot found, PointInRingHotSpot spot)
        {
            TChartPoint? point = spot.PlottedPoint?.ChartPoint;
            if (point == null) {
                return;
            }

            // The full name is used when present, otherwise the abbreviation.
            string title = string.IsNullOrWhiteSpace(point.nameFull) ? point.abbrFull : point.nameFull;
            string body;
            // In azimuth mode the hint shows horizon coordinates plus longitude. Otherwise it
            // shows longitude, daily travel, declination and a status that is Retrograde when
            // dLongitude is negative.
            if (view.PositionCoordinate == TPositionCoordinate.PC_Azi) {
                string azimuth = TChartPoint.angleAsText(point.positionTopocentric.Azimuth,
                    AngleType.Angle_Azimith, false, false, true);
                string altitude = TChartPoint.angleAsText(point.positionTopocentric.Altitude,
                    AngleType.Angle_Altitude, false, false, true);
                string longitude = point.longitudeAsTextWithSignGlyph(false, false, true);
                body = $"Azi: {azimuth}\nAlt: {altitude}\nLong: {longitude}";
            } else {
                string longitude = point.longitudeAsTextWithSignGlyph(false, false, true);
                string declination = point.declinationAsTextWithMinutesOnly(false, true);
                string dLongitude = SignedAngleText(point.positionCelestial.dLongitude);
                string motion = point.positionCelestial.dLongitude < 0 ? "Retrograde" : "Direct";
                body = $"Long: {longitude}\nTravel: {dLongitude}\nDecl: {declination}\nStatus: {motion}";
            }

            // The hint opens below the point's box. The hot spot is pinned after ShowHintPopup,
            // because that call first dismisses any older popup, which clears the previous pin.
            ShowHintPopup(view, title, body, 340, spot.Box);
            _hintPinnedWheelView = view;
            view.PinHotSpot(found);
        }

        private void ShowAspectInfo(ChartWheelView view, AspectLineHotSpot spot)
        {
            IList<CalculatedChart>? charts = view.CalculatedCharts;
            // Both chart indices and both point indices are bounds-checked, and any miss shows
            // nothing.
            if (charts == null
                || spot.ChartIndexPoint1 < 0 || spot.ChartIndexPoint1 >= charts.Count
                || spot.ChartIndexPoint2 < 0 || spot.ChartIndexPoint2 >= charts.Count) {
                return;
            }

            List<TChartPoint>? points1 = charts[spot.ChartIndexPoint1].chartPoints?.points;
            List<TChartPoint>? points2 = charts[spot.ChartIndexPoint2].chartPoints?.points;
            if (points1 == null || points2 == null
                || spot.IndexPoint1 < 0 || spot.IndexPoint1 >= points1.Count
                || spot.IndexPoint2 < 0 || spot.IndexPoint2 >= points2.Count) {
                return;
            }

            TChartPoint point1 = points1[spot.IndexPoint1];
            TChartPoint point2 = points2[spot.IndexPoint2];
            // The hint uses the aspect found by the view, so the orb shown is the view's, not
            // recomputed.
            ShowAspectHint(view, point1, point2, spot.FoundAspect, "Chart Aspect");
        }

        private bool ShowGridHotSpotInterpretation(ChartGridView view, FoundHotSpot found)
        {
            if (found.HotSpotIndex < 0 || found.HotSpotIndex >= view.HotSpots.AspectGridHotSpots.Count) {
                return false;
            }

            AspectGridHotSpot spot = view.HotSpots.AspectGridHotSpots[found.HotSpotIndex];
            if (!TryGetAspectHotSpotPoints(view.CalculatedCharts,
                spot.ChartIndexPoint1, spot.IndexPoint1,
                spot.ChartIndexPoint2, spot.IndexPoint2,
                out TChartPoint point1, out TChartPoint point2)) {
                return false;
            }

            var viewCharts = view.CalculatedCharts?.ToList() ?? new List<CalculatedChart>();
            // Grid interpretations use the grid's custom aspect set or the shared default, and the
            // first view chart is the interpretation chart.
            TAspectSet aspectSet = view.CustomAspectSet ?? Aspects.shared.defaultAspectSet;
            InterpsController window = InterpsWindowService.ShowForCharts(
                Window.GetWindow(this), viewCharts, viewCharts.FirstOrDefault(), aspectSet);
            window.HighlightEntryForAspectPoint1(point1, point2);
            return true;
        }

        private static bool TryGetAspectHotSpotPoints(IList<CalculatedChart>? charts,
            int chartIndex1, int pointIndex1, int chartIndex2, int pointIndex2,
            out TChartPoint point1, out TChartPoint point2)
        {
            // On failure the outputs hold null. Every caller uses them only after a true result.
            point1 = null!;
            point2 = null!;
            if (charts == null
                || chartIndex1 < 0 || chartIndex1 >= charts.Count
                || chartIndex2 < 0 || chartIndex2 >= charts.Count) {
                return false;
            }

            List<TChartPoint>? points1 = charts[chartIndex1].chartPoints?.points;
            List<TChartPoint>? points2 = charts[chartIndex2].chartPoints?.points;
            if (points1 == null || points2 == null
                || pointIndex1 < 0 || pointIndex1 >= points1.Count
                || pointIndex2 < 0 || pointIndex2 >= points2.Count) {
                return false;
            }

            point1 = points1[pointIndex1];
            point2 = points2[pointIndex2];
            return true;
        }

        private void ShowAspectHint(FrameworkElement target, TChartPoint point1, TChartPoint point2,
            TFoundAspectWithPoints found, string title)
        {
            // The name falls back from the aspect definition's name to the aspect ID and then to
            // "Aspect". The orb is empty when no aspect was found.
            string aspectName = found?.aspectDefn.Name ?? found?.aspectID.ToString() ?? "Aspect";
            string orb = found == null ? "" : Aspects.orbAsString(found.orbDegs, found.isApplying);
            string name1 = string.IsNullOrWhiteSpace(point1.nameFull) ? point1.abbrFull : point1.nameFull;
            string name2 = string.IsNullOrWhiteSpace(point2.nameFull) ? point2.abbrFull : point2.nameFull;
            string body = $"{name1} {aspectName} {name2}\nOrb: {orb}";
            // Aspect hints pass no rectangle, so they appear offset from the mouse pointer.
            ShowHintPopup(target, title, body, 280);
        }

        private static string SignedAngleText(double angle)
        {
            return AngleFormatter.angleTravelAsString(angle);
        }

        private void ShowHintPopup(FrameworkElement target, string title, string body,
            double maxWidth = 340, Rect? belowTargetRect = null)
        {
            // Only one hint exists at a time. Opening a new one closes the old one and clears its
            // pin.
            DismissHintPopup();

            var titleText = new TextBlock {
                Text = title,
                FontWeight = FontWeights.Bold,
                FontSize = 14,
                Foreground = Brushes.Black,
                Margin = new Thickness(0, 0, 0, 4),
                TextAlignment = TextAlignment.Center
            };
            var bodyText = new TextBlock {
                Text = body,
                FontSize = 13,
                Foreground = Brushes.Black,
                LineHeight = 17,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = maxWidth,
                TextAlignment = TextAlignment.Center
            };
            var content = new StackPanel {
                HorizontalAlignment = HorizontalAlignment.Center
            };
            content.Children.Add(titleText);
            content.Children.Add(bodyText);

            var hintBrush = new SolidColorBrush(Color.FromArgb(246, 244, 246, 235));
            var hintBorder = new SolidColorBrush(Color.FromArgb(105, 176, 176, 162));
            var border = new Border {
                Background = hintBrush,
                BorderBrush = hintBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(17),
                Padding = new Thickness(12, 8, 12, 9),
                Effect = new System.Windows.Media.Effects.DropShadowEffect {
                    BlurRadius = 6,
                    Direction = 270,
                    Opacity = 0.06,
                    ShadowDepth = 1,
                },
                Child = content,
            };
            // Pressing on the hint itself closes it.
            border.PreviewMouseDown += (_, _) => DismissHintPopup();
            FrameworkElement child = border;
            // With a target rectangle, a triangle is stacked above the bubble. The bubble's -3 top
            // margin pulls it up over the triangle's base.
            if (belowTargetRect.HasValue) {
                var arrow = new Polygon {
                    Points = new PointCollection {
                        new Point(13, 0),
                        new Point(26, 16),
                        new Point(0, 16),
                    },
                    Width = 26,
                    Height = 16,
                    Fill = hintBrush,
                    Stroke = hintBorder,
                    StrokeThickness = 1,
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                var stack = new Grid();
                stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(arrow, 0);
                Grid.SetRow(border, 1);
                border.Margin = new Thickness(0, -3, 0, 0);
                stack.Children.Add(arrow);
                stack.Children.Add(border);
                child = stack;
            }
            var popup = new Popup {
                AllowsTransparency = true,
                Child = child,
                PlacementTarget = target,
                PopupAnimation = PopupAnimation.Fade,
                StaysOpen = false,
            };
            if (belowTargetRect.HasValue) {
                Rect targetRect = belowTargetRect.Value;
                // The child is measured first so it can be centered under the rectangle. The
                // offset is (rect width - popup width) / 2; for example, a 20-wide box and a
                // 120-wide popup give -50.
                child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                popup.Placement = PlacementMode.Bottom;
                popup.PlacementRectangle = targetRect;
                popup.HorizontalOffset = (targetRect.Width - child.DesiredSize.Width) / 2;
                popup.VerticalOffset = 8;
            } else {
                popup.HorizontalOffset = 12;
                popup.Placement = PlacementMode.MousePoint;
                popup.VerticalOffset = 12;
            }
            // The popup may close on its own because StaysOpen is false. State is cleared only if
            // this popup is still the current one, so an older popup closing late cannot clear a
            // newer one.
            popup.Closed += (_, _) =>
            {
                if (_hintPopup != popup) return;
                ClearHintPopupState();
            };
            _hintPopup = popup;
            // Any press in the owner window dismisses the hint. The window is stored so
            // ClearHintPopupState removes the handler from that same window.
            _hintOwner = Window.GetWindow(this);
            if (_hintOwner != null) {
                _hintOwner.PreviewMouseDown += OnHintOwnerPreviewMouseDown;
            }
            popup.IsOpen = true;
        }

        private void OnHintOwnerPreviewMouseDown(object? sender, MouseButtonEventArgs e)
        {
            DismissHintPopup();
        }

        private void DismissHintPopup()
        {
            // Dismissing also drops a pending hint, so a queued tick cannot reopen a popup just
            // closed.
            CancelPendingWheelHotSpotInfo();
            var popup = _hintPopup;
            if (popup == null) {
                return;
            }

            // State is cleared before IsOpen is set to false, so the Closed handler finds
            // _hintPopup already changed and does nothing.
            ClearHintPopupState();
            popup.IsOpen = false;
        }

        private void ClearHintPopupState()
        {
            if (_hintOwner != null) {
                _hintOwner.PreviewMouseDown -= OnHintOwnerPreviewMouseDown;
            }

            _hintOwner = null;
            _hintPopup = null;
            // Unpins the hot spot on the wheel that showed the hint, so its highlight ends with
            // the popup.
            _hintPinnedWheelView?.ClearPinnedHotSpot();
            _hintPinnedWheelView = null;
        }

        /// <summary>
        /// Shows a small modal input dialog. It returns true with the parsed number only after OK
        /// with text parsable in the current culture. On cancel it returns false and value keeps
        /// initialValue.
        /// </summary>
        private static bool TryPromptDouble(string title, string label, double initialValue, out double value)
        {
            value = initialValue;
            double parsedValue = initialValue;

            var textBox = new TextBox {
                Text = initialValue.ToString("0.###", CultureInfo.CurrentCulture),
                MinWidth = 140,
                Margin = new Thickness(0, 6, 0, 12),
            };
            // The initial text is selected so typing replaces it.
            textBox.SelectAll();

            var okButton = new Button {
                Content = "OK",
                IsDefault = true,
                Width = 80,
                Margin = new Thickness(0, 0, 8, 0),
            };
            var cancelButton = new Button {
                Content = "Cancel",
                IsCancel = true,
                Width = 80,
            };
            var buttons = new StackPanel {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            buttons.Children.Add(okButton);
            buttons.Children.Add(cancelButton);

            var content = new StackPanel { Margin = new Thickness(16) };
            content.Children.Add(new TextBlock { Text = label });
            content.Children.Add(textBox);
            content.Children.Add(buttons);

            // The dialog is centered on the application's main window when one exists, otherwise
            // on the screen.
            Window? owner = Application.Current?.MainWindow;
            var window = new Window {
                Title = title,
                Owner = owner,
                Content = content,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
            };

            okButton.Click += (_, _) =>
            {
                // Invalid text keeps the dialog open, shows a warning and selects the text for
                // correction. Setting DialogResult closes the dialog.
                if (double.TryParse(textBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double parsed)) {
                    parsedValue = parsed;
                    window.DialogResult = true;
                    return;
                }
                MessageBox.Show(window, "Enter a numeric orb in degrees.", title,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                textBox.SelectAll();
                textBox.Focus();
            };
            // Focus is set after load because the text box cannot take focus before the window is
            // shown.
            window.Loaded += (_, _) => textBox.Focus();

            bool accepted = window.ShowDialog() == true;
            if (accepted) {
                value = parsedValue;
            }
            return accepted;
        }
    }
}
