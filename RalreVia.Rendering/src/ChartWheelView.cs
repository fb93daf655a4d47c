using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using RalreVia.Common;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Colors;
using RalreVia.Common.Dignities;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;
using RalreVia.Rendering.Wheels;
using RalreVia.Rendering.Wheels.Editing;

namespace RalreVia.Rendering;

/// <summary>
/// Draws a wheel or dial design (<see cref="TWheelRecord2"/>) for its charts: circles, zodiac or dial scale, house cusps
/// and their annotations, house numbers, a points ring per chart, aspect lines and the chart captions.
/// Circle numbers in the design are 1-based (0: unused) and a ring lies between the two circles it names; radii are
/// fractions of the outer radius, text sizes are points at the design's RadiusPixels, ring positions run 0 (inner) to 1 (outer).
/// Angles follow <see cref="DialPointerView"/>: 0 at the left, counter-clockwise; a dial has 0 at the top; a clockwise design
/// (<see cref="WheelDefinition.IsClockwise"/>) runs the other way.
/// </summary>
public class ChartWheelView : InteractiveImageView
{
    /// <summary>
    /// Design flags store true as -1, so they are compared with this value rather than with
    /// nonzero.
    /// </summary>
    private const short VBTrue = -1;

    private WheelDefinition? _wheel;
    private double _radiusRatio = 1;
    private double _borderFraction = 0.025;
    private int _chartCaptionPos;
    private HorizontalAlignment _wheelHorizontalAlignment = HorizontalAlignment.Center;
    private VerticalAlignment _wheelVerticalAlignment = VerticalAlignment.Center;
    private TPositionCoordinate _positionCoordinate = TPositionCoordinate.PC_Long;
    private AspectFilter? _aspectFilter;
    private int[]? _highlightedCircleNums;
    private int[]? _highlightedRingCircleNums;

    private TWheelRecord2 _w = new();
    private Point _centre;
    private double _maxRadius;
    private double _scale;
    private double _harmonic = 1;
    private double _anchor;
    private bool _isDial;
    private bool _clockwise;
    private TChartPoints? _houseChart;
    private double[]? _cusps;
    private bool _proportional = true;

    public WheelDefinition? Wheel { get => _wheel; set => Set(ref _wheel, value); }
    public double RadiusRatio { get => _radiusRatio; set => Set(ref _radiusRatio, value); }
    public double BorderFraction { get => _borderFraction; set => Set(ref _borderFraction, value); }
    public int ChartCaptionPos { get => _chartCaptionPos; set => Set(ref _chartCaptionPos, value); }
    public HorizontalAlignment WheelHorizontalAlignment { get => _wheelHorizontalAlignment; set => Set(ref _wheelHorizontalAlignment, value); }
    public VerticalAlignment WheelVerticalAlignment { get => _wheelVerticalAlignment; set => Set(ref _wheelVerticalAlignment, value); }
    public TPositionCoordinate PositionCoordinate { get => _positionCoordinate; set => Set(ref _positionCoordinate, value); }
    public AspectFilter? AspectFilter { get => _aspectFilter; set => Set(ref _aspectFilter, value); }
    /// <summary>0-based circles drawn highlighted (wheel editor).</summary>
    public int[]? HighlightedCircleNums { get => _highlightedCircleNums; set => Set(ref _highlightedCircleNums, value); }
    /// <summary>The 0-based inner and outer circle of a ring drawn highlighted (wheel editor).</summary>
    public int[]? HighlightedRingCircleNums { get => _highlightedRingCircleNums; set => Set(ref _highlightedRingCircleNums, value); }

    /// <summary>Name of the ring of the chart at <paramref name="ringIndex"/> in a wheel of <paramref name="chartCount"/> charts ("" for a single chart).</summary>
    public static string RingNameForRingIndex(int ringIndex, int chartCount)
    {
        if (chartCount < 2 || ringIndex < 0 || ringIndex >= chartCount)
            return "";
        if (ringIndex == 0)
            return "Inner Wheel";
        if (ringIndex == chartCount - 1)
            return "Outer Wheel";
        // With four charts the rings are Inner Wheel, Inner Middle Wheel, Outer Middle Wheel and
        // Outer Wheel.
        return chartCount == 3 ? "Middle Wheel" : ringIndex == 1 ? "Inner Middle Wheel" : "Outer Middle Wheel";
    }

