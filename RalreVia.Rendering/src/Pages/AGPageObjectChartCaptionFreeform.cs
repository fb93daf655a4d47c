/*
 * Draws a chart's caption as a stack of styled text lines inside a page object's rectangle.
 * drawRect takes the first calculated chart, CaptionLines turns its stored chart into lines chosen
 * by chartCaptionType, and DrawCaptionLines picks a font size that fits those lines to the area,
 * can shrink and realign the area, then draws the lines top-down. CaptionText gives the same
 * selection of lines as plain text joined by newlines. Drawing also sets fontSizeActual and
 * lineHeightActual as a side effect.
 */
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Settings;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace RalreVia.Rendering.Pages;

public class AGPageObjectChartCaptionFreeform : AGPageObject
{
    /// <summary>
    /// BoldLarge lines multiply both their line height and their font size by this ratio, so the
    /// layout sums in CaptionLineHeight and the drawn text stay in step.
    /// </summary>
    private const double LargeFontHeightRatio = 1.2;

    private readonly record struct CaptionLine(string Text, CaptionLineStyle Style);

    private enum CaptionLineStyle
    {
        Regular,
        Bold,
        BoldLarge,
        Italic
    }

    /// <summary>
    /// Picks which caption items appear and in what order; any value other than the three named
    /// cases gets the full default list.
    /// </summary>
    public ChartCaptionType chartCaptionType { get; set; }
    public bool autoShrinkHeightToDataLines { get; set; } = true;
    public double fontSizeNominal { get; set; } = 10;
    /// <summary>
    /// Only DrawCaptionLines writes fontSizeActual and lineHeightActual, so they hold the values
    /// from the most recent draw and stay zero before the first one.
    /// </summary>
    public double fontSizeActual { get; private set; }
    public double lineHeightActual { get; private set; }
    /// <summary>
    /// The minimum and maximum are in nominal units; DrawCaptionLines multiplies them by the
    /// page-width scale before clamping.
    /// </summary>
    public double fontSizeMinimum { get; set; } = 1;
    public double fontSizeMaximum { get; set; } = 99.9;

    public AGPageObjectChartCaptionFreeform()
    {
        pageObjectCategory = PageObjectCategory.PageObject_ChartCaption;
        // drawRect reads only the first calculated chart, which matches a chart count of one.
        chartCount = 1;
        borderType = BorderType.BorderType_None;
    }

    public override void drawRect(Rect rect, DrawingContext context, IList<CalculatedChart> pageCharts)
    {
        // The base draw runs first and the border second, and the caption text is confined to the
        // area inside that border.
        base.drawRect(rect, context, pageCharts);
        drawBorder(rect, context);

        var textRect = rectInsideBorder(rect);
        var chart = calculatedCharts.FirstOrDefault();
        // The lines are built once, so the empty check, the height sums and the drawing loop all
        // see the same lines, and captionStringForItem runs once per item.
        var captionLines = CaptionLines(chart, chartCaptionType).ToList();
        DrawCaptionLines(context, captionLines, textRect, CaptionTextColor(chart));
    }

    public static string CaptionText(CalculatedChart? chart, ChartCaptionType type) =>
        string.Join(Environment.NewLine, CaptionLines(chart, type).Select(line => line.Text));

