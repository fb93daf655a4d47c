/*
 * Finds the first solar and lunar eclipses after 0h UT on 1 January 2000 through the shared
 * eclipse finder, and checks each one's date and type. It then checks that the finder without a
 * type filter and the direct lunar calculation both land on the same lunar eclipse, which comes
 * before the solar one.
 */
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Planets;

namespace RalreVia.Tests;

public class EclipseTests
{
    [Fact]
    public void NextSolarAndLunarEclipsesAfterNewYear2000()
    {
        double jd = ETEventDetails.jdFromDateTimeUtc(new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        EclipseType[] solar = [EclipseType.EclipseSolar_Total, EclipseType.EclipseSolar_Annular, EclipseType.EclipseSolar_Hybrid, EclipseType.EclipseSolar_Partial];
        EclipseType[] lunar = [EclipseType.EclipseLunar_Total, EclipseType.EclipseLunar_Partial, EclipseType.EclipseLunar_Penumbral];

        var nextSolar = TEclipses.sharedInstance.getNextEclipseFromJD(jd, solar, false)!;
        Assert.Equal(new DateTime(2000, 2, 5), ETEventDetails.dateFromJDUT(nextSolar.jdUT_exactPhase).Date);
        Assert.Equal(EclipseType.EclipseSolar_Partial, nextSolar.type);

        var nextLunar = TEclipses.sharedInstance.getNextEclipseFromJD(jd, lunar, false)!;
        Assert.Equal(new DateTime(2000, 1, 21), ETEventDetails.dateFromJDUT(nextLunar.jdUT_exactPhase).Date);
        Assert.Equal(EclipseType.EclipseLunar_Total, nextLunar.type);

        // With no type list, the next eclipse of any kind is returned, which here is the lunar
        // eclipse of 21 January.
        Assert.Equal(nextLunar.jdUT_exactPhase, TEclipses.sharedInstance.getNextEclipseFromJD(jd, false)!.jdUT_exactPhase);
        // Agreement to three decimal places of a day means the two times are within about a
        // minute.
        Assert.Equal(nextLunar.jdUT_exactPhase, TEclipse.calcNextEclipseLunarFromStartJD(jd, false).jdUT_exactPhase, 3);
    }
}
