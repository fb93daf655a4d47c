/*
 * Turns a stream of latitude/longitude samples into polyline segments clipped to a rectangular
 * viewport, and reports where each line crosses the viewport's edges. Each call to
 * plotLineSegWithLat projects the sample to unit map coordinates (x 0..1 left to right, y 0..1
 * bottom to top) with either an equirectangular or a Mercator projection. It then compares the
 * sample with the previous one, which is kept in fields, to extend, clip, split or close the open
 * segment. A sample passed with firstPoint true starts a new line. Only segments with at least two
 * points reach LineSegments, so the caller has to call FinishCurrentSegment after the last sample
 * to keep the open segment.
 */
using System;
using System.Collections.Generic;

namespace RalreVia.App.Windows;

/// <summary>
/// Collects continuous line segments in authored latitude/longitude.
/// </summary>
internal sealed class AstroMapLinePlotter
{
    /// <summary>
    /// Latitude cap for the Mercator path: clamping to it keeps the logarithm in MercatorUnitY
    /// finite, and it maps to unit y 0 while its negative maps to 1.
    /// </summary>
    private const double MercatorLatLimitDegs = 85.05112877980659;

    /// <summary>
    /// Viewport bounds in degrees; _mapBottom always equals _mapTop minus _mapHeight, and _mapWidth
    /// keeps the sign of LonExtent, which longitudeIsWithinMap reads as a wrapped span when it is
    /// negative.
    /// </summary>
    private readonly double _mapLeft;
    private readonly double _mapBottom;
    private readonly double _mapTop;
    private readonly double _mapWidth;
    private readonly double _mapHeight;
    private readonly bool _useMercatorProjection;
    /// <summary>
    /// Finished segments, each holding at least two points; FinishCurrentSegment is the only place
    /// that adds to this list.
    /// </summary>
    private readonly List<List<AstroMapGeoPoint>> _lineSegments = new();

    /// <summary>
    /// The open segment; it is not visible through LineSegments until FinishCurrentSegment moves it
    /// across.
    /// </summary>
    private List<AstroMapGeoPoint> _currentSegment = new();
    /// <summary>
    /// Previous sample in degrees and unit coordinates; the (0,0) start value is read only if the
    /// first call passes firstPoint false.
    /// </summary>
    private AstroMapGeoPoint _lonLatOld = new(0, 0);
    private AstroMapScreenPoint _pointOld = new(0, 0);
    private bool _lastPointWasPlotted;

    public AstroMapLinePlotter(AstroMapLatLonViewport? viewport = null, bool useMercatorProjection = false)
    {
        // Without a viewport the map is the whole globe and always equirectangular, whatever
        // useMercatorProjection says.
        if (viewport is null)
        {
            _mapLeft = -180;
            _mapBottom = -90;
            _mapTop = 90;
            _mapWidth = 360;
            _mapHeight = 180;
            _useMercatorProjection = false;
            return;
        }

        _mapLeft = viewport.LeftLon;
        _mapTop = viewport.TopLat;
        // Height is floored at 1e-6 so the y divisions never divide by zero, and a zero longitude
        // extent is taken as the full 360 degrees.
        _mapHeight = Math.Max(1e-6, viewport.LatExtent);
        _mapBottom = _mapTop - _mapHeight;
        _mapWidth = Math.Abs(viewport.LonExtent) < 1e-6 ? 360 : viewport.LonExtent;
        _useMercatorProjection = useMercatorProjection;
    }

    public IReadOnlyList<List<AstroMapGeoPoint>> LineSegments => _lineSegments;

