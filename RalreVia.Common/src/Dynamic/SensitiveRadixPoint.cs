using RalreVia.Common.Aspects;
using RalreVia.Common.Planets;
using System;
using System.Collections.Generic;
using System.Linq;
namespace RalreVia.Common.Dynamic
{
#if false // duplicate left out of the build; the copy kept is in Dynamic/AstroTypes.cs
    public enum TSensitiveRadixPointType
    {
        /// <summary>
        /// specifies planet or fixed point position
        /// </summary>
        SRP_ChartPoint,
        /// <summary>
        /// specifies house cusp position (Placidus)
        /// </summary>
        SRP_HouseCusp,
        /// <summary>
        /// specifies zodiac sign cusp position (at 0 degrees)
        /// </summary>
        SRP_SignCusp
    }
#endif

    /// <summary>
    /// Represents the positions used in secondary progressions
    /// and other dynamic chart types.
    /// </summary>
    public class SensitiveRadixPoint
    {
        /// <summary>
        /// A reference to whether the point is a chart point or Placidus cusp point
        /// </summary>
        public TSensitiveRadixPointType RadixPointType { get; set; }

        /// <summary>
        /// A reference to a chart point, probably, in future, to a point in a Placidus or other point to point transit
        /// </summary>
        public int RadixPointID { get; set; }

        /// <summary>
        /// The particular trigger aspect associated with the position,
        /// which is used to compute the trigger zone for the point.
        /// </summary>
        public TAspectID DynamicAspectID { get; set; }

        /// <summary>
        /// Indicates whether the position is an orb enter or leave, and therefore whether retrograde or direct.
        /// </summary>
        public TEnterLeaveOrb EnterLeave { get; set; }

        /// <summary>
        /// Specifies the longitude which is to be compared to the test longitude to give aspects.
        /// </summary>
        public double longitude { get; set; }

        /// <summary>
        /// Required to decide whether to adjust timespan on stations
        /// </summary>
        public double speed { get; set; }

        /// <summary>
        /// Required to store final orb difference for node or Sun analysis.
        /// </summary>
        public double orb { get; set; }

        public int indexInUnsortedArray { get; }

        public SensitiveRadixPoint(TSensitiveRadixPointType aRadixPointType, int aRadixPointID, TAspectID aDynamicAspectID, TEnterLeaveOrb anEnterLeave, double aLongitude, double aSpeed, double anOrb, int index)
        {
            RadixPointType = aRadixPointType;
            RadixPointID = aRadixPointID;
            DynamicAspectID = aDynamicAspectID;
            EnterLeave = anEnterLeave;
            longitude = aLongitude;
            speed = aSpeed;
            orb = anOrb;
            indexInUnsortedArray = index;
        }
    }

