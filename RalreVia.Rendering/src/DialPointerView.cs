/*
 * Draws a draggable pointer over a dial wheel and lists the chart-point midpoints that fall under
 * it. OnRender first calls EnsureDialGeometry, which fits a square into the element and caches the
 * centre, radii, dial modulus and harmonic in fields. It then draws the pointer, collects pairs of
 * points whose midpoint lies within orb of the pointer, and draws those pairs along with a table
 * at the centre. Mouse input turns a click or drag position into a 0–360 pointer value. The
 * pointer value is stored twice, as a 0–360 value and as a value on the dial, and every setter
 * keeps the two in step.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using RalreVia.Common;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Colors;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;
using RalreVia.Rendering.Wheels;

namespace RalreVia.Rendering;

public class DialPointerView : FrameworkElement
{
    /// <summary>
    /// Cap on collected hits. The search stops at this count, so the table holds the first pairs
    /// found, sorted by orb afterwards, not the closest twenty overall.
    /// </summary>
    private const int MaxDisplayedHits = 20;

    private WheelDefinition? _wheel;
    private IList<CalculatedChart>? _calculatedCharts;
    private TAspectSet? _customAspectSet;
    private double _pointerPos360;
    private Rect _chartRect;
    private Point _center;
    private double _maxRadius;
    private double _edgeRingRadius;
    private double _planetTickRingRadius;
    /// <summary>
    /// Dial span in degrees, its half, and the whole-number harmonic. They stay at these
    /// one-harmonic values until EnsureDialGeometry succeeds.
    /// </summary>
    private double _modAngle = 360;
    private double _modAngleHalf = 180;
    private double _harmonic = 1;
    /// <summary>
    /// Pointer position on the dial, in the range 0 to _modAngle; it is kept equal to
    /// _pointerPos360 divided by _harmonic.
    /// </summary>
    private double _pointerPosModulus;
    private double _maxOrb;

    /// <summary>
    /// Raised only from mouse input; setting PointerPos360 or PointerPosModulus in code does not
    /// raise it.
    /// </summary>
    public event EventHandler<double>? PointerPos360Changed;

    public WheelDefinition? Wheel
    {
        get => _wheel;
        set
        {
            _wheel = value;
            InvalidateVisual();
        }
    }

    public IList<CalculatedChart>? CalculatedCharts
    {
        get => _calculatedCharts;
        set
        {
            _calculatedCharts = value;
            InvalidateVisual();
        }
    }

    public TAspectSet? CustomAspectSet
    {
        get => _customAspectSet;
        set
        {
            _customAspectSet = value;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// These three settings, and DialChartIndex below, do not call InvalidateVisual, so a change
    /// shows on the next render.
    /// </summary>
    public bool ReverseVideo { get; set; }
    public double BorderFraction { get; set; } = 0.025;
    public double RadiusRatio { get; set; } = 1.0;

    public DialPointerView()
    {
        Focusable = true;
        Cursor = Cursors.Cross;
        MouseDown += OnPointerMouseDown;
        MouseMove += OnPointerMouseMove;
        MouseUp += OnPointerMouseUp;
    }

    /// <summary>
    /// Reports a hit for every point in the element, so mouse events also arrive over the empty,
    /// transparent parts of the dial.
    /// </summary>
    protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters) =>
        new PointHitTestResult(this, hitTestParameters.HitPoint);

    protected override void OnRender(DrawingContext dc)
    {
        var bounds = new Rect(0, 0, ActualWidth, ActualHeight);
        if (!EnsureDialGeometry(bounds))
        {
            return;
        }

        var grayBrush = new SolidColorBrush(Color.FromRgb(0x80, 0x80, 0x80));
        var pointerFill = ReverseVideo
            ? new SolidColorBrush(Color.FromArgb(0xB3, 0x00, 0x00, 0x00))
            : new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF));
        var pointerPen = new Pen(grayBrush, 1);
        var pointerAngle = PlotAngleFromPlanetPos360(_pointerPos360);
        // The orb is divided by the harmonic because dial values are positions divided by it. For
        // example, a max orb of 2 on a 4th-harmonic dial allows 0.5 on the dial.
        var maxOrbMod = _maxOrb / _harmonic;

        // The pointer runs from the inner edge of the outer ring on the far side, through the
        // centre, to a triangular head that ends just inside the rim.
        var pointerOuter = _maxRadius - (_edgeRingRadius * 0.1);
        var pointerInner = _maxRadius - _edgeRingRadius;
        var pointerBoss = _edgeRingRadius * 0.7;
        var tail = PointFromAngle(pointerAngle + 180, pointerInner);
        var neck = PointFromAngle(pointerAngle, pointerOuter - (pointerBoss * 0.8));
        dc.DrawLine(pointerPen, tail, neck);

        var triangle = new StreamGeometry();
        using (StreamGeometryContext ctx = triangle.Open())
        {
            ctx.BeginFigure(neck, true, true);
            // The head is a thin wedge, three degrees to each side of the pointer angle.
            ctx.LineTo(PointFromAngle(pointerAngle + 3, pointerOuter - pointerBoss), true, false);
            ctx.LineTo(PointFromAngle(pointerAngle, pointerOuter), true, false);
            ctx.LineTo(PointFromAngle(pointerAngle - 3, pointerOuter - pointerBoss), true, false);
        }
        triangle.Freeze();
        dc.DrawGeometry(pointerFill, pointerPen, triangle);

        var chart = ChartForDialIndex();
        if (chart?.chartPoints == null)
        {
            return;
        }

        var hits = DrawMidpointHits(dc, chart, maxOrbMod);
        // Closest orbs come first in the table; the drawn lines are not affected by this order.
        hits.Sort((a, b) => a.Orb.CompareTo(b.Orb));
        DrawHitTable(dc, chart, hits, grayBrush, pointerFill, pointerPen);
    }

    /// <summary>
    /// Computes and caches the dial layout from the element bounds and the wheel record. It returns
    /// false when the area is under 10 units in either direction, the wheel or its circles are
    /// missing, or the radius comes out as zero.
    /// </summary>
    private bool EnsureDialGeometry(Rect bounds)
    {
        if (bounds.Width < 10 || bounds.Height < 10)
        {
            return false;
        }

        if (_wheel?.wheel == null)
        {
            return false;
        }

        var w = _wheel.wheel;
        if (w.NumCircles <= 0 || w.CircRad.Length < 2)
        {
            return false;
        }

        var rect = bounds;
        var frac = BorderFraction;
        if (frac > 0)
        {
            // Shrinks each side by BorderFraction of the size. With 0.025 and a width of 400, 10
            // units come off each side, leaving 380.
            rect.Inflate(-frac * rect.Width, -frac * rect.Height);
            if (rect.Width < 10 || rect.Height < 10)
            {
                return false;
            }
        }

        // Squares the rectangle by trimming the longer side and moving it by half the difference,
        // so the square stays centred.
        var diff = rect.Height - rect.Width;
        if (diff > 0)
        {
            rect.Y += diff / 2;
            rect.Height = rect.Width;
        }
        else if (diff < 0)
        {
            rect.X -= diff / 2;
            rect.Width = rect.Height;
        }

        _chartRect = rect;
        _center = new Point(rect.X + (rect.Width / 2), rect.Y + (rect.Height / 2));
        // Two units are held back from the half-height. RadiusRatio scales the result, and a
        // negative ratio gives zero, which fails the check below.
        _maxRadius = ((rect.Height / 2) - 2) * Math.Max(0, RadiusRatio);
        if (_maxRadius <= 0)
        {
            return false;
        }

        // CircRad values are fractions of the full radius; the first two give the outer ring's
        // width. A zero or negative width falls back to 6% of the radius.
        _edgeRingRadius = (w.CircRad[0] - w.CircRad[1]) * _maxRadius;
        if (_edgeRingRadius <= 0)
        {
            _edgeRingRadius = _maxRadius * 0.06;
        }

        _modAngle = w.Degrees > 0 ? w.Degrees : AppDefaults.shared.defDialModulus;
        if (_modAngle <= 0)
        {
            _modAngle = 360;
        }

        _modAngleHalf = _modAngle / 2;
        // A dial span of 90 gives harmonic 4 and a span of 45 gives 8. A span over 720 would round
        // to 0, so the harmonic is raised to at least 1.
        _harmonic = Math.Round(360 / _modAngle);
        if (_harmonic < 1)
        {
            _harmonic = 1;
        }

        var chartIndex = SafeDialChartIndex(w);
        var planets = w.PlanetsRing[chartIndex];
        var circle = planets.CircleNum[0];
        // Uses the second circle of the planet ring when only the second tick ratio is non-zero.
        // Circle numbers are 1-based, and out-of-range values fall back to circle 1.
        if (planets.TickRatio[1] > 0.005f && planets.TickRatio[0] < 0.005f)
        {
            circle = planets.CircleNum[1];
        }

        if (circle <= 0 || circle > w.CircRad.Length)
        {
            circle = 1;
        }

        _planetTickRingRadius = w.CircRad[circle - 1] * _maxRadius;
        _maxOrb = AppDefaults.shared.defDialMaxOrb;
        RecalculatePointerModulus();
        return true;
    }

    private void RecalculatePointerModulus()
    {
        // Guards against unset values so the division and modulus stay defined. For example,
        // harmonic 4, span 90 and pointer 200 give a dial value of 50.
        var harmonic = _harmonic < 1 ? 1 : _harmonic;
        var modAngle = _modAngle <= 0 ? 360 : _modAngle;
        _pointerPosModulus = AngleMath.modulus(_pointerPos360 / harmonic, modAngle);
    }

    /// <summary>
    /// Returns DialChartIndex, or 0 when it lies beyond the wheel's chart count or beyond the
    /// supplied chart list.
    /// </summary>
    private int SafeDialChartIndex(TWheelRecord2 w)
    {
        var index = DialChartIndex;
        if (index < 0 || index >= w.NumCharts)
        {
            index = 0;
        }

        if (_calculatedCharts != null && index >= _calculatedCharts.Count)
        {
            index = 0;
        }

        return index;
    }

    /// <summary>
    /// Selects the chart the dial shows, using the same index rules as the geometry. Returns null
    /// only when there are no calculated charts.
    /// </summary>
    private CalculatedChart? ChartForDialIndex()
    {
        if (_calculatedCharts == null || _calculatedCharts.Count == 0)
        {
            return null;
        }

        var index = _wheel == null ? 0 : SafeDialChartIndex(_wheel.wheel);
        if (index < 0 || index >= _calculatedCharts.Count)
        {
            index = 0;
        }

        return _calculatedCharts[index];
    }

    /// <summary>
    /// Places position 0 at 270 degrees, which PointFromAngle draws straight up from the centre.
    /// Positions then run by direction: on a wheel that is not clockwise, position 90 maps to angle
    /// 0, to the left of the centre.
    /// </summary>
    private double PlotAngleFromPlanetPos360(double pos)
    {
        var modPos = AngleMath.mod360(pos / _harmonic * _harmonic);
        return AngleMath.mod360(270 + (_wheel?.IsClockwise == true ? -modPos : modPos));
    }

    private Point PointFromAngle(double angleDeg, double radius)
    {
        var rad = angleDeg * Math.PI / 180;
        // X is mirrored, so angle 0 is left of centre and angle 90 is below it in screen
        // coordinates.
        return new Point(_center.X - (Math.Cos(rad) * radius), _center.Y + (Math.Sin(rad) * radius));
    }

    /// <summary>
    /// Tests every pair of candidate points, including each point paired with itself, against the
    /// pointer. For each match it draws a red line between the two points, placed at their harmonic
    /// positions on the planet tick ring, and returns the hits it found.
    /// </summary>
    private List<DialHit> DrawMidpointHits(DrawingContext dc, CalculatedChart chart, double maxOrbMod)
    {
        var hits = new List<DialHit>();
        var points = chart.chartPoints?.points;
        if (points == null)
        {
            return hits;
        }

        var redPen = new Pen(Brushes.Red, 1);
        for (var pi1 = 0; pi1 < points.Count; pi1++)
        {
            if (!IsDialPointCandidate(points[pi1]))
            {
                continue;
            }

            var p1Pos = points[pi1].positionCelestial.longitude;
            // A longitude of -1 marks a point without a position, and such points are skipped.
            if (p1Pos == -1)
            {
                continue;
            }

            for (var pi2 = pi1; pi2 < points.Count; pi2++)
            {
                if (!IsDialPointCandidate(points[pi2]))
                {
                    continue;
                }

                var p2Pos = points[pi2].positionCelestial.longitude;
                if (p2Pos == -1)
                {
                    continue;
                }

                // Each midpoint is tested twice. The second pass adds half the dial span, so the
                // opposite midpoint on the dial can also match the pointer.
                var midValue = AngleMath.modulus((p1Pos + p2Pos) / 2, _modAngle);
                for (var variant = 0; variant <= 1; variant++)
                {
                    // Signed distance from the pointer, wrapped into the range from minus to plus
                    // half the span. Example: with span 90, pointer 10 and midpoint 85, (85-10+45)
                    // mod 90 is 30, and 30-45 gives -15.
                    var orb = AngleMath.modulus(midValue - _pointerPosModulus + _modAngleHalf, _modAngle) - _modAngleHalf;
                    if (Math.Abs(orb) < maxOrbMod)
                    {
                        var r1 = PointFromAngle(
                            PlotAngleFromPlanetPos360(AngleMath.mod360(p1Pos * _harmonic)),
                            _planetTickRingRadius);
                        var r2 = PointFromAngle(
                            PlotAngleFromPlanetPos360(AngleMath.mod360(p2Pos * _harmonic)),
                            _planetTickRingRadius);
                        dc.DrawLine(redPen, r1, r2);
                        var hit = new DialHit
                        {
                            PointIndex1 = pi1,
                            PointIndex2 = pi2,
                            Orb = orb
                        };

                        // An aspect between the pair is also drawn when it is found, is not a
                        // declination aspect, is not a conjunction, and is within the full,
                        // unscaled max orb.
                        if (chart.aspectInfoGrid?.foundAspectForPointIndex1(pi1, pi2) is { } foundAspect &&
                            foundAspect.anAspectWasFound &&
                            !foundAspect.aspectDefn.isAspectOfDeclination &&
                            foundAspect.aspectID != TAspectID.Conjunction &&
                            Math.Abs(foundAspect.orbDegs) < _maxOrb)
                        {
                            DrawAspectV(dc, foundAspect, p1Pos, p2Pos);
                            hit.AspectID = foundAspect.aspectID;
                            hit.AspectDefn = foundAspect.aspectDefn;
                        }

                        hits.Add(hit);
                        if (hits.Count >= MaxDisplayedHits)
                        {
                            return hits;
                        }
                    }

                    midValue = AngleMath.modulus(midValue + _modAngleHalf, _modAngle);
                }
            }
        }

        return hits;
    }

    /// <summary>
    /// Chart points on non-primary axes and house cusps never take part in the midpoint search.
    /// </summary>
    private static bool IsDialPointCandidate(TChartPoint point) =>
        !point.isNonPrimaryAxisPoint && point.pointType != TChartPointType.CP_HouseCusp;

    /// <summary>
    /// Draws a V from the first point through the dial centre to the second point, in the aspect's
    /// colour. The line is 1 to 4 units thick depending on its draw style, and dashed per its style
    /// code.
    /// </summary>
    private void DrawAspectV(DrawingContext dc, TFoundAspectWithPoints found, double pos1, double pos2)
    {
        var color = new SolidColorBrush(ColorFromArgb(Aspects.colorForAspectDefn(found.aspectDefn)));
        color.Freeze();
        var thickness = found.aspectDefn.DrawStyle switch
        {
            TDrawStyle.DrawStyle_Quadruple => 4,
            TDrawStyle.DrawStyle_Triple => 3,
            TDrawStyle.DrawStyle_Double => 2,
            _ => 1
        };

        var pen = new Pen(color, Math.Max(0.5, thickness));
        if (found.aspectDefn.DrawStyle >= 0)
        {
            pen.DashStyle = DashStyleFromCode((int)found.aspectDefn.DrawStyle);
        }

        pen.Freeze();
        var point1 = PointFromAngle(PlotAngleFromPlanetPos360(AngleMath.mod360(pos1 * _harmonic)), _planetTickRingRadius);
        var point2 = PointFromAngle(PlotAngleFromPlanetPos360(AngleMath.mod360(pos2 * _harmonic)), _planetTickRingRadius);
        var v = new StreamGeometry();
        using (StreamGeometryContext ctx = v.Open())
        {
            ctx.BeginFigure(point1, false, false);
            ctx.LineTo(_center, true, false);
            ctx.LineTo(point2, true, false);
        }
        v.Freeze();
        dc.DrawGeometry(null, pen, v);
    }

    /// <summary>
    /// Lays out a rounded box at the dial centre with one row per hit plus a header row. Each row
    /// is one twenty-second of the radius high, and the box is eight rows wide.
    /// </summary>
    private void DrawHitTable(
        DrawingContext dc,
        CalculatedChart chart,
        IReadOnlyList<DialHit> hits,
        Brush pointerLine,
        Brush pointerFill,
        Pen pointerPen)
    {
        if (_maxRadius <= 0)
        {
            return;
        }

        var lines = hits.Count + 1;
        var rowHeight = _maxRadius / 22;
        var height = lines * rowHeight;
        var width = rowHeight * 8;
        var tableRect = new Rect(_center.X - (width / 2), _center.Y - (height / 2), width, height);
        // The background reaches half a row above and below the text rows to leave a margin.
        var tableRect2 = new Rect(tableRect.X, tableRect.Y - (rowHeight / 2), tableRect.Width, tableRect.Height + rowHeight);
        dc.DrawRoundedRectangle(pointerFill, pointerPen, tableRect2, 6, 6);

        // The font grows with the radius: a radius of 200 gives size 8 and rows of about 9.1.
        var fontSize = 8 * _maxRadius / 200;
        var startY = tableRect.Y;
        var rowY = startY + (rowHeight / 2);
        var textColor = ReverseVideo ? Colors.White : Colors.Black;
        // The header row shows the pointer's position on the dial, in bold.
        DrawTextAt(dc, AngleText(_pointerPosModulus), new Point(tableRect.X + (tableRect.Width * 0.5), rowY), fontSize, textColor, bold: true);
        startY += rowHeight;
        rowY = startY + (rowHeight / 2);

        var points = chart.chartPoints?.points;
        if (points == null)
        {
            return;
        }

        foreach (var hit in hits)
        {
            // A hit with an index outside the current point list is skipped without using up a
            // row.
            if (hit.PointIndex1 >= 0 && hit.PointIndex1 < points.Count && hit.PointIndex2 >= 0 && hit.PointIndex2 < points.Count)
            {
                var p1 = points[hit.PointIndex1];
                var p2 = points[hit.PointIndex2];
                // A point paired with itself shows one glyph. A true pair shows two glyphs with a
                // small red cross between them.
                if (hit.PointIndex1 == hit.PointIndex2)
                {
                    DrawPointGlyph(dc, p1, new Point(tableRect.X + (tableRect.Width * 0.25), rowY), fontSize);
                }
                else
                {
                    DrawPointGlyph(dc, p1, new Point(tableRect.X + (tableRect.Width * 0.15), rowY), fontSize);
                    DrawPointGlyph(dc, p2, new Point(tableRect.X + (tableRect.Width * 0.35), rowY), fontSize);
                    var linePen = new Pen(Brushes.Red, 1);
                    var x = tableRect.X + (tableRect.Width * 0.25);
                    dc.DrawLine(linePen, new Point(x, startY), new Point(x, startY + rowHeight));
                    dc.DrawLine(linePen, new Point(tableRect.X + (tableRect.Width * 0.22), rowY), new Point(tableRect.X + (tableRect.Width * 0.28), rowY));
                }

                if (hit.AspectID != TAspectID.NoAspect)
                {
                    // Looks for the glyph definition first on the hit, then in the custom aspect
                    // set, then in the chart's own set.
                    var aspectDefn = hit.AspectDefn ??
                        _customAspectSet?.aspectDefnForID(hit.AspectID) ??
                        chart.aspectSet?.aspectDefnForID(hit.AspectID);
                    if (aspectDefn != null && aspectDefn.Glyph != default)
                    {
                        var aspectColor = Aspects.colorForAspectDefn(aspectDefn);
                        DrawGlyphAt(dc, ((char)aspectDefn.Glyph).ToString(), new Point(tableRect.X + (tableRect.Width * 0.9), rowY), fontSize, ColorFromArgb(aspectColor));
                    }
                }

                DrawTextAt(dc, SignedAngleText(hit.Orb), new Point(tableRect.X + (tableRect.Width * 0.65), rowY), fontSize, textColor);
                startY += rowHeight;
                rowY = startY + (rowHeight / 2);
            }
        }
    }

    private void DrawPointGlyph(DrawingContext dc, TChartPoint point, Point center, double fontSize)
    {
        var glyph = point.getGlyphFull();
        // Glyph strings longer than two characters are drawn at 70% size so they fit the column.
        var size = glyph.Length > 2 ? fontSize * 0.7 : fontSize;
        DrawGlyphAt(dc, glyph, center, size, PointColorFor(point));
    }

    private static string AngleText(double angle) => AngleFormatter.angleAsStringMins(angle);

    private static string SignedAngleText(double angle)
    {
        var text = AngleFormatter.angleAsStringMins(angle);
        // Puts a plus sign on any value that does not already start with a minus sign, so zero
        // shows as +.
        return text.StartsWith("-", StringComparison.Ordinal) ? text : "+" + text;
    }

    private static Color PointColorFor(TChartPoint point)
    {
        // Only chart points of type CP_Point take their colour from the point colour catalogue;
        // all other points are black.
        if (point.pointType == TChartPointType.CP_Point)
        {
            return WheelColor.FromLongInt(
                ColorCatalog.shared.currentPointColors.colorForPoint((ChartPoint)point.pointID1));
        }

        return Colors.Black;
    }

    internal static Color ColorFromArgb(int argb)
    {
        var a = (byte)((argb >> 24) & 0xFF);
        var r = (byte)((argb >> 16) & 0xFF);
        var g = (byte)((argb >> 8) & 0xFF);
        var b = (byte)(argb & 0xFF);
        // A zero alpha byte is read as fully opaque. For example, 0x00FF0000 becomes opaque red.
        return Color.FromArgb(a == 0 ? (byte)0xFF : a, r, g, b);
    }

    /// <summary>
    /// Codes 2 to 5 select a dash pattern; any other code draws a solid line.
    /// </summary>
    internal static DashStyle DashStyleFromCode(int code) => code switch
    {
        2 => DashStyles.Dash,
        3 => DashStyles.Dot,
        4 => DashStyles.DashDot,
        5 => DashStyles.DashDotDot,
        _ => DashStyles.Solid
    };

    internal static void DrawGlyphAt(DrawingContext dc, string text, Point center, double size, Color color)
    {
        var glyph = new FontView { text = text, textColor = color };
        glyph.loadFont("RalreVia", size, FontStyle.FontStyle_Normal, TextAlignment.Center, FVTextAlignmentVertical.Centre);
        // The glyph is centred in a square whose sides are twice the size.
        var r = new Rect(center.X - size, center.Y - size, size * 2, size * 2);
        glyph.Draw(dc, r);
    }

    internal static void DrawTextAt(DrawingContext dc, string text, Point center, double size, Color color, bool bold = false)
    {
        var font = new FontView { text = text, textColor = color };
        font.loadFont("Segoe UI", size, bold ? FontStyle.FontStyle_Bold : FontStyle.FontStyle_Normal, TextAlignment.Center, FVTextAlignmentVertical.Centre);
        // Text is centred in a box eight sizes wide and two sizes high.
        var r = new Rect(center.X - (size * 4), center.Y - size, size * 8, size * 2);
        font.Draw(dc, r);
    }

    private void OnPointerMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        // Takes focus and captures the mouse so that a drag keeps updating the pointer while the
        // cursor is outside the element.
        Focus();
        CaptureMouse();
        UpdatePointerFromPoint(e.GetPosition(this), notify: true);
        e.Handled = true;
    }

    private void OnPointerMouseMove(object sender, MouseEventArgs e)
    {
        // Moves count only during a left-button drag that started on this element.
        if (!IsMouseCaptured || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        UpdatePointerFromPoint(e.GetPosition(this), notify: true);
        e.Handled = true;
    }

    private void OnPointerMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        if (IsMouseCaptured)
        {
            ReleaseMouseCapture();
        }

        e.Handled = true;
    }

    /// <summary>
    /// Converts a screen point into a pointer position. This reverses PlotAngleFromPlanetPos360: a
    /// point straight above the centre has an Atan2 angle of -90, and 270-(-90) reduces to 0. The
    /// geometry is refreshed first so the centre matches the current size even before any render;
    /// if it cannot be built, the last stored centre is used.
    /// </summary>
    private void UpdatePointerFromPoint(Point point, bool notify)
    {
        EnsureDialGeometry(new Rect(0, 0, ActualWidth, ActualHeight));
        var dx = point.X - _center.X;
        var dy = point.Y - _center.Y;
        var angle = Math.Atan2(dy, dx) * 180 / Math.PI;
        PointerPos360 = AngleMath.mod360(_wheel?.IsClockwise == true ? angle - 270 : 270 - angle);
        if (notify)
        {
            PointerPos360Changed?.Invoke(this, _pointerPos360);
        }
    }

    public double PointerPos360
    {
        get => _pointerPos360;
        set
        {
            // Reduces the value into 0–360 and updates the dial value to match.
            _pointerPos360 = AngleMath.mod360(value);
            RecalculatePointerModulus();
            InvalidateVisual();
        }
    }

    public int DialChartIndex { get; set; }

    public double PointerPosModulus
    {
        get => _pointerPosModulus;
        set
        {
            // Sets the pointer by its dial value, then scales it back to 0–360. With span 90 and
            // harmonic 4, a value of 100 reduces to 10 and sets PointerPos360 to 40.
            EnsureDialGeometry(new Rect(0, 0, ActualWidth, ActualHeight));
            _pointerPosModulus = AngleMath.modulus(value, _modAngle);
            _pointerPos360 = AngleMath.mod360(_pointerPosModulus * _harmonic);
            InvalidateVisual();
        }
    }

    /// <summary>
    /// One matched pair, as indices into the chart point list, together with its signed orb. The
    /// aspect fields are set only when an aspect is drawn for the pair.
    /// </summary>
    private sealed class DialHit
    {
        public int PointIndex1 { get; init; }
        public int PointIndex2 { get; init; }
        public double Orb { get; init; }
        public TAspectID AspectID { get; set; }
        public TAspectDefn? AspectDefn { get; set; }
    }
}
