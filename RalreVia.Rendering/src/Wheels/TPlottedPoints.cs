/*
 * Holds the points to be drawn around a chart wheel and moves their plot longitudes apart so that
 * glyphs spaced symAng degrees apart do not overlap. AdjustOverlaps handles a plain ring of a
 * given degree size by pushing neighbouring pairs apart over repeated passes, then scales the
 * result to 360. AdjustOverlapsWithHouses places points against house cusps, using either the real
 * cusps or equal 30° houses. It sweeps each house clockwise and then counter-clockwise, runs the
 * same wrap-around pair pass, and can record cusp shifts that callers read back through
 * GetCuspShiftForCusp. ActualLongitude and InHouse are inputs and PlotLongitude is the output.
 * Both adjust methods reorder Points.
 */
using System;
using System.Collections.Generic;
using RalreVia.Common;
using RalreVia.Common.Planets;

namespace RalreVia.Rendering.Wheels;

public class TPlottedPoint
{
    public TChartPoint? ChartPoint { get; set; }
    public double ActualLongitude { get; set; }
    public double LongitudeForDisplay { get; set; }
    public double PlotLongitude { get; set; }
    public int GlyphCode { get; set; }
    public bool Retro { get; set; }
    public int InHouse { get; set; }
    public bool DrawAspects { get; set; } = true;
}

public class TPlottedPoints
{
    public List<TPlottedPoint> Points { get; } = new List<TPlottedPoint>();

    /// <summary>Shift in degrees per house cusp, indexed by cusp 1..12.</summary>
    private readonly double[] _cuspShifts = new double[13];

    public TPlottedPoints() { }

    public void Add(TPlottedPoint p) => Points.Add(p);

    public void SortByPlotLongitude()
    {
        Points.Sort((a, b) => a.PlotLongitude.CompareTo(b.PlotLongitude));
    }

    /// <summary>
    /// Records a shift for <paramref name="cusp"/> (1..12). Keeps the larger absolute offset
    /// when called again.
    /// </summary>
    public void SetCuspShift(double shiftDegrees, int cusp)
    {
        if (cusp < 1 || cusp > 12)
            return;
        double existing = GetCuspShiftForCusp(cusp);
        // A new value replaces the stored one only when its magnitude is strictly larger. For
        // example, with -2 stored, 1.5 is ignored and -3 replaces it; a shift of zero is never
        // stored.
        if (Math.Abs(shiftDegrees) <= Math.Abs(existing))
            return;
        _cuspShifts[cusp] = shiftDegrees;
    }

    public double GetCuspShiftForCusp(int cusp)
    {
        if (cusp < 1 || cusp > 12)
            return 0;
        return _cuspShifts[cusp];
    }

    private void ResetCuspShifts()
    {
        for (int c = 1; c <= 12; c++)
            _cuspShifts[c] = 0;
    }

    /// <summary>
    /// Orders the points by <b>actual</b> longitude, starting with the first point past
    /// <paramref name="startLongitude"/>; points at or below it are moved to the end.
    /// </summary>
    private void SortIntoOrderFromActualLongitude(double startLongitude)
    {
        // The sort runs first and the rotation follows. For example, with start 100, longitudes
        // 20, 90, 150 and 300 end up in the order 150, 300, 20, 90.
        Points.Sort((a, b) => a.ActualLongitude.CompareTo(b.ActualLongitude));

        if (Points.Count == 0)
            return;

        // When every point lies at or below the start, the order stays as it is.
        if (Points[Points.Count - 1].ActualLongitude <= startLongitude)
            return;

        // Rotate the leading points that lie at or below the start to the end.
        while (Points.Count > 0 && Points[0].ActualLongitude <= startLongitude)
        {
            // The loop cannot run forever, because the check above guarantees that the last point
            // lies past the start and stops the rotation.
            var first = Points[0];
            Points.RemoveAt(0);
            Points.Add(first);
        }
    }

