namespace RalreVia.Common.Aspects
{
    /// <summary>The result of testing two positions against an aspect set.</summary>
    public class TFoundAspect
    {
        public bool anAspectWasFound;
        public bool isDexter;
        public bool isApplying;
        /// <summary>Longitude of the second point less that of the first (0..360).</summary>
        public float angle;
        /// <summary>Relative speed of the two points, degrees per day.</summary>
        public float speed;
        /// <summary>Distance from exact, degrees (signed).</summary>
        public float orbDegs;
        /// <summary>|orb| as a share of the allowed orb (0..1).</summary>
        public float orbProportionOfMax;
        public TAspectID aspectID;
        public TAspectDefn aspectDefn = null!;

        /// <summary>
        /// Copies every TFoundAspect field, aspectDefn included by assignment. The pointIndex1 and
        /// pointIndex2 of a TFoundAspectWithPoints are left as they were.
        /// </summary>
        public void setFromFoundAspect(TFoundAspect other)
        {
            anAspectWasFound = other.anAspectWasFound;
            isDexter = other.isDexter;
            isApplying = other.isApplying;
            angle = other.angle;
            speed = other.speed;
            orbDegs = other.orbDegs;
            orbProportionOfMax = other.orbProportionOfMax;
            aspectID = other.aspectID;
            aspectDefn = other.aspectDefn;
        }
    }

    /// <summary>A found aspect together with the indexes of the two points in their lists.</summary>
    public class TFoundAspectWithPoints : TFoundAspect
    {
        public int pointIndex1;
        public int pointIndex2;
    }

    /// <summary>
    /// Aspects among the points of one chart: longitude aspects above the diagonal (i &lt; j), parallels below it.
    /// </summary>
    public class TAspectInfoGridSingleChart : TAspectInfoGrid
    {
        public TAspectInfoGridSingleChart(int numPointsX, int numPointsY) : base(numPointsX, numPointsY)
        {
        }

        /// <summary>
        /// The aspect between two points in either order, of longitude or of declination, seen from the first point:
        /// asked in reverse order, a longitude aspect's angle and dexter side turn round.
        /// </summary>
        public TFoundAspectWithPoints foundAspectExForPointIndex1(int pointIndex1, int pointIndex2,
            AspectCoordType coordType = AspectCoordType.AspectCoord_LongitudeOnly)
        {
            // Longitude aspects are read from the cell above the diagonal (low, high) and
            // parallels from the cell below it (high, low), so either argument order reaches the
            // same cell.
            int low = System.Math.Min(pointIndex1, pointIndex2), high = System.Math.Max(pointIndex1, pointIndex2);
            TFoundAspectWithPoints result = coordType == AspectCoordType.AspectCoord_LongitudeOnly
                ? foundAspectForPointIndex1(low, high)
                : foundAspectForPointIndex1(high, low);
            // Only a found longitude aspect asked in reverse order is turned round. Parallels and
            // empty results come back as stored.
            if (coordType == AspectCoordType.AspectCoord_LongitudeOnly && pointIndex1 > pointIndex2 && result.anAspectWasFound)
            {
                result.isDexter = !result.isDexter;
                // The modulo keeps 0 at 0 rather than 360. For example, 90 becomes 270 and 0 stays
                // 0.
                result.angle = (360f - result.angle) % 360f;
            }
            // The indexes always echo the caller's order, not the order of the cell that was read.
            result.pointIndex1 = pointIndex1;
            result.pointIndex2 = pointIndex2;
            return result;
        }
    }

    /// <summary>Aspects from each point of one list (x) to each point of another (y).</summary>
    public class TAspectInfoGridSynastry : TAspectInfoGrid
    {
        public TAspectInfoGridSynastry(int numPointsX, int numPointsY) : base(numPointsX, numPointsY)
        {
        }
    }

    /// <summary>One sensitive angle: an exact aspect angle, or where an aspect enters or leaves its orb.</summary>
    public class TSensitiveAngle
    {
        public double longitude;
        public double orb;
        public TEnterLeaveOrb enterLeave;
        public TAspectID aspectID;
        public int indexInUnsortedArray;
    }
}