    /// <summary>
    /// Adds one sample and returns the edge crossings it caused, or an empty list; the segment
    /// between this sample and the previous one is clipped against the map rectangle in unit
    /// coordinates.
    /// </summary>
    public IReadOnlyList<AstroMapEdgeCrossPoint> plotLineSegWithLat(double lat, double lon, bool firstPoint)
    {
        var edgeCrossingsA = new List<AstroMapEdgeCrossPoint>();
        if (firstPoint)
        {
            _lastPointWasPlotted = false;
            // Flushing here keeps a new line from joining the previous one.
            FinishCurrentSegment();
        }

        var lonLatNew = new AstroMapGeoPoint(lon, lat);
        var pointNew = xyFromLonLatPoint(lonLatNew);

        // longitude -180..180, latitude -90..90
        var latIsWithinMap = this.latitudeIsWithinMap(lat);
        var lonIsWithinMap = this.longitudeIsWithinMap(lon);
        var newPointIsWithinMap = latIsWithinMap && lonIsWithinMap;

        // When a degenerate duty-cycle sample enters and exits a small map at
        // the same latitude, emit an explicit boundary-to-boundary stroke.
        if (!newPointIsWithinMap
            && !_lastPointWasPlotted
            && !firstPoint
            && Math.Min(Math.Abs(_mapWidth), _mapHeight) < 2.0
            && Math.Abs((_mapBottom + (_mapHeight * 0.5)) - lonLatNew.lat) < 4)
        {
            // Walks the edges in left, bottom, right, top order: the first hit opens a segment and
            // the second draws across the map, so a jump that passes right through a narrow map
            // still leaves a stroke; every hit is reported.
            var crossingIndex = 0;
            foreach (var (edgePointA, edgePointB, sideName) in MapRectEdges())
            {
                var crossingPoint = intersectionOfLineFrom(edgePointA, edgePointB, _pointOld, pointNew);
                if (crossingPoint is not null)
                {
                    if (crossingIndex == 0)
                        MoveToPoint(lonLatFromXYPoint(crossingPoint));
                    else if (crossingIndex == 1)
                        AddLineToPoint(lonLatFromXYPoint(crossingPoint));
                    edgeCrossingsA.Add(new AstroMapEdgeCrossPoint(lonLatFromXYPoint(crossingPoint), sideName));
                    crossingIndex++;
                }
            }
            // With only one hit, a one-point segment is left open and the next MoveToPoint or
            // FinishCurrentSegment discards it.
            if (crossingIndex > 1)
                FinishCurrentSegment();
        }

        if (newPointIsWithinMap)
        {
            if (firstPoint)
            {
                MoveToPoint(lonLatNew);
            }
            else if (_lastPointWasPlotted)
            {
                // Map-wrap handling runs only when the old and new points are at opposite longitude edges.
                if (this.mapWrapsInLongitude() && segmentCrossesMapEdgeX1(_pointOld.X, pointNew.X))
                {
                    // Splits the line at ±180; the returned segment already ends at lonLatNew, so
                    // SamePoint makes the AddLineToPoint below a no-op.
                    edgeCrossingsA.AddRange(wrapLineFromPointOldLatLon(_lonLatOld, lonLatNew, true, true));
                }
                AddLineToPoint(lonLatNew);
            }
            else
            {
                // The line comes in from outside, so the segment starts where it crosses the
                // rectangle; if no crossing is found it starts at the new point itself.
                if (firstMapRectIntersection(_pointOld, pointNew) is { } edgeCrossingFromPointOld)
                {
                    MoveToPoint(edgeCrossingFromPointOld.coordsLonLat);
                    edgeCrossingsA.Add(edgeCrossingFromPointOld);
                }
                AddLineToPoint(lonLatNew);
            }
        }
        else if (_lastPointWasPlotted)
        {
            // The line leaves the map: it is drawn up to the exit crossing and the segment is
            // closed.
            if (firstMapRectIntersection(_pointOld, pointNew) is { } edgeCrossingToNewPoint)
            {
                AddLineToPoint(edgeCrossingToNewPoint.coordsLonLat);
                edgeCrossingsA.Add(edgeCrossingToNewPoint);
            }
            FinishCurrentSegment();
        }

        // Drop map-boundary crossings whose latitude is invalid
        for (var iEr = edgeCrossingsA.Count - 1; iEr >= 0; iEr--)
        {
            // Iterating from the end lets RemoveAt run without skipping the entry that shifts into
            // the removed slot.
            var edgeCrossing = edgeCrossingsA[iEr];
            if ((edgeCrossing.coordsLonLat.lat < -90) || (edgeCrossing.coordsLonLat.lat > 90) || double.IsNaN(edgeCrossing.coordsLonLat.lat))
            {
                edgeCrossingsA.RemoveAt(iEr);
            }
        }

        // The next call reads these fields as its previous sample.
        _pointOld = pointNew;
        _lonLatOld = lonLatNew;
        _lastPointWasPlotted = newPointIsWithinMap;
        return edgeCrossingsA;
    }

