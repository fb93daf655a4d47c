namespace RalreVia.Common.Dignities;

/// <summary>
/// Plain data: a span from startDegree, spanDegs wide, with a ruler number.
/// </summary>
public class DignitySpan
{
    public float startDegree { get; set; }
    public float spanDegs { get; set; }
    public int ruler { get; set; }
}