    // ---------------------------------------------------------------
    //  AdjustOverlaps (single-ring wheels)
    // ---------------------------------------------------------------
    public void AdjustOverlaps(double wheelDegrees, double symAng)
    {
        int n = Points.Count;
        if (n == 0 || symAng <= 0 || wheelDegrees <= 0)
            return;

        // Limits symAng to one degree less than an equal share of the ring. For example, 10 points
        // on 360° cap symAng at 35.
        double maxSymAng = (wheelDegrees / n) - 1;
        if (symAng > maxSymAng)
            symAng = maxSymAng;
        if (symAng <= 0)
            return;

        // Starts from the actual longitudes folded into the ring, so earlier plot values are
        // discarded.
        foreach (var p in Points)
            p.PlotLongitude = AngleMath.modulus(p.ActualLongitude, wheelDegrees);

        SortByPlotLongitude();
        bool shifted = true;
        int pass = 0;
        // Keeps passing until no pair is closer than 99% of symAng, with at most 100 passes.
        // Separating one pair can crowd its neighbour, which is why more than one pass may be
        // needed.
        while (shifted && pass < 100)
        {
            shifted = false;
            pass++;
            for (int i = 0; i < n; i++)
            {
                var p1 = Points[i];
                var p2 = Points[(i + 1) % n];
                // Gives the signed shortest gap. For example, p1 at 350 and p2 at 5 on a 360° ring
                // give 15, and the first pair wraps from the last point to the first.
                double diff = AngleMath.modulus(p2.PlotLongitude - p1.PlotLongitude, wheelDegrees);
                if (diff > wheelDegrees / 2)
                    diff -= wheelDegrees;

                if (Math.Abs(diff) < symAng * 0.99)
                {
                    shifted = true;
                    // Each point of the pair moves half the shortfall. With symAng 10 and a gap of
                    // 4, d is 3 and the gap becomes 10.
                    double d = 0.5 * (symAng - diff);
                    p1.PlotLongitude = AngleMath.modulus(p1.PlotLongitude - d, wheelDegrees);
                    p2.PlotLongitude = AngleMath.modulus(p2.PlotLongitude + d, wheelDegrees);
                }
            }
        }

        if (wheelDegrees != 360)
        {
            // Stretches the ring to a full circle, for example 180° gives a ratio of 2, so 90
            // becomes 180.
            double ratio = 360 / wheelDegrees;
            foreach (var p in Points)
                p.PlotLongitude *= ratio;
        }
    }

