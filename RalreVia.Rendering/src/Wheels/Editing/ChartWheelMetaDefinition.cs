/*
 * Edits a wheel design as a list of rings between circles. Setting chartWheelDefinition clones the
 * design and runs readRings. That fills circleRadiusUnits with radii in thousandths and builds one
 * ChartWheelRing per record structure in use. It also decides isEditable and adds Uncreated
 * placeholders for gaps. Adding, removing and moving rings change circleRadiusUnits and ring radii
 * in memory, and do nothing when isEditable is false. rewrite then copies the radii into the
 * record, refills every structure's CircleNum through generateFromRings, and usually rereads.
 * Rings map to structures by slot, and a ring's radii must equal circle radii to be written back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalreVia.Rendering.Wheels.Editing
{
    /// The wheel editor's model: a wheel design (TWheelRecord2) seen as its circles and the rings
    /// between them. Setting chartWheelDefinition reads the rings from the record; generateFromRings
    /// writes them back. A ring's circleRadiusInner/Outer are the circles of its structure's
    /// CircleNum[0]/[1] (circle 1 is the outermost, radius 1.0). Points-ring items are laid out in
    /// PosRatio (0 = inner circle, 1 = outer circle, 0 = item not shown) between the tick ratios.
    public class ChartWheelMetaDefinition
    {
        /// <summary>
        /// The record stores true as -1; SignFill is compared against this value.
        /// </summary>
        private const short VBTrue = -1;
        /// <summary>
        /// Radii are in thousandths of the outer radius, with 1000 as the outermost circle.
        /// kMinInnerRadius keeps the innermost circle at 150 or more.
        /// </summary>
        private const int kDefaultRingWidth = 100, kMinInnerRadius = 150, kMaxCircles = 20;

        // The record structures that hold each family of rings (all zodiac-dial kinds share ZodiacDial).
        private static readonly RingType[] families =
        {
            RingType.RingType_Points, RingType.RingType_ZodiacDial, RingType.RingType_HouseCuspLines,
            RingType.RingType_HouseCuspAnnotation, RingType.RingType_HouseNumbers, RingType.RingType_Aspects,
        };

        private WheelDefinition _definition = new WheelDefinition();

        public List<ChartWheelRing> chartWheelRings { get; private set; } = new();
        public List<int> circleRadiusUnits { get; private set; } = new();
        public bool isEditable { get; private set; }

        // Holds a copy, so that edits never reach a design kept elsewhere (an undo step, a loaded wheel).
        public WheelDefinition chartWheelDefinition
        {
            get => _definition;
            set
            {
                // The clone is taken before readRings, which replaces circleRadiusUnits,
                // chartWheelRings and isEditable from the copy.
                _definition = value.Clone();
                readRings();
            }
        }

        private static RingType family(RingType t) =>
            t >= RingType.RingType_RulersSigns && t <= RingType.RingType_LunarMansions ? RingType.RingType_ZodiacDial : t;

        private static bool isBand(ChartWheelRing r) =>
            r.ringType != RingType.RingType_HouseCuspLines && r.ringType != RingType.RingType_Aspects;

        private static Array structures(TWheelRecord2 w, RingType fam) => fam switch
        {
            RingType.RingType_Points => w.PlanetsRing,
            RingType.RingType_HouseCuspLines => w.CuspLines,
            RingType.RingType_HouseCuspAnnotation => w.CuspAnnot,
            RingType.RingType_HouseNumbers => w.HouseNums,
            RingType.RingType_Aspects => new[] { w.Aspectarian },
            _ => w.ZodiacDial,
        };

        private static object structureAt(Array a, int slot) =>
            a.Rank == 1 ? a.GetValue(slot)! : a.GetValue(slot / 5, slot % 5)!;

        private static void setStructure(TWheelRecord2 w, Array a, int slot, object s)
        {
            if (s is TAspectarian aspectarian) w.Aspectarian = aspectarian;
            else if (a.Rank == 1) a.SetValue(s, slot);
            else a.SetValue(s, slot / 5, slot % 5);
        }

        private static short[] circleNums(object s) => s switch
        {
            TPlanets p => p.CircleNum,
            TZodiacDial2 z => z.CircleNum,
            TCuspLines l => l.CircleNum,
            TCuspAnnot c => c.CircleNum,
            THouseNums h => h.CircleNum,
            _ => ((TAspectarian)s).CircleNum,
        };

        /// <summary>
        /// The list pattern also requires exactly two entries, both positive.
        /// </summary>
        private static bool inUse(object s) => circleNums(s) is [> 0, > 0];

        private static List<ChartWheelRing> sorted(IEnumerable<ChartWheelRing> rings) =>
            rings.OrderByDescending(r => r.circleRadiusOuter).ThenByDescending(r => r.circleRadiusInner).ToList();

        private void readRings()
        {
            var w = _definition.wheel;
            // Clamped so that indexing CircRad and circle numbers stays within kMaxCircles.
            int n = Math.Clamp((int)w.NumCircles, 0, kMaxCircles);
            // Example: CircRad 0.85 becomes 850.
            var cru = Enumerable.Range(0, n).Select(i => (int)Math.Round(w.CircRad[i] * 1000)).ToList();
            // Layouts the editor can't rework stay viewable only: unsorted circles, extra rings, overlapping bands.
            bool editable = n > 0 && cru[0] == 1000 && cru.Zip(cru.Skip(1), (a, b) => a > b).All(x => x)
                && w.ExtrasRing.All(p => !inUse(p));
            var rings = new List<ChartWheelRing>();
            foreach (var fam in families)
            {
                var a = structures(w, fam);
                for (int slot = 0; slot < a.Length; slot++)
                {
                    var s = structureAt(a, slot);
                    var cn = circleNums(s);
                    if (!inUse(s)) continue;
                    // A circle number beyond the circle count skips the ring and makes the design
                    // view-only.
                    if (cn[0] > n || cn[1] > n) { editable = false; continue; }
                    ChartWheelRing ring = s switch
                    {
                        TPlanets p => new ChartWheelRingPoints { pointsRingType = pointsRingTypeOf(p), laidOutTickRatio = (float[])p.TickRatio.Clone() },
                        TZodiacDial2 z => new ChartWheelRingZodiac { ringType = zodiacKindOf(z), zodiacRingOptions = zodiacOptionsOf(z) },
                        THouseNums => new ChartWheelRingHouseNums(),
                        _ => new ChartWheelRing { ringType = fam },
                    };
                    ring.slot = slot;
                    ring.chartIndex = slot % 5;
                    // Circle numbers are 1-based indexes into cru.
                    ring.circleRadiusInner = cru[cn[0] - 1];
                    ring.circleRadiusOuter = cru[cn[1] - 1];
                    rings.Add(ring);
                }
            }
            var bands = sorted(rings.Where(isBand));
            // Bands are sorted outer-first, so 1000–850 followed by 900–700 fails because 900 >
            // 850.
            for (int i = 0; i < bands.Count; i++)
                if (bands[i].circleRadiusInner > bands[i].circleRadiusOuter || (i > 0 && bands[i].circleRadiusOuter > bands[i - 1].circleRadiusInner))
                    editable = false;
            // Gaps between neighbouring circles that no band covers.
            for (int i = 0; i + 1 < n; i++)
                if (!bands.Any(b => b.circleRadiusInner <= cru[i + 1] && b.circleRadiusOuter >= cru[i]))
                    rings.Add(new ChartWheelRing { ringType = RingType.RingType_Uncreated, circleRadiusInner = cru[i + 1], circleRadiusOuter = cru[i] });
            circleRadiusUnits = cru;
            chartWheelRings = sorted(rings);
            isEditable = editable;
        }

        public void generateFromRings()
        {
            // Does nothing for view-only designs, so their record is left unchanged.
            if (!isEditable) return;
            var w = _definition.wheel;
            foreach (var fam in families)
            {
                var a = structures(w, fam);
                for (int slot = 0; slot < a.Length; slot++)
                    Array.Clear(circleNums(structureAt(a, slot)));
            }
            foreach (var r in chartWheelRings)
            {
                // Rings with a negative slot have no structure to write to.
                if (r.slot < 0) continue;
                var s = structureAt(structures(w, family(r.ringType)), r.slot);
                var cn = circleNums(s);
                // A radius that no circle has gives IndexOf -1, so that circle number becomes 0
                // and the structure counts as unused.
                cn[0] = (short)(circleRadiusUnits.IndexOf(r.circleRadiusInner) + 1);
                cn[1] = (short)(circleRadiusUnits.IndexOf(r.circleRadiusOuter) + 1);
                // Points are re-laid out only when the type or the ticks changed, so positions set
                // by hand otherwise stay as they are.
                if (r is ChartWheelRingPoints rp && s is TPlanets p
                    && (pointsRingTypeOf(p) != rp.pointsRingType || !p.TickRatio.SequenceEqual(rp.laidOutTickRatio)))
                {
                    layOutPoints(p, rp.pointsRingType);
                    rp.laidOutTickRatio = (float[])p.TickRatio.Clone();
                }
                if (r is ChartWheelRingZodiac rz && s is TZodiacDial2 z)
                {
                    // The kind is applied before the rotation check, because applyZodiacKind keeps
                    // the current rotation.
                    if (zodiacKindOf(z) != r.ringType) applyZodiacKind(z, r.ringType);
                    var o = rz.zodiacRingOptions;
                    if (isRotated(z.GlyphType) != o.RotateGlyphs) z.GlyphType = rotatedPartner(z.GlyphType);
                    z.SignFill = o.UseColorFill ? VBTrue : (short)0;
                    z.ZodiacType = (short)o.DefaultTropicalSidereal;
                }
            }
        }

        public void applyCircleRadiusUnitsToWheelDefinition()
        {
            var w = _definition.wheel;
            // Must run before generateFromRings, whose circle numbers index this same list.
            w.NumCircles = (short)circleRadiusUnits.Count;
            for (int i = 0; i < circleRadiusUnits.Count; i++)
                w.CircRad[i] = circleRadiusUnits[i] / 1000f;
        }

        public void updateCircle(int index, int radiusUnits)
        {
            // Every ring edge at the old radius follows the circle, lines as well as bands.
            int old = circleRadiusUnits[index];
            circleRadiusUnits[index] = radiusUnits;
            foreach (var r in chartWheelRings)
            {
                if (r.circleRadiusInner == old) r.circleRadiusInner = radiusUnits;
                if (r.circleRadiusOuter == old) r.circleRadiusOuter = radiusUnits;
            }
        }

        private void rewrite(bool reread)
        {
            applyCircleRadiusUnitsToWheelDefinition();
            generateFromRings();
            // Rereading replaces every ring object and recomputes placeholders; otherwise the same
            // objects are only re-sorted.
            if (reread) readRings();
            else chartWheelRings = sorted(chartWheelRings);
        }

        //MARK: - Adding and removing rings

        // Gives a new ring a free structure of its family, filled from one in use in this design
        // or else in the default design.
        private bool place(ChartWheelRing ring)
        {
            var w = _definition.wheel;
            var fam = family(ring.ringType);
            var a = structures(w, fam);
            var sameFamily = chartWheelRings.Where(r => r.slot >= 0 && family(r.ringType) == fam).ToList();
            // A zodiac dial may take a free slot in any chart's column (at least one chart); other
            // rings only in their own chartIndex.
            var charts = fam == RingType.RingType_ZodiacDial ? Enumerable.Range(0, Math.Max(1, (int)w.NumCharts)) : new[] { ring.chartIndex };
            // In a two-dimensional table, chart c tries slot c and then 5+c: chart 1 tries 1, then
            // 6.
            int slot = charts.SelectMany(c => a.Rank == 1 ? new[] { c } : new[] { c, 5 + c })
                .FirstOrDefault(s => s < a.Length && sameFamily.All(r => r.slot != s), -1);
            if (slot < 0) return false;
            var source = sameFamily.Count > 0 ? _definition : WheelDefinition.Default;
            // Copies the first same-family ring's structure here, else the default design's first
            // structure in use. With neither, the slot keeps what it holds.
            int from = sameFamily.Count > 0 ? sameFamily[0].slot
                : Enumerable.Range(0, a.Length).FirstOrDefault(s => inUse(structureAt(structures(source.wheel, fam), s)), -1);
            var structure = from < 0 ? structureAt(a, slot) : structureAt(structures(source.Clone().wheel, fam), from);
            setStructure(w, a, slot, structure);
            // The new zodiac ring takes its options from the copied structure so they match what
            // will be drawn.
            if (ring is ChartWheelRingZodiac z && structure is TZodiacDial2 zd)
                z.zodiacRingOptions = zodiacOptionsOf(zd);
            // Circle numbers are set later by generateFromRings from the ring's radii.
            ring.slot = slot;
            return true;
        }

        private Array[] circleAttributes()
        {
            var w = _definition.wheel;
            // Per-circle style arrays that are shifted with the circles, so each style stays with
            // its circle.
            return new Array[] { w.CircVisible, w.CircLineStyle, w.CircLineWidth, w.CircLineColor, w.CircFill, w.CircFillColor };
        }

        public bool addRingAsOutermost(ChartWheelRing ring) => addBand(ring, true);

        public bool addRingAsInnermost(ChartWheelRing ring) => addBand(ring, false);

        // Adds a band as wide as one of its kind (if any) at the edge or inside the innermost circle,
        // taking the room from inside the innermost circle.
        private bool addBand(ChartWheelRing ring, bool outermost)
        {
            var cru = circleRadiusUnits;
            int n = cru.Count;
            var same = chartWheelRings.FirstOrDefault(r => r.ringType == ring.ringType);
            // Width copies an existing ring of the same type (1000–850 gives 150), else 100.
            int width = same == null ? kDefaultRingWidth : same.circleRadiusOuter - same.circleRadiusInner;
            // place runs last, so the record changes only after every check passes. Innermost 240
            // with width 100 fails, since 140 < 150.
            if (!isEditable || n >= kMaxCircles || cru[n - 1] - width < kMinInnerRadius || !place(ring)) return false;
            int innermost = cru[n - 1];
            foreach (var a in circleAttributes())
                Array.Copy(a, outermost ? 0 : n - 1, a, outermost ? 1 : n, a.Length - (outermost ? 1 : n));
            if (outermost)
            {
                // The whole wheel moves inward by width: circles 1000, 800, 300 with width 150
                // become 1000, 850, 650, 150.
                for (int i = 0; i < n; i++) cru[i] -= width;
                cru.Insert(0, 1000);
                foreach (var r in chartWheelRings)
                {
                    r.circleRadiusInner -= width;
                    r.circleRadiusOuter -= width;
                }
                ring.circleRadiusOuter = 1000;
            }
            else
            {
                cru.Add(innermost - width);
                // Cusp lines and aspect lines that reach the innermost circle follow it inwards.
                foreach (var r in chartWheelRings.Where(r => !isBand(r)))
                {
                    // Bands are left alone; only lines ending on the old innermost circle move
                    // with it.
                    if (r.circleRadiusInner == innermost) r.circleRadiusInner -= width;
                    if (r.circleRadiusOuter == innermost) r.circleRadiusOuter -= width;
                }
                ring.circleRadiusOuter = innermost;
            }
            ring.circleRadiusInner = ring.circleRadiusOuter - width;
            chartWheelRings.Add(ring);
            // Writes the record and rereads it, so the rings held before this call are replaced.
            rewrite(true);
            return true;
        }

        // Aspect lines are drawn inside the innermost circle, between points of the chart.
        public void addRingAspectarian(ChartWheelRing ring)
        {
            if (!isEditable || !place(ring)) return;
            var aspectarian = _definition.wheel.Aspectarian;
            // Both chart numbers are 1-based, so the aspects link points of the ring's own chart.
            aspectarian.ChartNum[0] = aspectarian.ChartNum[1] = (short)(ring.chartIndex + 1);
            // A zero-width ring on the innermost circle.
            ring.circleRadiusInner = ring.circleRadiusOuter = circleRadiusUnits[^1];
            chartWheelRings.Add(ring);
            rewrite(true);
        }

        // Cusp lines run from the innermost circle out to the inner circle of the zodiac
        // (the outermost circle if the design has no zodiac outside it).
        public void addRingWithMinMaxHouseLinesCircles(ChartWheelRing ring)
        {
            if (!isEditable || !place(ring)) return;
            int innermost = circleRadiusUnits[^1];
            ring.circleRadiusInner = innermost;
            // Example: a zodiac band at 1000–850 and innermost 300 give cusp lines from 300 to
            // 850.
            ring.circleRadiusOuter = chartWheelRings
                .Where(r => family(r.ringType) == RingType.RingType_ZodiacDial && r.circleRadiusInner > innermost)
                .Select(r => r.circleRadiusInner).DefaultIfEmpty(circleRadiusUnits[0]).Min();
            chartWheelRings.Add(ring);
            rewrite(true);
        }

        // Removes a ring; a band's room goes to the rings inside it.
        public void removeRingAtIndex(int index)
        {
            if (!isEditable) return;
            var w = _definition.wheel;
            var ring = chartWheelRings[index];
            chartWheelRings.RemoveAt(index);
            var fam = family(ring.ringType);
            // A chart's second structure of a kind is drawn only while its first is in use: move it up.
            var second = chartWheelRings.FirstOrDefault(r => ring.slot >= 0 && r.slot == ring.slot + 5 && family(r.ringType) == fam);
            if (second != null)
            {
                var a = structures(w, fam);
                var first = structureAt(a, ring.slot);
                setStructure(w, a, ring.slot, structureAt(a, second.slot));
                setStructure(w, a, second.slot, first);
                second.slot = ring.slot;
            }
            if (isBand(ring))
            {
                int inner = ring.circleRadiusInner, width = ring.circleRadiusOuter - inner;
                // Goes from the innermost circle outwards, so RemoveAt only shifts indexes already
                // visited.
                for (int i = circleRadiusUnits.Count - 1; i >= 0; i--)
                {
                    // Circles from inner up to but not including outer are removed; circles inside
                    // inner move out by width. Circles 1000, 850, 700, 300, after removing
                    // 850–700, become 1000, 850, 450.
                    if (circleRadiusUnits[i] >= inner && circleRadiusUnits[i] < ring.circleRadiusOuter)
                    {
                        foreach (var a in circleAttributes())
                            Array.Copy(a, i + 1, a, i, a.Length - i - 1);
                        circleRadiusUnits.RemoveAt(i);
                    }
                    else if (circleRadiusUnits[i] < inner)
                        circleRadiusUnits[i] += width;
                }
                foreach (var r in chartWheelRings)
                {
                    // Ring edges at or inside inner move out by width, which keeps them on the
                    // moved circles.
                    if (r.circleRadiusInner <= inner) r.circleRadiusInner += width;
                    if (r.circleRadiusOuter <= inner) r.circleRadiusOuter += width;
                }
            }
            rewrite(true);
        }

        //MARK: - Moving rings

        // The band right inside (or outside) the band at index, both spanning one gap between circles.
        private ChartWheelRing? neighbour(int index, bool inward)
        {
            // A band spans one gap when its inner circle comes right after its outer circle in the
            // list.
            bool oneGap(ChartWheelRing b) => isBand(b)
                && circleRadiusUnits.IndexOf(b.circleRadiusInner) == circleRadiusUnits.IndexOf(b.circleRadiusOuter) + 1;
            var ring = chartWheelRings[index];
            if (!isEditable || !oneGap(ring)) return null;
            return chartWheelRings.FirstOrDefault(b => oneGap(b)
                && (inward ? b.circleRadiusOuter == ring.circleRadiusInner : b.circleRadiusInner == ring.circleRadiusOuter));
        }

        public bool canMoveRingIn(int index) => neighbour(index, true) != null;

        public bool canMoveRingOut(int index) => neighbour(index, false) != null;

        public bool moveRingIn(int index) => neighbour(index, true) is { } inner && swapBands(chartWheelRings[index], inner);

        public bool moveRingOut(int index) => neighbour(index, false) is { } outer && swapBands(outer, chartWheelRings[index]);

        // Swaps two adjacent bands, each keeping its width: the circle between them moves.
        private bool swapBands(ChartWheelRing outer, ChartWheelRing inner)
        {
            int top = outer.circleRadiusOuter, bottom = inner.circleRadiusInner;
            // The inner band is moved to the top and keeps its width. Outer 1000–900 and inner
            // 900–600 become inner 1000–700 and outer 700–600.
            int middle = top - (inner.circleRadiusOuter - bottom);
            // Moving the shared circle also drags any line ending on it; the two bands are then
            // set explicitly.
            updateCircle(circleRadiusUnits.IndexOf(outer.circleRadiusInner), middle);
            (inner.circleRadiusOuter, inner.circleRadiusInner) = (top, middle);
            (outer.circleRadiusOuter, outer.circleRadiusInner) = (middle, bottom);
            // Without rereading, the ring objects survive and are only re-sorted.
            rewrite(false);
            return true;
        }

        //MARK: - Points ring items

        private static PointsRingType pointsRingTypeOf(TPlanets p)
        {
            // A position ratio above 0 means the item is shown.
            bool degs = p.PosRatio[(int)TPosRatioItem.posDegs] > 0;
            bool mins = p.PosRatio[(int)TPosRatioItem.posMins] > 0;
            bool retro = p.PosRatio[(int)TPosRatioItem.posRetro] > 0;
            if (!degs)
                return retro ? PointsRingType.PointsRingType_PointsRetros : PointsRingType.PointsRingType_PointsOnly;
            if (mins)
                return retro ? PointsRingType.PointsRingType_PointsDegreesMinutesRetros : PointsRingType.PointsRingType_PointsDegreesMinutes;
            return retro ? PointsRingType.PointsRingType_PointsDegreesRetros : PointsRingType.PointsRingType_PointsDegrees;
        }

        // Spaces the shown items evenly between the inner and outer ticks, the glyph on the side it was.
        private static void layOutPoints(TPlanets p, PointsRingType t)
        {
            bool degs = t is not (PointsRingType.PointsRingType_PointsOnly or PointsRingType.PointsRingType_PointsRetros);
            bool mins = t is PointsRingType.PointsRingType_PointsDegreesMinutes or PointsRingType.PointsRingType_PointsDegreesMinutesRetros;
            bool retro = t is PointsRingType.PointsRingType_PointsDegreesMinutesRetros or PointsRingType.PointsRingType_PointsDegreesRetros
                or PointsRingType.PointsRingType_PointsRetros;
            // The glyph is always shown; the two entries after it follow degrees.
            bool[] shown = { true, degs, degs, mins, retro }; // in TPosRatioItem order
            float glyph = p.PosRatio[(int)TPosRatioItem.posGlyph];
            // A glyph at 0 (hidden) or at 0.5 and above counts as outside.
            bool glyphOutside = !(glyph > 0 && glyph < 0.5f);
            // The outer tick ratio is measured from the outer edge, hence 1 minus it.
            float inner = p.TickRatio[0], outer = 1 - p.TickRatio[1];
            int count = shown.Count(x => x), placed = 0;
            for (int item = 0; item < shown.Length; item++)
            {
                // Three shown items, ticks 0.1 and 0.9, glyph outside: f = 1/6, 1/2, 5/6, giving
                // 0.767, 0.5, 0.233.
                float f = shown[item] ? (placed++ + 0.5f) / count : 0;
                p.PosRatio[item] = !shown[item] ? 0 : glyphOutside ? outer - f * (outer - inner) : inner + f * (outer - inner);
            }
        }

        //MARK: - Zodiac-dial kinds and options

        private static RingType zodiacKindOf(TZodiacDial2 z)
        {
            // The special intervals decide the kind first. Otherwise, glyph types from
            // GlyphTypeRulerVertical upward mark ruler rings, with decanates apart.
            switch ((TDivIntervalSpecial)z.DivInterval)
            {
                case TDivIntervalSpecial.divTermsPtolemaic: return RingType.RingType_RulersTermsPtolemaic;
                case TDivIntervalSpecial.divTermsEgyptian: return RingType.RingType_RulersTermsEgyptian;
                case TDivIntervalSpecial.divTriplicities: return RingType.RingType_RulersTriplicities;
                case TDivIntervalSpecial.divLunarMansions: return RingType.RingType_LunarMansions;
            }
            if (z.GlyphType < (short)TGlyphType.GlyphTypeRulerVertical)
                return RingType.RingType_ZodiacDial;
            return z.DivInterval == (short)TDivIntervalSpecial.divDecanates ? RingType.RingType_RulersDecanates : RingType.RingType_RulersSigns;
        }

        private static void applyZodiacKind(TZodiacDial2 z, RingType kind)
        {
            // For the plain dial or ruler signs, an interval above divSigns is reset to divSigns;
            // a plain dial otherwise keeps its own.
            z.DivInterval = (short)(kind switch
            {
                RingType.RingType_RulersDecanates => TDivIntervalSpecial.divDecanates,
                RingType.RingType_RulersTermsPtolemaic => TDivIntervalSpecial.divTermsPtolemaic,
                RingType.RingType_RulersTermsEgyptian => TDivIntervalSpecial.divTermsEgyptian,
                RingType.RingType_RulersTriplicities => TDivIntervalSpecial.divTriplicities,
                RingType.RingType_LunarMansions => TDivIntervalSpecial.divLunarMansions,
                _ => kind == RingType.RingType_RulersSigns || z.DivInterval > (short)TDivIntervalSpecial.divSigns
                    ? TDivIntervalSpecial.divSigns : (TDivIntervalSpecial)z.DivInterval,
            });
            // Lunar mansions are not ruler rings, so they get the plain glyph types.
            bool ruler = kind >= RingType.RingType_RulersSigns && kind <= RingType.RingType_RulersTriplicities;
            bool abbr = (TGlyphType)z.GlyphType is TGlyphType.GlyphTypeVerticalAbbr or TGlyphType.GlyphTypeRotatedAbbr
                or TGlyphType.GlyphTypeRulerVerticalAbbr or TGlyphType.GlyphTypeRulerRotatedAbbr;
            var vertical = ruler ? (abbr ? TGlyphType.GlyphTypeRulerVerticalAbbr : TGlyphType.GlyphTypeRulerVertical)
                : (abbr ? TGlyphType.GlyphTypeVerticalAbbr : TGlyphType.GlyphTypeVertical);
            // Relies on each rotated glyph type directly following its vertical form.
            z.GlyphType = (short)((short)vertical + (isRotated(z.GlyphType) ? 1 : 0));
        }

        private static bool isRotated(short glyphType) =>
            (TGlyphType)glyphType is TGlyphType.GlyphTypeRotated or TGlyphType.GlyphTypeRotatedAbbr or TGlyphType.GlyphTypeRotatedNumbers
                or TGlyphType.GlyphTypeRulerRotated or TGlyphType.GlyphTypeRulerRotatedAbbr;

        // The same glyph style, upright instead of rotated or the other way round.
        private static short rotatedPartner(short glyphType) => (TGlyphType)glyphType switch
        {
            TGlyphType.GlyphTypeNone => glyphType,
            TGlyphType.GlyphTypeNumbers => (short)TGlyphType.GlyphTypeRotatedNumbers,
            TGlyphType.GlyphTypeRotatedNumbers => (short)TGlyphType.GlyphTypeNumbers,
            _ => (short)(glyphType + (isRotated(glyphType) ? -1 : 1)),
        };

        /// <summary>
        /// A snapshot: changing it does not reach the record until generateFromRings.
        /// </summary>
        private static ZodiacRingOptions zodiacOptionsOf(TZodiacDial2 z) => new ZodiacRingOptions
        {
            UseColorFill = z.SignFill == VBTrue,
            RotateGlyphs = isRotated(z.GlyphType),
            DefaultTropicalSidereal = (TZodiacRingType)z.ZodiacType,
        };
    }
}
