/*
 * Shared wheel limits and fixed record sizes in bytes. As constants, their values are compiled
 * into each caller.
 */
namespace RalreVia.Rendering.Wheels
{
    public static class WheelConstants
    {
        public const int MaxCircles = 10;
        public const int MaxCircles2 = 20;
        public const int MaxCharts = 5;
        public const int WheelRecord2SizeBytes = 2964;
        public const int WheelRecord1SizeBytes = 962;
    }
}
