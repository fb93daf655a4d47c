/*
 * Holds one cell's content, which may be text, a glyph, an image with an optional reversed
 * variant, or coloured text parts, together with a colour, a raw value and a highlight flag. The
 * Glyph and Image factories set the matching dataType, while Text leaves it at the enum default.
 */
using System.Windows;
using System.Windows.Media;

namespace RalreVia.Rendering.Pages;

public class AGPageObjectDataItem : System.ICloneable
{
    public PageObjectDataType dataType { get; set; }
    public string text { get; set; } = "";
    public string glyph { get; set; } = "";
    public ImageSource? image { get; set; }
    public ImageSource? imageReversed { get; set; }
    public double imageScaleFactor { get; set; } = 1.0;
    public object? rawValue { get; set; }
    public Color? color { get; set; }
    public string[]? textParts { get; set; }
    public Color[]? textColors { get; set; }
    public bool highlight { get; set; }

    /// <summary>
    /// Colour, raw value, reversed image and highlight are not considered; an empty textParts array
    /// counts as blank, the same as null.
    /// </summary>
    public bool isBlank =>
        string.IsNullOrEmpty(text) &&
        string.IsNullOrEmpty(glyph) &&
        image == null &&
        (textParts == null || textParts.Length == 0);

    /// <summary>
    /// Shallow copy: the images and the textParts and textColors arrays are shared with the
    /// original, so changing an array's contents affects both.
    /// </summary>
    public object Clone() => MemberwiseClone();

    public static AGPageObjectDataItem Text(string value, Color? color = null) =>
        new() { text = value, color = color };

    /// <summary>
    /// Text is set to the glyph too, so code that reads only text still sees it.
    /// </summary>
    public static AGPageObjectDataItem Glyph(string value, Color? color = null) =>
        new()
        {
            glyph = value,
            text = value,
            dataType = PageObjectDataType.PageObjectDataType_TextGlyph,
            color = color,
        };

    public static AGPageObjectDataItem Image(
        ImageSource image,
        ImageSource? imageReversed = null,
        object? rawValue = null,
        double imageScaleFactor = 1.0) =>
        new()
        {
            image = image,
            imageReversed = imageReversed,
            imageScaleFactor = imageScaleFactor,
            rawValue = rawValue,
            dataType = PageObjectDataType.PageObjectDataType_Image,
        };
}