    // ---------------------------------------------------------------
    //  AdjustOverlapsWithHouses (proportional houses), including the
    //  expanding-house pass that writes the cusp shifts.
    // ---------------------------------------------------------------
    public void AdjustOverlapsWithHouses(double[]? cusps, double[]? cuspsShifted,
        double symAng, bool useProportionalHouses, bool useExpandingHouses)
    {
        int n = Points.Count;
        // Cleared before the early returns, so every call leaves either zeros or fresh shifts.
        ResetCuspShifts();
        if (n == 0 || symAng <= 0)
            return;
        // Cusps are read from indexes 1 to 12, so at least 13 entries are required.
        if (cusps == null || cusps.Length < 13)
            return;

        double maxSymAng = 360.0 / n - 1;
        if (symAng > maxSymAng)
            symAng = maxSymAng;
        if (symAng <= 0)
            return;

        // ---- Pass 0: build cuspsNew[1..12] ---------------------------
        var cuspsNew = new double[13];
        for (int c = 1; c <= 12; c++)
            cuspsNew[c] = useProportionalHouses
                ? cusps[c]                      // real cusp longitudes
                : cusps[1] + (c - 1) * 30.0;    // equal-house: Asc anchor + 30°·(i-1)

        var planetsMin = new int[13];
        var planetsMax = new int[13];
        // planetsMin is how many glyphs fit across a house. For example, a 28° house with symAng 6
        // holds 4.
        for (int c = 1; c <= 12; c++)
        {
            int next = (c == 12) ? 1 : c + 1;
            double unit = AngleMath.mod360(cuspsNew[next] - cuspsNew[c]);
            planetsMin[c] = (int)Math.Floor(unit / symAng);
        }

        // Points with an invalid house are counted in house 1, and the later passes apply the same
        // rule.
        var planetsInHouse = new int[13];
        foreach (var P in Points)
        {
            int h = P.InHouse;
            if (h < 1 || h > 12) h = 1;
            planetsInHouse[h]++;

            double actual = P.ActualLongitude;
            if (useProportionalHouses)
            {
                // In proportional mode the house already has its natural size,
                // so the planet keeps its actual longitude.
                P.PlotLongitude = actual;
            }
            else
            {
                // Maps a point's position within its real house onto the equal 30° house. For
                // example, 10° into a 40° house gives a fraction of 0.25, so the point lands 7.5°
                // past the equal cusp. A house of zero size maps to its cusp.
                int nextCusp = (h % 12) + 1;
                double span = AngleMath.mod360(cusps[nextCusp] - cusps[h]); // actual house size
                double fraction = span > 1e-6 ? AngleMath.mod360(actual - cusps[h]) / span : 0;
                P.PlotLongitude = AngleMath.mod360(fraction * 30.0 + cuspsNew[h]);
            }
        }

        // ---- Pass 1: clockwise sweep (propagate right crowdings) -----
        SortIntoOrderFromActualLongitude(cusps[1]);

        // The reference starts half a glyph before the house-1 cusp and is reset at each change of
        // house, so a point is pushed at least half of symAng past its cusp and a full symAng past
        // its left neighbour.
        double symAngROld = AngleMath.mod360(cuspsNew[1] - symAng / 2.0);
        int houseOld = 1;
        for (int i = 0; i < n; i++)
        {
            var A = Points[i];
            int h = A.InHouse;
            if (h < 1 || h > 12) h = 1;

            if (h != houseOld)
                symAngROld = AngleMath.mod360(cuspsNew[h] - symAng / 2.0);

            // Only houses holding no more points than fit are adjusted; crowded houses keep their
            // positions in this pass.
            if (planetsInHouse[h] <= planetsMin[h])
            {
                double diff = AngleMath.mod360(A.PlotLongitude - symAngROld);
                if (diff > 180.0)
                    diff -= 360.0;

                if (diff < symAng)
                {
                    double moveBy = symAng - diff;
                    A.PlotLongitude = AngleMath.mod360(A.PlotLongitude + moveBy);
                }
            }

            houseOld = h;
            // The previous point becomes the reference whether or not it moved.
            symAngROld = A.PlotLongitude;
        }

        // ---- Pass 2: counter-clockwise sweep, from the LAST planet ---
        double symAngLOld = AngleMath.mod360(cuspsNew[1] + symAng / 2.0);
        // This sweep mirrors the first one from the end of the ordering. The reference starts half
        // a glyph past the next cusp, so points are pulled back before the following cusp and
        // their right neighbour.
        houseOld = 12;
        for (int i = n - 1; i >= 0; i--)
        {
            var A = Points[i];
            int h = A.InHouse;
            if (h < 1 || h > 12) h = 1;
            int hNext = (h % 12) + 1;

            if (h != houseOld)
                symAngLOld = AngleMath.mod360(cuspsNew[hNext] + symAng / 2.0);

            if (planetsInHouse[h] <= planetsMin[h])
            {
                double diff = AngleMath.mod360(symAngLOld - A.PlotLongitude);
                if (diff > 180.0)
                    diff -= 360.0;

                if (diff < symAng)
                {
                    double moveBy = symAng - diff;
                    A.PlotLongitude = AngleMath.mod360(A.PlotLongitude - moveBy);
                }
            }

            houseOld = h;
            symAngLOld = A.PlotLongitude;
        }

        // ---- Pass 3: circular wrap fix → no wrap-around overlap -----
        bool shifted = true;
        int wrapPass = 0;
        // This is the same pair pass as AdjustOverlaps, but a gap is treated as negative above 360
        // - (n-1)·symAng/2. For example, with n 10 and symAng 20 the threshold is 270, a gap of
        // 300 counts as -60, and d becomes 40.
        while (shifted && wrapPass < 100)
        {
            shifted = false;
            wrapPass++;
            for (int k = 0; k < n; k++)
            {
                var H1 = Points[k];
                var H2 = Points[(k + 1) % n];
                double diff = AngleMath.mod360(H2.PlotLongitude - H1.PlotLongitude);
                if (diff > 360.0 - (n - 1) * symAng * 0.5)
                    diff -= 360.0;

                if (diff < symAng * 0.99)
                {
                    shifted = true;
                    double d = (symAng - diff) / 2.0;
                    H1.PlotLongitude = AngleMath.mod360(H1.PlotLongitude - d);
                    H2.PlotLongitude = AngleMath.mod360(H2.PlotLongitude + d);
                }
            }
        }

        // ---- Pass 4: EXPANDING house cusps ----
        if (!useExpandingHouses)
            return;

        // Runs only when expanding houses are requested, scanning from the last point.
        for (int i = n - 1; i >= 0; i--)
        {
            var P = Points[i];
            int thisHouse = P.InHouse;
            if (thisHouse < 1 || thisHouse > 12) thisHouse = 1;
            int nextCusp = (thisHouse % 12) + 1;

            double fromCuspDeg = P.PlotLongitude;

            // Min kick: how far the planet sits from the current house cusp.
            // If large (>20% of symAng) and less than the existing shift limit, shift the cusp.
            double minKick = AngleMath.range180(-symAng * 0.5 + fromCuspDeg - cuspsNew[thisHouse]);
            // minKick is the signed distance from the glyph's leading edge to its own cusp. For
            // example, with the cusp at 100, the plot at 95 and symAng 10 it is -10. It is
            // recorded when larger than 20% of symAng and below the limit taken from cuspsShifted.
            double currentMinShift = ShiftLimitForCusp(cuspsShifted, thisHouse);
            if (Math.Abs(minKick) > symAng * 0.2 && minKick < currentMinShift)
                SetCuspShift(minKick, thisHouse);

            // Max kick: how far the planet sits from the NEXT house cusp.
            double maxKick = AngleMath.range180(symAng * 0.5 + fromCuspDeg - cuspsNew[nextCusp]);
            // maxKick is the signed distance from the glyph's trailing edge to the next cusp. For
            // example, with the next cusp at 130, the plot at 128 and symAng 10 it is 3. That
            // exceeds the threshold of 2 and a limit of 0, so the next cusp gets a shift of +3.
            double currentMaxShift = ShiftLimitForCusp(cuspsShifted, nextCusp);
            if (Math.Abs(maxKick) > symAng * 0.2 && maxKick > currentMaxShift)
                SetCuspShift(maxKick, nextCusp);
        }
    }

    /// <summary>
    /// Reads the zero-based array, so cusp 1 maps to index 0. A null, empty or too-short array
    /// gives 0.
    /// </summary>
    private static double ShiftLimitForCusp(double[]? cuspsShifted, int cusp)
    {
        if (cuspsShifted == null || cuspsShifted.Length == 0)
            return 0;
        int i = cusp - 1; // cuspsShifted[0] is the house-1 cusp (Asc)
        return i >= 0 && i < cuspsShifted.Length ? cuspsShifted[i] : 0;
    }
}
