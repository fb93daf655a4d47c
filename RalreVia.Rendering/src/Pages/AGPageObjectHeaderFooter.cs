/*
 * Holds a page header's or footer's text, style, text scale and configuration-icon flag; Clone
 * copies all four into a new instance.
 */
namespace RalreVia.Rendering.Pages;

public class AGPageObjectHeaderFooter
{
    public string text { get; set; } = "";
    public FontStyle fontStyle { get; set; }
    public double textScaleFactor { get; set; } = 1.0;
    public bool showConfigurationIcon { get; set; }

    public AGPageObjectHeaderFooter Clone() =>
        new()
        {
            text = text,
            fontStyle = fontStyle,
            textScaleFactor = textScaleFactor,
            showConfigurationIcon = showConfigurationIcon,
        };
}
