using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using RalreVia.Common;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Planets;

namespace RalreVia.Rendering;

/// <summary>
/// The aspect grid of one chart (half: the longitude aspects below the diagonal of point glyphs; full: longitude
/// aspects above the diagonal and parallels below) or of two charts (the first chart's points across, the last one's down).
/// </summary>
public class ChartGridView : InteractiveImageView
{
    private TGridType _gridType;
    private TGridAlignmentHorizontal _alignmentHorizontal;
    private TGridAlignmentVertical _alignmentVertical;

    public TGridType GridType { get => _gridType; set => Set(ref _gridType, value); }
    public TGridAlignmentHorizontal AlignmentHorizontal { get => _alignmentHorizontal; set => Set(ref _alignmentHorizontal, value); }
    public TGridAlignmentVertical AlignmentVertical { get => _alignmentVertical; set => Set(ref _alignmentVertical, value); }

    protected override void Draw(DrawingContext dc, Rect bounds)
    {
        var charts = CalculatedCharts!;
        int downIndex = charts.Count - 1;
        var across = charts[0];
        if (across.chartPoints == null)
            return;
        // Two charts are used only for the full two-chart type with at least two charts and points
        // in the last one; otherwise the first chart gets a single-chart grid.
        bool two = GridType == TGridType.GridType_FullTwoCharts && downIndex > 0 && charts[downIndex].chartPoints != null;
        bool half = !two && GridType == TGridType.GridType_HalfSingleChart;
        var down = two ? charts[downIndex] : across;

        var aspectSet = CustomAspectSet ?? across.aspectSet ?? Aspects.shared.defaultAspectSet;
        TAspectInfoGrid grid;
        if (two)
        {
            var synastry = new CalculatedSynastryGrid();
            synastry.calculateAspects(aspectSet, across, down, 999f, true);
            grid = synastry.aspectInfoGridLongitude;
        }
        else
        {
            // The chart's stored grid is reused only when no custom aspect set is given, because
            // it was found with the chart's own set.
            grid = CustomAspectSet == null && across.aspectInfoGrid != null
                ? across.aspectInfoGrid
                : CalculatedChart.aspectInfoGridForChartPoints(across.chartPoints, aspectSet, across.options.Coords);
        }

        var xs = ShownPointIndexes(across);
        var ys = two ? ShownPointIndexes(down) : xs;
        // Full grids keep row 0 and column 0 for the point glyphs. A half grid puts them on the
        // diagonal, so it needs no header row or column.
        int offset = half ? 0 : 1;
        if (ShowChartCaptions)
        {
            double captionSize = Math.Clamp(Math.Min(bounds.Width, bounds.Height) / 40, 7, 12);
            // A half grid puts its caption at the top right, over the empty upper triangle, and
            // does not shrink the bounds for it.
            var box = DrawCaption(dc, 0, "", half ? bounds.TopRight : bounds.TopLeft, half, false, captionSize);
            if (two)
                box.Union(DrawCaption(dc, downIndex, "", bounds.TopRight, true, false, captionSize));
            // A full grid moves down below the captions with a 4 px gap. Math.Max keeps the height
            // from going negative.
            if (!box.IsEmpty && !half)
                bounds = new Rect(bounds.X, box.Bottom + 4, bounds.Width, Math.Max(0, bounds.Bottom - box.Bottom - 4));
        }

        // Cells are square and sized to fit both ways. For example, a 400×300 full grid of 12
        // points gives min(400/13, 300/13) ≈ 23.1 px.
        double cell = Math.Min(bounds.Width / (xs.Count + offset), bounds.Height / (ys.Count + offset));
        // Below 4 px per cell, or with no shown points, nothing is drawn.
        if (cell < 4 || xs.Count == 0 || ys.Count == 0)
            return;
        double left = AlignmentHorizontal switch
        {
            TGridAlignmentHorizontal.gaLeft => bounds.X,
            TGridAlignmentHorizontal.gaRight => bounds.Right - (cell * (xs.Count + offset)),
            _ => bounds.X + ((bounds.Width - (cell * (xs.Count + offset))) / 2)
        };
        double top = AlignmentVertical switch
        {
            TGridAlignmentVertical.gaTop => bounds.Y,
            TGridAlignmentVertical.gaBottom => bounds.Bottom - (cell * (ys.Count + offset)),
            _ => bounds.Y + ((bounds.Height - (cell * (ys.Count + offset))) / 2)
        };
        Rect Cell(int row, int column) => new(left + (column * cell), top + (row * cell), cell, cell);

        var linePen = new Pen(new SolidColorBrush(Color.FromArgb(0x80, 0x80, 0x80, 0x80)), 0.5);
        void Header(TChartPoint point, Rect r) =>
            TChartPointDefinitionImages.drawCentredImage(dc, TChartPointDefinitionImages.imageSquareForCurrentAppearance(point), new Point(r.X + (cell / 2), r.Y + (cell / 2)), cell * 0.7, false);
        for (int c = 0; c < xs.Count && !half; c++)
            Header(across.chartPoints.points[xs[c]], Cell(0, c + 1));
        for (int r = 0; r < ys.Count; r++)
            Header(down.chartPoints.points[ys[r]], half ? Cell(r, r) : Cell(r + 1, 0));

        for (int r = 0; r < ys.Count; r++)
        {
            for (int c = 0; c < xs.Count; c++)
            {
                // Single-chart grids skip the diagonal, and half grids also skip everything above
                // it. Two-chart grids draw every cell.
                if (!two && (r == c || (half && c > r)))
                    continue;
                var box = Cell(r + offset, c + offset);
                dc.DrawRectangle(null, linePen, box);
                // The full single-chart grid queries with the row point first. The hot spot below
                // stores the points in the same order as the query.
                var found = half || two ? grid.foundAspectForPointIndex1(xs[c], ys[r]) : grid.foundAspectForPointIndex1(ys[r], xs[c]);
                if (!found.anAspectWasFound || found.aspectDefn == null)
                    continue;
                var color = DialPointerView.ColorFromArgb(Aspects.colorForAspectDefn(found.aspectDefn));
                // From 20 px up the orb goes under the glyph, so the glyph moves up. Smaller cells
                // show only a centred glyph.
                bool withOrb = cell >= 20;
                var glyphAt = new Point(box.X + (cell / 2), box.Y + (cell * (withOrb ? 0.38 : 0.5)));
                if (found.aspectDefn.Glyph != 0)
                    DialPointerView.DrawGlyphAt(dc, ((char)found.aspectDefn.Glyph).ToString(), glyphAt, cell * 0.55, color);
                else
                    DialPointerView.DrawTextAt(dc, found.aspectDefn.Abbr, glyphAt, cell * 0.3, color);
                if (withOrb)
                {
                    double orb = Math.Abs(found.orbDegs);
                    // Whole degrees, "a" (applying) or "s" (separating), then two-digit minutes.
                    // For example, an applying orb of 3.5° reads "3a30".
                    DialPointerView.DrawTextAt(dc, $"{(int)orb}{(found.isApplying ? "a" : "s")}{AngleMath.MinuteOfDegree(orb):00}", new Point(box.X + (cell / 2), box.Y + (cell * 0.8)), cell * 0.25, Ink);
                }
                HotSpots.AspectGridHotSpots.Add(new AspectGridHotSpot
                {
                    IndexPoint1 = two || half ? xs[c] : ys[r],
                    IndexPoint2 = two || half ? ys[r] : xs[c],
                    ChartIndexPoint1 = 0,
                    ChartIndexPoint2 = two ? downIndex : 0,
                    IsAspectOfDeclination = found.aspectDefn.isAspectOfDeclination,
                    Box = box,
                    FoundAspect = found,
                });
            }
        }
    }
}