    /// <summary>
    /// Keeps the open segment only if it has two or more points, then always starts an empty one.
    /// </summary>
    public void FinishCurrentSegment()
    {
        if (_currentSegment.Count > 1)
            _lineSegments.Add(_currentSegment);
        _currentSegment = new List<AstroMapGeoPoint>();
    }

    /// <summary>
    /// Begins a new segment at the point, closing any open one.
    /// </summary>
    private void MoveToPoint(AstroMapGeoPoint point)
    {
        FinishCurrentSegment();
        _currentSegment.Add(point);
    }

    /// <summary>
    /// A point within 1e-6 degrees of the last one is skipped, so repeated samples add no
    /// zero-length steps.
    /// </summary>
    private void AddLineToPoint(AstroMapGeoPoint point)
    {
        if (_currentSegment.Count == 0)
        {
            _currentSegment.Add(point);
            return;
        }

        var lastPoint = _currentSegment[^1];
        if (!SamePoint(lastPoint, point))
            _currentSegment.Add(point);
    }

    /// <summary>
    /// Splits a line across the ±180 meridian into a piece ending at one edge and a piece starting
    /// at the other, interpolating latitude linearly. Example: old (-170, 10), new (170, 20): the
    /// gap is 20, the fraction is 10/20 = 0.5, and both boundary points get latitude 15.
    /// </summary>
    private IReadOnlyList<AstroMapEdgeCrossPoint> wrapLineFromPointOldLatLon(
        AstroMapGeoPoint pointOld,
        AstroMapGeoPoint pointNew,
        bool plotOldToBoundary,
        bool plotNewFromBoundary)
    {
        AstroMapGeoPoint lonLatBoundaryOld;
        AstroMapGeoPoint lonLatBoundaryNew;
        var latDegDif = pointNew.lat - pointOld.lat;
        // Shortest longitude gap, folded to 0..180.
        var lonDegDif = RalreVia.Common.AngleMath.mod360(pointNew.lon - pointOld.lon);
        if (lonDegDif > 180)
            lonDegDif = 360 - lonDegDif;
        // A zero gap would divide by zero below, so nothing is plotted.
        if (lonDegDif < 1e-6)
            return Array.Empty<AstroMapEdgeCrossPoint>();

        string crossEdgeOld;
        string crossEdgeNew;
        // An old point in the western half means the line leaves over -180 and comes back in at
        // +180.
        if (pointOld.lon < 0)
        {
            crossEdgeOld = "left";
            crossEdgeNew = "right";
            var lonDifFromPointOldToLeftEdge = pointOld.lon + 180;
            var iFractionOfLonDif = lonDifFromPointOldToLeftEdge / lonDegDif;
            lonLatBoundaryOld = new AstroMapGeoPoint(-180, pointOld.lat + latDegDif * iFractionOfLonDif);
            lonLatBoundaryNew = new AstroMapGeoPoint(180, pointNew.lat - latDegDif * (1 - iFractionOfLonDif));
        }
        else
        {
            crossEdgeOld = "right";
            crossEdgeNew = "left";
            var lonDifFromPointOldToRightEdge = 180 - pointOld.lon;
            var iFractionOfLonDif = lonDifFromPointOldToRightEdge / lonDegDif;
            lonLatBoundaryOld = new AstroMapGeoPoint(180, pointOld.lat + latDegDif * iFractionOfLonDif);
            lonLatBoundaryNew = new AstroMapGeoPoint(-180, pointNew.lat - latDegDif * (1 - iFractionOfLonDif));
        }

        var edgeCrossings = new List<AstroMapEdgeCrossPoint>();
        // The flags choose which side of the split is drawn; when only the old side is drawn, a
        // one-point segment is left open at the opposite edge.
        if (plotOldToBoundary && plotNewFromBoundary)
        {
            AddLineToPoint(lonLatBoundaryOld);
            FinishCurrentSegment();
            MoveToPoint(lonLatBoundaryNew);
            AddLineToPoint(pointNew);
            edgeCrossings.Add(new AstroMapEdgeCrossPoint(lonLatBoundaryOld, crossEdgeOld));
            edgeCrossings.Add(new AstroMapEdgeCrossPoint(lonLatBoundaryNew, crossEdgeNew));
        }
        else if (plotOldToBoundary)
        {
            AddLineToPoint(lonLatBoundaryOld);
            FinishCurrentSegment();
            MoveToPoint(lonLatBoundaryNew);
            edgeCrossings.Add(new AstroMapEdgeCrossPoint(lonLatBoundaryOld, crossEdgeOld));
        }
        else if (plotNewFromBoundary)
        {
            MoveToPoint(lonLatBoundaryNew);
            AddLineToPoint(pointNew);
            edgeCrossings.Add(new AstroMapEdgeCrossPoint(lonLatBoundaryNew, crossEdgeNew));
        }
        return edgeCrossings;
    }