    /// <summary>
    /// Lazy iterator; if the chart, its inner chart or the stored chart is null it yields nothing,
    /// so CaptionText returns an empty string and drawRect draws nothing. Every case starts with
    /// the name line in BoldLarge.
    /// </summary>
    private static IEnumerable<CaptionLine> CaptionLines(CalculatedChart? chart, ChartCaptionType type)
    {
        var stored = chart?.chart?.StoredChart;
        if (stored == null) yield break;

        // Local helper that captures stored, which the null check above has already confirmed.
        CaptionLine Line(ChartCaptionItemType itemType, CaptionLineStyle style) =>
            new(stored.captionStringForItem(itemType), style);

        switch (type)
        {
            case ChartCaptionType.ChartCaption_FullNoLatLon:
                yield return Line(ChartCaptionItemType.ccName, CaptionLineStyle.BoldLarge);
                yield return Line(ChartCaptionItemType.ccChartType, CaptionLineStyle.Bold);
                yield return Line(ChartCaptionItemType.ccDateWithDayOfWeek, CaptionLineStyle.Regular);
                yield return Line(ChartCaptionItemType.ccTime, CaptionLineStyle.Regular);
                yield return Line(ChartCaptionItemType.ccPlace, CaptionLineStyle.Regular);
                yield return Line(ChartCaptionItemType.ccZodiacAndHouses, CaptionLineStyle.Italic);
                yield return Line(ChartCaptionItemType.ccNode, CaptionLineStyle.Italic);
                break;
            case ChartCaptionType.ChartCaption_NameDateTime:
                yield return Line(ChartCaptionItemType.ccName, CaptionLineStyle.BoldLarge);
                yield return Line(ChartCaptionItemType.ccDateWithDayOfWeek, CaptionLineStyle.Regular);
                yield return Line(ChartCaptionItemType.ccTime, CaptionLineStyle.Regular);
                break;
            case ChartCaptionType.ChartCaption_Event:
                yield return Line(ChartCaptionItemType.ccName, CaptionLineStyle.BoldLarge);
                yield return Line(ChartCaptionItemType.ccDateWithDayOfWeek, CaptionLineStyle.Regular);
                yield return Line(ChartCaptionItemType.ccTime, CaptionLineStyle.Regular);
                yield return Line(ChartCaptionItemType.ccPlace, CaptionLineStyle.Regular);
                yield return Line(ChartCaptionItemType.ccLatLong, CaptionLineStyle.Regular);
                break;
            default:
                yield return Line(ChartCaptionItemType.ccName, CaptionLineStyle.BoldLarge);
                yield return Line(ChartCaptionItemType.ccChartType, CaptionLineStyle.Bold);
                yield return Line(ChartCaptionItemType.ccDateWithDayOfWeek, CaptionLineStyle.Regular);
                yield return Line(ChartCaptionItemType.ccTime, CaptionLineStyle.Regular);
                yield return Line(ChartCaptionItemType.ccPlace, CaptionLineStyle.Regular);
                yield return Line(ChartCaptionItemType.ccLatLong, CaptionLineStyle.Regular);
                yield return Line(ChartCaptionItemType.ccZodiacAndHouses, CaptionLineStyle.Italic);
                yield return Line(ChartCaptionItemType.ccNode, CaptionLineStyle.Italic);
                break;
        }
    }

    /// <summary>
    /// When chart-type colours are enabled in the app defaults they take precedence over lineColor;
    /// reverse video is then applied to whichever colour was chosen.
    /// </summary>
    private Color CaptionTextColor(CalculatedChart? chart)
    {
        var color = AppDefaults.shared.defApplyChartTypeColors
            ? ColorFromLongInt(AppDefaults.foregroundColorForChartType(chart))
            : lineColor;

        return reverseVideo
            ? ReverseForeColor(color)
            : color;
    }

    private static double CaptionLineHeight(CaptionLineStyle style, double lineHeight) =>
        style == CaptionLineStyle.BoldLarge
            ? lineHeight * LargeFontHeightRatio
            : lineHeight;

    /// <summary>
    /// Italic lines are drawn with bold weight as well as italic style.
    /// </summary>
    private static FontWeight CaptionFontWeight(CaptionLineStyle style) =>
        style is CaptionLineStyle.Bold or CaptionLineStyle.BoldLarge or CaptionLineStyle.Italic
            ? FontWeights.Bold
            : FontWeights.Normal;

    private static System.Windows.FontStyle CaptionFontStyle(CaptionLineStyle style) =>
        style == CaptionLineStyle.Italic
            ? FontStyles.Italic
            : FontStyles.Normal;