    protected override void Draw(DrawingContext dc, Rect bounds)
    {
        var charts = CalculatedCharts!;
        // A design with no circles draws nothing.
        if (_wheel?.wheel is not { NumCircles: > 0 } w)
            return;

        _w = w;
        var rect = bounds;
        // The border is clamped to 0–0.4 of each side, so at least a fifth of the bounds is left
        // and the rect never inverts.
        rect.Inflate(-Math.Clamp(BorderFraction, 0, 0.4) * rect.Width, -Math.Clamp(BorderFraction, 0, 0.4) * rect.Height);
        double side = Math.Min(rect.Width, rect.Height);
        double x = WheelHorizontalAlignment switch
        {
            HorizontalAlignment.Left => rect.X,
            HorizontalAlignment.Right => rect.Right - side,
            _ => rect.X + ((rect.Width - side) / 2)
        };
        double y = WheelVerticalAlignment switch
        {
            VerticalAlignment.Top => rect.Y,
            VerticalAlignment.Bottom => rect.Bottom - side,
            _ => rect.Y + ((rect.Height - side) / 2)
        };
        _centre = new Point(x + (side / 2), y + (side / 2));
        // This leaves a 2 px margin, and a negative RadiusRatio counts as 0. For example, a 400 px
        // side with ratio 1 gives a radius of 198.
        _maxRadius = ((side / 2) - 2) * Math.Max(0, RadiusRatio);
        if (_maxRadius <= 5)
            return;

        HotSpots.Centre = _centre;
        // Design text sizes are in points at RadiusPixels, or 250 when unset. For example, a
        // radius of 198 against 250 gives a scale of 0.792.
        _scale = _maxRadius / (w.RadiusPixels > 0 ? w.RadiusPixels : 250);
        _isDial = _wheel.IsDial;
        _clockwise = _wheel.IsClockwise;
        // A dial's harmonic is 360 over its degrees, rounded and at least 1. For example, a 90°
        // dial gives 4 and a 45° dial gives 8. Zero degrees falls back to the default modulus.
        _harmonic = _isDial ? Math.Max(1, Math.Round(360 / (w.Degrees > 0 ? w.Degrees : AppDefaults.shared.defDialModulus))) : 1;
        bool longitude = PositionCoordinate == TPositionCoordinate.PC_Long;
        var first = charts[0].chartPoints;
        // Houses apply only to a longitude wheel (no dial) whose first chart has a non-negative
        // first cusp.
        _houseChart = !_isDial && longitude && first != null && first.getHouseCusp(1) >= 0 ? first : null;
        // There are 13 entries so that indexes match house numbers 1–12.
        _cusps = _houseChart != null && _wheel.HasHousesForWheelChart(0)
            ? Enumerable.Range(0, 13).Select(_houseChart.getHouseCusp).ToArray()
            : null;
        _proportional = AppDefaults.shared.defUseProportionalHouses;
        // Anchor 0 with houses puts the first cusp at the anchor; otherwise AnchorDegrees is used.
        _anchor = w.Anchor == 0 && _houseChart != null ? _houseChart.getHouseCusp(1) : w.AnchorDegrees;

        // This guards against a circle count larger than the radius array.
        int numCircles = Math.Min((int)w.NumCircles, w.CircRad.Length);
        // Fills are painted largest first, so each smaller circle's fill lies on top of the larger
        // ones.
        foreach (int i in Enumerable.Range(0, numCircles).OrderByDescending(i => w.CircRad[i]))
            if (w.CircFill[i] == VBTrue)
                dc.DrawEllipse(new SolidColorBrush(WheelColor.FromLongInt(w.CircFillColor[i])), null, _centre, R(i + 1), R(i + 1));
        var highlight = new SolidColorBrush(Color.FromArgb(0x60, 0xFF, 0xA5, 0x00));
        // The highlighted ring's numbers are 0-based, so +1 converts them to the design's 1-based
        // circle numbers.
        if (HighlightedRingCircleNums is [var ring1, var ring2] && ring1 >= 0 && ring2 >= 0)
            dc.DrawGeometry(highlight, null, RingGeometry(_centre, Math.Min(R(ring1 + 1), R(ring2 + 1)), Math.Max(R(ring1 + 1), R(ring2 + 1))));

        int numCharts = Math.Min(Math.Min((int)w.NumCharts, 5), charts.Count);
        // Zodiac rings are drawn before the circle outlines, so the outlines stay visible on top
        // of the sign fills.
        for (int wc = 0; wc < numCharts; wc++)
            for (int c = 0; c < 2; c++)
                if (Ring(w.ZodiacDial[c, wc].CircleNum, out double zIn, out double zOut))
                    DrawZodiac(dc, w.ZodiacDial[c, wc], zIn, zOut, charts[wc].chartPoints, (TZodiacRingType)w.ZodiacDial[c, wc].ZodiacType);

        for (int i = 0; i < numCircles; i++)
            if (w.CircVisible[i] == VBTrue)
                dc.DrawEllipse(null, LinePen(w.CircLineColor[i], w.CircLineWidth[i], w.CircLineStyle[i]), _centre, R(i + 1), R(i + 1));
        foreach (int i in HighlightedCircleNums ?? [])
            if (i >= 0 && i < numCircles)
                dc.DrawEllipse(null, new Pen(highlight, 4), _centre, R(i + 1), R(i + 1));

        // Cusp lines, annotations and house numbers are drawn only on longitude wheels (not
        // dials), and only for charts whose first cusp is non-negative.
        for (int wc = 0; wc < numCharts && !_isDial && longitude; wc++)
        {
            var points = charts[wc].chartPoints;
            if (points == null || points.getHouseCusp(1) < 0)
                continue;
            for (int c = 0; c < 2; c++)
            {
                if (Ring(w.CuspLines[c, wc].CircleNum, out double lIn, out double lOut))
                    DrawCuspLines(dc, w.CuspLines[c, wc], points, lIn, lOut);
                if (Ring(w.CuspAnnot[c, wc].CircleNum, out double aIn, out double aOut))
                    DrawCuspAnnotations(dc, w.CuspAnnot[c, wc], points, aIn, aOut);
                if (Ring(w.HouseNums[c, wc].CircleNum, out double hIn, out double hOut))
                    DrawHouseNumbers(dc, w.HouseNums[c, wc], points, hIn, hOut);
            }
        }

        // For each chart this maps a point index to its true angle, filled by DrawPointsRing and
        // read by DrawAspects. A chart without points keeps an empty map.
        var ends = new Dictionary<int, double>[numCharts];
        for (int wc = 0; wc < numCharts; wc++)
        {
            ends[wc] = new Dictionary<int, double>();
            if (charts[wc].chartPoints == null)
                continue;
            // When there is an extras ring, the planets ring takes only the basic points; without
            // one it takes all of them.
            bool extras = Ring(w.ExtrasRing[wc].CircleNum, out double xIn, out double xOut);
            if (Ring(w.PlanetsRing[wc].CircleNum, out double pIn, out double pOut))
                DrawPointsRing(dc, wc, w.PlanetsRing[wc], pIn, pOut, ends[wc], extras ? false : null);
            if (extras)
                DrawPointsRing(dc, wc, w.ExtrasRing[wc], xIn, xOut, ends[wc], true);
        }

        DrawAspects(dc, ends);
        if (ShowChartCaptions)
        {
            double size = Math.Max(7, Math.Min(bounds.Width, bounds.Height) * 0.022);
            for (int i = 0; i < numCharts; i++)
            {
                // Captions go round the corners: 0 top-left, 1 top-right, 2 bottom-right, 3
                // bottom-left. For example, ChartCaptionPos 3 puts chart 0 bottom-left and chart 1
                // top-left.
                int corner = (ChartCaptionPos + i) % 4;
                bool right = corner is 1 or 2, bottom = corner >= 2;
                var at = new Point(right ? bounds.Right - 4 : bounds.X + 4, bottom ? bounds.Bottom - 4 : bounds.Y + 4);
                DrawCaption(dc, i, RingNameForRingIndex(i, numCharts), at, right, bottom, size);
            }
        }
    }