    public class SensitiveRadixPoints
    {
        public void setPointsFromChartPoints(
            TChartPoints chartPoints,
            TAspectSet aspects,
            TPositionCoordinate positionCoordinate,
            ISet<TDynEvent> dynEvents)
        {
            // Clear existing points.
            sensitivePointsUnsorted.Clear();
            sensitivePoints.Clear();

            posCoordinate = positionCoordinate;

            // We start with exact aspect points and
            var doStationStyle = aspects?.hasApplySepOrbsSameForChartType(TAspChartType.AS_Tran) ?? false;

            int loop2Start, loop2Stop;
            // we then set up enter points outside of orb, and then leave points outside of orb at the other enclosing end of the orb from enter
            if (dynEvents.Contains(TDynEvent.Evt_EnterLeave))
            {
                loop2Start = doStationStyle ? -1 : -2;
                loop2Stop = doStationStyle ? 1 : 2;
            }
            else
            {
                loop2Start = 0;
                loop2Stop = 0;
            }

            for (int i = 0; i < chartPoints.points.Count; i++)
            {
                var chartPoint = chartPoints.points[i];
                var spd = chartPoint.speedValue(positionCoordinate);
                double orbRatio;
                TAspPlanetType aspectingBody;
                if (chartPoint.pointType != TChartPointType.CP_Point)
                {
                    aspectingBody = TAspPlanetType.AS_Other;
                    orbRatio = 1.0;
                }
                else
                {
                    aspectingBody = chartPoint.pointID1 is 1 or 3 ? TAspPlanetType.AS_Luminary : TAspPlanetType.AS_Other;
                    var orbRatioIndex = Math.Clamp(chartPoint.pointID1 - 1, 0, aspects?.OrbRatios.Ratio?.Length - 1 ?? 1 - 1);
                    orbRatio = aspects?.OrbRatios.Ratio?[orbRatioIndex] ?? 1f;
                }

                double orbAdjustment;
                if (aspects != null && (aspects.AspectSetDefn.OrbTypes & 1) == 1)
                {
                    aspectingBody = TAspPlanetType.AS_Luminary;
                    orbAdjustment = orbRatio;
                }
                else
                {
                    orbAdjustment = 1.0;
                }

                foreach (var asp in aspects?.AspectRecsLongitude ?? new List<TAspectDefn>())
                {
                    if (asp.IsOn && positionCoordinate is not (TPositionCoordinate.PC_Lat or TPositionCoordinate.PC_Decl))
                    {
                        var chartPointValue = chartPoint.positionValue(positionCoordinate);
                        if (asp.AspectID == TAspectID.CParallel)
                            chartPointValue = -chartPointValue;

                        var directionStop = asp.AspectID is TAspectID.Conjunction or TAspectID.Opposition or TAspectID.Parallel or TAspectID.CParallel ? 0 : 1;
                        for (var sign = 0; sign <= directionStop; sign++)
                        {
                            var directionMotionSign = sign == 0 ? -1 : 1;
                            for (int loop2Item = loop2Start; loop2Item <= loop2Stop; loop2Item++)
                            {
                                TEnterLeaveOrb enterLeave;
                                double orbDiff = 0;
                                switch (loop2Item)
                                {
                                    case -2:
                                        orbDiff = Math.CopySign(1.0, loop2Item) * orbAdjustment * asp.orbForMotionType(TAspMotion.AS_Separating, aspectingBody, TAspChartType.AS_Tran);
                                        enterLeave = TEnterLeaveOrb.EL_LeaveRetro;
                                        break;

                                    case -1:
                                        orbDiff = Math.CopySign(1.0, loop2Item) * orbAdjustment * asp.orbForMotionType(TAspMotion.AS_Applying, aspectingBody, TAspChartType.AS_Tran);
                                        enterLeave = TEnterLeaveOrb.EL_EnterDirect;
                                        break;

                                    case 0:
                                        orbDiff = 0.0;
                                        enterLeave = TEnterLeaveOrb.EL_Exact;
                                        break;

                                    case 1:
                                        orbDiff = Math.CopySign(1.0, loop2Item) * orbAdjustment * asp.orbForMotionType(TAspMotion.AS_Separating, aspectingBody, TAspChartType.AS_Tran);
                                        enterLeave = TEnterLeaveOrb.EL_LeaveDirect;
                                        break;

                                    case 2:
                                        orbDiff = Math.CopySign(1.0, loop2Item) * orbAdjustment * asp.orbForMotionType(TAspMotion.AS_Applying, aspectingBody, TAspChartType.AS_Tran);
                                        enterLeave = TEnterLeaveOrb.EL_EnterRetro;
                                        break;

                                    default:
                                        enterLeave = TEnterLeaveOrb.EL_Exact;
                                        break;
                                }

                                // for non exact aspects, we need to ensure that we also have a slightly non zero orb difference for where it equals zero, so that we can use the != operator on the value field
                                if (loop2Item != 0 && orbDiff == 0.0)
                                    orbDiff = Math.CopySign(1.0, loop2Item) * 0.0001;

                                var point = chartPointValue + (asp.Angle * directionMotionSign) + orbDiff;

                                if (PointTables.PositionCoordinateIsCircular[(int)positionCoordinate])
                                {
                                    point = AngleMath.mod360(point);
                                }
                                else
                                {
                                    // out of range value, we set to zero
                                    if (Math.CopySign(1.0, chartPointValue) != Math.CopySign(1.0, point))
                                        point = 0.0;
                                }
                                sensitivePointsUnsorted.Add(new SensitiveRadixPoint(TSensitiveRadixPointType.SRP_ChartPoint, i, asp.AspectID, enterLeave, point, spd, orbDiff, sensitivePointsUnsorted.Count));
                            }
                        }
                    }
                }
            }

            if (positionCoordinate == TPositionCoordinate.PC_Long)
            { // cusps and sign cusps are long only - Secondary progressions don't move them.
                if (dynEvents.Contains(TDynEvent.Evt_HouseIngress))
                    for (int i = 1; i <= 12; i++)
                        sensitivePointsUnsorted.Add(new SensitiveRadixPoint(TSensitiveRadixPointType.SRP_HouseCusp, i, TAspectID.Conjunction, TEnterLeaveOrb.EL_Exact, chartPoints.basicPointPositions.cusps[i], 0.0, 0, sensitivePointsUnsorted.Count));

                if (dynEvents.Contains(TDynEvent.Evt_SignIngress))
                    for (int i = 1; i <= 12; i++)
                        sensitivePointsUnsorted.Add(new SensitiveRadixPoint(TSensitiveRadixPointType.SRP_SignCusp, i, TAspectID.Conjunction, TEnterLeaveOrb.EL_Exact, (i - 1) * 30.0, 0.0, 0.0, sensitivePointsUnsorted.Count));

            }

            // we then sort this array by the longitude
            sensitivePoints = sensitivePointsUnsorted.OrderBy(point => Math.Abs(point.longitude)).ToList();
        }

