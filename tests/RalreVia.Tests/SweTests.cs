/*
 * Calls Swiss Ephemeris directly in two ways. The first computes the Julian day of noon on 1
 * January 2000 (2451545.0) and checks the Sun's longitude then, near 280.37°. The second passes an
 * unknown body number, which must return ERR with a message in serr.
 */
using System.Text;
using RalreVia.SwissEph;

namespace RalreVia.Tests;

public class SweTests
{
    [Fact]
    public void JulianDayAndSunLongitudeAtJ2000()
    {
        double jd = Swe.swe_julday(2000, 1, 1, 12.0, Swe.SE_GREG_CAL);
        Assert.Equal(2451545.0, jd);
        var xx = new double[6];
        var serr = new StringBuilder(256);
        Assert.True(Swe.swe_calc_ut(jd, Swe.SE_SUN, Swe.SEFLG_SPEED, xx, serr) >= 0, serr.ToString());
        Assert.InRange(xx[0], 280.36, 280.38);
    }

    [Fact]
    public void UnknownBodyReturnsErrWithMessage()
    {
        var xx = new double[6];
        var serr = new StringBuilder(256);
        Assert.Equal(Swe.ERR, Swe.swe_calc_ut(2451545.0, 9999, Swe.SEFLG_SPEED, xx, serr));
        Assert.NotEqual("", serr.ToString());
    }
}
