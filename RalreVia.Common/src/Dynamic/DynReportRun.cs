/*
 * Bundles the two charts, the house setting and the job for one dynamic report run, and compares
 * two planet option sets field by field.
 */
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Planets;

namespace RalreVia.Common.Dynamic;

public class DynReportRun {
    public CalculatedChart baseDynChart { get; set; }
    public CalculatedChart radixPosChart { get; set; }
    public bool useRadixChartForHouses { get; set; }
    public DynReportJob dynReportJob { get; set; }

    public DynReportRun() {
    }

    /// <summary>
    /// Copies the four arguments into the matching properties; flag becomes useRadixChartForHouses.
    /// </summary>
    public DynReportRun(CalculatedChart aBaseDynChart, CalculatedChart aRadixPosChart, bool flag, DynReportJob aDynReportJob) {
        baseDynChart = aBaseDynChart;
        radixPosChart = aRadixPosChart;
        useRadixChartForHouses = flag;
        dynReportJob = aDynReportJob;
    }

    /// <summary>
    /// Returns true only when all eleven compared fields are equal, stopping at the first
    /// difference; other TPlanetOptions members are ignored, so options differing only in those
    /// members compare equal.
    /// </summary>
    public static bool options(TPlanetOptions options1, TPlanetOptions isEqualTo) {
        // The order of the checks affects only how early a mismatch returns, not the result.
        if (options1.Coords != isEqualTo.Coords) {
            return false;
        }
        else if (options1.Zodiac != isEqualTo.Zodiac) {
            return false;
        }
        else if (options1.UserSVP1900 != isEqualTo.UserSVP1900) {
            return false;
        }
        else if (options1.UseTrueNode != isEqualTo.UseTrueNode) {
            return false;
        }
        else if (options1.UseVulcWeston != isEqualTo.UseVulcWeston) {
            return false;
        }
        else if (options1.OldPartFortune != isEqualTo.OldPartFortune) {
            return false;
        }
        else if (options1.parallaxMoon != isEqualTo.parallaxMoon) {
            return false;
        }
        else if (options1.UseTrueBlackMoon != isEqualTo.UseTrueBlackMoon) {
            return false;
        }
        else if (options1.MCAlwaysAbove != isEqualTo.MCAlwaysAbove) {
            return false;
        }
        else if (options1.progAnglesType != isEqualTo.progAnglesType) {
            return false;
        }
        else if (options1.progDayType != isEqualTo.progDayType) {
            return false;
        }
        else {
            return true;
        }
    }
}
