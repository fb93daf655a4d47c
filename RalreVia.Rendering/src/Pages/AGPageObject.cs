/*
 * Lays out one object on a chart page, draws an optional single or double rounded border and
 * chooses which of the page's calculated charts the object shows. Three subclasses draw an image,
 * a chart wheel or an aspect grid inside the area that the border and margin leave. Drawing goes
 * through drawRect: the base stores frameDrawn and contentFrameDrawn and rebuilds calculatedCharts
 * from the page charts, and each subclass then calls drawBorder and renders into rectInsideBorder.
 * The wheel and grid keep one WPF view each, set it up again on every draw and paint it into the
 * DrawingContext with DrawFrameworkElement. Colors pass through reverse-video and monochrome
 * rules, and static helpers build glyph items and date or time text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using RalreVia.Common;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Colors;
using RalreVia.Common.Dignities;
using RalreVia.Common.Dynamic;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;
using RalreVia.Rendering.Pages;
using RalreVia.Rendering.Wheels;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;

namespace RalreVia.Rendering.Pages;

/// <summary>
/// Base for page items; holds border, color and chart-selection settings, plus frameDrawn,
/// contentFrameDrawn and calculatedCharts, which always reflect the most recent drawRect call.
/// </summary>
public class AGPageObject
{
    protected const double DefaultTextLineHeightRatio = 1.43;
    /// <summary>
    /// When true, the Effective*Color methods pass the stored colors through the reverse mappings
    /// instead of returning them unchanged.
    /// </summary>
    public bool reverseVideo { get; set; }
    public double marginWidthRatio { get; set; }
    /// <summary>
    /// Gap in drawing units outside the border on each side; drawBorder insets by it first, and
    /// rectInsideBorder adds it to borderWidth.
    /// </summary>
    public double marginWidth { get; set; }
    /// <summary>
    /// Wheel and grid map these to their views' alignment; RightOrBottom means right when
    /// horizontal and bottom when vertical.
    /// </summary>
    public AlignmentPosition alignmentPositionHorizontal { get; set; }
    public AlignmentPosition alignmentPositionVertical { get; set; }
    /// <summary>
    /// Set by drawRect to the last rectangle passed in; fontScaleFactorFromPageWidth reads it, so
    /// it is empty until the first draw.
    /// </summary>
    public Rect frameDrawn { get; set; }
    public Rect contentFrameDrawn { get; set; }
    /// <summary>
    /// Owner links; ClonePageObject clears them and isSelectedForEditing so a copy starts detached
    /// and unselected.
    /// </summary>
    public FrameworkElement parentView { get; set; }
    public AGPage parentPage { get; set; }
    public bool isSelectedForEditing { get; set; }
    /// <summary>
    /// Raised by showPopupInterpsWithMainHeader and showDynInterpsForEvent; with no subscriber the
    /// request is dropped.
    /// </summary>
    public event EventHandler<AGPageObjectPopupTextEventArgs> popupTextRequested;
    public event EventHandler<AGPageObjectDynamicInterpsEventArgs> dynamicInterpsRequested;

    /// <summary>
    /// Count mirrors chartIndexesToUse. Setting it replaces both lists, so assigning 3 gives
    /// indexes [0,1,2] and three default coordinates, and any custom indexes or coordinates are
    /// lost; negative values give empty lists.
    /// </summary>
    public int chartCount
    {
        get { return chartIndexesToUse.Count; }
        set
        {
            int count = Math.Max(0, value);
            chartIndexesToUse = Enumerable.Range(0, count).ToList();
            chartCoordinatesToUse = Enumerable.Range(0, count).Select(_ => default(ChartCoords)).ToList();
        }
    }

    /// <summary>
    /// Thickness used by the border: lineWidth for a single line, and two lines plus one lineWidth
    /// gap for a double line (lineWidth 1 gives 3). Zero for no border. This matches the strokes
    /// drawBorder lays down.
    /// </summary>
    public virtual double borderWidth
    {
        get
        {
            double lineDiff = lineWidth;
            double diff = borderType switch
            {
                BorderType.BorderType_SingleLine => lineWidth,
                BorderType.BorderType_DoubleLine => (lineWidth * 2) + lineDiff,
                _ => 0
            };

            return diff;
        }
    }

    /// <summary>
    /// Any value other than RightOrBottom or Centre gives Left.
    /// </summary>
    public static TextAlignment textAlignmentFromAlignmentPosition(AlignmentPosition alignmentPosition)
    {
        return alignmentPosition switch
        {
            AlignmentPosition.AlignmentPositionRightOrBottom => TextAlignment.Right,
            AlignmentPosition.AlignmentPositionCentre => TextAlignment.Center,
            _ => TextAlignment.Left
        };
    }

    /// <summary>
    /// Builds one chart per entry in chartIndexesToUse, in that order; duplicate indexes give
    /// duplicate charts. Each index is clamped into the page range, so with 2 page charts an index
    /// of 5 uses chart 1 and -1 uses chart 0.
    /// </summary>
    public virtual IList<CalculatedChart> calculatedChartsForObjectFromPageCharts(IList<CalculatedChart> pageCharts)
    {
        var result = new List<CalculatedChart>();
        // Needed because with no page charts the clamp upper bound would be -1, below the lower
        // bound 0, and Math.Clamp throws in that case.
        if (pageCharts.Count == 0)
        {
            return result;
        }

        for (int index = 0; index < chartIndexesToUse.Count; index++)
        {
            int sourceIndex = Math.Clamp(chartIndexesToUse[index], 0, pageCharts.Count - 1);
            CalculatedChart source = pageCharts[sourceIndex];
            // The coordinates list can be shorter than the index list when the two are set
            // separately; missing entries fall back to default ChartCoords.
            ChartCoords coordinates = index < chartCoordinatesToUse.Count ? chartCoordinatesToUse[index] : default(ChartCoords);
            result.Add(ChartCalcs.forceChart(source, coordinates));
        }

        return result;
    }

    /// <summary>
    /// Shrinks the rect by border plus margin on every side; a double line of width 1 with margin 4
    /// turns a 100-wide rect into one 86 wide, starting 7 in.
    /// </summary>
    public Rect rectInsideBorder(Rect rect)
    {
        double inset = borderWidth + marginWidth;
        return Inset(rect, inset, inset);
    }

    /// <summary>
    /// Grows a content rect by the same amount, so it undoes rectInsideBorder whenever Inset did
    /// not clamp a size to zero.
    /// </summary>
    public Rect rectOutsideContent(Rect rect)
    {
        double inset = borderWidth + marginWidth;
        return Inset(rect, -inset, -inset);
    }

    /// <summary>
    /// The base only records layout and refreshes calculatedCharts and draws nothing; subclasses
    /// call it first so the charts are current before they render.
    /// </summary>
    public virtual void drawRect(Rect rect, DrawingContext context, IList<CalculatedChart> pageCharts)
    {
        frameDrawn = rect;
        contentFrameDrawn = rectInsideBorder(rect);
        calculatedCharts = calculatedChartsForObjectFromPageCharts(pageCharts);
    }

    /// <summary>
    /// MemberwiseClone copies every field shallowly, so the chart lists are copied here to keep
    /// edits on the clone away from the source. Other reference members, such as a subclass's image
    /// or aspect set, stay shared.
    /// </summary>
    public virtual AGPageObject ClonePageObject()
    {
        AGPageObject clone = (AGPageObject)MemberwiseClone();
        clone.chartIndexesToUse = chartIndexesToUse.ToList();
        clone.chartCoordinatesToUse = chartCoordinatesToUse.ToList();
        clone.calculatedCharts = calculatedCharts.ToList();
        clone.parentView = null;
        clone.parentPage = null;
        clone.isSelectedForEditing = false;
        // Clears handlers copied from the source so the clone does not raise events to the
        // source's subscribers.
        clone.popupTextRequested = null;
        clone.dynamicInterpsRequested = null;
        return clone;
    }

    protected void showPopupInterpsWithMainHeader(string mainHeader, string header, string body)
    {
        popupTextRequested?.Invoke(this, new AGPageObjectPopupTextEventArgs
        {
            mainHeader = mainHeader,
            header = header,
            body = body
        });
    }

    protected void showDynInterpsForEvent(TDynamicEvent dynEvent, DynamicRun dynamicRun, TEventListColumns eventListColumns)
    {
        dynamicInterpsRequested?.Invoke(this, new AGPageObjectDynamicInterpsEventArgs
        {
            dynEvent = dynEvent,
            dynamicRun = dynamicRun,
            eventListColumns = eventListColumns
        });
    }

    /// <summary>
    /// Recovers the full page width by dividing the drawn width by the object's page fraction, then
    /// scales against 800 with a floor of 0.05. For example, 200 drawn at ratio 0.25 gives 800 and
    /// a factor of 1.0. Returns 1.0 before the first draw or when the ratio is zero.
    /// </summary>
    protected double fontScaleFactorFromPageWidth()
    {
        if (frameDrawn.Width <= 0 || frameRatios.Width <= 0)
        {
            return 1.0;
        }

        double pageWidthMm = frameDrawn.Width / frameRatios.Width;
        return Math.Max(0.05, pageWidthMm / 800.0);
    }

    /// <summary>
    /// Draws nothing for BorderType_None. The margin inset comes first; then a half-line inset
    /// keeps the centred WPF stroke inside the rect. The fill goes only under the outer outline.
    /// </summary>
    public virtual void drawBorder(Rect rect, DrawingContext context)
    {
        if (borderType == BorderType.BorderType_None)
        {
            return;
        }

        rect = Inset(rect, marginWidth, marginWidth);
        var fill = new SolidColorBrush(EffectiveFillColor());
        var line = new SolidColorBrush(EffectiveLineColor());
        // Frozen brushes and pens cannot change after this, which lets WPF render them more
        // cheaply and share them across threads.
        fill.Freeze();
        line.Freeze();
        // The pen width has a floor of 0.5, but the insets use the raw lineWidth, so a thinner
        // line can spill slightly outside.
        var pen = new Pen(line, Math.Max(0.5, lineWidth));
        pen.Freeze();
        Rect outer = Inset(rect, lineWidth * 0.5, lineWidth * 0.5);
        context.DrawRoundedRectangle(fill, pen, outer, cornerRadius, cornerRadius);
        if (borderType == BorderType.BorderType_DoubleLine)
        {
            // Moving the inner outline 2 lineWidth in from the outer one leaves a one-line gap, so
            // the strokes cover 3 lineWidth in total, matching borderWidth.
            Rect inner = Inset(outer, lineWidth * 2, lineWidth * 2);
            if (inner.Width > 0 && inner.Height > 0)
            {
                context.DrawRoundedRectangle(null, pen, inner, cornerRadius, cornerRadius);
            }
        }
    }

    /// <summary>
    /// Outlines the rect and puts 6x6 squares at its four corners, filled with the same blue only
    /// when highlighted.
    /// </summary>
    public virtual void drawEditHandles(Rect rect, DrawingContext context, bool highlighted)
    {
        var brush = new SolidColorBrush(Colors.DodgerBlue);
        var pen = new Pen(brush, Math.Max(0.5, lineWidth));
        context.DrawRectangle(null, pen, rect);
        foreach (Rect handle in new[]
                 {
                     new Rect(rect.Left, rect.Top, 6, 6),
                     new Rect(rect.Right - 6, rect.Top, 6, 6),
                     new Rect(rect.Left, rect.Bottom - 6, 6, 6),
                     new Rect(rect.Right - 6, rect.Bottom - 6, 6, 6)
                 })
        {
            context.DrawRectangle(highlighted ? brush : null, pen, handle);
        }
    }

    /// <summary>
    /// Empty in the base; subclasses override it to react to clicks.
    /// </summary>
    public virtual void didReceiveMouseDownAtPoint(Point point, bool rightButton)
    {
    }

    /// <summary>
    /// Requires exactly the same runtime type, so a subclass is never equal to a base instance.
    /// lineWidth is compared with a 0.0001 tolerance and the chart lists element by element in
    /// order. Margin, alignment, corner radius and calculated charts are not compared.
    /// </summary>
    public virtual bool isEqualToPageObject(AGPageObject other)
    {
        return other != null
               && other.GetType() == GetType()
               && borderType == other.borderType
               && Math.Abs(lineWidth - other.lineWidth) < 0.0001
               && lineColor == other.lineColor
               && fillColor == other.fillColor
               && textColor == other.textColor
               && reverseVideo == other.reverseVideo
               && frameRatios.Equals(other.frameRatios)
               && chartIndexesToUse.SequenceEqual(other.chartIndexesToUse)
               && chartCoordinatesToUse.SequenceEqual(other.chartCoordinatesToUse);
    }

    /// <summary>
    /// The monochrome override comes before reverseVideo and applies only to line color; fill and
    /// text keep their own colors.
    /// </summary>
    protected Color EffectiveLineColor()
    {
        if (AppDefaults.shared.monochromeOverrideIsOn)
        {
            return Colors.Black;
        }

        return reverseVideo ? ReverseForeColor(lineColor) : lineColor;
    }

    protected Color EffectiveFillColor()
    {
        return reverseVideo ? ReverseBackColor(fillColor) : fillColor;
    }

    protected Color EffectiveTextColor()
    {
        return reverseVideo ? ReverseForeColor(textColor) : textColor;
    }

    /// <summary>
    /// Positive amounts shrink and negative amounts grow. Width and height have a floor of zero but
    /// the origin still moves, so an inset of 60 on a 100-wide rect gives x+60 with width 0.
    /// </summary>
    protected static Rect Inset(Rect rect, double dx, double dy)
    {
        return new Rect(rect.X + dx, rect.Y + dy, Math.Max(0, rect.Width - (dx * 2)), Math.Max(0, rect.Height - (dy * 2)));
    }

    /// <summary>
    /// Packs R into the low byte, G next and B into bits 16-23 (R=0x12, G=0x34, B=0x56 becomes
    /// 0x563412), maps the value, and unpacks it in the same order. Alpha is taken from the input
    /// and is not passed to the mapping.
    /// </summary>
    protected static Color ReverseForeColor(Color color)
    {
        int v = ColorAppearance.colorFromForeLongInt(color.B << 16 | color.G << 8 | color.R, true, false);
        return Color.FromArgb(color.A, (byte)(v & 0xFF), (byte)((v >> 8) & 0xFF), (byte)((v >> 16) & 0xFF));
    }

    /// <summary>
    /// Same packing and unpacking as ReverseForeColor, using the background mapping.
    /// </summary>
    protected static Color ReverseBackColor(Color color)
    {
        int v = ColorAppearance.colorFromBackLongInt(color.B << 16 | color.G << 8 | color.R, true, false);
        return Color.FromArgb(color.A, (byte)(v & 0xFF), (byte)((v >> 8) & 0xFF), (byte)((v >> 16) & 0xFF));
    }

    protected static Color ColorFromLongInt(int longInt)
    {
        return ColorFromArgbInt(TColorsGenericSet.LongIntToArgb(longInt));
    }

    /// <summary>
    /// Alpha comes from the top byte, then red, green and blue, so 0xFF102030 gives A255 R16 G32
    /// B48.
    /// </summary>
    protected static Color ColorFromArgbInt(int argb)
    {
        return Color.FromArgb((byte)((argb >> 24) & 0xFF), (byte)((argb >> 16) & 0xFF), (byte)((argb >> 8) & 0xFF), (byte)(argb & 0xFF));
    }

    /// <summary>
    /// Only positive ids defined in ChartPoint look up the catalog color; any other id gives black.
    /// </summary>
    protected static Color PointColorForPointId(int pointId)
    {
        return Enum.IsDefined(typeof(ChartPoint), pointId) && pointId > 0
            ? ColorFromLongInt(ColorCatalog.shared.currentPointColors.colorForPoint((ChartPoint)pointId))
            : Colors.Black;
    }

    /// <summary>
    /// Guards the glyph table lookup; an id of 0 or one past the table's end gives an empty text
    /// item with a null color.
    /// </summary>
    protected static AGPageObjectDataItem PointGlyphDataItem(int pointId)
    {
        if (pointId > 0 && pointId < PointTables.BasicPointGlyph.Length)
        {
            return AGPageObjectDataItem.Glyph(GlyphHelper.StringFromGlyphAsChar(PointTables.BasicPointGlyph[pointId]), PointColorForPointId(pointId));
        }

        return AGPageObjectDataItem.Text("", null);
    }

    /// <summary>
    /// Prefers the point's square image with its reversed variant and falls back to a colored glyph
    /// when there is no image.
    /// </summary>
    protected static AGPageObjectDataItem PointGlyphDataItem(TChartPoint point)
    {
        ImageSource image = TChartPointDefinitionImages.imageSquare(point);
        if (image != null)
        {
            return AGPageObjectDataItem.Image(image, TChartPointDefinitionImages.imageSquareReversed(point), point.abbrFull, 1.4);
        }

        return AGPageObjectDataItem.Glyph(point.getGlyphFull(), TChartPointDefinitionImages.getColorFull(point));
    }

    /// <summary>
    /// Takes a 0-based sign, turns it 1-based and clamps it to 1..12 for the 1-based glyph and
    /// color tables, so -5 gives 1 and 15 gives 12.
    /// </summary>
    protected static AGPageObjectDataItem SignGlyphDataItem(int sign0Based)
    {
        int sign1Based = Math.Clamp(sign0Based + 1, 1, 12);
        return AGPageObjectDataItem.Glyph(GlyphHelper.StringFromGlyphAsChar(PointTables.SignGlyph[sign1Based]), ColorFromLongInt(ColorCatalog.shared.currentSignColors.colorForSign(sign1Based)));
    }

    protected static AGPageObjectDataItem AspectGlyphDataItem(TAspectDefn aspectDefn)
    {
        return AGPageObjectDataItem.Glyph(GlyphHelper.StringFromGlyphAsChar((int)aspectDefn.Glyph), ColorFromArgbInt(Aspects.colorForAspectDefn(aspectDefn)));
    }

    /// <summary>
    /// Month, day, hour, minute and second always fit in a byte, so the casts lose nothing.
    /// </summary>
    protected static string DateText(DateTime date)
    {
        return new ETDateTime(date.Year, (byte)date.Month, (byte)date.Day, (byte)date.Hour, (byte)date.Minute, (byte)date.Second).dateAsString();
    }

    /// <summary>
    /// Shifts the Julian day by the time zone in days before formatting; a zone of 6 subtracts
    /// 0.25. A null eventDetails means zone 0 and no shift.
    /// </summary>
    protected static string DateTextFromJdUt(double jdUt, ETEventDetails eventDetails)
    {
        double tzHours = eventDetails?.TimeZone.Zone ?? 0;
        ETDateTime et = new ETDateTime();
        et.setFromJD(jdUt - (tzHours / 24.0));
        return et.dateAsString();
    }

    protected static string TimeText(DateTime date, bool allowSeconds = false, bool forceSeconds = false)
    {
        return new ETDateTime(date.Year, (byte)date.Month, (byte)date.Day, (byte)date.Hour, (byte)date.Minute, (byte)date.Second).timeAsString(allowSeconds, forceSeconds);
    }

    /// <summary>
    /// Sizes the element to rect and forces measure, arrange and layout at once so it can be
    /// painted without being shown. It then moves the origin to the rect and paints it through a
    /// VisualBrush whose absolute viewbox and viewport match at 1:1. Empty rects are skipped, and
    /// Pop matches the PushTransform. Width and Height stay set on the element afterwards.
    /// </summary>
    protected static void DrawFrameworkElement(DrawingContext dc, FrameworkElement element, Rect rect)
    {
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            return;
        }

        element.Width = rect.Width;
        element.Height = rect.Height;
        element.Measure(new Size(rect.Width, rect.Height));
        element.Arrange(new Rect(0, 0, rect.Width, rect.Height));
        element.UpdateLayout();
        dc.PushTransform(new TranslateTransform(rect.X, rect.Y));
        var brush = new VisualBrush(element)
        {
            Stretch = Stretch.None,
            AlignmentX = AlignmentX.Left,
            AlignmentY = AlignmentY.Top,
            Viewbox = new Rect(0, 0, rect.Width, rect.Height),
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewport = new Rect(0, 0, rect.Width, rect.Height),
            ViewportUnits = BrushMappingMode.Absolute
        };
        dc.DrawRectangle(brush, null, new Rect(0, 0, rect.Width, rect.Height));
        dc.Pop();
    }

    /// <summary>
    /// Default look is a double black border, line width 1, on white; the wheel constructor
    /// switches the border off.
    /// </summary>
    public BorderType borderType { get; set; } = BorderType.BorderType_DoubleLine;
    public double lineWidth { get; set; } = 1;
    public virtual double cornerRadius { get; set; } = 6;
    public Color lineColor { get; set; } = Colors.Black;
    public Color fillColor { get; set; } = Colors.White;
    public Color textColor { get; set; } = Colors.Black;
    public double aspectRatioXOverY { get; set; } = 1;
    /// <summary>
    /// Indexes into the page's chart list; it starts empty, so a base object shows no charts until
    /// chartCount or this list is set.
    /// </summary>
    public List<int> chartIndexesToUse { get; set; } = new();
    public List<ChartCoords> chartCoordinatesToUse { get; set; } = new();
    public PageObjectCategory pageObjectCategory { get; set; } = PageObjectCategory.PageObject_Wheel;
    /// <summary>
    /// Position and size as fractions of the page, with the whole page as the default;
    /// fontScaleFactorFromPageWidth divides by its width.
    /// </summary>
    public Rect frameRatios { get; set; } = new Rect(0, 0, 1, 1);
    public IList<CalculatedChart> calculatedCharts { get; set; } = new List<CalculatedChart>();
}

/// <summary>
/// Draws the border, then stretches the image into the area inside it; with no image only the
/// border is drawn.
/// </summary>
public class AGPageObjectImage : AGPageObject
{
    public ImageSource image { get; set; }

    public AGPageObjectImage()
    {
        pageObjectCategory = PageObjectCategory.PageObject_Image;
    }

    public override void drawRect(Rect rect, DrawingContext context, IList<CalculatedChart> pageCharts)
    {
        base.drawRect(rect, context, pageCharts);
        drawBorder(rect, context);
        if (image != null)
        {
            context.DrawImage(image, rectInsideBorder(rect));
        }
    }
}

public class AGPageObjectWheel : AGPageObject
{
    /// <summary>
    /// One view is reused for every draw, and drawRect assigns all its settings again each time.
    /// </summary>
    public ChartWheelView cwv { get; } = new();
    public bool showChartCaptions { get; set; }
    public int chartCaptionPos { get; set; }
    /// <summary>
    /// A negative value, the default, turns off the equal-house recalculation in
    /// calculatedChartsForObjectFromPageCharts.
    /// </summary>
    public int sunSignCuspOffsetIndex { get; set; } = -1;
    public WheelDialType wheelDialType { get; set; }
    public double pointerPos360 { get; set; }
    public double radiusRatio { get; set; } = 1;
    public RulershipType rulershipType { get; set; } = RulershipType.RulershipType_Modern;
    public string wheelDefinitionFilename { get; set; } = "";
    public WheelCoordinateType wheelCoordinate { get; set; }
    public TAspectSet customAspectSet { get; set; }

    /// <summary>
    /// A wheel starts with one chart and no border.
    /// </summary>
    public AGPageObjectWheel()
    {
        pageObjectCategory = PageObjectCategory.PageObject_Wheel;
        showChartCaptions = false;
        chartCount = 1;
        borderType = BorderType.BorderType_None;
    }

    /// <summary>
    /// Runs two optional recalculations on the base result. With customAspectSet set, each chart
    /// that has chart data and points is recalculated with that set; charts lacking them are
    /// dropped. A non-negative sunSignCuspOffsetIndex then recalculates with equal houses at that
    /// offset, using each chart's aspectSet after the first pass.
    /// </summary>
    public override IList<CalculatedChart> calculatedChartsForObjectFromPageCharts(IList<CalculatedChart> pageCharts)
    {
        var result = base.calculatedChartsForObjectFromPageCharts(pageCharts).ToList();
        if (customAspectSet != null)
        {
            var recalculated = new List<CalculatedChart>();
            foreach (CalculatedChart chart in result)
            {
                if (chart.chart != null && chart.chartPoints != null)
                {
                    var calc = new CalculatedChart();
                    calc.calculateChart(chart.chart, chart.options, chart.chartPoints, customAspectSet);
                    recalculated.Add(calc);
                }
            }

            // If no chart could be recalculated, the unmodified charts are kept, so the wheel
            // still draws.
            if (recalculated.Count > 0)
            {
                result = recalculated;
            }
        }

        if (sunSignCuspOffsetIndex >= 0)
        {
            var adjusted = new List<CalculatedChart>();
            foreach (CalculatedChart chart in result)
            {
                if (chart.chart != null && chart.chartPoints != null && chart.aspectSet != null)
                {
                    TPlanetOptions options = chart.options;
                    options.HSystem = THouseSystem.EqualHouses;
                    options.HEqualCuspOffset = sunSignCuspOffsetIndex;
                    var calc = new CalculatedChart();
                    calc.calculateChart(chart.chart, options, chart.chartPoints, chart.aspectSet);
                    adjusted.Add(calc);
                }
            }

            if (adjusted.Count > 0)
            {
                result = adjusted;
            }
        }

        return result;
    }

    /// <summary>
    /// Adds only sunSignCuspOffsetIndex to the base comparison; the other wheel settings are not
    /// compared.
    /// </summary>
    public override bool isEqualToPageObject(AGPageObject other)
    {
        if (base.isEqualToPageObject(other) && other is AGPageObjectWheel wheel)
        {
            return sunSignCuspOffsetIndex == wheel.sunSignCuspOffsetIndex;
        }

        return false;
    }

    /// <summary>
    /// The border is drawn even when there are no charts; only the wheel drawing is skipped.
    /// </summary>
    public override void drawRect(Rect rect, DrawingContext context, IList<CalculatedChart> pageCharts)
    {
        base.drawRect(rect, context, pageCharts);
        drawBorder(rect, context);
        Rect innerRect = rectInsideBorder(rect);
        contentFrameDrawn = innerRect;
        if (calculatedCharts.Count == 0)
        {
            return;
        }

        bool wantDial = wheelDialType == WheelDialType.WheelDial_Dial;
        WheelDefinition wheelDef;
        // A named definition is used only when it loads and has circles. An empty name, zero
        // circles or any exception falls back to the standard definition for the chart count.
        if (!string.IsNullOrWhiteSpace(wheelDefinitionFilename))
        {
            try
            {
                wheelDef = ChartWheels.shared.wheelDefinitionFromFilename(wheelDefinitionFilename);
                if (wheelDef.wheel.NumCircles == 0)
                {
                    wheelDef = WheelDefinition.PickForChartCount(calculatedCharts.Count, wantDial);
                }

                wheelDef.isDial = wantDial;
            }
            catch
            {
                wheelDef = WheelDefinition.PickForChartCount(calculatedCharts.Count, wantDial);
            }
        }
        else
        {
            wheelDef = WheelDefinition.PickForChartCount(calculatedCharts.Count, wantDial);
        }

        cwv.CalculatedCharts = calculatedCharts;
        cwv.Wheel = wheelDef;
        cwv.ShowChartCaptions = showChartCaptions;
        cwv.RadiusRatio = radiusRatio;
        cwv.ChartCaptionPos = chartCaptionPos;
        cwv.WheelHorizontalAlignment = alignmentPositionHorizontal switch
        {
            AlignmentPosition.AlignmentPositionRightOrBottom => HorizontalAlignment.Right,
            AlignmentPosition.AlignmentPositionCentre => HorizontalAlignment.Center,
            _ => HorizontalAlignment.Left
        };
        cwv.WheelVerticalAlignment = alignmentPositionVertical switch
        {
            AlignmentPosition.AlignmentPositionRightOrBottom => VerticalAlignment.Bottom,
            AlignmentPosition.AlignmentPositionCentre => VerticalAlignment.Center,
            _ => VerticalAlignment.Top
        };
        // A transparent background lets the border fill under the wheel show through.
        cwv.FillBackground = false;
        cwv.Background = Brushes.Transparent;
        cwv.CustomAspectSet = customAspectSet;
        cwv.PositionCoordinate = wheelCoordinate switch
        {
            WheelCoordinateType.WheelCoordinate_RA => TPositionCoordinate.PC_RA,
            WheelCoordinateType.WheelCoordinate_Azimuth => TPositionCoordinate.PC_Azi,
            _ => TPositionCoordinate.PC_Long
        };

        DrawFrameworkElement(context, cwv, innerRect);
        // The dial pointer is a second, newly created view painted over the wheel in the same
        // rect.
        if (wantDial)
        {
            var pointerView = new DialPointerView
            {
                CalculatedCharts = calculatedCharts,
                Wheel = wheelDef,
                CustomAspectSet = customAspectSet,
                PointerPos360 = pointerPos360,
                RadiusRatio = radiusRatio
            };
            DrawFrameworkElement(context, pointerView, innerRect);
        }
    }
}

/// <summary>
/// Draws the aspect grid with the same border and alignment handling as the wheel.
/// </summary>
public class AGPageObjectGrid : AGPageObject
{
    /// <summary>
    /// One view is reused across draws and set up again in each drawRect.
    /// </summary>
    public ChartGridView cgv { get; } = new();
    public bool showChartCaptions { get; set; }
    /// <summary>
    /// Only matters with a single chart: true chooses the half grid, false the full one.
    /// </summary>
    public bool uniGridHalfOnly { get; set; } = true;
    public TAspectSet customAspectSet { get; set; }

    /// <summary>
    /// A grid starts with one chart and keeps the base double border.
    /// </summary>
    public AGPageObjectGrid()
    {
        pageObjectCategory = PageObjectCategory.PageObject_Grid;
        chartCount = 1;
    }

    public override void drawRect(Rect rect, DrawingContext context, IList<CalculatedChart> pageCharts)
    {
        base.drawRect(rect, context, pageCharts);
        drawBorder(rect, context);
        Rect innerRect = rectInsideBorder(rect);
        contentFrameDrawn = innerRect;
        if (calculatedCharts.Count == 0)
        {
            return;
        }

        cgv.CalculatedCharts = calculatedCharts;
        cgv.ShowChartCaptions = showChartCaptions;
        cgv.FillBackground = false;
        cgv.Background = Brushes.Transparent;
        cgv.CustomAspectSet = customAspectSet;
        // Two or more charts always give the full two-chart grid, whatever uniGridHalfOnly says;
        // one chart gives the half or full single grid according to the flag.
        cgv.GridType = calculatedCharts.Count >= 2 ? TGridType.GridType_FullTwoCharts : (uniGridHalfOnly ? TGridType.GridType_HalfSingleChart : TGridType.GridType_FullSingleChart);
        cgv.AlignmentHorizontal = alignmentPositionHorizontal switch
        {
            AlignmentPosition.AlignmentPositionRightOrBottom => TGridAlignmentHorizontal.gaRight,
            AlignmentPosition.AlignmentPositionCentre => TGridAlignmentHorizontal.gaCentreHorizontal,
            _ => TGridAlignmentHorizontal.gaLeft
        };
        cgv.AlignmentVertical = alignmentPositionVertical switch
        {
            AlignmentPosition.AlignmentPositionRightOrBottom => TGridAlignmentVertical.gaBottom,
            AlignmentPosition.AlignmentPositionCentre => TGridAlignmentVertical.gaCentreVertical,
            _ => TGridAlignmentVertical.gaTop
        };
        DrawFrameworkElement(context, cgv, innerRect);
    }
}
