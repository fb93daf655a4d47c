/*
 * Declares the enums that select report kinds, report row kinds and the sort orders for the basic,
 * aspect and essential-dignity reports.
 */
namespace RalreVia.Common.Reports
{
  public enum ReportRowType
  {
    RR_Spacer = 0,

    RR_ReportTitle,
    RR_ChartHeader,
    RR_PlanetDetailsHeader,
    RR_PlanetDetails,
    RR_AspectDetailsHeader,
    RR_AspectChartsHeader,
    RR_AspectDetails,
    RR_EssDigHeader,
    RR_EssDigPlanetaryHour,
    RR_EssDigPointDetails,

    RR_InterpIntro,
    RR_InterpPlanet,
    RR_InterpAspect,

    RR_DynamicJobName,
    RR_DynamicStartDate,
    RR_DynamicDuration,
    RR_DynamicRunButton,
    RR_DynamicEvent
  };

  public enum ReportSortOrderAspects
  {
    RSOA_ByPoint1 = 0,
    RSOA_ByPoint2,
    RSOA_ByOrb
  };

  public enum ReportSortOrderBasic
  {
    RSOB_ByPoint = 0,
    RSOB_ByLongitude,
    RSOB_ByDeclination,
    RSOB_ByHouse
  };

  public enum ReportSortOrderEssDig
  {
    RSOE_ByPoint = 0,
    RSOE_ByScore
  };

  /// <summary>
  /// Numbering starts at 1, as the trailing comments show, so default(ReportType), which is 0,
  /// names no member, and a zero-initialised field holds no valid report type until it is set.
  /// </summary>
  public enum ReportType
  {
    RT_BasicDetails = 1,    // 1 planet
    RT_AspectsList,         // 2 aspects
    RT_EssDigList          // 3 essdig
  };
}
