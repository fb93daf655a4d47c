/*
 * Three parallel lookup tables give each aspect number a glyph code, a weight and a display name,
 * with slot 0 for no aspect; TAspectDefn indexes AspectGlyph directly with its aspect ID.
 */
namespace RalreVia.Common.Aspects
{
    public static class AspectTables
    {
        /// <summary>
        /// Only built-in aspects are looked up here by ID; user aspects take their glyph from their
        /// own record.
        /// </summary>
        public static readonly int[] AspectGlyph = new int[]
        {
            0, 210, 211, 212, 138, 139, 140, 141, 142, 143, 144, 145, 146, 147, 148, 149,
            213, 214, 150, 215, 151, 152, 153, 154, 155, 156, 157
        };

        public static readonly float[] AspectWeight = new float[]
        {
            0, 100f, 95f, 90f, 45f, 41f, 70f, 30f, 15f, 60f, 50f, 49f, 25f, 24f, 40f, 39f, 38f,
            20f, 19f, 18f, 10f, 9f, 8f, 7f, 6f, 99f, 89f
        };

        public static readonly string[] AspectName = new string[]
        {
            "No Aspect", "Conjunction", "Opposition", "Trine", "Square", "Sextile", "Semisquare",
            "Sesquisquare", "Semisextile", "Quincunx", "Quintile", "BiQuintile", "SemiQuintile",
            "SesquiQuintile", "Septile", "BiSeptile", "TriSeptile", "Novile", "BiNovile", "QuadriNovile",
            "Undecagon", "BiUndecagon", "TriUndecagon", "QuadriUndecagon", "QuinqueUndecagon",
            "Parallel", "CParallel"
        };

        /// <summary>
        /// Equals the number of entries in each table above, 27.
        /// </summary>
        public const int MaxSFAspects2Plus1 = 27;
    }
}