    /// <summary>
    /// An unused (0) or out-of-range circle number gives radius 0.
    /// </summary>
    private double R(int circleNum) =>
        circleNum >= 1 && circleNum <= _w.NumCircles && circleNum <= _w.CircRad.Length ? _w.CircRad[circleNum - 1] * _maxRadius : 0;

    /// <summary>
    /// Radii are ordered whatever order the design lists the circles in. The ring counts only when
    /// both numbers are set and the outer radius is positive.
    /// </summary>
    private bool Ring(short[] circleNums, out double rIn, out double rOut)
    {
        rIn = Math.Min(R(circleNums[0]), R(circleNums[1]));
        rOut = Math.Max(R(circleNums[0]), R(circleNums[1]));
        return circleNums[0] > 0 && circleNums[1] > 0 && rOut > 0;
    }

    /// <summary>A position (longitude, or dial degrees) in the wheel's plot degrees: a dial's harmonic, or equal houses when houses are not proportional.</summary>
    private double Plot(double pos)
    {
        // A dial multiplies by its harmonic. For example, harmonic 4 maps 100° to 40°.
        if (_isDial)
            return AngleMath.mod360(pos * _harmonic);
        if (_cusps == null || _proportional)
            return pos;
        // Non-proportional houses are each stretched to 30° from cusp 1. For example, cusp 1 at 0
        // and cusp 2 at 40 put 20° at 15°. (h % 12) + 1 wraps house 12 to cusp 1, and a zero-span
        // house maps to its start.
        int h = _houseChart!.isInHouse(pos);
        double span = AngleMath.mod360(_cusps[(h % 12) + 1] - _cusps[h]);
        return _cusps[1] + (30.0 * (h - 1)) + (span > 1e-6 ? AngleMath.mod360(pos - _cusps[h]) / span * 30.0 : 0);
    }

    /// <summary>
    /// The wheel subtracts the anchor so the anchor lands at 0 (left). A dial adds 270 so its 0 is
    /// at the top.
    /// </summary>
    private double Angle(double plotPos) => AngleMath.mod360((_isDial ? 270 : 0) + ((_clockwise ? -1 : 1) * (_isDial ? plotPos : plotPos - _anchor)));

    private double AngleOf(double pos) => Angle(Plot(pos));

    private Point At(double angle, double radius)
    {
        double rad = angle * Math.PI / 180;
        // On screen, 90 is below the centre and 270 above it, so angles run counter-clockwise.
        return new Point(_centre.X - (Math.Cos(rad) * radius), _centre.Y + (Math.Sin(rad) * radius));
    }

    /// <summary>Degrees of arc that <paramref name="length"/> pixels take at <paramref name="radius"/>.</summary>
    private static double ArcDegs(double length, double radius) => length / Math.Max(1, radius) * 180 / Math.PI;

    private static Pen LinePen(int color, int width, int style)
    {
        var pen = new Pen(new SolidColorBrush(WheelColor.FromLongInt(color)), Math.Max(0.5, width));
        // Style codes above 1 are dashed, and 0 or 1 draw solid.
        if (style > 1)
            pen.DashStyle = DialPointerView.DashStyleFromCode(style);
        return pen;
    }