    private void DrawCaptionLines(
        DrawingContext context,
        IReadOnlyList<CaptionLine> lines,
        Rect rect,
        Color color)
    {
        if (lines.Count == 0) return;

        var scale = fontScaleFactorFromPageWidth();
        var minFontSize = fontSizeMinimum * scale;
        var maxFontSize = fontSizeMaximum * scale;
        // Worked example, assuming a lineHeightNominal of 12 at nominal size 10: eight lines with
        // one BoldLarge sum to 7 × 12 + 14.4 = 98.4; with a rect height of 49.2 the scaled size is
        // 10 × 49.2 / 98.4 = 5.
        var lineHeightNominal = fontSizeNominal * DefaultTextLineHeightRatio;
        var nominalHeight = lines.Sum(line => CaptionLineHeight(line.Style, lineHeightNominal));
        // Guards against dividing by zero when the summed nominal height is not positive, keeping
        // the nominal size.
        var scaledFontSize = nominalHeight > 0
            ? fontSizeNominal * rect.Height / nominalHeight
            : fontSizeNominal;

        fontSizeActual = fontSizeNominal;
        // The size shrinks only when the lines overflow and the minimum allows going below
        // nominal, and grows only when they underfill and the maximum allows going above;
        // otherwise the nominal size stays.
        if (nominalHeight > rect.Height && fontSizeMinimum < fontSizeNominal)
        {
            fontSizeActual = scaledFontSize;
        }
        else if (nominalHeight < rect.Height && fontSizeMaximum > fontSizeNominal)
        {
            fontSizeActual = scaledFontSize;
        }

        // The clamps use the page-scaled limits, and because Max runs last the minimum wins if the
        // two limits cross.
        fontSizeActual = Math.Min(maxFontSize, fontSizeActual);
        fontSizeActual = Math.Max(minFontSize, fontSizeActual);
        // Line height scales in proportion to the font size; in the example 12 × 5 / 10 = 6, so
        // the eight lines fill exactly 49.2. The Max keeps the divisor at one or more.
        lineHeightActual = lineHeightNominal * fontSizeActual / Math.Max(1.0, fontSizeNominal);

        var actualHeight = lines.Sum(line => CaptionLineHeight(line.Style, lineHeightActual));
        // Rect is a value type, so shrinking it here affects only this draw. With top alignment
        // the text keeps the original top; centre moves it down by half the spare height and
        // bottom moves it down by all of it.
        if (autoShrinkHeightToDataLines && actualHeight < rect.Height)
        {
            var delta = rect.Height - actualHeight;
            rect.Height = actualHeight;
            if (alignmentPositionVertical == AlignmentPosition.AlignmentPositionCentre)
            {
                rect.Y += delta * 0.5;
            }
            else if (alignmentPositionVertical == AlignmentPosition.AlignmentPositionRightOrBottom)
            {
                rect.Y += delta;
            }
        }

        // A single brush is shared by every line.
        var brush = new SolidColorBrush(color);
        var y = rect.Top;
        foreach (var line in lines)
        {
            var lineHeight = CaptionLineHeight(line.Style, lineHeightActual);
            var fontSize = line.Style == CaptionLineStyle.BoldLarge
                ? fontSizeActual * LargeFontHeightRatio
                : fontSizeActual;
            var typeface = new Typeface(
                new FontFamily("Segoe UI"),
                CaptionFontStyle(line.Style),
                CaptionFontWeight(line.Style),
                FontStretches.Normal);
            // Text wider than the rectangle wraps at MaxTextWidth and is aligned within that width
            // by the horizontal alignment setting.
            var formattedText = new FormattedText(
                line.Text,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                fontSize,
                brush,
                1.0)
            {
                MaxTextWidth = rect.Width,
                TextAlignment = textAlignmentFromAlignmentPosition(alignmentPositionHorizontal),
            };

            context.DrawText(formattedText, new Point(rect.Left, y));
            y += lineHeight;
            // The check runs after advancing, so a line whose top lies inside the rect is still
            // drawn even if it runs past the bottom; drawing stops once the next top falls below
            // the rect.
            if (y > rect.Bottom) break;
        }
    }
}
