/*
 * Draws one chart's points on a linear strip, where each longitude is reduced modulo stripModulus
 * and placed along the strip's width. drawRect works in this order: it checks the chart and the
 * area, sizes the glyphs, draws the scale when the strip is horizontal, and collects the points
 * that can be drawn. plotStripAdjust then spreads out points that are too close, and
 * DrawStripPoints draws each one. Each point is joined to its glyph by a leader line. The line
 * starts at the point's true position and ends at its spread position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using RalreVia.Common;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Planets;
using RalreVia.Rendering.Wheels;

namespace RalreVia.Rendering.Pages
{
    public class AGPageObjectModulusStrip : AGPageObject
    {
        /// <summary>
        /// Smallest gap between neighbouring glyphs, as a fraction of the strip's length (2.5%).
        /// With a modulus of 30, that is 0.75 degrees.
        /// </summary>
        private const double kStripPointSpacing = 0.025;

        public ObjectOrientationType orientation { get; set; }
        public float stripModulus { get; set; } = 30.0f;

        public AGPageObjectModulusStrip()
        {
            pageObjectCategory = PageObjectCategory.PageObject_ModulusStrip;
            chartCount = 1;
        }

        /// <summary>
        /// Sets PlotLongitude for each point, then sorts the points by it. The forward pass pushes
        /// each point right until it sits at least one spacing past the one before. Starting pos at
        /// -spacing/2 keeps the first point at least 0.0125 of the way along. The backward pass
        /// then pulls points left from a bound at 1 + spacing/2. For example, with modulus 30 and
        /// points at 10.0 and 10.3, the positions are 0.3333 and 0.3433. That gap of 0.01 is under
        /// 0.025, so the second point moves to (0.3333 + 0.025) * 30 = 10.75.
        /// </summary>
        private void plotStripAdjust(TPlottedPoints plottedPoints)
        {
            // Clamped to at least 1 so the division below never uses zero or a negative modulus.
            double modulus = Math.Max(1, stripModulus);
            foreach (var plotted in plottedPoints.Points)
            {
                plotted.PlotLongitude = AngleMath.modulus(plotted.ActualLongitude, modulus);
            }

            plottedPoints.SortByPlotLongitude();
            double pos = -kStripPointSpacing / 2;

            for (int index = 0; index < plottedPoints.Points.Count; index++)
            {
                var plotted = plottedPoints.Points[index];
                if (plotted.PlotLongitude / modulus - pos < kStripPointSpacing)
                {
                    plotted.PlotLongitude = (pos + kStripPointSpacing) * modulus;
                }

                pos = plotted.PlotLongitude / modulus;
            }

            pos = 1 + kStripPointSpacing / 2;
            // Stops at index 1, so the backward pass never moves the first point.
            for (int index = plottedPoints.Points.Count - 1; index > 0; index--)
            {
                var plotted = plottedPoints.Points[index];
                double plotPosition = plotted.PlotLongitude / modulus;
                if (pos - plotPosition < kStripPointSpacing)
                {
                    plotted.PlotLongitude = (pos - kStripPointSpacing) * modulus;
                }

                pos = plotted.PlotLongitude / modulus;
            }
        }

        public override void drawRect(Rect rect, DrawingContext context, IList<CalculatedChart> pageCharts)
        {
            base.drawRect(rect, context, pageCharts);
            drawBorder(rect, context);

            // Only the first calculated chart is used; a missing chart or point list draws just
            // the border.
            var chart = calculatedCharts.FirstOrDefault();
            if ((chart == null) || (chart.chartPoints == null) || (chart.chartPoints.points == null))
            {
                return;
            }

            Rect drawRect = rectInsideBorder(rect);
            if ((drawRect.Width <= 0) || (drawRect.Height <= 0))
            {
                return;
            }

            // At least 20 slots, so a few points don't give huge glyphs. For example, a width of
            // 800 with 25 points gives 800 / 50 = 16 per glyph.
            int tickCount = Math.Max(20, chart.chartPoints.points.Count);
            var linePen = new Pen(new SolidColorBrush(EffectiveLineColor()), 1.0);
            linePen.Freeze();
            double modulus = Math.Max(1, stripModulus);

            double iconSizeMax;
            double scaleOffset;
            if (orientation == ObjectOrientationType.ObjectOrientation_Horizontal)
            {
                // The scale is inset by this glyph size on each side, so the glyphs at 0 and at
                // the modulus stay inside the area.
                iconSizeMax = drawRect.Width / (tickCount * 2.0);
                scaleOffset = iconSizeMax;
                Rect scaleRect = Inset(drawRect, scaleOffset, 0);
                if ((scaleRect.Width <= 0) || (scaleRect.Height <= 0))
                {
                    return;
                }

                var intervals = TickIntervalsForModulus(modulus);
                DrawHorizontalScale(context, scaleRect, modulus, iconSizeMax,
                    intervals.tickMajorInterval, intervals.tickMinorInterval, linePen);
            }
            else
            {
                // A vertical strip draws no scale. Its glyph size comes from the height instead.
                iconSizeMax = drawRect.Height / 20.0;
                scaleOffset = iconSizeMax;
                Rect scaleRect = Inset(drawRect, 0, scaleOffset);
                if ((scaleRect.Width <= 0) || (scaleRect.Height <= 0))
                {
                    return;
                }
            }

            var plottedPoints = new TPlottedPoints();
            foreach (TChartPoint chartPoint in chart.chartPoints.points)
            {
                // Points of this type with this identifier are left off the strip.
                if ((chartPoint.pointType == TChartPointType.CP_Point) && (chartPoint.pointID1 == 21))
                {
                    continue;
                }

                double actualLongitude = chartPoint.positionCelestial.longitude;
                // A longitude of -1 means the point has no position, so it is skipped.
                if (actualLongitude == -1)
                {
                    continue;
                }

                string glyph = chartPoint.getGlyphFull();
                // Points with no glyph are dropped here, so plotStripAdjust never spaces out an
                // entry that would draw nothing.
                if (string.IsNullOrEmpty(glyph))
                {
                    continue;
                }

                plottedPoints.Add(new TPlottedPoint
                {
                    ChartPoint = chartPoint,
                    ActualLongitude = actualLongitude,
                    LongitudeForDisplay = actualLongitude,
                    PlotLongitude = 0,
                    GlyphCode = glyph[0],
                    Retro = chartPoint.positionCelestial.dLongitude < 0,
                    InHouse = 0
                });
            }

            // Must run before drawing, because DrawStripPoints reads the adjusted PlotLongitude.
            plotStripAdjust(plottedPoints);

            if (orientation == ObjectOrientationType.ObjectOrientation_Horizontal)
            {
                // Same inset as the scale, so glyph x positions line up with the ticks.
                Rect scaleRect = Inset(drawRect, iconSizeMax, 0);
                DrawStripPoints(context, scaleRect, modulus, iconSizeMax, linePen, plottedPoints);
            }
            else
            {
                Rect scaleRect = Inset(drawRect, 0, iconSizeMax);
                DrawStripPoints(context, scaleRect, modulus, iconSizeMax, linePen, plottedPoints);
            }
        }

        /// <summary>
        /// Draws a centre baseline with ticks hanging below it at every whole degree from 0 up to
        /// the modulus. Major ticks are 20% of the height and carry a label. Minor ticks are 10% of
        /// the height. Other degrees get no tick.
        /// </summary>
        private void DrawHorizontalScale(DrawingContext context, Rect scaleRect, double modulus, double iconSizeMax,
            int tickMajorInterval, int tickMinorInterval, Pen linePen)
        {
            double left = PixelAlign(scaleRect.Left);
            double right = PixelAlign(scaleRect.Right);
            double centerY = PixelAlign(scaleRect.Top + (scaleRect.Height / 2));
            context.DrawLine(linePen, new Point(left, centerY), new Point(right, centerY));

            double tickHeight = scaleRect.Height * 0.2;
            double tickHalf = scaleRect.Height * 0.1;
            string trinewsGlyph = GlyphHelper.StringFromGlyphAsChar(0xa5);

            // The integer counter stops at the floor of a non-integer modulus, so the last partial
            // degree gets no tick.
            for (int tick = 0; tick <= modulus; tick++)
            {
                double height = 0;
                if (tick % tickMajorInterval == 0)
                {
                    height = tickHeight;
                    double tickX = left + (tick / modulus) * scaleRect.Width;
                    // The label box is 2 * iconSizeMax square. Its centre sits 0.8 * iconSizeMax
                    // below the end of the tick.
                    var textRect = new Rect(tickX - iconSizeMax, centerY + height + iconSizeMax * 0.8 - iconSizeMax,
                        iconSizeMax * 2.0, iconSizeMax * 2.0);
                    DrawAstroText(context, $"{tick}{trinewsGlyph}", textRect, iconSizeMax, EffectiveTextColor());
                }
                else if (tick % tickMinorInterval == 0)
                {
                    height = tickHalf;
                }

                if (height > 0)
                {
                    double x = PixelAlign(left + (tick / modulus) * scaleRect.Width);
                    context.DrawLine(linePen, new Point(x, centerY), new Point(x, PixelAlign(centerY + height)));
                }
            }

            // End caps rise above the baseline, while the ticks fall below it, which marks the two
            // ends of the range.
            context.DrawLine(linePen, new Point(left, PixelAlign(centerY - tickHeight)), new Point(left, centerY));
            context.DrawLine(linePen, new Point(right, PixelAlign(centerY - tickHeight)), new Point(right, centerY));
        }

        private void DrawStripPoints(DrawingContext context, Rect scaleRect, double modulus, double iconSizeMax,
            Pen linePen, TPlottedPoints plottedPoints)
        {
            // The glyph layout sits above the baseline: the dot is 7.5% of the height up, and the
            // bottom of the glyph is 15% up.
            double baseY = PixelAlign(scaleRect.Top + (scaleRect.Height / 2));
            double dotY = PixelAlign(baseY - (scaleRect.Height * 0.075));
            double glyphLowerY = PixelAlign(baseY - (scaleRect.Height * 0.15));

            foreach (TPlottedPoint plotted in plottedPoints.Points)
            {
                TChartPoint chartPoint = plotted.ChartPoint;
                if (chartPoint == null)
                {
                    continue;
                }

                // The dot uses the unadjusted position, so it shows where the point really falls.
                // Only the glyph uses the spread-out PlotLongitude.
                double dotLongitude = AngleMath.modulus(plotted.ActualLongitude, modulus);
                double dotX = PixelAlign(scaleRect.Left + (dotLongitude / modulus) * scaleRect.Width);
                double plottedX = PixelAlign(scaleRect.Left + (plotted.PlotLongitude / modulus) * scaleRect.Width);

                context.DrawLine(linePen, new Point(dotX, baseY), new Point(dotX, dotY));
                // A slanted leader joins the true position to the moved glyph. When the point was
                // not moved, it is vertical.
                context.DrawLine(linePen, new Point(dotX, dotY), new Point(plottedX, glyphLowerY));

                // The glyph box is centred on plottedX, and its bottom edge sits on glyphLowerY.
                var textRect = new Rect(plottedX - iconSizeMax, glyphLowerY - iconSizeMax * 2.0,
                    iconSizeMax * 2.0, iconSizeMax * 2.0);
                DrawAstroText(context, chartPoint.getGlyphFull(), textRect, iconSizeMax, PointColor(chartPoint));
            }
        }

        /// <summary>
        /// Picks the major and minor tick spacing in degrees. The thresholds sit 0.1 below the
        /// round values, so a modulus just under 180, 90 or 60 still gets the wider spacing. For
        /// example, a modulus of 30 gives a major tick every 5 and a minor tick every 1. A modulus
        /// of 180 or more gives 30 and 10.
        /// </summary>
        private static (int tickMajorInterval, int tickMinorInterval) TickIntervalsForModulus(double modulus)
        {
            if (modulus >= 179.9)
            {
                return (30, 10);
            }

            if (modulus >= 89.9)
            {
                return (15, 1);
            }

            if (modulus >= 59.9)
            {
                return (10, 1);
            }

            return (5, 1);
        }

        private System.Windows.Media.Color PointColor(TChartPoint point)
        {
            // Only CP_Point entries get a colour based on their identifier; every other point type
            // is drawn black before the reverse-video check.
            System.Windows.Media.Color color = (point.pointType == TChartPointType.CP_Point)
                ? PointColorForPointId(point.pointID1)
                : System.Windows.Media.Colors.Black;

            return reverseVideo ? ReverseForeColor(color) : color;
        }

        /// <summary>
        /// Rounds to a whole pixel and adds half a pixel, so 1-pixel WPF lines fall on a pixel
        /// centre rather than blurring across two pixels.
        /// </summary>
        private static double PixelAlign(double value)
        {
            return Math.Round(value) + 0.5;
        }

        /// <summary>
        /// Skips empty text and zero-size boxes, and gives the font a size of at least 1. The text
        /// is centred both ways in the box, so callers place glyphs by their box centre.
        /// </summary>
        private static void DrawAstroText(DrawingContext context, string text, Rect rect, double fontSize, System.Windows.Media.Color color)
        {
            if (string.IsNullOrEmpty(text) || (rect.Width <= 0) || (rect.Height <= 0))
            {
                return;
            }

            var fontView = new FontView();
            fontView.loadFont("RalreVia", Math.Max(1, fontSize), FontStyle.FontStyle_Normal,
                TextAlignment.Center, FVTextAlignmentVertical.Centre);
            fontView.text = text;
            fontView.textColor = color;
            fontView.Draw(context, rect);
        }
    }
}
