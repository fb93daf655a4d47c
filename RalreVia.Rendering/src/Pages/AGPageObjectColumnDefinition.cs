/*
 * Holds a column's description, header text, relative width, alignment and optional sort settings.
 * The first factory leaves sortOrder and sortCoordinate null, meaning the column has no sort
 * attached; the second sets both together, with alignment defaulting to centre.
 */
using RalreVia.Common.Planets;
using System.Windows;

namespace RalreVia.Rendering.Pages;

public class AGPageObjectColumnDefinition
{
    public string desc { get; set; } = "";
    public string headerText { get; set; } = "";
    public double relativeWidth { get; set; }
    public TextAlignment alignment { get; set; } = TextAlignment.Center;
    public PointSortOrder? sortOrder { get; set; }
    public TPositionCoordinate? sortCoordinate { get; set; }

    public static AGPageObjectColumnDefinition columnDefinitionWith(string description, string header, double width) =>
        new()
        {
            desc = description,
            headerText = header,
            relativeWidth = width,
        };

    public static AGPageObjectColumnDefinition columnDefinitionWith(
        string description,
        string header,
        double width,
        PointSortOrder sortOrder,
        TPositionCoordinate sortCoordinate,
        TextAlignment alignment = TextAlignment.Center) =>
        new()
        {
            desc = description,
            headerText = header,
            relativeWidth = width,
            sortOrder = sortOrder,
            sortCoordinate = sortCoordinate,
            alignment = alignment,
        };

    /// <summary>
    /// Copies each property by hand, so any new property must also be added here or clones will
    /// drop it.
    /// </summary>
    public AGPageObjectColumnDefinition Clone() =>
        new()
        {
            desc = desc,
            headerText = headerText,
            relativeWidth = relativeWidth,
            alignment = alignment,
            sortOrder = sortOrder,
            sortCoordinate = sortCoordinate,
        };
}
