using System.Windows;
using RalreVia.Common;
using RalreVia.Common.Aspects;

namespace RalreVia.Rendering
{
	/// <summary>
	/// Hot-spot regions of an interactive chart image.
	/// </summary>
	public sealed class PointInRingHotSpot
	{
		public Rect Box { get; init; }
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
}
