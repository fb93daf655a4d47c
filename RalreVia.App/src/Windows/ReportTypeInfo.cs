/*
 * Gives display names for report types and for the sort orders of their listings.
 */
using RalreVia.Common.Reports;

namespace RalreVia.App.Windows;

public static class ReportTypeInfo
{
    /// <summary>
    /// Every value of ReportType, in the order Enum.GetValues returns them.
    /// </summary>
    public static IReadOnlyList<ReportType> CurrentReportTypes { get; } = Enum.GetValues<ReportType>();

    /// <summary>
    /// Three types have set names; any other falls back to its enum member name.
    /// </summary>
    public static string NameForReportType(ReportType type) => type switch
    {
        ReportType.RT_BasicDetails => "Planets",
        ReportType.RT_AspectsList => "Aspects",
        ReportType.RT_EssDigList => "Essential Dignities",
        _ => type.ToString()
    };
}

/// <summary>Names of the listings' sort orders, indexed by the value of their enum.</summary>
public static class ReportSortOrderInfo
{
    public static IReadOnlyList<string> BasicNames { get; } = ["By Point", "By Longitude", "By Declination", "By House"];
    public static IReadOnlyList<string> AspectNames { get; } = ["By Point 1", "By Point 2", "By Orb"];
    public static IReadOnlyList<string> EssDigNames { get; } = ["By Point", "By Score"];
}