    /// <summary>
    /// Returns unit map coordinates; values outside 0..1 lie off the map, and the intersection code
    /// depends on this.
    /// </summary>
    private AstroMapScreenPoint xyFromLonLatPoint(AstroMapGeoPoint lonLat)
    {
        if (!_useMercatorProjection)
        {
            var equirectX = (lonLat.lon - _mapLeft) / _mapWidth;
            var equirectY = (lonLat.lat - _mapBottom) / _mapHeight;
            // Retries an off-map longitude as an offset from the map centre, so a point given in
            // another 360 range can land on the map: with left -10 and width 20, lon 350 first
            // gives x 18, then offset -10 gives x 0.
            if (equirectX < 0 || equirectX > 1)
            {
                var equirectWrapWidth = RalreVia.Common.AngleMath.mod360(_mapWidth);
                if (equirectWrapWidth <= 0.1)
                    equirectWrapWidth = 360;
                var equirectWrapCenter = Range180Local(_mapLeft + (equirectWrapWidth * 0.5));
                var wrappedLon = Range180Local(lonLat.lon - equirectWrapCenter);
                if ((equirectX < 0 && wrappedLon > 0) || (equirectX > 1 && wrappedLon < 0))
                    equirectX = ((equirectWrapCenter + wrappedLon) - _mapLeft) / equirectWrapWidth;
            }
            return new AstroMapScreenPoint(equirectX, equirectY);
        }

        // The Mercator path clamps longitude to ±180 before wrapping.
        if (lonLat.lon < -180)
            lonLat = lonLat with { lon = -180 };
        else if (lonLat.lon > 180)
            lonLat = lonLat with { lon = 180 };

        var wrapWidth = RalreVia.Common.AngleMath.mod360(_mapWidth);
        if (wrapWidth <= 0.000001)
            wrapWidth = 360;
        var x = RalreVia.Common.AngleMath.mod360(lonLat.lon - _mapLeft) / wrapWidth;
        if (x < 0 || x > 1)
        {
            var wrapCenter = Range180Local(_mapLeft + (wrapWidth * 0.5));
            var wrappedLon = Range180Local(lonLat.lon - wrapCenter);
            if ((x < 0 && wrappedLon > 0) || (x > 1 && wrappedLon < 0))
                x = ((wrapCenter + wrappedLon) - _mapLeft) / wrapWidth;
        }

        double y;
        if (_useMercatorProjection)
        {
            // MercatorUnitY falls as latitude rises, so top minus bottom is negative and y still
            // runs from 0 at the bottom to 1 at the top.
            var bottom = MercatorUnitY(Math.Max(_mapBottom, -MercatorLatLimitDegs));
            var top = MercatorUnitY(Math.Min(_mapTop, MercatorLatLimitDegs));
            y = (MercatorUnitY(Math.Clamp(lonLat.lat, -MercatorLatLimitDegs, MercatorLatLimitDegs)) - bottom) / (top - bottom);
        }
        else
        {
            y = (lonLat.lat - _mapBottom) / _mapHeight;
        }

        return new AstroMapScreenPoint(x, y);
    }