    private void Radials(DrawingContext dc, Pen pen, IEnumerable<(double Angle, double R1, double R2)> lines)
    {
        // All lines go in one frozen geometry, so they take a single draw call.
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            foreach (var (angle, r1, r2) in lines)
            {
                ctx.BeginFigure(At(angle, r1), false, false);
                ctx.LineTo(At(angle, r2), true, false);
            }
        }
        geometry.Freeze();
        dc.DrawGeometry(null, pen, geometry);
    }

    private Geometry Sector(double a1, double a2, double rIn, double rOut)
    {
        // The counter-clockwise sweep from a1 to a2 decides the large-arc flag. Callers of a
        // clockwise design swap the ends so the sweep stays counter-clockwise.
        bool large = AngleMath.mod360(a2 - a1) > 180;
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(At(a1, rOut), true, true);
            ctx.ArcTo(At(a2, rOut), new Size(rOut, rOut), 0, large, SweepDirection.Counterclockwise, true, false);
            ctx.LineTo(At(a2, rIn), true, false);
            ctx.ArcTo(At(a1, rIn), new Size(rIn, rIn), 0, large, SweepDirection.Clockwise, true, false);
        }
        geometry.Freeze();
        return geometry;
    }

    /// <summary>Draws <paramref name="draw"/> turned so that its top points outwards at <paramref name="angle"/>.</summary>
    private static void Rotated(DrawingContext dc, bool rotate, double angle, Point at, Action draw)
    {
        if (rotate)
            dc.PushTransform(new RotateTransform(-angle - 90, at.X, at.Y));
        draw();
        if (rotate)
            dc.Pop();
    }

    private static string SignGlyph(double longitude) => GlyphHelper.StringFromGlyphAsChar(PointTables.SignGlyph[AngleMath.InSign(longitude)]);

    private static Color SignColor(int sign1Based) =>
        WheelColor.FromLongInt(ColorCatalog.shared.currentSignColors?.colorForSign(sign1Based) ?? TColorsGenericSet.kColorBlackLongInt);

    /// <summary>Degrees from a position in the ring's zodiac (the chart's own for zrChart) to the same place in the chart's zodiac.</summary>
    private static double ZodiacShift(TZodiacRingType zodiac, TChartPoints? points)
    {
        if (points == null || zodiac is not (TZodiacRingType.zrTropical or TZodiacRingType.zrSidereal))
            return 0;
        // Every zodiac type except tropical and draconic counts as sidereal.
        static bool Sidereal(TZodiacType t) => t is not (TZodiacType.zodTropical or TZodiacType.zodDraconic);
        var chartZodiac = points.calcOptions.Zodiac;
        var defaultZodiac = AppDefaults.shared.defPlanetOptions.Zodiac;
        // A sidereal ring uses the chart's own zodiac if that is sidereal, else the default zodiac
        // if sidereal, else Fagan-Bradley.
        var ringZodiac = zodiac == TZodiacRingType.zrTropical ? TZodiacType.zodTropical
            : Sidereal(chartZodiac) ? chartZodiac : Sidereal(defaultZodiac) ? defaultZodiac : TZodiacType.zodFaganBradley;
        // The result is 0 when the ring's zodiac is the chart's own.
        return points.getSDForZodiac(chartZodiac) - points.getSDForZodiac(ringZodiac);
    }

    /// <summary>
    /// The divisions of a zodiac ring as its DivInterval (<see cref="TDivIntervalSpecial"/>) defines them, each with its ruler:
    /// the terms and the triplicity rulers (in the chart's sect) from Common's tables, 28 lunar mansions (no ruler), or every
    /// <paramref name="div"/> degrees with the sign's ruler, or its face's (Chaldean decanate) ruler when the interval is 10.
    /// </summary>
    private static List<DignitySpan> Divisions(short divInterval, int div, double span, bool daytime)
    {
        var rulerships = new Rulerships { rulershipType = Rulerships.defaultRulershipType() };
        var divisions = new List<DignitySpan>();
        void Add(double start, double length, int ruler) => divisions.Add(new DignitySpan { startDegree = (float)start, spanDegs = (float)length, ruler = ruler });
        switch ((TDivIntervalSpecial)divInterval)
        {
            case TDivIntervalSpecial.divTermsPtolemaic:
            case TDivIntervalSpecial.divTermsEgyptian:
                for (int d = 0; d < 360; d++)
                {
                    rulerships.degreeIndex = d;
                    var degree = rulerships.degreeDignities.degree;
                    int ruler = divInterval == (short)TDivIntervalSpecial.divTermsPtolemaic ? degree.PtolTerm : degree.EgypTerm;
                    // A term starts at each sign boundary and wherever the ruler changes. d = 0
                    // always adds a span, so divisions is never empty when read.
                    if (d % 30 == 0 || ruler != divisions[^1].ruler)
                        Add(d, 0, ruler);
                    divisions[^1].spanDegs++;
                }
                break;
            case TDivIntervalSpecial.divTriplicities:
                for (int s = 0; s < 12; s++)
                {
                    // The signs cycle through four triplicities.
                    rulerships.triplicityIndex = s % 4;
                    Add(30 * s, 30, rulerships.triplicityDignities.triplicity.GetRuler(daytime ? TTripSect.tripDay : TTripSect.tripNight, TTripOrigin.trDorothean));
                }
                break;
            case TDivIntervalSpecial.divLunarMansions:
                for (int m = 0; m < 28; m++)
                    Add(m * 360.0 / 28, 360.0 / 28, 0);
                break;
            default:
                // The default runs up to the ring's span, which is less than 360 on dials. d / 30
                // picks the sign with integer division.
                for (int d = 0; d < span; d += div)
                {
                    rulerships.signRulerShips.signIndex = d / 30;
                    var digs = rulerships.signRulerShips.signDigs;
                    Add(d, div, div != 10 ? digs.Ruler : ((d % 30) / 10) switch { 0 => digs.Face0, 1 => digs.Face1, _ => digs.Face2 });
                }
                break;
        }
        return divisions;
    }

    /// <summary>
    /// Draws a zodiac or dial ring in the zodiac its ZodiacType names (the tropical in the outer half and the sidereal in the
    /// inner half for both): sign fills, its divisions and ticks, and per its <see cref="TGlyphType"/> the sign glyphs, the
    /// division rulers' glyphs, numbers or abbreviations; a lunar mansions ring numbers (or names) its mansions.
    /// </summary>
    private void DrawZodiac(DrawingContext dc, TZodiacDial2 z, double rIn, double rOut, TChartPoints? points, TZodiacRingType zodiac)
    {
        if (zodiac == TZodiacRingType.zrTropicalAndSidereal)
        {
            DrawZodiac(dc, z, (rIn + rOut) / 2, rOut, points, TZodiacRingType.zrTropical);
            DrawZodiac(dc, z, rIn, (rIn + rOut) / 2, points, TZodiacRingType.zrSidereal);
            return;
        }
        // Dials get no zodiac shift and cover only 360 / harmonic degrees.
        double width = rOut - rIn, span = 360 / _harmonic, shift = _isDial ? 0 : ZodiacShift(zodiac, points);
        double A(double pos) => AngleOf(AngleMath.mod360(pos + shift));
        // Sign fills are drawn only on wheels. Clockwise designs swap the sector ends so Sector
        // still sweeps counter-clockwise.
        if (!_isDial && z.SignFill == VBTrue && ColorCatalog.shared.currentSignFillColors is { } fills)
            for (int s = 0; s < 12; s++)
                dc.DrawGeometry(new SolidColorBrush(WheelColor.FromLongInt(fills.colorForSign(s + 1))), null,
                    _clockwise ? Sector(A((30 * s) + 30), A(30 * s), rIn, rOut) : Sector(A(30 * s), A((30 * s) + 30), rIn, rOut));

        var pen = new Pen(new SolidColorBrush(WheelColor.FromLongInt(z.TickColor)), 1);
        // Glyph types 4 and 7 label numbers and draw no division lines.
        bool numbers = z.GlyphType is 4 or 7;
        // Intervals outside 1–180 divide every 30° in the default case.
        int div = z.DivInterval is > 0 and <= 180 ? z.DivInterval : 30;
        // Without a chart, the triplicity rulers are taken for a day chart.
        var divisions = Divisions(z.DivInterval, div, span, points?.isDaytimeChart ?? true);
        if (!numbers)
            Radials(dc, pen, divisions.Select(d => (A(d.startDegree), rIn, rOut)));

        bool inner = z.TickCircleInner == VBTrue;
        // Ticks grow inward from the outer circle, or outward from the inner one.
        double r0 = inner ? rIn : rOut, direction = inner ? width : -width;
        int tiny = Math.Max(1, (int)z.TickIntTiny);
        var ticks = new List<(double, double, double)>();
        // There are TickIntTiny steps per degree. Off-degree steps use the tiny ratio; whole
        // degrees use large before small. For example, with tiny = 4, k = 6 is 1.5°.
        for (int k = 0; k < span * tiny; k++)
        {
            int deg = k / tiny;
            double ratio = k % tiny != 0 ? z.TickRatioTiny
                : z.TickIntLarge > 0 && deg % z.TickIntLarge == 0 ? z.TickRatioLarge
                : z.TickIntSmall > 0 && deg % z.TickIntSmall == 0 ? z.TickRatioSmall : 0;
            if (ratio > 0)
                ticks.Add((A((double)k / tiny), r0, r0 + (ratio * direction)));
        }
        Radials(dc, pen, ticks);

        // GlyphPos 0 places the labels in the middle of the ring.
        double size = z.GlyphsSize * _scale, rGlyph = rIn + ((z.GlyphPos > 0 ? z.GlyphPos : 0.5) * width);
        bool rotate = z.GlyphType is 3 or 6 or 7 or 9 or 11;
        // Glyph types 0 and 1 draw no labels.
        if (size <= 0 || z.GlyphType <= 1)
            return;
        if (numbers)
        {
            for (int value = 0; value < span; value += div)
            {
                double a = A(value);
                Rotated(dc, rotate, a, At(a, rGlyph), () => DialPointerView.DrawTextAt(dc, value.ToString(), At(a, rGlyph), size, Ink));
            }
            return;
        }
        bool abbr = z.GlyphType is 5 or 6 or 10 or 11, rulers = z.GlyphType >= 8, mansions = z.DivInterval == (short)TDivIntervalSpecial.divLunarMansions;
        // Rulers and mansions label each division; otherwise the 12 signs are labelled at 30°
        // steps.
        var labelled = rulers || mansions ? divisions : Enumerable.Range(0, 12).Select(s => new DignitySpan { startDegree = 30 * s, spanDegs = 30 }).ToList();
        var mansion = new LunarMansions();
        for (int i = 0; i < labelled.Count; i++)
        {
            double mid = labelled[i].startDegree + (labelled[i].spanDegs / 2), a = A(mid);
            int ruler = labelled[i].ruler, sign = AngleMath.InSign(mid);
            mansion.mansionIndex = i;
            // A division with ruler 0 (no ruler) falls through to the mansion label or the sign
            // label.
            var (text, color, glyph) = rulers && ruler > 0
                ? (abbr ? PointTables.PointAbbr[ruler] : GlyphHelper.StringFromGlyphAsChar(PointTables.BasicPointGlyph[ruler]), TChartPointDefinitionImages.getColorFull(TChartPointDefinition.AsPoint(ruler)), !abbr)
                : mansions ? (abbr ? mansion.mansionStarPicatrix : (i + 1).ToString(), Ink, false)
                : (abbr ? PointTables.SignAbbr[sign] : SignGlyph(mid), SignColor(sign), !abbr);
            Rotated(dc, rotate, a, At(a, rGlyph), () =>
            {
                if (glyph)
                    DialPointerView.DrawGlyphAt(dc, text, At(a, rGlyph), size, color);
                else
                    DialPointerView.DrawTextAt(dc, text, At(a, rGlyph), size * 0.7, color);
            });
        }
    }

    private void DrawCuspLines(DrawingContext dc, TCuspLines lines, TChartPoints points, double rIn, double rOut)
    {
        for (int i = 1; i <= 12; i++)
        {
            // Houses 1, 4, 7 and 10 are angular.
            bool angular = i % 3 == 1;
            double a = AngleOf(points.getHouseCusp(i));
            var pen = angular ? LinePen(lines.ColorAngular, lines.WidthAngular, lines.StyleAngular) : LinePen(lines.ColorOther, lines.WidthOther, lines.StyleOther);
            dc.DrawLine(pen, At(a, rIn), At(a, rOut));
            if ((i == 1 && lines.ArrowOn1st == VBTrue) || (i == 10 && lines.ArrowOn10th == VBTrue))
            {
                double length = (lines.ArrowLength > 0 ? lines.ArrowLength : 0.04) * _maxRadius;
                // Arrow length and width default to 0.04 and 0.015 of the radius. The half-width
                // is turned into degrees at the outer circle.
                double half = ArcDegs((lines.ArrowWidth > 0 ? lines.ArrowWidth : 0.015) * _maxRadius, rOut);
                var arrow = new StreamGeometry();
                using (var ctx = arrow.Open())
                {
                    ctx.BeginFigure(At(a, rOut), true, true);
                    ctx.LineTo(At(a + half, rOut - length), true, false);
                    ctx.LineTo(At(a - half, rOut - length), true, false);
                }
                arrow.Freeze();
                dc.DrawGeometry(pen.Brush, pen, arrow);
            }
        }
    }

    private void DrawCuspAnnotations(DrawingContext dc, TCuspAnnot annot, TChartPoints points, double rIn, double rOut)
    {
        double r = (rIn + rOut) / 2, glyphSize = annot.GlyphsSize * _scale, degsSize = annot.DegsSize * _scale, minsSize = annot.MinsSize * _scale;
        for (int i = 1; i <= 12; i++)
        {
            double cusp = points.getHouseCusp(i), a = AngleOf(cusp);
            if (annot.GlyphsOn == VBTrue && glyphSize > 0)
                DialPointerView.DrawGlyphAt(dc, SignGlyph(cusp), At(a, r), glyphSize, SignColor(AngleMath.InSign(cusp)));
            // Degrees go on one side of the sign glyph and minutes on the other, set off by 0.6 of
            // the combined sizes.
            if (annot.DegsOn == VBTrue && degsSize > 0)
                DialPointerView.DrawTextAt(dc, AngleMath.DegreeOfSign(cusp).ToString(), At(a + ArcDegs((glyphSize + degsSize) * 0.6, r), r), degsSize, Ink, annot.DegsBold == VBTrue);
            if (annot.MinsOn == VBTrue && minsSize > 0)
                DialPointerView.DrawTextAt(dc, $"{AngleMath.MinuteOfDegree(cusp):00}'", At(a - ArcDegs((glyphSize + minsSize) * 0.6, r), r), minsSize, Ink, annot.MinsBold == VBTrue);
        }
        if (annot.ShowIntercepted != VBTrue || glyphSize <= 0)
            return;
        // Intercepted signs (on no cusp) at their middles.
        foreach (int sign in Enumerable.Range(1, 12).Except(Enumerable.Range(1, 12).Select(i => AngleMath.InSign(points.getHouseCusp(i)))))
            DialPointerView.DrawGlyphAt(dc, SignGlyph((30 * sign) - 15), At(AngleOf((30 * sign) - 15), r), glyphSize, SignColor(sign));
    }

    private void DrawHouseNumbers(DrawingContext dc, THouseNums nums, TChartPoints points, double rIn, double rOut)
    {
        double r = rIn + ((nums.PosRatio > 0 ? nums.PosRatio : 0.5) * (rOut - rIn)), size = nums.NumsSize * _scale;
        for (int i = 1; size > 0 && i <= 12; i++)
        {
            // The mid-house is taken modulo 360 so it works across 0°. For example, cusps at 350
            // and 20 give 5.
            double cusp = points.getHouseCusp(i), mid = AngleMath.mod360(cusp + (AngleMath.mod360(points.getHouseCusp((i % 12) + 1) - cusp) / 2));
            DialPointerView.DrawTextAt(dc, i.ToString(), At(AngleOf(mid), r), size, Ink, nums.NumsBold == VBTrue);
        }
    }

    /// <summary>
    /// Draws chart <paramref name="wc"/>'s points spread with <see cref="TPlottedPoints"/> in <paramref name="ring"/>; <paramref name="ends"/>
    /// gets each point's true angle. <paramref name="extras"/>: only the extra points (stars, parts, bodies, midpoints and others
    /// that are no basic point) when true, only the others when false, all when null.
    /// </summary>
    private void DrawPointsRing(DrawingContext dc, int wc, TPlanets ring, double rIn, double rOut, Dictionary<int, double> ends, bool? extras)
    {
        var chart = CalculatedCharts![wc];
        var points = chart.chartPoints.points;
        double width = rOut - rIn, glyphSize = Math.Max(4, ring.GlyphsSize * _scale);
        double rGlyph = rIn + ((ring.PosRatio[0] > 0 ? ring.PosRatio[0] : 0.5) * width);
        var plotted = new TPlottedPoints();
        foreach (int k in ShownPointIndexes(chart))
        {
            // CP_Point marks a basic point; everything else counts as an extra.
            if (extras != null && extras != (points[k].pointType != TChartPointType.CP_Point))
                continue;
            double pos = points[k].positionValue(PositionCoordinate);
            // A position of -1 means there is none in this coordinate, so the point is skipped.
            if (pos == -1)
                continue;
            plotted.Add(new TPlottedPoint
            {
                ChartPoint = points[k],
                ActualLongitude = pos,
                LongitudeForDisplay = pos,
                PlotLongitude = Plot(pos),
                Retro = points[k].speedValue(PositionCoordinate) < 0,
                InHouse = _cusps != null ? _houseChart!.isInHouse(pos) : 0,
            });
        }

        // This is the glyph's width plus 15% spacing, in degrees at the glyph radius.
        double symAng = ArcDegs(glyphSize * 1.15, rGlyph);
        if (_cusps != null)
            plotted.AdjustOverlapsWithHouses(_cusps, null, symAng, _proportional, false);
        else
            plotted.AdjustOverlaps(360 / _harmonic, symAng / _harmonic);

        bool zodiacal = PositionCoordinate == TPositionCoordinate.PC_Long;
        bool shadow = AppDefaults.shared.defShadowedGlyphs;
        foreach (var p in plotted.Points)
        {
            var point = p.ChartPoint!;
            int k = points.FindIndex(q => ReferenceEquals(q, point));
            double actual = AngleOf(p.ActualLongitude), plot = Angle(p.PlotLongitude), pos = p.LongitudeForDisplay;
            var color = TChartPointDefinitionImages.colorForCurrentAppearance(point);
            var tickPen = new Pen(new SolidColorBrush(color), Math.Max(0.5, (double)ring.TickWidth));
            for (int t = 0; t < 2; t++)
            {
                if (ring.TickRatio[t] <= 0.005)
                    continue;
                double r0 = t == 0 ? rIn : rOut, r1 = r0 + ((t == 0 ? 1 : -1) * ring.TickRatio[t] * width);
                dc.DrawLine(tickPen, At(actual, r0), At(actual, r1));
                if (ring.SegmentedTicks[t] == VBTrue)
                    dc.DrawLine(new Pen(tickPen.Brush, 0.5), At(actual, r1), At(plot, r1 + (r1 - r0)));
            }

            var at = At(plot, rGlyph);
            TChartPointDefinitionImages.drawCentredImage(dc, TChartPointDefinitionImages.imageSquareForCurrentAppearance(point), at, glyphSize, shadow);
            void Item(int posRatio, double size, string text, Color textColor, bool glyph)
            {
                if (ring.PosRatio[posRatio] <= 0 || size <= 0 || text.Length == 0)
                    return;
                var itemAt = At(plot, rIn + (ring.PosRatio[posRatio] * width));
                if (glyph)
                    DialPointerView.DrawGlyphAt(dc, text, itemAt, size * _scale, textColor);
                else
                    DialPointerView.DrawTextAt(dc, text, itemAt, size * _scale, textColor, ring.DegsBold == VBTrue);
            }
            Item(1, ring.DegsSize, (zodiacal ? AngleMath.DegreeOfSign(pos) : AngleMath.DegreeOfAngle(pos)).ToString(), color, false);
            Item(2, ring.SignsSize, zodiacal ? SignGlyph(pos) : "", SignColor(AngleMath.InSign(pos)), true);
            Item(3, ring.MinsSize, $"{AngleMath.MinuteOfDegree(pos):00}'", color, false);
            // The retrograde mark falls back to the degree size when no minutes size is set.
            Item(4, ring.MinsSize > 0 ? ring.MinsSize : ring.DegsSize, p.Retro ? GlyphHelper.StringFromGlyphAsChar(137) : "", color, true);

            // The true angle, not the spread one, is stored so aspect lines meet the actual
            // positions.
            ends[k] = actual;
            HotSpots.PointInRingHotSpots.Add(new PointInRingHotSpot
            {
                Box = new Rect(at.X - (glyphSize / 2), at.Y - (glyphSize / 2), glyphSize, glyphSize),
                MinRadius = rIn,
                MaxRadius = rOut,
                AngleDegs = plot,
                SpanDegs = symAng,
                ChartIndex = wc,
                Index = k,
                PlottedPoint = p,
            });
        }
        HotSpots.ChartRingHotSpots.Add(new ChartRingHotSpot { ChartIndex = wc, MinRadius = rIn, MaxRadius = rOut });
    }

    /// <summary>Aspect ticks and lines at the aspect circles, between the design's two charts (the same chart: its own aspects).</summary>
    private void DrawAspects(DrawingContext dc, Dictionary<int, double>[] ends)
    {
        var asp = _w.Aspectarian;
        var charts = CalculatedCharts!;
        if (ends.Length == 0 || asp.CircleNum[0] <= 0 || asp.CircleNum[1] <= 0)
            return;
        // ChartNum is 1-based and is clamped to the charts actually drawn.
        int c1 = Math.Clamp(asp.ChartNum[0] - 1, 0, ends.Length - 1), c2 = Math.Clamp(asp.ChartNum[1] - 1, 0, ends.Length - 1);
        double r1 = R(asp.CircleNum[0]), r2 = R(asp.CircleNum[1]);
        // The second chart's ticks are skipped when both ends use the same chart.
        for (int t = 0; t < 2 && (t == 0 || c2 != c1); t++)
            if (asp.TickRatio[t] > 0)
                Radials(dc, new Pen(new SolidColorBrush(Ink), Math.Max(0.5, (double)asp.TickWidth[t])),
                    ends[t == 0 ? c1 : c2].Values.Select(a => (a, t == 0 ? r1 : r2, (t == 0 ? r1 : r2) - (asp.TickRatio[t] * _maxRadius))));
        if (!AppDefaults.shared.defShowAspectLines || charts[c1].chartPoints == null || charts[c2].chartPoints == null)
            return;

        var aspectSet = CustomAspectSet ?? charts[c1].aspectSet ?? Aspects.shared.defaultAspectSet;
        TAspectInfoGrid grid;
        if (c1 != c2)
        {
            var synastry = new CalculatedSynastryGrid();
            synastry.calculateAspects(aspectSet, charts[c1], charts[c2], 999f, true);
            grid = synastry.aspectInfoGridLongitude;
        }
        else
        {
            grid = CustomAspectSet == null && charts[c1].aspectInfoGrid != null
                ? charts[c1].aspectInfoGrid
                : CalculatedChart.aspectInfoGridForChartPoints(charts[c1].chartPoints, aspectSet, charts[c1].options.Coords);
        }

        foreach (var (i, a1) in ends[c1])
        {
            foreach (var (j, a2) in ends[c2])
            {
                // Within one chart, only i < j is looked up, so each pair is drawn once and no
                // point is paired with itself.
                var found = c1 != c2 || i < j ? grid.foundAspectForPointIndex1(i, j) : null;
                // Declination aspects and conjunctions get no line.
                if (found is not { anAspectWasFound: true, aspectDefn: not null } || found.aspectDefn.isAspectOfDeclination || found.aspectID == TAspectID.Conjunction)
                    continue;
                if (AspectFilter != null && !AspectFilter.passesWithFoundAspect(found, charts[c1].chartPoints.points[i], charts[c2].chartPoints.points[j]))
                    continue;
                Point e1 = At(a1, r1), e2 = At(a2, r2);
                var color = DialPointerView.ColorFromArgb(Aspects.colorForAspectDefn(found.aspectDefn));
                int style = (int)found.aspectDefn.DrawStyle;
                // A negative DrawStyle is a solid line of that width (for example, -3 gives 3 px),
                // and above 1 it is a dash style.
                var pen = new Pen(new SolidColorBrush(color), style < 0 ? -style : 1);
                if (style > 1)
                    pen.DashStyle = DialPointerView.DashStyleFromCode(style);
                dc.DrawLine(pen, e1, e2);
                if (AppDefaults.shared.defShowAspectGlyphs && found.aspectDefn.Glyph != 0)
                    DialPointerView.DrawGlyphAt(dc, ((char)found.aspectDefn.Glyph).ToString(), new Point((e1.X + e2.X) / 2, (e1.Y + e2.Y) / 2), 9 * _scale, color);
                HotSpots.AspectLineHotSpots.Add(new AspectLineHotSpot
                {
                    IndexPoint1 = i,
                    IndexPoint2 = j,
                    ChartIndexPoint1 = c1,
                    ChartIndexPoint2 = c2,
                    EndPoint1 = e1,
                    EndPoint2 = e2,
                    FoundAspect = found,
                });
            }
        }
    }
}
