/*
 * Defines the rendering enums for vertical text alignment, font style and kind, hot spots, grid
 * alignment and grid layout. Each enum starts at 0 and counts up in declaration order, so
 * reordering members changes their numeric values.
 */
namespace RalreVia.Rendering
{
    public enum FVTextAlignmentVertical
    {
        Top = 0,
        Centre,
        Bottom
    }

    public enum FontStyle
    {
        FontStyle_Normal = 0,
        FontStyle_Italic,
        FontStyle_Bold,
        FontStyle_BoldItalic
    }

    public enum FontType
    {
        FontType_Normal = 0,
        FontType_Glyphs
    }

    public enum HotSpotType
    {
        None = 0,
        Point,
        AspectLine,
        AspectGrid,
        ChartCaption,
        ChartRing
    }

    public enum TGridAlignmentHorizontal
    {
        gaCentreHorizontal = 0,
        gaLeft,
        gaRight
    }

    public enum TGridAlignmentVertical
    {
        gaCentreVertical = 0,
        gaTop,
        gaBottom
    }

    public enum TGridType
    {
        GridType_HalfSingleChart = 0,
        GridType_FullSingleChart,
        GridType_FullTwoCharts
    }
}