    /// <summary>
    /// Inverse of xyFromLonLatPoint, used to turn edge crossings back into degrees; only the
    /// Mercator path folds longitude into ±180.
    /// </summary>
    private AstroMapGeoPoint lonLatFromXYPoint(AstroMapScreenPoint xy)
    {
        if (!_useMercatorProjection)
        {
            return new AstroMapGeoPoint(_mapLeft + xy.X * _mapWidth, _mapBottom + xy.Y * _mapHeight);
        }

        var wrapWidth = RalreVia.Common.AngleMath.mod360(_mapWidth);
        if (wrapWidth <= 0.000001)
            wrapWidth = 360;
        var lonDegrees = Range180Local(_mapLeft + (xy.X * wrapWidth));

        double latDegrees;
        if (_useMercatorProjection)
        {
            var bottom = MercatorUnitY(Math.Max(_mapBottom, -MercatorLatLimitDegs));
            var top = MercatorUnitY(Math.Min(_mapTop, MercatorLatLimitDegs));
            latDegrees = LatitudeFromMercatorUnitY(bottom + (xy.Y * (top - bottom)));
        }
        else
        {
            latDegrees = _mapBottom + (xy.Y * _mapHeight);
        }

        return new AstroMapGeoPoint(lonDegrees, latDegrees);
    }

    /// <summary>
    /// Only a map wider than 359 degrees joins at ±180.
    /// </summary>
    private bool mapWrapsInLongitude() => _mapWidth > 359;

    /// <summary>
    /// An x jump of more than half the map width counts as a wrap, e.g. x 0.98 to 0.02.
    /// </summary>
    private static bool segmentCrossesMapEdgeX1(double x1, double x2) => Math.Abs(x2 - x1) > 0.5;

    private bool longitudeIsWithinMap(double plotLongitude)
        => longitudeIsWithinMap(plotLongitude, _mapLeft, _mapWidth);

    public static bool longitudeIsWithinMap(double plotLongitude, AstroMapLatLonViewport viewport)
        => longitudeIsWithinMap(plotLongitude, viewport.LeftLon, viewport.LonExtent);

    /// <summary>
    /// Widths over 359.9 accept any longitude, positive widths use a plain range check without
    /// wrapping, and other widths measure eastward from mapLeft: width -20 accepts offsets up to
    /// 340.
    /// </summary>
    private static bool longitudeIsWithinMap(double plotLongitude, double mapLeft, double mapWidth)
    {
        if (mapWidth > 359.9)
            return true;
        if (mapWidth > 0)
            return plotLongitude >= mapLeft && plotLongitude <= mapLeft + mapWidth;
        var mLonD2 = mapWidth + 360;
        return RalreVia.Common.AngleMath.mod360(plotLongitude - mapLeft) <= mLonD2;
    }

    private bool latitudeIsWithinMap(double plotLatitude)
        => plotLatitude >= _mapBottom && plotLatitude <= _mapTop;

    /// <summary>
    /// Uses the raw LatExtent, without the 1e-6 floor the constructor applies.
    /// </summary>
    public static bool latitudeIsWithinMap(double plotLatitude, AstroMapLatLonViewport viewport)
        => plotLatitude >= viewport.TopLat - viewport.LatExtent && plotLatitude <= viewport.TopLat;

