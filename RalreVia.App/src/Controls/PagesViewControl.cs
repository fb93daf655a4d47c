/*
 * Draws an AGPage's objects into a WPF element and turns mouse input into actions on them. On
 * every render pass, each page object is linked back to this control and to its popup,
 * interpretation and list events, and each list receives the current scroll-indicator opacity.
 * Mouse handlers hit-test from the last page object to the first. Scrollable lists take wheel
 * scrolling and thumb drags. Wheel and grid objects get hover highlights, delayed hint popups on a
 * single click, interpretation windows on a double click, and context menus on a right click. Two
 * pieces of shared state drive the rest: a pending-hint record and timer, and a scroll-indicator
 * opacity that a second timer fades out.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RalreVia.App.Windows;
using RalreVia.Common;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;
using RalreVia.Rendering;
using RalreVia.Rendering.Pages;
using RalreVia.Rendering.Wheels;
using AppController = RalreVia.App.AppController;

namespace RalreVia.App.Controls;

public class PagesViewControl : FrameworkElement
{
	/// <summary>
	/// AffectsRender makes setting a new page repaint the control, and OnPageChanged also reports
	/// analytics and flashes the scroll indicators.
	/// </summary>
	public static readonly DependencyProperty PageProperty = DependencyProperty.Register(
		nameof(Page),
		typeof(AGPage),
		typeof(PagesViewControl),
		new FrameworkPropertyMetadata(new AGPage(), FrameworkPropertyMetadataOptions.AffectsRender, OnPageChanged));

	/// <summary>
	/// OnRender uses this to choose a black or white background and copies it onto every page
	/// object before drawing.
	/// </summary>
	public static readonly DependencyProperty ReverseVideoProperty = DependencyProperty.Register(
		nameof(ReverseVideo),
		typeof(bool),
		typeof(PagesViewControl),
		new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

	/// <summary>
	/// Delay between releasing a click on a wheel point or aspect line and showing its hint. A
	/// second click on the same hot spot inside this window opens the interpretation instead.
	/// </summary>
	private const int WheelHintDelayMilliseconds = 500;
	/// <summary>
	/// Scroll distance for one standard wheel notch (Delta 120). Delta 120 gives an offset of -28
	/// pixels, and Delta -240 gives +56.
	/// </summary>
	private const double ListScrollPixelsPerWheelNotch = 28;

	/// <summary>
	/// The popup currently shown. Its close callback compares against this by reference, so closing
	/// an older popup cannot clear the state of a newer one.
	/// </summary>
	private HintPopup? _hintPopup;
	/// <summary>
	/// The wheel view whose hot spot is pinned while the current popup is open. It is unpinned
	/// whenever the popup state is cleared.
	/// </summary>
	private ChartWheelView? _hintPinnedWheelView;
	/// <summary>
	/// Timer for the pending hint. A new one is created on each scheduling, and its tick checks
	/// that it is still the current timer.
	/// </summary>
	private DispatcherTimer? _wheelHintTimer;
	/// <summary>
	/// These three fields, together with _wheelHintTimer, describe one scheduled hint.
	/// CancelPendingWheelHotSpotInfo and the timer tick always reset them together.
	/// </summary>
	private AGPageObjectWheel? _pendingWheelHintObject;
	private ChartWheelView? _pendingWheelHintView;
	private FoundHotSpot _pendingWheelHintHotSpot = FoundHotSpot.None;
	/// <summary>
	/// Set when a double click opened an interpretation, so the mouse-up that follows does not
	/// schedule a hint as well.
	/// </summary>
	private bool _suppressNextWheelMouseUp;
	/// <summary>
	/// After a mouse move, at most one of these two hover views is non-null, because each hover
	/// branch clears the other field.
	/// </summary>
	private ChartWheelView? _hoverWheelView;
	private ChartGridView? _hoverGridView;
	/// <summary>
	/// Page type last reported to analytics. Setting another page of the same type is not reported
	/// again.
	/// </summary>
	private PageType? _analyticsPageType;
	/// <summary>
	/// Indicators stay at full opacity for 0.8 s and then fade to zero over 0.5 s.
	/// </summary>
	private const double ScrollIndicatorHoldSeconds = 0.8;
	private const double ScrollIndicatorFadeSeconds = 0.5;
	/// <summary>
	/// One opacity value shared by all scrollable lists. OnRender pushes it into each list.
	/// </summary>
	private double _scrollIndicatorOpacity;
	private DateTime _scrollIndicatorHoldUntil;
	private DispatcherTimer? _scrollIndicatorTimer;
	/// <summary>
	/// The list under the pointer. Moving onto a different list flashes the indicators again.
	/// </summary>
	private AGPageObjectList? _hoverScrollList;
	/// <summary>
	/// The list whose scroll thumb is being dragged. While this is non-null the mouse is captured
	/// and move events drive the thumb.
	/// </summary>
	private AGPageObjectList? _draggingScrollList;
	/// <summary>
	/// Vertical distance from the pointer to the thumb's top at drag start. It is passed on every
	/// move so the thumb keeps that distance instead of jumping to the pointer.
	/// </summary>
	private double _draggingScrollThumbOffsetY;

	public AGPage Page
	{
		get => (AGPage)GetValue(PageProperty);
		set => SetValue(PageProperty, value);
	}

	public bool ReverseVideo
	{
		get => (bool)GetValue(ReverseVideoProperty);
		set => SetValue(ReverseVideoProperty, value);
	}

	/// <summary>
	/// When false, page changes are never sent to analytics.
	/// </summary>
	public bool tracksAnalytics { get; set; } = true;
	/// <summary>
	/// Rewritten on every render with the area the page occupies after its aspect-ratio limits are
	/// applied.
	/// </summary>
	public Rect PageRectDrawn { get; private set; }

	public PagesViewControl()
	{
		// Needed for the Focus() call in OnMouseDown to take keyboard focus.
		Focusable = true;
		// handledEventsToo lets lists scroll even when an ancestor already marked the preview
		// event handled. When a list scrolls the event is marked handled, and OnMouseWheel checks
		// Handled, so the scroll is not applied twice.
		AddHandler(UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(PagesViewControl_PreviewMouseWheel), handledEventsToo: true);
		// Closes any hint and stops the indicator timer so no popup or tick outlives the unloaded
		// control.
		Unloaded += delegate
		{
			DismissHintPopup();
			_scrollIndicatorTimer?.Stop();
		};
	}

	/// <summary>
	/// Menu-item callbacks use this to repaint after changing a style, aspect set or point set.
	/// </summary>
	public void redraw() => InvalidateVisual();

	private static void OnPageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		var view = (PagesViewControl)d;
		// Reports only when the new page's type differs from the last one reported. The very first
		// page is always reported while tracking is on.
		if (view.tracksAnalytics && e.NewValue is AGPage page &&
			(!view._analyticsPageType.HasValue || view._analyticsPageType.Value != page.pageType))
		{
			AnalyticsService.shared.trackAnalyticsEvent($"Astro Sheet - {page.title}");
			view._analyticsPageType = page.pageType;
		}
		// Flashes indicators so scrollable lists on the new page show they can scroll.
		view.ShowScrollIndicators();
	}

	/// <summary>
	/// Resets opacity to 1 and pushes the hold deadline 0.8 s into the future, so repeated calls
	/// keep the indicators at full strength. The single timer is created lazily and ticks every 30
	/// ms at Render priority.
	/// </summary>
	private void ShowScrollIndicators()
	{
		_scrollIndicatorOpacity = 1;
		_scrollIndicatorHoldUntil = DateTime.UtcNow.AddSeconds(ScrollIndicatorHoldSeconds);
		if (_scrollIndicatorTimer is null)
		{
			_scrollIndicatorTimer = new DispatcherTimer(DispatcherPriority.Render)
			{
				Interval = TimeSpan.FromMilliseconds(30)
			};
			_scrollIndicatorTimer.Tick += ScrollIndicatorTimer_Tick;
		}
		_scrollIndicatorTimer.Start();
		InvalidateVisual();
	}

	private void ScrollIndicatorTimer_Tick(object? sender, EventArgs e)
	{
		// During the hold period a tick changes nothing.
		if (DateTime.UtcNow < _scrollIndicatorHoldUntil)
		{
			return;
		}
		// Each tick subtracts 0.03 s / 0.5 s = 0.06 from the opacity, so a full fade from 1 takes
		// 17 ticks, about half a second.
		var decrement = _scrollIndicatorTimer!.Interval.TotalSeconds / ScrollIndicatorFadeSeconds;
		_scrollIndicatorOpacity = Math.Max(0, _scrollIndicatorOpacity - decrement);
		InvalidateVisual();
		if (_scrollIndicatorOpacity <= 0)
		{
			// Stops at zero. ShowScrollIndicators starts the same timer again.
			_scrollIndicatorTimer.Stop();
		}
	}

	protected override void OnMouseDown(MouseButtonEventArgs e)
	{
		base.OnMouseDown(e);
		Focus();
		var page = Page;
		if (page is null)
		{
			return;
		}
		var point = e.GetPosition(this);
		var rightButton = e.ChangedButton == MouseButton.Right;
		// Outside edit mode, a left button press tries list thumbs first, then wheel hot spots,
		// then other objects. Right button presses skip straight to the other objects, because
		// wheels and grids open their menus on mouse-up.
		if (!page.isInEditMode)
		{
			if (e.ChangedButton == MouseButton.Left)
			{
				if (TryBeginListScrollThumbDrag(point))
				{
					e.Handled = true;
					return;
				}

				foreach (var (pageObject, localPoint) in InteractivePageObjectsAt(point))
				{
					if (pageObject is AGPageObjectWheel wheelPageObject &&
						HandleWheelLeftMouseDown(wheelPageObject, localPoint, e.ClickCount))
					{
						e.Handled = true;
						return;
					}
				}
			}
			// Wheels and grids are skipped here since their clicks are handled through
			// InteractivePageObjectsAt. Only the last object in list order whose frame contains
			// the point receives the press.
			for (var i = page.pageObjects.Count - 1; i >= 0; i--)
			{
				var pageObject = page.pageObjects[i];
				if (pageObject is AGPageObjectWheel or AGPageObjectGrid)
				{
					continue;
				}
				var rect = pageObject.frameDrawn;
				if (rect.Contains(point))
				{
					// Converts to object-local coordinates by subtracting the frame origin. For
					// example, a click at (250, 120) on a frame at (200, 100) arrives as (50, 20).
					pageObject.didReceiveMouseDownAtPoint(new Point(point.X - rect.X, point.Y - rect.Y), rightButton);
					e.Handled = true;
					return;
				}
			}
			return;
		}
		// In edit mode a click selects exactly one object, the first in list order whose frame
		// contains the point, and deselects every other. If objects 0 and 2 both contain the
		// point, 0 is selected. A click on empty space deselects all.
		var changed = false;
		var suppressOlderOverlaps = false;
		foreach (var pageObject in page.pageObjects)
		{
			var selected = pageObject.frameDrawn.Contains(point) && !suppressOlderOverlaps;
			suppressOlderOverlaps |= selected;
			if (pageObject.isSelectedForEditing != selected)
			{
				pageObject.isSelectedForEditing = selected;
				changed = true;
			}
		}
		// Repaints only when at least one selection flag changed.
		if (changed)
		{
			InvalidateVisual();
		}
	}

	protected override void OnMouseUp(MouseButtonEventArgs e)
	{
		base.OnMouseUp(e);
		// Finishing a thumb drag takes priority over any other mouse-up handling.
		if (_draggingScrollList is not null && e.ChangedButton == MouseButton.Left)
		{
			EndListScrollThumbDrag(releaseCapture: true);
			e.Handled = true;
			return;
		}
		var page = Page;
		if (page is null || page.isInEditMode)
		{
			return;
		}
		var point = e.GetPosition(this);
		// Wheels and grids under the point are tried from the last to the first. An object that
		// does not handle the release lets the next one beneath it try.
		foreach (var (pageObject, localPoint) in InteractivePageObjectsAt(point))
		{
			if (pageObject is AGPageObjectWheel wheelPageObject)
			{
				if (e.ChangedButton == MouseButton.Right)
				{
					// Cancels a pending hint first so it cannot appear over the menu.
					CancelPendingWheelHotSpotInfo();
					ShowWheelContextMenu(wheelPageObject, localPoint);
					e.Handled = true;
					return;
				}
				if (e.ChangedButton == MouseButton.Left && HandleWheelLeftMouseUp(wheelPageObject, localPoint))
				{
					e.Handled = true;
					return;
				}
				continue;
			}
			if (pageObject is AGPageObjectGrid gridPageObject)
			{
				if (e.ChangedButton == MouseButton.Right)
				{
					ShowGridContextMenu(gridPageObject, localPoint);
					e.Handled = true;
					return;
				}
				if (e.ChangedButton == MouseButton.Left && HandleGridLeftMouseUp(gridPageObject, localPoint))
				{
					e.Handled = true;
					return;
				}
			}
		}
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		var point = e.GetPosition(this);
		// While dragging, a move with the left button already up means the release was not
		// delivered here, so the drag ends.
		if (_draggingScrollList is not null)
		{
			if (e.LeftButton != MouseButtonState.Pressed)
			{
				EndListScrollThumbDrag(releaseCapture: true);
				return;
			}
			_draggingScrollList.scrollThumbToPointY(point.Y, _draggingScrollThumbOffsetY);
			ShowScrollIndicators();
			e.Handled = true;
			return;
		}
		var page = Page;
		if (page is null || page.isInEditMode)
		{
			ClearHoverHotSpot();
			ClearListScrollHover();
			return;
		}

		foreach (var (pageObject, localPoint) in InteractivePageObjectsAt(point))
		{
			if (pageObject is AGPageObjectGrid gridPageObject)
			{
				// A grid claims hover only when the pointer is over an aspect-grid cell. Elsewhere
				// on the grid the loop moves on to objects beneath it.
				var hotSpotType = gridPageObject.cgv.HitTestHotSpot(localPoint).HotSpotType;
				if (hotSpotType == HotSpotType.AspectGrid)
				{
					ClearListScrollHover();
					if (_hoverWheelView is not null)
					{
						_hoverWheelView.UpdateHoverHotSpot(null);
						_hoverWheelView = null;
					}
					_hoverGridView = gridPageObject.cgv;
					gridPageObject.cgv.UpdateHoverHotSpot(localPoint);
					InvalidateVisual();
					return;
				}
			}
			// Any wheel under the pointer claims hover whether or not a hot spot is hit.
			// UpdateHoverHotSpot receives the point and decides what to highlight.
			if (pageObject is AGPageObjectWheel wheelPageObject)
			{
				ClearListScrollHover();
				if (_hoverGridView is not null)
				{
					_hoverGridView.UpdateHoverHotSpot(null);
					_hoverGridView = null;
				}
				_hoverWheelView = wheelPageObject.cwv;
				wheelPageObject.cwv.UpdateHoverHotSpot(localPoint);
				InvalidateVisual();
				return;
			}
		}
		// Reached only when no wheel or grid claimed the pointer.
		UpdateListScrollHover(point);
		ClearHoverHotSpot();
	}

	protected override void OnMouseLeave(MouseEventArgs e)
	{
		base.OnMouseLeave(e);
		ClearHoverHotSpot();
		// List hover is kept during a drag because capture still delivers moves after the pointer
		// leaves.
		if (_draggingScrollList is null)
		{
			ClearListScrollHover();
		}
	}

	protected override void OnLostMouseCapture(MouseEventArgs e)
	{
		base.OnLostMouseCapture(e);
		// Capture lost from outside ends the drag without calling ReleaseMouseCapture again.
		if (_draggingScrollList is not null)
		{
			EndListScrollThumbDrag(releaseCapture: false);
		}
	}

	protected override void OnMouseWheel(MouseWheelEventArgs e)
	{
		base.OnMouseWheel(e);
		if (e.Handled)
		{
			return;
		}
		if (TryScrollListFromMouseWheel(e))
		{
			e.Handled = true;
		}
	}

	private void PagesViewControl_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
	{
		if (TryScrollListFromMouseWheel(e))
		{
			e.Handled = true;
		}
	}

	private bool TryScrollListFromMouseWheel(MouseWheelEventArgs e)
	{
		// Converts Delta to notches; a positive Delta gives a negative pixel offset. For example,
		// Delta 360 is 3 notches, giving -84 pixels.
		var pixelOffset = -(e.Delta / 120.0) * ListScrollPixelsPerWheelNotch;
		return TryScrollListAtPoint(e.GetPosition(this), pixelOffset);
	}

	private bool TryScrollListAtPoint(Point point, double pixelOffset)
	{
		var page = Page;
		if (page is null || page.isInEditMode)
		{
			return false;
		}
		// Only the last scrollable list containing the point is tried. If its scrollByPixelOffset
		// returns false, lists beneath it are not tried and the event stays unhandled.
		for (var i = page.pageObjects.Count - 1; i >= 0; i--)
		{
			if (page.pageObjects[i] is AGPageObjectList list &&
				list.allowScrolling &&
				list.frameDrawn.Contains(point))
			{
				if (list.scrollByPixelOffset(pixelOffset))
				{
					ShowScrollIndicators();
					return true;
				}
				return false;
			}
		}
		return false;
	}

	/// <summary>
	/// Starts a drag only when the press is on a scrollable list's thumb. For example, a press at Y
	/// = 150 on a thumb whose top is at 140 stores an offset of 10. Capture keeps move events
	/// arriving when the pointer leaves the control.
	/// </summary>
	private bool TryBeginListScrollThumbDrag(Point point)
	{
		var list = ScrollableListAtPoint(point, thumbOnly: true);
		if (list is null)
		{
			return false;
		}
		_draggingScrollList = list;
		_draggingScrollThumbOffsetY = point.Y - list.scrollIndicatorThumbRectDrawn.Top;
		CaptureMouse();
		Cursor = Cursors.SizeNS;
		ShowScrollIndicators();
		return true;
	}

	private void EndListScrollThumbDrag(bool releaseCapture)
	{
		// Clears the drag state before releasing capture. ReleaseMouseCapture raises
		// LostMouseCapture, and OnLostMouseCapture then finds no drag and does nothing.
		_draggingScrollList = null;
		_draggingScrollThumbOffsetY = 0;
		if (releaseCapture && IsMouseCaptured)
		{
			ReleaseMouseCapture();
		}
		Cursor = null;
		// Flashes the indicators so they fade out from full after the drag.
		ShowScrollIndicators();
	}

	private void UpdateListScrollHover(Point point)
	{
		var list = ScrollableListAtPoint(point, thumbOnly: false);
		if (list is null)
		{
			ClearListScrollHover();
			return;
		}
		// Shows the resize cursor only while the pointer is over the thumb.
		var thumbHot = list.scrollIndicatorThumbContains(point);
		Cursor = thumbHot ? Cursors.SizeNS : null;
		// Flashes indicators when the pointer enters a different list, or re-enters after the
		// indicators faded to zero.
		if (!ReferenceEquals(_hoverScrollList, list) || _scrollIndicatorOpacity <= 0)
		{
			_hoverScrollList = list;
			ShowScrollIndicators();
		}
	}

	private void ClearListScrollHover()
	{
		_hoverScrollList = null;
		// Resets the cursor only when it is the resize cursor set by this code and no drag is
		// using it.
		if (_draggingScrollList is null && ReferenceEquals(Cursor, Cursors.SizeNS))
		{
			Cursor = null;
		}
	}

	/// <summary>
	/// Searches scrollable lists from the last to the first and returns the first match. thumbOnly
	/// tests the thumb rectangle instead of the whole frame.
	/// </summary>
	private AGPageObjectList? ScrollableListAtPoint(Point point, bool thumbOnly)
	{
		var page = Page;
		if (page is null || page.isInEditMode)
		{
			return null;
		}
		for (var i = page.pageObjects.Count - 1; i >= 0; i--)
		{
			if (page.pageObjects[i] is not AGPageObjectList list || !list.allowScrolling)
			{
				continue;
			}
			if (thumbOnly)
			{
				if (list.scrollIndicatorThumbContains(point))
				{
					return list;
				}
			}
			else if (list.frameDrawn.Contains(point))
			{
				return list;
			}
		}
		return null;
	}

	/// <summary>
	/// Lazy iterator, so callers that stop enumerating after a handled event never test the objects
	/// beneath. Hit-testing uses contentFrameDrawn, and the yielded point is relative to the
	/// content origin, not to frameDrawn.
	/// </summary>
	private IEnumerable<(AGPageObject pageObject, Point localPoint)> InteractivePageObjectsAt(Point point)
	{
		var page = Page;
		if (page is null)
		{
			yield break;
		}
		for (var i = page.pageObjects.Count - 1; i >= 0; i--)
		{
			var pageObject = page.pageObjects[i];
			if (pageObject is not (AGPageObjectWheel or AGPageObjectGrid))
			{
				continue;
			}
			var rect = pageObject.contentFrameDrawn;
			if (rect.Contains(point))
			{
				yield return (pageObject, new Point(point.X - rect.X, point.Y - rect.Y));
			}
		}
	}

	private bool HandleWheelLeftMouseUp(AGPageObjectWheel pageObject, Point localPoint)
	{
		var wheelView = pageObject.cwv;
		// Consumes one mouse-up after a double click opened an interpretation.
		if (_suppressNextWheelMouseUp)
		{
			_suppressNextWheelMouseUp = false;
			return true;
		}

		var found = wheelView.HitTestHotSpot(localPoint);
		if (found.IsNone)
		{
			return false;
		}

		// Only points and aspect lines get a delayed hint. Other hot spots return false so objects
		// beneath can handle the release.
		if (found.HotSpotType is HotSpotType.Point or HotSpotType.AspectLine)
		{
			ScheduleWheelHotSpotInfo(pageObject, wheelView, found);
			return true;
		}

		return false;
	}

	/// <summary>
	/// Single click on a point: press 1 is consumed, and release 1 schedules a hint. Press 2, with
	/// ClickCount 2 or on the same pending hot spot, cancels the hint, opens the interpretation,
	/// and suppresses release 2.
	/// </summary>
	private bool HandleWheelLeftMouseDown(AGPageObjectWheel pageObject, Point localPoint, int clickCount)
	{
		var wheelView = pageObject.cwv;
		var found = wheelView.HitTestHotSpot(localPoint);
		if (found.HotSpotType is not (HotSpotType.Point or HotSpotType.AspectLine))
		{
			// A press away from any point or aspect line drops a pending hint and lets the press
			// pass through.
			CancelPendingWheelHotSpotInfo();
			return false;
		}
		if (clickCount < 2 && !PendingWheelHintMatches(pageObject, wheelView, found))
		{
			// A single press on a different hot spot only cancels the old pending hint; the new
			// hint is scheduled on release.
			if (_pendingWheelHintView is not null)
			{
				CancelPendingWheelHotSpotInfo();
			}
			return true;
		}

		CancelPendingWheelHotSpotInfo();
		DismissHintPopup();
		if (ShowWheelHotSpotInterpretation(pageObject, wheelView, found))
		{
			// Suppression is set only when an interpretation window actually opened.
			_suppressNextWheelMouseUp = true;
		}
		return true;
	}

	/// <summary>
	/// Aspect-grid cells open interpretations on the first release, with no delay or double click.
	/// </summary>
	private bool HandleGridLeftMouseUp(AGPageObjectGrid pageObject, Point localPoint)
	{
		var gridView = pageObject.cgv;
		var found = gridView.HitTestHotSpot(localPoint);
		if (found.HotSpotType != HotSpotType.AspectGrid)
		{
			return false;
		}

		DismissHintPopup();
		ShowGridHotSpotInterpretation(pageObject, gridView, found);
		return true;
	}

	private void ScheduleWheelHotSpotInfo(AGPageObjectWheel pageObject, ChartWheelView view, FoundHotSpot found)
	{
		// Only one hint can be pending, so any earlier schedule is dropped first.
		CancelPendingWheelHotSpotInfo();
		_pendingWheelHintObject = pageObject;
		_pendingWheelHintView = view;
		_pendingWheelHintHotSpot = found;

		var timer = new DispatcherTimer(DispatcherPriority.Input, Dispatcher)
		{
			Interval = TimeSpan.FromMilliseconds(WheelHintDelayMilliseconds)
		};
		_wheelHintTimer = timer;
		timer.Tick += (_, _) =>
		{
			// Ignores a tick from a timer that was replaced or cancelled after the tick was
			// queued.
			if (!ReferenceEquals(_wheelHintTimer, timer))
			{
				return;
			}
			timer.Stop();
			_wheelHintTimer = null;
			// Copies and clears the pending fields before showing, so a later cancel or schedule
			// cannot affect this hint.
			var pendingObject = _pendingWheelHintObject;
			var pendingView = _pendingWheelHintView;
			var pendingHotSpot = _pendingWheelHintHotSpot;
			_pendingWheelHintObject = null;
			_pendingWheelHintView = null;
			_pendingWheelHintHotSpot = FoundHotSpot.None;
			if (pendingObject is not null && pendingView is not null && !pendingHotSpot.IsNone)
			{
				ShowWheelHotSpotInfo(pendingObject, pendingView, pendingHotSpot);
			}
		};
		timer.Start();
	}

	private bool PendingWheelHintMatches(AGPageObjectWheel pageObject, ChartWheelView view, FoundHotSpot found)
	{
		// Matches only the same page object and view by reference and an equal FoundHotSpot value.
		return ReferenceEquals(_pendingWheelHintObject, pageObject) &&
			ReferenceEquals(_pendingWheelHintView, view) &&
			found.Equals(_pendingWheelHintHotSpot);
	}

	private void CancelPendingWheelHotSpotInfo()
	{
		_wheelHintTimer?.Stop();
		_wheelHintTimer = null;
		_pendingWheelHintObject = null;
		_pendingWheelHintView = null;
		_pendingWheelHintHotSpot = FoundHotSpot.None;
	}

	private void ClearHoverHotSpot()
	{
		// Repaints only when something was actually highlighted.
		var changed = false;
		if (_hoverWheelView is not null)
		{
			_hoverWheelView.UpdateHoverHotSpot(null);
			_hoverWheelView = null;
			changed = true;
		}
		if (_hoverGridView is not null)
		{
			_hoverGridView.UpdateHoverHotSpot(null);
			_hoverGridView = null;
			changed = true;
		}
		if (changed)
		{
			InvalidateVisual();
		}
	}

	private void ShowWheelContextMenu(AGPageObjectWheel pageObject, Point localPoint)
	{
		var view = pageObject.cwv;
		var isDial = pageObject.wheelDialType == WheelDialType.WheelDial_Dial;

		var menu = new ContextMenu();
		// Uses the chart under the pointer. When nothing is hit and the wheel shows exactly one
		// chart, that chart is used. The header shows a 1-based slot, so slot 0 reads "Chart 1 -
		// name".
		var chartIndex = WheelChartIndexForHotSpot(view, view.HitTestHotSpot(localPoint));
		if (chartIndex < 0 && (view.CalculatedCharts?.Count ?? 0) == 1)
		{
			chartIndex = 0;
		}
		var slot = SelectedSlotForViewChart(view, chartIndex);
		if (chartIndex >= 0)
		{
			menu.Items.Add(new MenuItem
			{
				Header = $"Chart {slot + 1} - {ChartNameForViewChart(view, chartIndex)}",
				IsEnabled = false
			});
			menu.Items.Add(BuildDisplayedPointsMenuItem(slot));
			menu.Items.Add(new Separator());
		}
		menu.Items.Add(BuildWheelStyleMenuItem(pageObject, isDial));
		// Dials never get the aspect-set submenu. Wheels get it only when WheelHasAspectarian is
		// true.
		if (!isDial && WheelHasAspectarian(view))
		{
			menu.Items.Add(BuildAspectSetMenuItem(
				pageObject.customAspectSet,
				set =>
				{
					pageObject.customAspectSet = set;
					view.CustomAspectSet = set;
					redraw();
				}));
		}
		OpenContextMenu(menu);
	}

	private void ShowGridContextMenu(AGPageObjectGrid pageObject, Point localPoint)
	{
		var view = pageObject.cgv;
		var menu = new ContextMenu();
		var found = view.HitTestHotSpot(localPoint);
		// The chart section appears only when the right click lands on a chart caption whose index
		// is inside the caption list.
		if (found.HotSpotType == HotSpotType.ChartCaption &&
			found.HotSpotIndex >= 0 &&
			found.HotSpotIndex < view.HotSpots.ChartCaptionHotSpots.Count)
		{
			var chartIndex = view.HotSpots.ChartCaptionHotSpots[found.HotSpotIndex].ChartIndex;
			var slot = SelectedSlotForViewChart(view, chartIndex);
			menu.Items.Add(new MenuItem
			{
				Header = $"Chart {slot + 1} - {ChartNameForViewChart(view, chartIndex)}",
				IsEnabled = false
			});
			menu.Items.Add(BuildDisplayedPointsMenuItem(slot));
			menu.Items.Add(new Separator());
		}
		menu.Items.Add(BuildAspectSetMenuItem(
			pageObject.customAspectSet,
			set =>
			{
				pageObject.customAspectSet = set;
				view.CustomAspectSet = set;
				redraw();
			}));
		OpenContextMenu(menu);
	}

	private void OpenContextMenu(ContextMenu menu)
	{
		menu.PlacementTarget = this;
		menu.Placement = PlacementMode.MousePoint;
		// Assigns the menu to this control's ContextMenu property and opens it at the mouse
		// position.
		ContextMenu = menu;
		menu.IsOpen = true;
	}

	private MenuItem BuildDisplayedPointsMenuItem(int slotIndex)
	{
		var item = new MenuItem { Header = "Displayed Points" };
		var controller = AppController.shared;
		// A slot outside selectedCharts gives a disabled submenu with no choices.
		if (slotIndex < 0 || slotIndex >= controller.selectedCharts.Count)
		{
			item.IsEnabled = false;
			return item;
		}

		var selected = controller.selectedCharts[slotIndex];
		var sets = TChartPointSets.shared.pointSetsDisplayed;
		// -1 checks the default item. int.MaxValue checks no item and labels the default "Apply
		// Default". Any other value checks the displayed set at that index.
		var currentIndex = TChartPointSets.shared.indexOfSelectedPointsInDisplayedPointSets(selected.customPointDefinitions);
		var defaultHeader = currentIndex == int.MaxValue ? "Apply Default" : "Follow Default";
		var ctm = selected.chart?.getChartTypeMethod() ?? ChartTypeMethod.ChartTypeMethod_Static;
		// Non-static chart types name their method in the label, for example "Follow Default
		// (Transits)".
		if (ctm != ChartTypeMethod.ChartTypeMethod_Static)
		{
			defaultHeader += $" ({ChartTypeMethodMenuName(ctm)})";
		}
		var defaultItem = new MenuItem
		{
			Header = defaultHeader,
			IsCheckable = true,
			IsChecked = currentIndex == -1
		};
		defaultItem.Click += delegate
		{
			// -1 tells the controller the slot follows the default point set.
			controller.setDisplayedPointSetForSlot(slotIndex, -1);
			redraw();
		};
		item.Items.Add(defaultItem);
		item.Items.Add(new Separator());

		for (var i = 0; i < sets.Count; i++)
		{
			// Copies the loop variable because a for-loop variable is shared by every closure
			// created in the loop.
			var index = i;
			var set = sets[i];
			var menuItem = new MenuItem
			{
				Header = set.name,
				IsCheckable = true,
				IsChecked = currentIndex == i
			};
			menuItem.Click += delegate
			{
				controller.setDisplayedPointSetForSlot(slotIndex, index);
				redraw();
			};
			item.Items.Add(menuItem);
		}
		return item;
	}

	/// <summary>
	/// apply receives null for "follow default" or the chosen set. The caller stores it on both the
	/// page object and the view.
	/// </summary>
	private MenuItem BuildAspectSetMenuItem(TAspectSet? current, Action<TAspectSet?> apply)
	{
		var item = new MenuItem { Header = "Aspect Set" };
		var followDefault = new MenuItem
		{
			Header = $"Follow Default ({AppDefaults.shared.defAspectFile})",
			IsCheckable = true,
			IsChecked = current is null
		};
		followDefault.Click += delegate { apply(null); };
		item.Items.Add(followDefault);
		item.Items.Add(new Separator());

		for (var i = 0; i < Aspects.shared.aspectFiles.Count; i++)
		{
			var set = Aspects.shared.aspectFiles[i];
			var menuItem = new MenuItem
			{
				Header = AspectSetTitle(set),
				IsCheckable = true,
				IsChecked = current is not null &&
					string.Equals(current.filename, set.filename, StringComparison.OrdinalIgnoreCase)
			};
			// Looks the set up again by filename at click time rather than reusing the list entry.
			menuItem.Click += delegate { apply(Aspects.shared.aspectSetForFilename(set.filename)); };
			item.Items.Add(menuItem);
		}

		return item;
	}

	private MenuItem BuildWheelStyleMenuItem(AGPageObjectWheel pageObject, bool isDial)
	{
		var view = pageObject.cwv;
		// Clamps the chart count to 1–4, and a view with no chart list counts as 1. Six charts
		// therefore use four-chart styles.
		var chartCount = Math.Clamp(view.CalculatedCharts?.Count ?? 1, 1, 4);
		var defaultName = DefaultWheelStyleName(chartCount, isDial);
		var selectedName = pageObject.wheelDefinitionFilename;
		var item = new MenuItem { Header = isDial ? "Dial Style" : "Wheel Style" };

		var followDefault = new MenuItem
		{
			Header = $"Follow Default ({defaultName})",
			IsCheckable = true,
			IsChecked = string.IsNullOrWhiteSpace(selectedName)
		};
		// An empty filename means the default style for this chart count.
		followDefault.Click += delegate { ApplyWheelStyle(pageObject, chartCount, isDial, ""); };
		item.Items.Add(followDefault);
		item.Items.Add(new Separator());

		foreach (var name in WheelStyleFilesFor(chartCount, isDial))
		{
			var menuItem = new MenuItem
			{
				Header = name,
				IsCheckable = true,
				IsChecked = string.Equals(selectedName, name, StringComparison.OrdinalIgnoreCase)
			};
			menuItem.Click += delegate { ApplyWheelStyle(pageObject, chartCount, isDial, name); };
			item.Items.Add(menuItem);
		}

		return item;
	}

	private void ApplyWheelStyle(AGPageObjectWheel pageObject, int chartCount, bool isDial, string filename)
	{
		// The filename is stored before loading. On failure it is reset to empty, and the view
		// keeps its previous wheel because the assignment to Wheel comes after the load.
		try
		{
			pageObject.wheelDefinitionFilename = filename;
			var wheel = string.IsNullOrWhiteSpace(filename)
				? WheelDefinition.PickForChartCount(chartCount, isDial)
				: ChartWheels.shared.wheelDefinitionFromFilename(filename);
			wheel.isDial = isDial;
			if (isDial)
			{
				// Dials are adjusted to the default dial modulus on every style change.
				wheel.UpdateDialForModulus(AppDefaults.shared.defDialModulus);
			}
			pageObject.cwv.Wheel = wheel;
			redraw();
		}
		catch (Exception ex)
		{
			pageObject.wheelDefinitionFilename = "";
			MessageBox.Show(Window.GetWindow(this), $"Could not load chart style '{filename}'.\n\n{ex.Message}", "Chart Style", MessageBoxButton.OK, MessageBoxImage.Warning);
			redraw();
		}
	}

	/// <summary>
	/// Maps a wheel hot spot to the view-chart index it belongs to, or -1 for no hot spot, other
	/// hot-spot types or an index past the list. Aspect lines use the chart of their first point.
	/// </summary>
	private static int WheelChartIndexForHotSpot(ChartWheelView view, FoundHotSpot found)
	{
		if (found.IsNone)
		{
			return -1;
		}
		return found.HotSpotType switch
		{
			HotSpotType.Point when found.HotSpotIndex < view.HotSpots.PointInRingHotSpots.Count =>
				view.HotSpots.PointInRingHotSpots[found.HotSpotIndex].ChartIndex,
			HotSpotType.ChartRing when found.HotSpotIndex < view.HotSpots.ChartRingHotSpots.Count =>
				view.HotSpots.ChartRingHotSpots[found.HotSpotIndex].ChartIndex,
			HotSpotType.ChartCaption when found.HotSpotIndex < view.HotSpots.ChartCaptionHotSpots.Count =>
				view.HotSpots.ChartCaptionHotSpots[found.HotSpotIndex].ChartIndex,
			HotSpotType.AspectLine when found.HotSpotIndex < view.HotSpots.AspectLineHotSpots.Count =>
				view.HotSpots.AspectLineHotSpots[found.HotSpotIndex].ChartIndexPoint1,
			_ => -1
		};
	}

	private static bool WheelHasAspectarian(ChartWheelView view)
	{
		if (view.Wheel is null)
		{
			return false;
		}
		var wheel = view.Wheel.wheel;
		// True only when the first two CircleNum entries of the aspectarian are both nonzero.
		return wheel.Aspectarian.CircleNum[0] != 0 && wheel.Aspectarian.CircleNum[1] != 0;
	}

	private int SelectedSlotForViewChart(ChartWheelView view, int viewChartIndex)
	{
		var charts = view.CalculatedCharts;
		if (charts is null || viewChartIndex < 0 || viewChartIndex >= charts.Count)
		{
			return -1;
		}
		return SelectedSlotForCalculatedChart(charts[viewChartIndex]);
	}

	private int SelectedSlotForViewChart(ChartGridView view, int viewChartIndex)
	{
		var charts = view.CalculatedCharts;
		if (charts is null || viewChartIndex < 0 || viewChartIndex >= charts.Count)
		{
			return -1;
		}
		return SelectedSlotForCalculatedChart(charts[viewChartIndex]);
	}

	/// <summary>
	/// First looks for the same calculated chart object in the controller's list and uses its
	/// position. Otherwise it matches the underlying chart object against the selected charts.
	/// Returns -1 when neither is found.
	/// </summary>
	private static int SelectedSlotForCalculatedChart(CalculatedChart? chart)
	{
		if (chart is null)
		{
			return -1;
		}
		var controller = AppController.shared;
		for (var i = 0; i < controller.calculatedCharts.Count; i++)
		{
			if (ReferenceEquals(controller.calculatedCharts[i], chart))
			{
				return i;
			}
		}
		for (var i = 0; i < controller.selectedCharts.Count; i++)
		{
			if (ReferenceEquals(controller.selectedCharts[i].chart, chart.chart))
			{
				return i;
			}
		}
		return -1;
	}

	private static string ChartNameForViewChart(ChartWheelView view, int viewChartIndex)
	{
		var charts = view.CalculatedCharts;
		if (charts is null || viewChartIndex < 0 || viewChartIndex >= charts.Count)
		{
			return "Chart";
		}
		return ChartName(charts[viewChartIndex]);
	}

	private static string ChartNameForViewChart(ChartGridView view, int viewChartIndex)
	{
		var charts = view.CalculatedCharts;
		if (charts is null || viewChartIndex < 0 || viewChartIndex >= charts.Count)
		{
			return "Chart";
		}
		return ChartName(charts[viewChartIndex]);
	}

	private static string ChartName(CalculatedChart? chart)
	{
		// Falls back to "Chart" when the calculated chart or its chart is missing.
		return chart?.chart?.StoredChart.captionStringForItem(ChartCaptionItemType.ccName) ?? "Chart";
	}

	private static string AspectSetTitle(TAspectSet set)
	{
		return string.IsNullOrWhiteSpace(set.filename) ? "Aspect Set" : set.filename;
	}

	/// <summary>
	/// Suffix for the default point-set label. Any other method falls back to "Displayed".
	/// </summary>
	private static string ChartTypeMethodMenuName(ChartTypeMethod ctm) => ctm switch
	{
		ChartTypeMethod.ChartTypeMethod_Transits => "Transits",
		ChartTypeMethod.ChartTypeMethod_Progressions => "Progressed",
		ChartTypeMethod.ChartTypeMethod_Directions => "Directed",
		ChartTypeMethod.ChartTypeMethod_ReturnOrIngress => "Return/Ingress",
		ChartTypeMethod.ChartTypeMethod_Combined => "Combined",
		ChartTypeMethod.ChartTypeMethod_Transform => "Transform",
		_ => "Displayed"
	};

	private static IEnumerable<string> WheelStyleFilesFor(int chartCount, bool isDial)
	{
		return ChartWheels.shared.wheelFilenamesOfType(isDial ? WheelType.WheelType_Dial : WheelType.WheelType_Wheel, chartCount);
	}

	/// <summary>
	/// The last occurrence of the marker must end the name or be followed by '.'. For a two-chart
	/// wheel, "Basic.wh2" and "Basic.wh2.bak" match, while "Basic.wh23" fails because '3' follows
	/// the marker.
	/// </summary>
	private static bool WheelStyleFilenameMatchesChartCount(string name, int chartCount, bool isDial)
	{
		var countMarker = isDial ? $".di{chartCount}" : $".wh{chartCount}";
		var index = name.LastIndexOf(countMarker, StringComparison.OrdinalIgnoreCase);
		if (index < 0)
		{
			return false;
		}
		var end = index + countMarker.Length;
		return end == name.Length || name[end] == '.';
	}

	private static string DefaultWheelStyleName(int chartCount, bool isDial)
	{
		var defaults = AppDefaults.shared;
		// Four or more charts use the four-chart defaults.
		return Math.Clamp(chartCount, 1, 4) switch
		{
			1 => isDial ? defaults.defDialStyleUni : defaults.defWheelStyleUni,
			2 => isDial ? defaults.defDialStyleBi : defaults.defWheelStyleBi,
			3 => isDial ? defaults.defDialStyleTri : defaults.defWheelStyleTri,
			_ => isDial ? defaults.defDialStyleQuad : defaults.defWheelStyleQuad
		};
	}

	/// <summary>
	/// Runs from the hint timer 500 ms after the click, so each index is checked against the
	/// hot-spot lists as they are at that moment.
	/// </summary>
	private void ShowWheelHotSpotInfo(AGPageObjectWheel pageObject, ChartWheelView view, FoundHotSpot found)
	{
		switch (found.HotSpotType)
		{
			case HotSpotType.Point:
				if (found.HotSpotIndex >= 0 && found.HotSpotIndex < view.HotSpots.PointInRingHotSpots.Count)
				{
					ShowPointInfo(pageObject, view, found, view.HotSpots.PointInRingHotSpots[found.HotSpotIndex]);
				}
				break;
			case HotSpotType.AspectLine:
				if (found.HotSpotIndex >= 0 && found.HotSpotIndex < view.HotSpots.AspectLineHotSpots.Count)
				{
					ShowAspectInfo(view, view.HotSpots.AspectLineHotSpots[found.HotSpotIndex]);
				}
				break;
		}
	}

	private bool ShowWheelHotSpotInterpretation(AGPageObjectWheel pageObject, ChartWheelView view, FoundHotSpot found)
	{
		return found.HotSpotType switch
		{
			HotSpotType.Point => ShowWheelPointInterpretation(view, found),
			HotSpotType.AspectLine => ShowWheelAspectInterpretation(pageObject, view, found),
			_ => false
		};
	}

	private bool ShowWheelPointInterpretation(ChartWheelView view, FoundHotSpot found)
	{
		if (found.HotSpotIndex < 0 || found.HotSpotIndex >= view.HotSpots.PointInRingHotSpots.Count)
		{
			return false;
		}

		var spot = view.HotSpots.PointInRingHotSpots[found.HotSpotIndex];
		var point = spot.PlottedPoint?.ChartPoint;
		var charts = view.CalculatedCharts;
		if (point is null || charts is null || spot.ChartIndex < 0 || spot.ChartIndex >= charts.Count)
		{
			return false;
		}

		var chart = charts[spot.ChartIndex];
		// For a chart whose stored chart is a dynamic type, the view's first chart is passed as
		// the natal chart; otherwise the clicked chart is its own natal.
		var natal = chart.chart?.StoredChart.isDynamicType() == true && charts.Count > 0
			? charts[0]
			: chart;
		var aspectSet = chart.aspectSet ?? Aspects.shared.defaultAspectSet;
		// Opens interpretations for the clicked chart alone and highlights the clicked point.
		InterpsWindowService.ShowForCharts(Window.GetWindow(this), new[] { chart }, natal, aspectSet)
			.HighlightEntryForChartPoint(point);
		return true;
	}

	private bool ShowWheelAspectInterpretation(AGPageObjectWheel pageObject, ChartWheelView view, FoundHotSpot found)
	{
		if (found.HotSpotIndex < 0 || found.HotSpotIndex >= view.HotSpots.AspectLineHotSpots.Count)
		{
			return false;
		}

		var spot = view.HotSpots.AspectLineHotSpots[found.HotSpotIndex];
		if (!TryGetAspectHotSpotPoints(
			view.CalculatedCharts,
			spot.ChartIndexPoint1,
			spot.IndexPoint1,
			spot.ChartIndexPoint2,
			spot.IndexPoint2,
			out var point1,
			out var point2))
		{
			return false;
		}

		// Non-null is guaranteed here because TryGetAspectHotSpotPoints returned true.
		var charts = view.CalculatedCharts!.ToList();
		// The first point's chart, clamped into range, is used only as a fallback source for the
		// aspect set.
		var natal = charts[Math.Clamp(spot.ChartIndexPoint1, 0, charts.Count - 1)];
		// Aspect-set precedence: page object, then view, then that chart's own set, then the
		// shared default.
		var aspectSet = pageObject.customAspectSet
			?? view.CustomAspectSet
			?? natal.aspectSet
			?? Aspects.shared.defaultAspectSet;
		// Passes every chart in the view, with the first one as the base chart, and highlights the
		// aspect between the two points.
		InterpsWindowService.ShowForCharts(Window.GetWindow(this), charts, charts.FirstOrDefault(), aspectSet)
			.HighlightEntryForAspectPoint1(point1, point2);
		return true;
	}

	private bool ShowGridHotSpotInterpretation(AGPageObjectGrid pageObject, ChartGridView view, FoundHotSpot found)
	{
		if (found.HotSpotIndex < 0 || found.HotSpotIndex >= view.HotSpots.AspectGridHotSpots.Count)
		{
			return false;
		}

		var spot = view.HotSpots.AspectGridHotSpots[found.HotSpotIndex];
		if (!TryGetAspectHotSpotPoints(
			view.CalculatedCharts,
			spot.ChartIndexPoint1,
			spot.IndexPoint1,
			spot.ChartIndexPoint2,
			spot.IndexPoint2,
			out var point1,
			out var point2))
		{
			return false;
		}

		var charts = view.CalculatedCharts!.ToList();
		// Same as the wheel case, but without a per-chart aspect-set fallback.
		var aspectSet = pageObject.customAspectSet
			?? view.CustomAspectSet
			?? Aspects.shared.defaultAspectSet;
		InterpsWindowService.ShowForCharts(Window.GetWindow(this), charts, charts.FirstOrDefault(), aspectSet)
			.HighlightEntryForAspectPoint1(point1, point2);
		return true;
	}

	private static bool TryGetAspectHotSpotPoints(
		IList<CalculatedChart>? charts,
		int chartIndex1,
		int pointIndex1,
		int chartIndex2,
		int pointIndex2,
		out TChartPoint? point1,
		out TChartPoint? point2)
	{
		// Both outputs are null whenever the method returns false.
		point1 = null;
		point2 = null;
		// Both chart indexes and both point indexes must be inside their lists; any one out of
		// range fails the lookup.
		if (charts is null ||
			chartIndex1 < 0 ||
			chartIndex1 >= charts.Count ||
			chartIndex2 < 0 ||
			chartIndex2 >= charts.Count)
		{
			return false;
		}
		var points1 = charts[chartIndex1].chartPoints?.points;
		var points2 = charts[chartIndex2].chartPoints?.points;
		if (points1 is null ||
			points2 is null ||
			pointIndex1 < 0 ||
			pointIndex1 >= points1.Count ||
			pointIndex2 < 0 ||
			pointIndex2 >= points2.Count)
		{
			return false;
		}
		point1 = points1[pointIndex1];
		point2 = points2[pointIndex2];
		return true;
	}

	private void ShowPointInfo(AGPageObjectWheel pageObject, ChartWheelView view, FoundHotSpot found, PointInRingHotSpot spot)
	{
		var point = spot.PlottedPoint?.ChartPoint;
		if (point is null)
		{
			return;
		}
		// Uses the full name, or the abbreviation when the full name is blank.
		var title = string.IsNullOrWhiteSpace(point.nameFull) ? point.abbrFull : point.nameFull;
		string body;
		// The azimuth coordinate mode shows azimuth, altitude and longitude. Other modes show
		// longitude, travel, declination and motion status.
		if (view.PositionCoordinate == TPositionCoordinate.PC_Azi)
		{
			var azimuth = TChartPoint.angleAsText(point.positionTopocentric.Azimuth, AngleType.Angle_Azimith, false, false, true);
			var altitude = TChartPoint.angleAsText(point.positionTopocentric.Altitude, AngleType.Angle_Altitude, false, false, true);
			var longitude = point.longitudeAsTextWithSignGlyph(false, false, true);
			body = $"Azi: {azimuth}\nAlt: {altitude}\nLong: {longitude}";
		}
		else
		{
			var longitude = point.longitudeAsTextWithSignGlyph(false, false, true);
			var declination = point.declinationAsTextWithMinutesOnly(false, true);
			var travel = SignedAngleText(point.positionCelestial.dLongitude);
			// Negative longitude travel is shown as "Retrograde"; zero and positive values are
			// shown as "Direct".
			var status = point.positionCelestial.dLongitude < 0 ? "Retrograde" : "Direct";
			body = $"Long: {longitude}\nTravel: {travel}\nDecl: {declination}\nStatus: {status}";
		}
		// Converts the hot-spot box from wheel-content coordinates to control coordinates so the
		// popup opens just below the point.
		var targetRectInParent = new Rect(
			pageObject.contentFrameDrawn.X + spot.Box.X,
			pageObject.contentFrameDrawn.Y + spot.Box.Y,
			spot.Box.Width,
			spot.Box.Height);
		ShowHintPopup(title, body, belowTargetRect: targetRectInParent);
		// Pins the hot spot so its highlight stays while the popup is open. ClearHintPopupState
		// unpins it.
		_hintPinnedWheelView = view;
		view.PinHotSpot(found);
		InvalidateVisual();
	}

	private void ShowAspectInfo(ChartWheelView view, AspectLineHotSpot spot)
	{
		var charts = view.CalculatedCharts;
		if (charts is null || spot.ChartIndexPoint1 < 0 || spot.ChartIndexPoint1 >= charts.Count ||
			spot.ChartIndexPoint2 < 0 || spot.ChartIndexPoint2 >= charts.Count)
		{
			return;
		}
		// Applies the same index checks as TryGetAspectHotSpotPoints before reading either point.
		var points1 = charts[spot.ChartIndexPoint1].chartPoints?.points;
		var points2 = charts[spot.ChartIndexPoint2].chartPoints?.points;
		if (points1 is null || points2 is null || spot.IndexPoint1 < 0 || spot.IndexPoint1 >= points1.Count ||
			spot.IndexPoint2 < 0 || spot.IndexPoint2 >= points2.Count)
		{
			return;
		}
		ShowAspectHint(points1[spot.IndexPoint1], points2[spot.IndexPoint2], spot.FoundAspect, "Chart Aspect");
	}

	private void ShowAspectHint(TChartPoint point1, TChartPoint point2, TFoundAspectWithPoints found, string title)
	{
		// The aspect name comes from the definition's Name, then from the aspect ID, then
		// "Aspect". The orb is empty when there is no found aspect.
		var aspectName = found?.aspectDefn?.Name;
		if (string.IsNullOrWhiteSpace(aspectName))
		{
			aspectName = found?.aspectID.ToString() ?? "Aspect";
		}
		var orb = found is null ? "" : Aspects.orbAsString(found.orbDegs, found.isApplying);
		var point1Name = string.IsNullOrWhiteSpace(point1.nameFull) ? point1.abbrFull : point1.nameFull;
		var point2Name = string.IsNullOrWhiteSpace(point2.nameFull) ? point2.abbrFull : point2.nameFull;
		ShowHintPopup(title, $"{point1Name} {aspectName} {point2Name}\nOrb: {orb}", maxWidth: 280);
	}

	private static string SignedAngleText(double angle)
	{
		return AngleFormatter.angleTravelAsString(angle);
	}

	private void ShowHintPopup(string title, string body, double maxWidth = 340, Rect? belowTargetRect = null)
	{
		// Only one hint exists at a time; any previous hint and any pending hint are removed
		// first.
		DismissHintPopup();
		var lines = new List<HintPopup.Line>();
		// Splits the body on either CRLF or LF, keeping empty lines.
		foreach (var line in body.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
		{
			lines.Add(new HintPopup.Line(line, false));
		}
		HintPopup? handle = null;
		handle = HintPopup.Show(this, title, lines, maxWidth, belowTargetRect, () =>
		{
			// Clears the state only if this popup is still the current one.
			if (ReferenceEquals(_hintPopup, handle))
			{
				ClearHintPopupState();
			}
		});
		_hintPopup = handle;
	}

	private void DismissHintPopup()
	{
		CancelPendingWheelHotSpotInfo();
		var popup = _hintPopup;
		if (popup is null)
		{
			return;
		}
		// Clears the state before dismissing, so the popup's own close callback finds _hintPopup
		// null and skips a second cleanup.
		ClearHintPopupState();
		popup.Dismiss();
	}

	private void ClearHintPopupState()
	{
		_hintPopup = null;
		if (_hintPinnedWheelView is not null)
		{
			_hintPinnedWheelView.ClearPinnedHotSpot();
			_hintPinnedWheelView = null;
			InvalidateVisual();
		}
	}

	protected override void OnRender(DrawingContext dc)
	{
		base.OnRender(dc);
		var bounds = new Rect(0, 0, ActualWidth, ActualHeight);
		// Nothing is drawn at zero width or height.
		if (bounds.Width <= 0 || bounds.Height <= 0)
		{
			return;
		}

		dc.DrawRectangle(ReverseVideo ? Brushes.Black : Brushes.White, null, bounds);
		var page = Page;
		if (page is null)
		{
			return;
		}

		foreach (var pageObject in page.pageObjects)
		{
			// Re-applied on every render, so page objects always see the current reverse-video
			// flag, parent view and parent page.
			pageObject.reverseVideo = ReverseVideo;
			pageObject.parentView = this;
			pageObject.parentPage = page;
			// Removing each handler before adding it keeps exactly one subscription per event,
			// even though this runs on every render.
			pageObject.popupTextRequested -= PageObject_PopupTextRequested;
			pageObject.popupTextRequested += PageObject_PopupTextRequested;
			pageObject.dynamicInterpsRequested -= PageObject_DynamicInterpsRequested;
			pageObject.dynamicInterpsRequested += PageObject_DynamicInterpsRequested;
			if (pageObject is AGPageObjectList list)
			{
				list.scrollIndicatorOpacity = _scrollIndicatorOpacity;
				list.fullListPdfRequested -= PageObjectList_FullListPdfRequested;
				list.fullListPdfRequested += PageObjectList_FullListPdfRequested;
				list.extraBodyDownloadsRequested -= PageObjectList_ExtraBodyDownloadsRequested;
				list.extraBodyDownloadsRequested += PageObjectList_ExtraBodyDownloadsRequested;
			}
		}

		// The page is drawn only inside its aspect-limited rectangle and clipped to it.
		PageRectDrawn = RectForPage(bounds, page);
		dc.PushClip(new RectangleGeometry(PageRectDrawn));
		page.Draw(dc, PageRectDrawn);
		dc.Pop();
	}

	private void PageObject_PopupTextRequested(object? sender, AGPageObjectPopupTextEventArgs e)
	{
		AppController.shared.showPopupInterpsWithMainHeader(e.mainHeader, e.header, e.body, Window.GetWindow(this));
	}

	private void PageObject_DynamicInterpsRequested(object? sender, AGPageObjectDynamicInterpsEventArgs e)
	{
		InterpsPopupController.ShowDynInterpsForEvent(
			Window.GetWindow(this),
			e.dynEvent,
			e.dynamicRun,
			e.eventListColumns);
	}

	private void PageObjectList_FullListPdfRequested(object? sender, AGPageObjectListFullListPdfRequestedEventArgs e)
	{
		var owner = Window.GetWindow(this);
		if (owner is null)
		{
			return;
		}

		var list = e.list;
		// A probe export at the current paper size decides whether the list has anything to print.
		// Without content the menu shows only a disabled notice.
		var probe = AstroSheetListExportFactory.Create(list, PrintPaperSizes.Current);
		if (probe is null)
		{
			e.menuItem.Items.Add(new MenuItem
			{
				Header = "No list content available",
				IsEnabled = false
			});
			return;
		}

		var printItem = new MenuItem { Header = "Print / Save PDF..." };
		printItem.Click += delegate
		{
			// The preview rebuilds the export for whichever paper kind it asks for.
			ExportPrintPreviewWindow.ShowForPaginated(owner, paperKind =>
				AstroSheetListExportFactory.Create(list, paperKind));
		};
		e.menuItem.Items.Add(printItem);

		var emailItem = new MenuItem { Header = "Email PDF..." };
		emailItem.Click += delegate
		{
			// Email rebuilds the export at click time, using the paper size current at that
			// moment.
			var content = AstroSheetListExportFactory.Create(list, PrintPaperSizes.Current);
			if (content is not null)
			{
				EmailShareService.EmailPdf(owner, content);
			}
		};
		e.menuItem.Items.Add(emailItem);
	}

	private void PageObjectList_ExtraBodyDownloadsRequested(object? sender, AGPageObjectListExtraBodyDownloadsRequestedEventArgs e)
	{
		var owner = Window.GetWindow(this);
		if (owner is null)
		{
			return;
		}
		// Repaints only when the download dialog reports true.
		if (EphemerisDownloadService.ShowAsteroidDownloadDialog(owner))
		{
			InvalidateVisual();
		}
	}

	private static Rect RectForPage(Rect bounds, AGPage page)
	{
		var result = bounds;
		// Width over height, with the height floored at 1 to avoid dividing by zero.
		var aspect = result.Width / Math.Max(1, result.Height);
		// Too tall for the minimum ratio: the height shrinks to width / min. For example, 800×1000
		// with a minimum of 1.0 gives a ratio of 0.8, so the height becomes 800. A limit of zero
		// or less is ignored.
		if (page.aspectRatioMin > 0 && aspect < page.aspectRatioMin)
		{
			var height = result.Width / page.aspectRatioMin;
			result = new Rect(result.Left, result.Top, result.Width, height);
		}
		else if (page.aspectRatioMax > 0 && page.aspectRatioMax < 999 && aspect > page.aspectRatioMax)
		{
			var width = result.Height * page.aspectRatioMax;
			result = new Rect(result.Left, result.Top, width, result.Height);
		}
		return result;
	}
}
