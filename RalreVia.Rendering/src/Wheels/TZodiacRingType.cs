/*
 * Ring types are numbered 0 to 4. zrHermetic's explicit 4 equals its position, so the values stay
 * contiguous.
 */
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;
using RalreVia.Rendering.Wheels.Editing;

namespace RalreVia.Rendering.Wheels
{
    public enum TZodiacRingType
    {
        zrChart = 0,
        zrTropical,
        zrSidereal,
        zrTropicalAndSidereal,
        zrHermetic = 4
    }
}
