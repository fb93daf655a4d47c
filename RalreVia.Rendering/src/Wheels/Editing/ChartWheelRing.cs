namespace RalreVia.Rendering.Wheels.Editing
{
    /// One ring of a wheel design as the wheel editor shows it: a band between two circles
    /// (radii in thousandths of the wheel radius), or the house cusp lines and aspect lines
    /// that a design draws across or inside its bands.
    public class ChartWheelRing
    {
        // Indexed by RingType.
        public static readonly string[] ringTypeNames =
        {
            "Points", "Zodiac", "House Cusp Lines", "Cusp Annotation", "House Numbers", "Aspect Lines",
            "Sign Rulers", "Decanate Rulers", "Ptolemaic Terms", "Egyptian Terms", "Triplicity Rulers",
            "Lunar Mansions", "Empty",
        };

        /// <summary>
        /// Set by each subclass constructor and used as an index into ringTypeNames, which names
        /// every value up to RingType_Uncreated but has no entry for RingType_Count.
        /// </summary>
        public RingType ringType;
        public int chartIndex;
        public int circleRadiusInner, circleRadiusOuter;

        // Where the ring's structure lies in the wheel record: the index into PlanetsRing,
        // k * 5 + chart into the [2, 5] arrays, 0 for the aspectarian; -1 until placed.
        internal int slot = -1;
    }

    /// <summary>
    /// pointsRingType starts as PointsRingType_PointsOnly, its zero value, until set.
    /// </summary>
    public class ChartWheelRingPoints : ChartWheelRing
    {
        public PointsRingType pointsRingType;

        // The tick ratios the ring's items were last laid out between.
        internal float[] laidOutTickRatio = new float[2];

        public ChartWheelRingPoints()
        {
            ringType = RingType.RingType_Points;
        }
    }

    public class ChartWheelRingZodiac : ChartWheelRing
    {
        /// <summary>
        /// A default struct leaves DefaultTropicalSidereal at zrChart, its zero value.
        /// </summary>
        public ZodiacRingOptions zodiacRingOptions;

        public ChartWheelRingZodiac()
        {
            ringType = RingType.RingType_ZodiacDial;
        }
    }

    public class ChartWheelRingHouseNums : ChartWheelRing
    {
        public ChartWheelRingHouseNums()
        {
            ringType = RingType.RingType_HouseNumbers;
        }
    }
}