        /// <summary>
        /// Returns the nearest point to the specified position which is less than that position. So result + 1 can be used to index another point which is greater than this point.
        /// </summary>
        public int nearestSensitivePoint(double pos)
        {
            int start = 0;
            int total = sensitivePoints.Count;
            if (total <= 1)
                return start;

            if (pos < 0.0)
                return start;

            var result = PointTables.PositionCoordinateIsCircular[(int)posCoordinate]
                ? (int)Math.Truncate(pos / 360.0 * total)
                : (int)Math.Truncate((pos + 90.0) / 180.0 * total);

            result = Math.Clamp(result, 0, total - 1);

            while (true)
            {
                if (pos >= sensitivePoints[result].longitude)
                {
                    // we're at or above result point and it's the right one.
                    if (result == total - 1) //at end of points, result is correct
                        return result;

                    if (pos < sensitivePoints[result + 1].longitude) // result+1 is above, so that's the one we want to return
                        return result;

                    // result+1 is still below pos, so continue from result+1
                    result++;
                }
                else // pos is below result point "result", so we need to go backwards
                {
                    if (result == 0) // at start, result is the one we want to return
                    {
                        if (PointTables.PositionCoordinateIsCircular[(int)posCoordinate])
                            return total - 1;

                        return result;
                    }
                    result--;
                }
            }
        }

        /// <summary>
        /// Given a startPoint, search up or down for the next exact aspect point
        /// </summary>
        public int nextExactAspect(int startPoint, int stepDirn, double testPos, double maxOrb)
        {
            if (sensitivePoints.Count < 1)
                return -1;

            int found = -1;
            var start = startPoint;
            var total = sensitivePoints.Count;

            do
            {
                if (PointTables.PositionCoordinateIsCircular[(int)posCoordinate])
                {
                    if (start < 0)
                        start = total + start;
                    else if (start >= total)
                        start -= total;
                }
                else
                {
                    if (start < 0 || start >= total) // out of range for pure cusps stuff
                        break;
                }

                if (start >= total)
                    break;

                var point = sensitivePoints[start];
                var pointDiff = AngleMath.range180(Math.CopySign(1.0, stepDirn) * (point.longitude - testPos));

                if (pointDiff > 0.0 && pointDiff < maxOrb)
                {
                    if (point.RadixPointType == TSensitiveRadixPointType.SRP_ChartPoint && point.EnterLeave == TEnterLeaveOrb.EL_Exact)
                    {
                        found = start;
                        break;
                    }

                    // not what we hoped for
                    start += (int)Math.CopySign(1.0, stepDirn);
                }
                else  // not a point within maxOrb
                {
                    break;
                }
            }
            while (start != startPoint);

            return found;
        }
        public List<SensitiveRadixPoint> sensitivePointsUnsorted { get; set; } = new List<SensitiveRadixPoint>();
        public List<SensitiveRadixPoint> sensitivePoints { get; set; } = new List<SensitiveRadixPoint>();

        TPositionCoordinate posCoordinate;
    }
}
