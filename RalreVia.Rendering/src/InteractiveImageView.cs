/*
 * Defines the clickable regions of a chart image and a base WPF element that collects them while
 * rendering and tests points against them. Each OnRender clears the HotSpots lists, lets the
 * subclass's Draw refill them while painting, then overlays highlights for the hovered and pinned
 * hot spots. Those two are kept as a type plus an index into the matching list. Callers feed
 * pointer positions to UpdateHoverHotSpot and pin results with PinHotSpot. Every property setter
 * goes through Set, which invalidates the visual, so the next render rebuilds both the image and
 * its hot spots.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using RalreVia.Common;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;

namespace RalreVia.Rendering
{
	/// <summary>
	/// Hot-spot regions of an interactive chart image.
	/// </summary>
	public sealed class PointInRingHotSpot
	{
		public Rect Box { get; init; }
		/// <summary>
		/// The radii, angle and span describe the point's ring sector, but HitTestHotSpot tests
		/// only Box.
		/// </summary>
		public double MinRadius { get; init; }
		public double MaxRadius { get; init; }
		public double AngleDegs { get; init; }
		/// <summary>Angular span in degrees, default <c>8</c>.</summary>
		public double SpanDegs { get; init; } = 8.0;
		public int ChartIndex { get; init; }
		public int Index { get; init; }
		public RalreVia.Rendering.Wheels.TPlottedPoint? PlottedPoint { get; init; }
	}

	public sealed class AspectLineHotSpot
	{
		public int IndexPoint1 { get; init; }
		public int IndexPoint2 { get; init; }
		public int ChartIndexPoint1 { get; init; }
		public int ChartIndexPoint2 { get; init; }
		public Point EndPoint1 { get; init; }
		public Point EndPoint2 { get; init; }
		public TFoundAspectWithPoints? FoundAspect { get; init; }
	}

	public sealed class AspectGridHotSpot
	{
		public int IndexPoint1 { get; init; }
		public int IndexPoint2 { get; init; }
		public int ChartIndexPoint1 { get; init; }
		public int ChartIndexPoint2 { get; init; }
		public bool IsAspectOfDeclination { get; init; }
		public Rect Box { get; init; }
		public TFoundAspectWithPoints? FoundAspect { get; init; }
	}

	public sealed class ChartCaptionHotSpot
	{
		public int ChartIndex { get; init; }
		public Rect Box { get; init; }
	}

	public sealed class ChartRingHotSpot
	{
		public int ChartIndex { get; init; }
		public double MinRadius { get; init; }
		public double MaxRadius { get; init; }
	}

	/// <summary>A hot spot found under a point: its type and its index in the list of that type (<see cref="None"/> when nothing).</summary>
	public readonly record struct FoundHotSpot(HotSpotType HotSpotType, int HotSpotIndex)
	{
		/// <summary>
		/// Type None with index -1; DrawHighlight draws nothing for it because no case matches
		/// None.
		/// </summary>
		public static FoundHotSpot None => new(HotSpotType.None, -1);
		public bool IsNone => HotSpotType == HotSpotType.None;
	}

	/// <summary>The hot spots of the last drawing, in the view's coordinates.</summary>
	public sealed class InteractiveImageHotSpots
	{
		/// <summary>
		/// Ring radii in HitTestHotSpot are measured from Centre, and ring highlights are drawn
		/// around it.
		/// </summary>
		public Point Centre { get; set; }
		public List<PointInRingHotSpot> PointInRingHotSpots { get; } = new();
		public List<AspectLineHotSpot> AspectLineHotSpots { get; } = new();
		public List<AspectGridHotSpot> AspectGridHotSpots { get; } = new();
		public List<ChartCaptionHotSpot> ChartCaptionHotSpots { get; } = new();
		public List<ChartRingHotSpot> ChartRingHotSpots { get; } = new();

		/// <summary>
		/// Centre is not reset here; it keeps its last value until Draw sets it.
		/// </summary>
		public void Clear()
		{
			PointInRingHotSpots.Clear();
			AspectLineHotSpots.Clear();
			AspectGridHotSpots.Clear();
			ChartCaptionHotSpots.Clear();
			ChartRingHotSpots.Clear();
		}
	}

	/// <summary>
	/// A chart image (wheel, dial or grid) that records hot spots while it draws, finds them under the mouse,
	/// and highlights the hovered and the pinned one.
	/// </summary>
	public abstract class InteractiveImageView : FrameworkElement
	{
		private IList<CalculatedChart>? _calculatedCharts;
		private TAspectSet? _customAspectSet;
		private bool _showChartCaptions;
		private bool _fillBackground;
		private Brush? _background;
		private FoundHotSpot _hover = FoundHotSpot.None;
		private FoundHotSpot _pinned = FoundHotSpot.None;

		public InteractiveImageHotSpots HotSpots { get; } = new();
		public IList<CalculatedChart>? CalculatedCharts { get => _calculatedCharts; set => Set(ref _calculatedCharts, value); }
		public TAspectSet? CustomAspectSet { get => _customAspectSet; set => Set(ref _customAspectSet, value); }
		public bool ShowChartCaptions { get => _showChartCaptions; set => Set(ref _showChartCaptions, value); }
		public bool FillBackground { get => _fillBackground; set => Set(ref _fillBackground, value); }
		public Brush? Background { get => _background; set => Set(ref _background, value); }

		/// <summary>
		/// Invalidates on every assignment, even when the value is unchanged; UpdateHoverHotSpot
		/// compares first to avoid needless redraws.
		/// </summary>
		protected void Set<T>(ref T field, T value)
		{
			field = value;
			InvalidateVisual();
		}

		/// <summary>
		/// Black normally, white when the reverse-video setting is on.
		/// </summary>
		protected static Color Ink => AppDefaults.shared.defReverseVideo ? Colors.White : Colors.Black;

		/// <summary>
		/// Reports a hit for any point in the element, so it receives mouse input even where
		/// nothing was drawn.
		/// </summary>
		protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters) =>
			new PointHitTestResult(this, hitTestParameters.HitPoint);

		protected override void OnRender(DrawingContext dc)
		{
			var bounds = new Rect(RenderSize);
			// Hot spots are rebuilt from scratch on each render, so the indexes held in _hover and
			// _pinned refer to the lists from the latest Draw.
			HotSpots.Clear();
			if (FillBackground && Background != null)
				dc.DrawRectangle(Background, null, bounds);
			// The chart is drawn only when the area is at least 10 by 10 units and there is at
			// least one calculated chart; highlights are drawn in every case, after the chart, so
			// they lie on top.
			if (bounds.Width >= 10 && bounds.Height >= 10 && CalculatedCharts is { Count: > 0 })
				Draw(dc, bounds);
			DrawHighlight(dc, _hover);
			DrawHighlight(dc, _pinned);
		}

		/// <summary>Draws the chart image into <paramref name="bounds"/>, adding its hot spots to <see cref="HotSpots"/>.</summary>
		protected abstract void Draw(DrawingContext dc, Rect bounds);

		/// <summary>
		/// Types are tried in a fixed priority: point boxes, aspect grid boxes, caption boxes,
		/// aspect lines within 3 units, then rings by distance from Centre. Within a type the first
		/// match in list order wins, so overlapping boxes resolve to the earliest added.
		/// </summary>
		public FoundHotSpot HitTestHotSpot(Point point)
		{
			var h = HotSpots;
			int i = h.PointInRingHotSpots.FindIndex(s => s.Box.Contains(point));
			if (i >= 0) return new(HotSpotType.Point, i);
			i = h.AspectGridHotSpots.FindIndex(s => s.Box.Contains(point));
			if (i >= 0) return new(HotSpotType.AspectGrid, i);
			i = h.ChartCaptionHotSpots.FindIndex(s => s.Box.Contains(point));
			if (i >= 0) return new(HotSpotType.ChartCaption, i);
			i = h.AspectLineHotSpots.FindIndex(s => DistanceToSegment(point, s.EndPoint1, s.EndPoint2) <= 3);
			if (i >= 0) return new(HotSpotType.AspectLine, i);
			double r = (point - h.Centre).Length;
			i = h.ChartRingHotSpots.FindIndex(s => r >= s.MinRadius && r <= s.MaxRadius);
			return i >= 0 ? new(HotSpotType.ChartRing, i) : FoundHotSpot.None;
		}

		public void UpdateHoverHotSpot(Point? point)
		{
			// A null point clears the hover; record equality on type and index means a redraw
			// happens only when the hover actually changes.
			var found = point is { } p ? HitTestHotSpot(p) : FoundHotSpot.None;
			if (found != _hover)
				Set(ref _hover, found);
		}

		/// <summary>
		/// Pinning does no hit testing; the caller passes a result, such as one from
		/// HitTestHotSpot.
		/// </summary>
		public void PinHotSpot(FoundHotSpot found) => Set(ref _pinned, found);

		public void ClearPinnedHotSpot() => Set(ref _pinned, FoundHotSpot.None);

		private static double DistanceToSegment(Point p, Point a, Point b)
		{
			Vector ab = b - a;
			// t is the projection of p onto ab clamped to the segment, so points past an end
			// measure to that end, and a zero-length segment measures to a. Example: a (0,0), b
			// (10,0), p (5,3) gives t 0.5 and distance 3, inside the aspect-line tolerance; p
			// (13,4) clamps to b and gives 5.
			double t = ab.LengthSquared > 0 ? Math.Clamp(Vector.Multiply(p - a, ab) / ab.LengthSquared, 0, 1) : 0;
			return (p - (a + t * ab)).Length;
		}

		private void DrawHighlight(DrawingContext dc, FoundHotSpot found)
		{
			var h = HotSpots;
			var fill = new SolidColorBrush(Color.FromArgb(0x40, 0x1E, 0x90, 0xFF));
			var pen = new Pen(new SolidColorBrush(Color.FromArgb(0xA0, 0x1E, 0x90, 0xFF)), 1);
			// Indexes are checked only against the list count; boxed types get a rounded
			// rectangle, aspect lines a 5-unit translucent stroke and rings a faint filled
			// annulus.
			Rect? box = found.HotSpotType switch
			{
				HotSpotType.Point when found.HotSpotIndex < h.PointInRingHotSpots.Count => h.PointInRingHotSpots[found.HotSpotIndex].Box,
				HotSpotType.AspectGrid when found.HotSpotIndex < h.AspectGridHotSpots.Count => h.AspectGridHotSpots[found.HotSpotIndex].Box,
				HotSpotType.ChartCaption when found.HotSpotIndex < h.ChartCaptionHotSpots.Count => h.ChartCaptionHotSpots[found.HotSpotIndex].Box,
				_ => null
			};
			if (box is { } b)
				dc.DrawRoundedRectangle(fill, pen, b, 3, 3);
			else if (found.HotSpotType == HotSpotType.AspectLine && found.HotSpotIndex < h.AspectLineHotSpots.Count)
				dc.DrawLine(new Pen(fill, 5), h.AspectLineHotSpots[found.HotSpotIndex].EndPoint1, h.AspectLineHotSpots[found.HotSpotIndex].EndPoint2);
			else if (found.HotSpotType == HotSpotType.ChartRing && found.HotSpotIndex < h.ChartRingHotSpots.Count)
			{
				var ring = h.ChartRingHotSpots[found.HotSpotIndex];
				dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(0x18, 0x1E, 0x90, 0xFF)), null, RingGeometry(h.Centre, ring.MinRadius, ring.MaxRadius));
			}
		}

		/// <summary>
		/// The outer disc with the inner disc excluded, both centred on centre.
		/// </summary>
		protected static Geometry RingGeometry(Point centre, double rIn, double rOut) =>
			new CombinedGeometry(GeometryCombineMode.Exclude, new EllipseGeometry(centre, rOut, rOut), new EllipseGeometry(centre, rIn, rIn));

		/// <summary>Indexes of the points a chart image shows: all but house cusps, the secondary axis ends and uncalculated points.</summary>
		protected static List<int> ShownPointIndexes(CalculatedChart chart)
		{
			var result = new List<int>();
			var points = chart.chartPoints?.points;
			// A longitude of exactly -1 marks a point as not calculated; a null point list yields
			// an empty result. The returned values index into chart.chartPoints.points.
			for (int i = 0; points != null && i < points.Count; i++)
				if (points[i].pointType != TChartPointType.CP_HouseCusp && !points[i].isNonPrimaryAxisPoint && points[i].positionCelestial.longitude != -1)
					result.Add(i);
			return result;
		}

		/// <summary>
		/// Draws the caption of chart <paramref name="chartIndex"/> (heading, name, date, time, place) with a corner at
		/// <paramref name="corner"/>, records its hot spot and returns its box.
		/// </summary>
		protected Rect DrawCaption(DrawingContext dc, int chartIndex, string heading, Point corner, bool right, bool bottom, double size)
		{
			// Requires CalculatedCharts to be set and chartIndex to be in range; a chart without
			// stored data gives Rect.Empty and records no hot spot.
			var stored = CalculatedCharts![chartIndex].chart?.StoredChart;
			if (stored == null)
				return Rect.Empty;
			var lines = new List<string>();
			if (heading.Length > 0)
				lines.Add(heading);
			// The four caption items are always added, even when a string is empty; only an empty
			// heading is left out.
			foreach (var item in new[] { ChartCaptionItemType.ccNameAndOptionalType, ChartCaptionItemType.ccDate, ChartCaptionItemType.ccTime, ChartCaptionItemType.ccPlace })
				lines.Add(stored.captionStringForItem(item));
			var text = new FormattedText(string.Join("\n", lines), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
				new Typeface("Segoe UI"), size, new SolidColorBrush(Ink), 1.0)
			{ TextAlignment = right ? TextAlignment.Right : TextAlignment.Left };
			// corner is the right and/or bottom edge when those flags are set: with corner (300,
			// 10), right and not bottom, and text 80 wide, the box spans x 220 to 300 starting at
			// y 10.
			var box = new Rect(right ? corner.X - text.Width : corner.X, bottom ? corner.Y - text.Height : corner.Y, text.Width, text.Height);
			// With right alignment and no MaxTextWidth, each FormattedText line ends at the origin
			// x, so drawing at box.Right aligns every line against corner.
			dc.DrawText(text, new Point(right ? box.Right : box.X, box.Y));
			HotSpots.ChartCaptionHotSpots.Add(new ChartCaptionHotSpot { ChartIndex = chartIndex, Box = box });
			return box;
		}
	}
}
