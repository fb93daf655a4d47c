using RalreVia.Common.Planets;

namespace RalreVia.Common.ChartInterps;

/// <summary>
/// One entry in an SDR report: a Title / Text pair with optional nested
/// sub-entries.
/// </summary>
public class ReportEntry
{
    /// <summary>
    /// title, titleBrief and text start as empty strings, not null, so a new entry reads as blank
    /// with no sections and no adjunct points.
    /// </summary>
    public string title { get; set; } = "";

    /// <summary>An abbreviated Title to be used when space is a consideration.
    /// Blank if the abbreviated Title is same as the Title for any item.</summary>
    public string titleBrief { get; set; } = "";
    public string text { get; set; } = "";

    /// <summary>Sub-reports (Titles and Texts) within the main Topic Title.</summary>
    public List<ReportEntry> sections { get; set; } = new();

    /// <summary>Adjunct chart point 1.</summary>
    public TChartPointDefinition? point1Definition { get; set; }

    /// <summary>Adjunct chart point 2.</summary>
    public TChartPointDefinition? point2Definition { get; set; }
}