    /// <summary>
    /// Returns the first crossing in edge order, not the one nearest pointOld.
    /// </summary>
    private AstroMapEdgeCrossPoint? firstMapRectIntersection(AstroMapScreenPoint pointOld, AstroMapScreenPoint pointNew)
    {
        foreach (var (edgePointA, edgePointB, sideName) in MapRectEdges())
        {
            var crossingPoint = intersectionOfLineFrom(edgePointA, edgePointB, pointOld, pointNew);
            if (crossingPoint is not null)
            {
                return new AstroMapEdgeCrossPoint(lonLatFromXYPoint(crossingPoint), sideName);
            }
        }
        return null;
    }

    private static (AstroMapScreenPoint A, AstroMapScreenPoint B, string Side)[] MapRectEdges()
    {
        return
        [
            (new AstroMapScreenPoint(0, 0), new AstroMapScreenPoint(0, 1), "left"),
            (new AstroMapScreenPoint(0, 0), new AstroMapScreenPoint(1, 0), "bottom"),
            (new AstroMapScreenPoint(1, 0), new AstroMapScreenPoint(1, 1), "right"),
            (new AstroMapScreenPoint(0, 1), new AstroMapScreenPoint(1, 1), "top")
        ];
    }

    /// <summary>
    /// Intersects segment AB with CD using parameters t along AB and u along CD, both limited to
    /// 0..1, and returns null for near-parallel segments. Example: left edge (0,0)-(0,1) and
    /// (-0.5,0.5)-(0.5,0.5) give t = 0.5, so the result is (0,0.5).
    /// </summary>
    private static AstroMapScreenPoint? intersectionOfLineFrom(
        AstroMapScreenPoint a,
        AstroMapScreenPoint b,
        AstroMapScreenPoint c,
        AstroMapScreenPoint d)
    {
        var denominator = (b.X - a.X) * (d.Y - c.Y) - (b.Y - a.Y) * (d.X - c.X);
        if (Math.Abs(denominator) < 1e-6)
            return null;

        var t = ((c.X - a.X) * (d.Y - c.Y) - (c.Y - a.Y) * (d.X - c.X)) / denominator;
        var u = ((c.X - a.X) * (b.Y - a.Y) - (c.Y - a.Y) * (b.X - a.X)) / denominator;
        if (t < 0 || t > 1 || u < 0 || u > 1)
            return null;

        return new AstroMapScreenPoint(
            a.X + t * (b.X - a.X),
            a.Y + t * (b.Y - a.Y));
    }

    /// <summary>
    /// Points closer than 1e-6 degrees on both axes are treated as equal.
    /// </summary>
    private static bool SamePoint(AstroMapGeoPoint first, AstroMapGeoPoint second)
        => Math.Abs(first.lon - second.lon) < 1e-6 && Math.Abs(first.lat - second.lat) < 1e-6;

    /// <summary>
    /// Folds an angle into -180..180, e.g. 190 becomes -170.
    /// </summary>
    private static double Range180Local(double angle)
        => RalreVia.Common.AngleMath.mod360(angle + 180) - 180;

    /// <summary>
    /// Mercator y scaled so the equator maps to 0.5 and y grows southward.
    /// </summary>
    private static double MercatorUnitY(double latitude)
    {
        var phi = Math.Clamp(latitude, -MercatorLatLimitDegs, MercatorLatLimitDegs) * Math.PI / 180;
        var sinPhi = Math.Sin(phi);
        return 0.5 - (Math.Log((1 + sinPhi) / (1 - sinPhi)) / (Math.PI * 4));
    }

    /// <summary>
    /// Inverse of MercatorUnitY.
    /// </summary>
    private static double LatitudeFromMercatorUnitY(double unitY)
        => Math.Atan(Math.Sinh(Math.PI * (1 - (2 * unitY)))) * 180 / Math.PI;
}
