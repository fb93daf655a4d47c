/*
 * Computes one chart's planet, angle and house-cusp positions through the Swiss Ephemeris, and
 * derives transformed charts from them. A caller fixes time and place with
 * setCalcParametersForEvent or setCalcParametersForJDUT. Both pass through setJDUTCalc, which
 * refreshes obliquity, sidereal time, RAMC, flags and zodiac shift in calcParameters and
 * invalidates cached positions. Positions then fill basicPointPositions, eagerly through
 * calculateChartPointsForEvent or lazily through getBasicPosition, and each TChartPoint in points
 * is linked to its slot by setPointPositionData. The apply* transforms rewrite those linked
 * positions and the cusps afterwards, and calculateChartPointsForStoredChart picks the sequence
 * for each stored chart type. Static helpers search for returns, lunations and stations by
 * repeated ephemeris calls, many of them under a lock on the TChartPoints type object that every
 * instance shares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalreVia.Common;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Dignities;
using RalreVia.Common.Settings;
using RalreVia.SwissEph;
using System.Text;

namespace RalreVia.Common.Planets;

/// <summary>
/// Instance state depends on call order. eventDetails must exist before setJDUTCalc, and
/// calcParameters must hold the current JD before any calc* method runs. The points list must not
/// change between building vanDamData and reading it, because vdData is matched to points by index.
/// </summary>
public class TChartPoints
{
    /// <summary>
    /// Half a second expressed in days (0.5 / 86400). findAdjacentStationForPlanet stops bisecting
    /// once its bracket is this narrow.
    /// </summary>
    private const double kConvergenceIntervalDays = 5.787037037037037e-06d;
    /// <summary>
    /// Zodiac, house system, coordinate and node options read by most calc methods.
    /// calcAnglePositions and updateAnglesForRAMC overwrite HSystem when they fall back to equal or
    /// Porphyry houses, so after a calculation it names the system actually used.
    /// </summary>
    public TPlanetOptions calcOptions;
    /// <summary>
    /// Values derived for one moment: setJDUTCalc fills JDUTCalc, obliquity Ob, the ephemeris flag
    /// word iflag, latitude, longitude, RAMCRadix, RAMCEvent and the zodiac shift SD. The dynamic
    /// methods add JDUTRadix, JDUTEvent, rates and dynType.
    /// </summary>
    public TCalcParameters calcParameters;
    /// <summary>
    /// Supplies place and time. While it is null, calcAnglePositions returns without work and
    /// setJDUTCalc throws, so set it first through setPlace or a setCalcParametersFor* call.
    /// </summary>
    public ETEventDetails eventDetails;

    /// <summary>
    /// Built lazily by the vanDamData property and reset to null by both setCalcParametersFor*
    /// methods. setJDUTCalc on its own does not clear it.
    /// </summary>
    private TVanDamRadixData _vanDamData;

    /// <summary>
    /// Returns a new list on every read, so sorting it never reorders points itself. With PSO_None
    /// the copy keeps insertion order. Otherwise List.Sort, which is not stable, applies
    /// comparePointsBySortOptions, so points that compare equal may come out in any order.
    /// </summary>
    public List<TChartPoint> pointsSorted
    {
        get
        {
            List<TChartPoint> result = new List<TChartPoint>(points);
            if (sortOptions.sortOrder == PointSortOrder.PSO_None)
            {
                return result;
            }

            result.Sort((TChartPoint p1, TChartPoint p2) => comparePointsBySortOptions(p1, p2, sortOptions));
            return result;
        }
    }

    /// <summary>
    /// Builds one numeric key per point for the chosen order and compares the two keys, negating
    /// the result for descending order. The name and point-ID orders return early with their own
    /// comparisons. Unknown sort orders compare as equal.
    /// </summary>
    private static int comparePointsBySortOptions(TChartPoint p1, TChartPoint p2, TPointSortOptions options)
    {
        double a;
        double b;
        switch (options.sortOrder)
        {
            default:
                return 0;
            case PointSortOrder.PSO_Name:
            {
                // Ordinal comparison applies no culture rules, so uppercase letters sort before
                // lowercase: "Zeta" comes before "alpha".
                int cmp = string.Compare(p1.nameFull, p2.nameFull, StringComparison.Ordinal);
                if (!options.sortAscending)
                {
                    return -cmp;
                }

                return cmp;
            }
            case PointSortOrder.PSO_StarMagnitude:
                // A point without fixedStar data takes magnitude 0 and sorts among stars of
                // magnitude 0.
                a = p1.fixedStar?.magnitude ?? 0.0;
                b = p2.fixedStar?.magnitude ?? 0.0;
                break;
            case PointSortOrder.PSO_PointID:
            {
                // pointID2 only breaks ties on pointID1.
                int cmp = p1.pointID1.CompareTo(p2.pointID1);
                if (cmp == 0)
                {
                    cmp = p1.pointID2.CompareTo(p2.pointID2);
                }

                if (!options.sortAscending)
                {
                    return -cmp;
                }

                return cmp;
            }
            case PointSortOrder.PSO_PositionCoordinate:
                a = p1.positionValue(options.sortCoordinate);
                b = p2.positionValue(options.sortCoordinate);
                break;
            case PointSortOrder.PSO_SpeedCoordinate:
                a = p1.speedValue(options.sortCoordinate);
                b = p2.speedValue(options.sortCoordinate);
                break;
            case PointSortOrder.PSO_House:
            {
                // Both keys are measured from the first cusp of p1's owner, so the two points are
                // expected to share one owner; with no owner the reference is 0 and the key is
                // plain longitude. Example: with cusp 1 at 350, points at 10 and 340 get keys 20
                // and 350, so the point at 10 sorts first, in house order rather than raw
                // longitude.
                double firstCusp = p1.owner?.basicPointPositions.cusps[1] ?? 0.0;
                a = AngleMath.mod360(p1.positionValue(TPositionCoordinate.PC_Long) - firstCusp);
                b = AngleMath.mod360(p2.positionValue(TPositionCoordinate.PC_Long) - firstCusp);
                break;
            }
            case PointSortOrder.PSO_Modulus:
            {
                double pos1 = p1.positionValue(options.sortCoordinate);
                double pos2 = p2.positionValue(options.sortCoordinate);
                // The key is the position within each block of modulusDegs. With the default 30
                // this is the degree within the sign, so 15° of one sign sorts beside 15° of any
                // other.
                a = AngleMath.modulus(pos1, options.modulusDegs);
                b = AngleMath.modulus(pos2, options.modulusDegs);
                break;
            }
            case PointSortOrder.PSO_ModeModulus:
            {
                double pos1 = p1.positionValue(options.sortCoordinate);
                double pos2 = p2.positionValue(options.sortCoordinate);
                // The mode index is 0, 1 or 2, taken from the position within each 90° quadrant.
                // Example with modulusDegs 30: 125° gives 125 mod 90 = 35, so mode 1 and key 30 +
                // 5 = 35. 200° gives 20, so mode 0 and key 20. Modes form bands, ordered inside
                // each band by position within the block.
                int mode1 = (int)(AngleMath.modulus(pos1, 90.0) / 30.0);
                int mode2 = (int)(AngleMath.modulus(pos2, 90.0) / 30.0);
                a = (double)mode1 * options.modulusDegs + AngleMath.modulus(pos1, options.modulusDegs);
                b = (double)mode2 * options.modulusDegs + AngleMath.modulus(pos2, options.modulusDegs);
                break;
            }
            case PointSortOrder.PSO_ModeSign:
            {
                double pos1 = p1.positionValue(options.sortCoordinate);
                double pos2 = p2.positionValue(options.sortCoordinate);
                int mode1 = (int)(AngleMath.modulus(pos1, 90.0) / 30.0);
                int mode2 = (int)(AngleMath.modulus(pos2, 90.0) / 30.0);
                // Uses the same mode index, but each band is 360 wide, so points group by mode and
                // then order by full longitude. Example: 125° becomes 485 and 200° stays 200.
                a = (double)mode1 * 360.0 + pos1;
                b = (double)mode2 * 360.0 + pos2;
                break;
            }
            case PointSortOrder.PSO_AsteroidID:
                a = p1.asteroidNumberOrZero;
                b = p2.asteroidNumberOrZero;
                break;
            case PointSortOrder.PSO_NodeAsc:
                // nodeApside slot 0 holds the values copied from xxasc, 1 from xxdsc, 2 from xxp
                // and 3 from xxa in calcNodesApsidesPosition. The cases below pick slots by that
                // layout.
                a = p1.positionNodesApsidesCelestial.nodeApside[0].longitude;
                b = p2.positionNodesApsidesCelestial.nodeApside[0].longitude;
                break;
            case PointSortOrder.PSO_NodeDsc:
                a = p1.positionNodesApsidesCelestial.nodeApside[1].longitude;
                b = p2.positionNodesApsidesCelestial.nodeApside[1].longitude;
                break;
            case PointSortOrder.PSO_ApoGeo:
                a = p1.positionNodesApsidesCelestial.nodeApside[3].longitude;
                b = p2.positionNodesApsidesCelestial.nodeApside[3].longitude;
                break;
            case PointSortOrder.PSO_PeriGeo:
                a = p1.positionNodesApsidesCelestial.nodeApside[2].longitude;
                b = p2.positionNodesApsidesCelestial.nodeApside[2].longitude;
                break;
            case PointSortOrder.PSO_ApoHel:
                a = p1.positionNodesApsidesCelestialHelio.nodeApside[3].longitude;
                b = p2.positionNodesApsidesCelestialHelio.nodeApside[3].longitude;
                break;
            case PointSortOrder.PSO_PeriHel:
                a = p1.positionNodesApsidesCelestialHelio.nodeApside[2].longitude;
                b = p2.positionNodesApsidesCelestialHelio.nodeApside[2].longitude;
                break;
            // The two distance orders compare the distance field of the heliocentric slots instead
            // of longitude.
            case PointSortOrder.PSO_PeriHelDist:
                a = p1.positionNodesApsidesCelestialHelio.nodeApside[2].distance;
                b = p2.positionNodesApsidesCelestialHelio.nodeApside[2].distance;
                break;
            case PointSortOrder.PSO_ApoHelDist:
                a = p1.positionNodesApsidesCelestialHelio.nodeApside[3].distance;
                b = p2.positionNodesApsidesCelestialHelio.nodeApside[3].distance;
                break;
        }

        // double.CompareTo places NaN before every number, so NaN keys gather at the start of an
        // ascending sort.
        int result = a.CompareTo(b);
        if (!options.sortAscending)
        {
            return -result;
        }

        return result;
    }

    /// <summary>
    /// Slots 1..50 hold points by ID and cusps holds houses 1..12; the loops in this class never
    /// use slot 0 or cusps[0]. calculateChartPointsForEvent replaces this object as a whole, which
    /// is why points are re-linked after it.
    /// </summary>
    public TPlanetAndHousePositions basicPointPositions { get; private set; } = new TPlanetAndHousePositions();
    /// <summary>
    /// CP_Point entries take their position from basicPointPositions through setPointPositionData.
    /// The order of this list matters to applyCompositeMidpoints and vanDamData, which pair entries
    /// by index.
    /// </summary>
    public List<TChartPoint> points { get; private set; } = new List<TChartPoint>();

    /// <summary>
    /// The defaults leave pointsSorted unsorted. modulusDegs 30 is read only by the modulus-based
    /// orders.
    /// </summary>
    public TPointSortOptions sortOptions = new TPointSortOptions
    {
        sortOrder = PointSortOrder.PSO_None,
        sortCoordinate = TPositionCoordinate.PC_Long,
        sortAscending = true,
        modulusDegs = 30.0
    };

    /// <summary>
    /// Creating eventDetails here makes later setJDUTCalc calls legal. Only the latitude and
    /// longitude in calcParameters change; RAMC, iflag and SD follow the new place the next time
    /// setJDUTCalc runs with a different JD.
    /// </summary>
    public void setPlace(ETPlace place)
    {
        if (eventDetails == null)
        {
            eventDetails = ETEventDetails.CreateTransitsForPlaceWithDefaultTZ(place);
        }
        else
        {
            eventDetails.Place.setFromPlace(place);
        }

        calcParameters.lati = eventDetails.Place.Lati;
        calcParameters.longi = eventDetails.Place.Longi;
    }

    /// <summary>
    /// Converts the event's local date and time to a UT Julian day. gregflag 1 asks swe_julday for
    /// the Gregorian calendar and 0 for the Julian. Default-style dates switch to Julian when
    /// IsNewStyleDate rejects them, old-style dates are always Julian, and any other style stays
    /// Gregorian.
    /// </summary>
    public double jdutFromEvent(ETEventDetails ev)
    {
        int gregflag = 1;
        switch ((DateStyle)ev.DateEntryStyle)
        {
            case DateStyle.DS_Default:
                if (!ETDateTime.IsNewStyleDate(ev.DateTime.Year, ev.DateTime.Month, ev.DateTime.Day))
                {
                    gregflag = 0;
                }
                break;
            case DateStyle.DS_OldStyle:
                gregflag = 0;
                break;
        }

        // Seconds count, but fractions of a second do not. Example: 14:30:36 gives 14 + 0.5 + 0.01
        // = 14.51 hours.
        double hour = (double)ev.DateTime.Hour + (double)ev.DateTime.Minute / 60.0 + (double)ev.DateTime.Second / 3600.0;
        double jd = RalreVia.SwissEph.Swe.swe_julday(ev.DateTime.Year, ev.DateTime.Month, ev.DateTime.Day, hour, gregflag);
        // The zone is added, so it holds the hours that lead from local time to UT: a Zone of 5
        // turns 12:00 local into 17:00 UT. Callers that already hold a UT time set Zone to 0
        // before calling this.
        return jd + ev.TimeZone.Zone / 24.0;
    }

    /// <summary>
    /// Builds the ephemeris flag word and sets the Swiss Ephemeris modes it relies on, which are
    /// library-wide state. Heliocentric charts add bit 8 and skip the topocentric branch. Otherwise
    /// parallaxMoon sets the observer with swe_set_topo and adds 0x8000. A zodiac whose table value
    /// is not -99 sets the sidereal mode, with J1900 as epoch and the negated UserSVP1900, and adds
    /// 0x10000.
    /// </summary>
    public static int setIflag(TPlanetOptions options, double geolong, double geolat)
    {
        int iflag = 256;
        if (options.Coords == ChartCoords.coordsHeliocentric)
        {
            iflag |= 8;
        }
        else if (options.parallaxMoon)
        {
            // swe_set_topo receives the negation of geolong, so the sign a caller gives geolong
            // decides which way the observer's longitude is read.
            RalreVia.SwissEph.Swe.swe_set_topo(0 - geolong, geolat, 0.0);
            iflag |= 0x8000;
        }

        int sidMode = PointTables.ZodiacSEEquivFor((int)options.Zodiac);
        if (sidMode != -99)
        {
            RalreVia.SwissEph.Swe.swe_set_sid_mode(sidMode, PlanetConstants.J1900, 0 - options.UserSVP1900);
            iflag |= 0x10000;
        }

        return iflag;
    }

    /// <summary>
    /// Returns the event's JD and flag word without touching calcParameters. Latitude is passed as
    /// it is and longitude is negated before setIflag.
    /// </summary>
    public void setIflagAndJDUTForEvent(ETEventDetails ev, TPlanetOptions options, out int iflag, out double jdut)
    {
        jdut = jdutFromEvent(ev);
        double geolat = ev.Place.Lati;
        double geolong = 0 - ev.Place.Longi;
        iflag = setIflag(options, geolong, geolat);
    }

    /// <summary>
    /// Clears cached results so the next getBasicPosition or getBasicPositionGeo recomputes them.
    /// Longitudes and azimuths become -1, and latitudes, declinations and altitudes become -99; the
    /// rest of the class treats this pair as "not available". Slot 0 is skipped.
    /// </summary>
    public void invalidatePositions()
    {
        foreach (TChartPoint point in points)
        {
            point.invalidatePosition();
        }

        int count = basicPointPositions.position.Length;
        for (int i = 1; i < count; i++)
        {
            TPointAllSystems pos = basicPointPositions.position[i];
            pos.celestialCalculated = false;
            pos.equatorialCalculated = false;
            pos.topocentricCalculated = false;
            pos.celestialHelio.longitude = -1.0;
            pos.celestialHelio.latitude = -99.0;
            pos.celestial.longitude = -1.0;
            pos.celestial.latitude = -99.0;
            pos.equatorial.RA = -1.0;
            pos.equatorial.Declination = -99.0;
            pos.topocentric.Azimuth = -1.0;
            pos.topocentric.Altitude = -99.0;
        }
    }

    /// <summary>
    /// Works out the zodiac shift SD for the current JDUTCalc. T1900 is Julian centuries since
    /// J1900, and p1900FromT1900 turns it into a precession term in degrees. For a draconic zodiac
    /// the node of slot 20 is computed into a scratch position, so basicPointPositions is not
    /// touched.
    /// </summary>
    public double getSDForZodiac(TZodiacType zodiacType)
    {
        double p1900 = p1900FromT1900((calcParameters.JDUTCalc - PlanetConstants.J1900) / 36525.0);
        double nodePos = 0.0;
        if (calcOptions.Zodiac == TZodiacType.zodDraconic)
        {
            TPointAllSystems node = new TPointAllSystems();
            calcBasicPointNoDependencies(node, 20);
            nodePos = node.celestial.longitude;
        }

        return getSDForZodiac(zodiacType, nodePos, p1900, calcOptions.UserSVP1900);
    }

    /// <summary>
    /// Moves the chart to a new UT Julian day and recomputes everything that depends on it. An
    /// unchanged JD returns at once, so callers that must force a refresh first store NaN, which
    /// equals nothing. Inside the lock, cached positions are invalidated before JDUTCalc changes,
    /// then obliquity, sidereal time, flags, RAMC and SD are refreshed in that order.
    /// </summary>
    public void setJDUTCalc(double jdut)
    {
        if (calcParameters.JDUTCalc == jdut)
        {
            return;
        }

        if (eventDetails == null)
        {
            throw new InvalidOperationException("setJDUTCalc requires eventDetails to be set first (call setPlace or setCalcParametersFor* before driving the JD).");
        }

        lock (typeof(TChartPoints))
        {
            invalidatePositions();
            calcParameters.JDUTCalc = jdut;
            double[] xx = new double[6];
            StringBuilder serr = new StringBuilder(256);
            // Body -1 with flag 0 asks the Swiss Ephemeris for obliquity and nutation, and xx[0]
            // holds the obliquity in degrees.
            RalreVia.SwissEph.Swe.swe_calc_ut(jdut, -1, 0, xx, serr);
            calcParameters.Ob = xx[0];
            // swe_sidtime returns Greenwich sidereal time in hours; times 15 gives degrees.
            double sidTimeDegs = RalreVia.SwissEph.Swe.swe_sidtime(jdut) * 15.0;
            calcParameters.iflag = setIflag(calcOptions, eventDetails.Place.Longi, eventDetails.Place.Lati);
            calcParameters.lati = eventDetails.Place.Lati;
            calcParameters.longi = eventDetails.Place.Longi;
            // Place.Longi is subtracted, so it is read as a west-positive longitude. Example: 100°
            // of sidereal time at Longi 75 gives RAMC 25°. RAMCEvent starts equal to RAMCRadix and
            // only the progression code replaces it later.
            calcParameters.RAMCRadix = AngleMath.mod360(sidTimeDegs - calcParameters.longi);
            calcParameters.RAMCEvent = calcParameters.RAMCRadix;
            // SD comes last because getSDForZodiac reads JDUTCalc and, for a draconic zodiac,
            // computes the node with the iflag set just above.
            calcParameters.SD = getSDForZodiac(calcOptions.Zodiac);
        }
    }

    /// <summary>
    /// Points the chart at a bare JD and place. Storing NaN in JDUTCalc keeps setJDUTCalc from
    /// taking its early return even when jdut is unchanged, so new options and a new place reach
    /// the flags, RAMC and SD. The Van Dam cache is dropped for the same reason.
    /// </summary>
    public void setCalcParametersForJDUT(double jdut, ETPlace place, TPlanetOptions options)
    {
        calcOptions = options;
        if (eventDetails == null)
        {
            eventDetails = ETEventDetails.CreateTransitsForPlaceWithDefaultTZ(place);
        }

        eventDetails.Place.setFromPlace(place);
        calcParameters.JDUTCalc = double.NaN;
        _vanDamData = null;
        setJDUTCalc(jdut);
    }

    /// <summary>
    /// Works like setCalcParametersForJDUT, but the event object itself becomes eventDetails and
    /// the JD comes from its local time and zone through jdutFromEvent.
    /// </summary>
    public void setCalcParametersForEvent(ETEventDetails ev, TPlanetOptions options)
    {
        calcOptions = options;
        eventDetails = ev;
        double jdut = jdutFromEvent(ev);
        calcParameters.JDUTCalc = double.NaN;
        _vanDamData = null;
        setJDUTCalc(jdut);
    }

    /// <summary>
    /// Returns -1 for cusp numbers outside 1..12, or when the cusps array is missing or shorter
    /// than 13. This is the same sentinel used for unknown longitudes.
    /// </summary>
    public double getHouseCusp(int cusp)
    {
        if (cusp < 1 || cusp > 12)
        {
            return -1.0;
        }

        if (basicPointPositions.cusps == null || basicPointPositions.cusps.Length < 13)
        {
            return -1.0;
        }

        return basicPointPositions.cusps[cusp];
    }

    /// <summary>
    /// Finds the house holding longitude pos by walking the actual cusps from a first guess.
    /// Returns 1 when pos is negative (the -1 sentinel), or when cusps 1 and 2 are both 0, which is
    /// how never-computed cusps look.
    /// </summary>
    public int isInHouse(double pos)
    {
        int house = 1;
        if (basicPointPositions.cusps[1] == 0.0 && basicPointPositions.cusps[2] == 0.0)
        {
            return house;
        }

        if (pos < 0.0)
        {
            return house;
        }

        // The first guess assumes 30° houses from cusp 1. Example: cusp 1 at 100 and pos 175 give
        // 75 / 30 = 2.5, floor 2, so house 3. The check against 13 keeps the guess in 1..12 if
        // mod360 ever returns 360 itself.
        house = (int)Math.Floor(AngleMath.mod360(pos - basicPointPositions.cusps[1]) / 30.0) + 1;
        if (house == 13)
        {
            house = 1;
        }

        // Each pass tests whether pos lies less than 180° past cusp[house] and more than 180° past
        // the next cusp, meaning it is past this cusp but short of the next. If it is past both,
        // the walk moves forward; if it is behind this cusp, the walk moves back. Example: cusps
        // 2, 3 and 4 at 150, 180 and 200, pos 175, guess 3: 175 - 180 gives 355, so the walk steps
        // back to 2, where 25 and 355 fit, and the answer is house 2. The walk expects cusps in
        // zodiacal order.
        while (true)
        {
            int nextHouse = house + 1;
            if (nextHouse == 13)
            {
                nextHouse = 1;
            }

            double a = AngleMath.mod360(pos - basicPointPositions.cusps[house]);
            double b = AngleMath.mod360(pos - basicPointPositions.cusps[nextHouse]);
            if (a < 180.0)
            {
                if (b > 180.0)
                {
                    break;
                }
                house++;
                if (house == 13)
                {
                    house = 1;
                }
            }
            else
            {
                house--;
                if (house == 0)
                {
                    house = 12;
                }
            }
        }

        return house;
    }

    /// <summary>
    /// Returns a point's celestial position, computing it on first use. Out-of-range IDs get a
    /// fresh sentinel position (-1, -99) instead of an exception. A slot is recomputed when its
    /// longitude is the -1 sentinel or its flag is clear; slots 22..26 recompute all angles, cusps
    /// and the Part of Fortune together.
    /// </summary>
    public TPointCelestial getBasicPosition(ChartPoint pointId)
    {
        int index = (int)pointId;
        if (index < 0 || index >= basicPointPositions.position.Length)
        {
            return new TPointCelestial
            {
                longitude = -1.0,
                latitude = -99.0
            };
        }

        TPointAllSystems pos = basicPointPositions.position[index];
        if (pos.celestial.longitude == -1.0 || !pos.celestialCalculated)
        {
            calcBasicPointOrAnglePositionWithDependenciesForPoint(index);
        }

        return basicPointPositions.position[index].celestial;
    }

    /// <summary>
    /// True when slot 3 lies between 180° and 360° past slot 22, the same day test
    /// calcAnglePositions and calcPartPosition use. Example: slot 22 at 0° and slot 3 at 270° give
    /// 270, a day chart.
    /// </summary>
    public bool isDaytimeChart
    {
        get
        {
            double sunLong = basicPointPositions.position[3].celestial.longitude;
            double ascLong = basicPointPositions.position[22].celestial.longitude;
            return AngleMath.mod360(sunLong - ascLong) > 180.0;
        }
    }

    /// <summary>
    /// True when posLongitude lies less than 180° behind slot 3 in the zodiac. Example: slot 3 at
    /// 100° and a point at 80° give mod360(-20) = 340, above 180, so the point is oriental.
    /// </summary>
    public bool isOriental(double posLongitude)
    {
        double sunLong = basicPointPositions.position[3].celestial.longitude;
        return AngleMath.mod360(posLongitude - sunLong) > 180.0;
    }

    /// <summary>
    /// Compares absolute declination with the current obliquity. A declination exactly equal to it
    /// counts as in bounds.
    /// </summary>
    public bool isOutOfBounds(double declinationDegs)
    {
        return Math.Abs(declinationDegs) > calcParameters.Ob;
    }

    /// <summary>
    /// Fills the celestial position through getBasicPosition, then converts it to RA and
    /// declination once. The result stays cached until invalidatePositions clears the flag. The
    /// conversion uses the chart's obliquity and removes SD first (see calcPointEquatorial).
    /// </summary>
    public TPointEquatorial getBasicPositionGeo(ChartPoint pointId)
    {
        getBasicPosition(pointId);
        TPointAllSystems pos = basicPointPositions.position[(int)pointId];
        if (!pos.equatorialCalculated)
        {
            pos.equatorial = calcPointEquatorial(pos.celestial, calcParameters.Ob, calcParameters.SD);
            pos.equatorialCalculated = true;
        }

        return pos.equatorial;
    }

    /// <summary>
    /// Computes one body straight from the ephemeris, with no derived points. IDs up to 50 are
    /// chart point IDs mapped through PointSEEquiv, where -1 means no ephemeris body and leaves
    /// position untouched. Larger IDs go to swe_calc_ut unchanged as body numbers. On failure both
    /// longitudes become -1 and celestialCalculated keeps its old value.
    /// </summary>
    public void calcBasicPointNoDependencies(TPointAllSystems position, int pointID)
    {
        int sePlanet = pointID;
        if (pointID <= 50)
        {
            sePlanet = PointTables.PointSEEquiv[pointID];
            if (sePlanet == -1)
            {
                return;
            }

            // The node and black-moon options choose between two library bodies. 11 is kept only
            // when UseTrueNode is set, otherwise 10 is used; 12 becomes 13 when UseTrueBlackMoon
            // is set.
            switch (sePlanet)
            {
                case 11:
                    if (!calcOptions.UseTrueNode)
                    {
                        sePlanet = 10;
                    }
                    break;
                case 12:
                    if (calcOptions.UseTrueBlackMoon)
                    {
                        sePlanet = 13;
                    }
                    break;
            }
        }

        double[] xx = new double[6];
        StringBuilder serr = new StringBuilder(256);
        // Clearing bit 8, the heliocentric bit set by setIflag, makes celestial non-heliocentric
        // even in a heliocentric chart. The second call sets the bit again for celestialHelio, so
        // a successful call stores both views.
        int iflag = calcParameters.iflag & -9;
        if (RalreVia.SwissEph.Swe.swe_calc_ut(calcParameters.JDUTCalc, sePlanet, iflag, xx, serr) < 0)
        {
            position.celestial.longitude = -1.0;
            position.celestialHelio.longitude = -1.0;
        }
        else
        {
            position.celestial.setWithCArray(xx);
            position.celestialCalculated = true;
            int iflagHelio = calcParameters.iflag | 8;
            RalreVia.SwissEph.Swe.swe_calc_ut(calcParameters.JDUTCalc, sePlanet, iflagHelio, xx, serr);
            position.celestialHelio.setWithCArray(xx);
        }
    }

    /// <summary>
    /// Body 14 is computed with bit 8 into celestialHelio only. celestial keeps the -1 sentinel
    /// even though celestialCalculated becomes true, so calcBasicPointPositionsWithDependencies
    /// skips this slot on later calls.
    /// </summary>
    public void calcEarth(TPointAllSystems position)
    {
        double[] xx = new double[6];
        StringBuilder serr = new StringBuilder(256);
        int iflag = calcParameters.iflag | 8;
        if (RalreVia.SwissEph.Swe.swe_calc_ut(calcParameters.JDUTCalc, 14, iflag, xx, serr) < 0)
        {
            position.celestial.longitude = -1.0;
            position.celestialHelio.longitude = -1.0;
        }
        else
        {
            position.celestialHelio.setWithCArray(xx);
            position.celestial.longitude = -1.0;
            position.celestialCalculated = true;
        }
    }

    /// <summary>
    /// Adds 10000 to bodyID so the number exceeds 50, and calcBasicPointNoDependencies passes it to
    /// the library without the point-table mapping.
    /// </summary>
    public void calcSwissEphBodyPosition(TPointAllSystems position, int bodyID)
    {
        int pointID = bodyID + 10000;
        calcBasicPointNoDependencies(position, pointID);
    }

    /// <summary>
    /// Searches from jdUTStart, forward or backward, for the moment the body's longitude speed
    /// changes sign. Returns found = false for body -1, for heliocentric charts, or when any
    /// ephemeris call fails. Coarse steps bracket the sign change, then bisection narrows it. The
    /// whole search runs under the shared type lock.
    /// </summary>
    public TPointStationInfo findAdjacentStationForPlanet(int SEPlanet, double jdUTStart, bool forwardInTime)
    {
        lock (typeof(TChartPoints))
        {
            TPointStationInfo result = new TPointStationInfo
            {
                found = false
            };
            if (SEPlanet != -1 && calcOptions.Coords != ChartCoords.coordsHeliocentric)
            {
                // Step length in days: 45 by default, shorter for bodies 11, 55, 2 and 3. A step
                // has to stay shorter than the gap between two sign changes for the bracket to
                // catch the first one.
                double stepDays = 45.0;
                switch (SEPlanet)
                {
                    case 11:
                        stepDays = 3.0;
                        break;
                    case 55:
                        stepDays = 4.0;
                        break;
                    case 2:
                        stepDays = 15.0;
                        break;
                    case 3:
                        stepDays = 30.0;
                        break;
                }

                double step = stepDays;
                if (!forwardInTime)
                {
                    step = 0.0 - step;
                }

                // Slot 0 holds the start sample, slot 2 the earlier end of the bracket, slot 1 the
                // later end, and slot 3 the latest midpoint.
                double[] jds = new double[4];
                double[] xx = new double[6];
                TPointCelestial[] positions = new TPointCelestial[4]
                {
                    new TPointCelestial(),
                    new TPointCelestial(),
                    new TPointCelestial(),
                    new TPointCelestial()
                };
                StringBuilder serr = new StringBuilder(256);
                jds[0] = jdUTStart;
                int ret = RalreVia.SwissEph.Swe.swe_calc_ut(jds[0], SEPlanet, calcParameters.iflag, xx, serr);
                positions[0].setWithCArray(xx);
                if (ret < 0)
                {
                    return result;
                }

                jds[1] = jdUTStart;
                positions[1].setWithPointCelestial(positions[0]);
                // Steps one interval at a time, moving the last sample into slot 2, until slots 1
                // and 2 have speeds of opposite sign. A speed of exactly zero counts as positive.
                do
                {
                    jds[2] = jds[1];
                    positions[2].setWithPointCelestial(positions[1]);
                    jds[1] += step;
                    ret = RalreVia.SwissEph.Swe.swe_calc_ut(jds[1], SEPlanet, calcParameters.iflag, xx, serr);
                    positions[1].setWithCArray(xx);
                    if (ret < 0)
                    {
                        return result;
                    }
                } while ((positions[1].dLongitude >= 0.0) == (positions[2].dLongitude >= 0.0));

                // Bisection keeps whichever end has a speed sign different from the midpoint's.
                // Example: a 45-day bracket needs 23 halvings, because 45 / 2^22 is still above
                // the half-second limit and 45 / 2^23 ≈ 5.4e-6 days is below it.
                do
                {
                    jds[3] = 0.5 * (jds[1] + jds[2]);
                    ret = RalreVia.SwissEph.Swe.swe_calc_ut(jds[3], SEPlanet, calcParameters.iflag, xx, serr);
                    positions[3].setWithCArray(xx);
                    if (ret < 0)
                    {
                        return result;
                    }

                    if ((positions[3].dLongitude >= 0.0) == (positions[1].dLongitude >= 0.0))
                    {
                        jds[1] = jds[3];
                        positions[1].setWithPointCelestial(positions[3]);
                    }
                    else
                    {
                        jds[2] = jds[3];
                        positions[2].setWithPointCelestial(positions[3]);
                    }
                } while (Math.Abs(jds[2] - jds[1]) > kConvergenceIntervalDays);

                // The last midpoint becomes the station time, and its speed is set to 0 because
                // the body is taken as stationary there.
                result.stationJDUT0 = jds[3];
                result.stationPos0.setWithPointCelestial(positions[3]);
                result.stationPos0.dLongitude = 0.0;
                result.found = true;
            }

            return result;
        }
    }

    /// <summary>
    /// Reads orbital elements and distance extremes for a body at the event's JD, or at JDUTCalc
    /// when no event is set. found reports only the elements call. The geocentric distance fields
    /// are set only when the second call succeeds; otherwise they keep their default values.
    /// </summary>
    public TPointOrbitalInfo calcOrbitalInfo(int SEPlanet)
    {
        TPointOrbitalInfo result;
        lock (typeof(TChartPoints))
        {
            result = default(TPointOrbitalInfo);
            result.found = false;
            if (SEPlanet != -1)
            {
                double jd_et = eventDetails?.JDUT ?? calcParameters.JDUTCalc;
                double[] elements = new double[50];
                StringBuilder serr = new StringBuilder(255);
                if (RalreVia.SwissEph.Swe.swe_get_orbital_elements(jd_et, SEPlanet, 10, elements, serr) >= 0)
                {
                    result.distance_semimajor = elements[0];
                    result.distance_perihelion = elements[15];
                    result.distance_aphelion = elements[16];
                    result.eccentricity = elements[1];
                    result.inclination = elements[2];
                    result.travel_daily_avg = elements[11];
                    result.period_orbit_tropicalyears = elements[12];
                    // elements[13] is in days here. Dividing by YearTropical gives the synodic
                    // period in tropical years, and Abs removes its sign.
                    result.period_synodic_tropicalyears = Math.Abs(elements[13]) / PlanetConstants.YearTropical;
                    result.perihelionJDET = elements[14];
                    result.found = true;
                }

                double geomax;
                double geomin;
                double dret;
                if (RalreVia.SwissEph.Swe.swe_orbit_max_min_true_distance(jd_et, SEPlanet, 2, out geomax, out geomin, out dret, serr) >= 0)
                {
                    result.distance_geomax = geomax;
                    result.distance_geomin = geomin;
                    result.distance_geotrue = dret;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Fills nodes and apsides for a body in two frames under the type lock. The first call, with
    /// bit 8 cleared, fills nodesApsides; only if it succeeds does a second call with bit 8 set
    /// fill nodesApsidesHelio. A failed first call invalidates both sets, and a failed second call
    /// invalidates only the heliocentric set.
    /// </summary>
    public void calcNodesApsidesPosition(TPointAllSystems position, int SEPlanet)
    {
        lock (typeof(TChartPoints))
        {
            if (SEPlanet == -1)
            {
                position.nodesApsidesCalculated = true;
            }

            StringBuilder serr = new StringBuilder(255);
            double[] xxasc = new double[6];
            double[] xxdsc = new double[6];
            double[] xxp = new double[6];
            double[] xxa = new double[6];
            int method = 5;
            int iflag = calcParameters.iflag & -9;
            if (RalreVia.SwissEph.Swe.swe_nod_aps_ut(calcParameters.JDUTCalc, SEPlanet, iflag, method, xxasc, xxdsc, xxp, xxa, serr) < 0)
            {
                position.nodesApsides.invalidate();
                position.nodesApsidesHelio.invalidate();
            }
            else
            {
                position.nodesApsides.nodeApside[0].setWithCArray(xxasc);
                position.nodesApsides.nodeApside[1].setWithCArray(xxdsc);
                position.nodesApsides.nodeApside[2].setWithCArray(xxp);
                position.nodesApsides.nodeApside[3].setWithCArray(xxa);
                position.nodesApsidesCalculated = true;
                iflag = calcParameters.iflag | 8;
                if (RalreVia.SwissEph.Swe.swe_nod_aps_ut(calcParameters.JDUTCalc, SEPlanet, iflag, method, xxasc, xxdsc, xxp, xxa, serr) < 0)
                {
                    position.nodesApsidesHelio.invalidate();
                }
                else
                {
                    position.nodesApsidesHelio.nodeApside[0].setWithCArray(xxasc);
                    position.nodesApsidesHelio.nodeApside[1].setWithCArray(xxdsc);
                    position.nodesApsidesHelio.nodeApside[2].setWithCArray(xxp);
                    position.nodesApsidesHelio.nodeApside[3].setWithCArray(xxa);
                }

                // For body 0 the node slots in both frames are set to the -1 sentinel, while the
                // apsides are kept.
                if (SEPlanet == 0)
                {
                    position.nodesApsides.nodeApside[0].longitude = -1.0;
                    position.nodesApsides.nodeApside[1].longitude = -1.0;
                    position.nodesApsidesHelio.nodeApside[0].longitude = -1.0;
                    position.nodesApsidesHelio.nodeApside[1].longitude = -1.0;
                }
            }
        }
    }

    /// <summary>
    /// Looks up a fixed star by name under the type lock and stores the same result in both
    /// celestial fields, since no separate heliocentric position is computed for a star.
    /// </summary>
    public void calcStarPosition(TPointAllSystems position, TFixedStarDefinition fixedStar)
    {
        lock (typeof(TChartPoints))
        {
            StringBuilder serr = new StringBuilder(256);
            double[] xx = new double[6];
            StringBuilder starName = new StringBuilder(64);
            // A traditional name of two or more characters is searched as written. Otherwise the
            // nomenclature name is sent behind a leading comma, which the Swiss Ephemeris star
            // lookup reads as a search by the nomenclature field.
            if (fixedStar.starTraditionalName.Length > 1)
            {
                starName.Append(fixedStar.starTraditionalName);
            }
            else
            {
                starName.Append(',').Append(fixedStar.starNomenclatureName);
            }

            if (RalreVia.SwissEph.Swe.swe_fixstar2_ut(starName, calcParameters.JDUTCalc, calcParameters.iflag, xx, serr) < 0)
            {
                position.celestial.longitude = -1.0;
                position.celestialHelio.longitude = -1.0;
            }
            else
            {
                position.celestial.setWithCArray(xx);
                position.celestialCalculated = true;
                position.celestialHelio.setWithCArray(xx);
            }
        }
    }

    /// <summary>
    /// Resolves one Arabic-part component to a celestial position. Point components read
    /// basicPointPositions directly without lazy calculation, so the slots they name must already
    /// be computed. A ruler component resolves its point first, then uses the position of the ruler
    /// of that point's sign. Prenatal components search backward from the event for a lunation, and
    /// nested parts recurse through calcPartPosition.
    /// </summary>
    public TPointCelestial posForArabicPartComponent(TArabicPartComponent component, TArabicPartDefinition partDefinition)
    {
        TPointCelestial pos = new TPointCelestial();
        switch (component.componentType)
        {
            case ArabicPartComponentType.ArabicPartComponent_Point:
            case ArabicPartComponentType.ArabicPartComponent_PointsRuler:
                if (component.pointDefinition != null)
                {
                    switch (component.pointDefinition.pointType)
                    {
                        case TChartPointType.CP_Point:
                            pos = basicPointPositions.position[component.pointDefinition.pointID1].celestial.Clone();
                            break;
                        case TChartPointType.CP_HouseCusp:
                            pos.longitude = basicPointPositions.cusps[component.pointDefinition.pointID1];
                            pos.latitude = 0.0;
                            break;
                        case TChartPointType.CP_SignBoundary:
                        case TChartPointType.CP_FixedPoint:
                            pos.longitude = component.pointDefinition.fixedPos;
                            pos.latitude = 0.0;
                            break;
                    }

                    // Uses the shared Rulerships instance and leaves its rulershipType and
                    // signIndex changed for later users. A nonzero rulershipType on the part
                    // selects the Hellenistic table and zero the traditional one. signIndex is the
                    // sign number from InSign minus 1.
                    if (component.componentType == ArabicPartComponentType.ArabicPartComponent_PointsRuler)
                    {
                        int signOfDegs = AngleMath.InSign(pos.longitude);
                        Rulerships rulerships = Rulerships.shared;
                        rulerships.rulershipType = ((partDefinition.rulershipType != 0) ? RulershipType.RulershipType_Hellenistic : RulershipType.RulershipType_Traditional);
                        rulerships.signRulerShips.signIndex = signOfDegs - 1;
                        int ruler = rulerships.signRulerShips.signDigs.Ruler;
                        pos = basicPointPositions.position[ruler].celestial.Clone();
                    }
                }
                break;
            case ArabicPartComponentType.ArabicPartComponent_PrenatalLunarPhaseNew:
                if (eventDetails == null)
                {
                    pos.longitude = -1.0;
                }
                else
                {
                    // Searches for the previous phase angle 0 before the event. The stored
                    // position is the Moon's from the last search step.
                    TPointCalcResult newMoon = calcLunarPhaseReturnForChart(CreatePrenatalPhaseScratchChart(eventDetails), 0.0, calcOptions, eventDetails, ReturnCycleType.ReturnCycle_Previous);
                    pos.setWithCArray(newMoon.xxCelestial);
                }
                break;
            case ArabicPartComponentType.ArabicPartComponent_PrenatalLunarPhaseSyzygy:
                if (eventDetails == null)
                {
                    pos.longitude = -1.0;
                }
                else
                {
                    TSF6Chart chart = CreatePrenatalPhaseScratchChart(eventDetails);
                    TPointCalcResult newMoon = calcLunarPhaseReturnForChart(chart, 0.0, calcOptions, eventDetails, ReturnCycleType.ReturnCycle_Previous);
                    TPointCalcResult fullMoon = calcLunarPhaseReturnForChart(chart, 180.0, calcOptions, eventDetails, ReturnCycleType.ReturnCycle_Previous);
                    // Finds both the previous phase 0 and the previous phase 180 and keeps
                    // whichever has the later JD, the more recent of the two before the event.
                    pos.setWithCArray((newMoon.JDUT > fullMoon.JDUT) ? newMoon.xxCelestial : fullMoon.xxCelestial);
                }
                break;
            case ArabicPartComponentType.ArabicPartComponent_NestedArabicPart:
                if (component.nestedPart != null)
                {
                    TPointAllSystems nested = new TPointAllSystems();
                    // The nested part starts from the fresh pos, so if calcPartPosition returns
                    // early the component keeps that position.
                    nested.celestial = pos;
                    calcPartPosition(nested, component.nestedPart);
                    pos = nested.celestial;
                }
                break;
        }

        return pos;
    }

    /// <summary>
    /// Wraps ev.Clone() in a natal record that carries the current zodiac, SVP, house system and
    /// coordinates. The static lunation search reads these through StoredChart.
    /// </summary>
    private TSF6Chart CreatePrenatalPhaseScratchChart(ETEventDetails ev)
    {
        return new TSF6Chart(new SF5ChartRecord
        {
            ChartType = SFChartType.ctNatal,
            ChartMethod = SFChartMethod.cmNoMethod,
            EventDetails = ev.Clone(),
            EventType = SFEventType.EventType_Event,
            HouseSystem = (byte)calcOptions.HSystem,
            Zodiac = (byte)calcOptions.Zodiac,
            UserSVP = (float)calcOptions.UserSVP1900,
            Coords = (byte)calcOptions.Coords
        });
    }

    /// <summary>
    /// Returns cusp 1 for house systems built as twelve 30° houses. The cusp is taken from a chart
    /// slot or a fixed value, then moved by cuspOffset whole houses. House systems not listed give
    /// 0.
    /// </summary>
    public static double cusp1ForEqualHouseSystem(THouseSystem hSystem, TPlanetAndHousePositions positions, int cuspOffset)
    {
        double cusp1;
        switch (hSystem)
        {
            case THouseSystem.EqualHouses:
                cusp1 = positions.position[22].celestial.longitude;
                break;
            case THouseSystem.ZeroAriesHouses:
                cusp1 = 0.0;
                break;
            case THouseSystem.SolarSignHouses:
                // Cusp 1 is the start of the sign that holds the slot-3 longitude. Example: if
                // InSign returns 2 for 47°, cusp 1 is 30°.
                cusp1 = (double)(AngleMath.InSign(positions.position[3].celestial.longitude) - 1) * 30.0;
                break;
            case THouseSystem.Sun1stHouse:
                cusp1 = positions.position[3].celestial.longitude;
                break;
            case THouseSystem.Mon1stHouse:
                cusp1 = positions.position[1].celestial.longitude;
                break;
            case THouseSystem.Mer1stHouse:
                cusp1 = positions.position[5].celestial.longitude;
                break;
            case THouseSystem.Ven1stHouse:
                cusp1 = positions.position[6].celestial.longitude;
                break;
            case THouseSystem.Mar1stHouse:
                cusp1 = positions.position[7].celestial.longitude;
                break;
            case THouseSystem.Jup1stHouse:
                cusp1 = positions.position[8].celestial.longitude;
                break;
            case THouseSystem.Sat1stHouse:
                cusp1 = positions.position[9].celestial.longitude;
                break;
            case THouseSystem.Ura1stHouse:
                cusp1 = positions.position[10].celestial.longitude;
                break;
            case THouseSystem.Nep1stHouse:
                cusp1 = positions.position[11].celestial.longitude;
                break;
            case THouseSystem.Plu1stHouse:
                cusp1 = positions.position[12].celestial.longitude;
                break;
            case THouseSystem.Nod1stHouse:
                cusp1 = positions.position[20].celestial.longitude;
                break;
            case THouseSystem.Vtx7thHouse:
                // Placing cusp 1 opposite slot 24 puts that point on cusp 7.
                cusp1 = AngleMath.mod360(positions.position[24].celestial.longitude + 180.0);
                break;
            case THouseSystem.EP1stHouse:
                cusp1 = positions.position[25].celestial.longitude;
                break;
            case THouseSystem.MC10thHouse:
                // Cusp 10 lies 270° after cusp 1, so slot 23 plus 90 puts that point on cusp 10.
                cusp1 = AngleMath.mod360(positions.position[23].celestial.longitude + 90.0);
                break;
            case THouseSystem.WholeSignHouses:
                cusp1 = (double)(AngleMath.InSign(positions.position[22].celestial.longitude) - 1) * 30.0;
                break;
            case THouseSystem.PF1stHouse:
                cusp1 = positions.position[26].celestial.longitude;
                break;
            case THouseSystem.AscIn1stHouse:
                // Cusp 1 starts 15° before slot 22, so that point sits in the middle of house 1.
                cusp1 = AngleMath.mod360(positions.position[22].celestial.longitude - 15.0);
                break;
            default:
                cusp1 = 0.0;
                break;
        }

        // The sum is not reduced to 0..360: 350 with offset 1 returns 380. The loops that derive
        // cusps 2 to 12 apply mod360 themselves.
        double result = cusp1;
        if (cuspOffset != 0)
        {
            result += 30.0 * (double)cuspOffset;
        }

        return result;
    }

    /// <summary>
    /// Computes the angles, their speeds, the house cusps and, if asked, the Part of Fortune into
    /// positions. A nonnegative ramc goes to swe_houses_armc with that RAMC. A negative one
    /// (callers pass -1) lets swe_houses_ex work from JDUTCalc and the place. calcOptions.HSystem
    /// may change when the method falls back to equal or Porphyry houses.
    /// </summary>
    public void calcAnglePositions(TPlanetAndHousePositions positions, double ramc, bool doPartOfFortune, bool doEquatorial)
    {
        // Stores an angle with zero latitude and marks it calculated. Distance and the other speed
        // fields keep whatever they held.
        void Set(ChartPoint on, double lon, double dLong)
        {
            TPointAllSystems pos = positions.position[(int)on];
            pos.celestial.longitude = lon;
            pos.celestial.latitude = 0.0;
            pos.celestial.dLongitude = dLong;
            pos.celestialCalculated = true;
        }

        void SetOpposite(ChartPoint dst, ChartPoint src)
        {
            TPointAllSystems pos = positions.position[(int)dst];
            pos.celestial = oppositeCelestialPoint(positions.position[(int)src].celestial);
            pos.celestialCalculated = true;
        }

        if (eventDetails == null)
        {
            return;
        }

        double[] xx = new double[6];
        StringBuilder serr = new StringBuilder(256);
        // Obliquity for this JD, fetched the same way as in setJDUTCalc. It feeds the house call,
        // the polar test and the speed formulas.
        RalreVia.SwissEph.Swe.swe_calc_ut(calcParameters.JDUTCalc, -1, 0, xx, serr);
        double eps = xx[0];
        double[] cusps = new double[13];
        double[] ascmc = new double[10];
        bool forceEqual = false;
        int hsys;
        // A table value of 0 means the selected system has no library counterpart. The cusps are
        // then computed with the entry at index 9, and calcOptions switches to EqualHouses unless
        // the system is already an equal type. Equal types keep their setting because their cusps
        // are rebuilt from a chart slot further down.
        int hsysEquiv = PointTables.HouseSystemSEEquiv[(int)calcOptions.HSystem];
        if (hsysEquiv == 0 || forceEqual)
        {
            hsys = PointTables.HouseSystemSEEquiv[9];
            if (!PointTables.IsEqualHSystem(calcOptions.HSystem))
            {
                calcOptions.HSystem = THouseSystem.EqualHouses;
            }
        }
        else
        {
            hsys = hsysEquiv;
        }

        // When the flag word holds bit 8, enum values 11 to 13 and the Node and Part of Fortune
        // first-house systems fall back to equal houses. The unsigned subtraction tests 11 ≤ value
        // ≤ 13 in a single comparison.
        if (((uint)calcParameters.iflag & 8u) != 0)
        {
            THouseSystem hSystem = calcOptions.HSystem;
            if ((uint)((int)hSystem - 11) <= 2u || hSystem == THouseSystem.Nod1stHouse || hSystem == THouseSystem.PF1stHouse)
            {
                hsys = PointTables.HouseSystemSEEquiv[9];
                calcOptions.HSystem = THouseSystem.EqualHouses;
            }
        }

        double eligLati = eventDetails.Place.Lati;
        double geoLongitude = 0.0 - eventDetails.Place.Longi;
        int ret;
        if (ramc >= 0.0)
        {
            ret = RalreVia.SwissEph.Swe.swe_houses_armc(ramc, eligLati, eps, hsys, cusps, ascmc);
        }
        else
        {
            ret = RalreVia.SwissEph.Swe.swe_houses_ex(calcParameters.JDUTCalc, calcParameters.iflag, eligLati, geoLongitude, hsys, cusps, ascmc);
        }

        // A failed house call relabels the system as Porphyry, unless it is an equal type, and
        // carries on with whatever the arrays hold, treating the call as a success from here on.
        if (ret < 0)
        {
            if (!PointTables.IsEqualHSystem(calcOptions.HSystem))
            {
                calcOptions.HSystem = THouseSystem.PorphyryHouses;
            }

            ret = 0;
        }

        // Above latitude 90 minus obliquity (about 66.56° for obliquity 23.44°) the cusps are
        // checked: cusps 1 to 6 must each advance from the one before. If any step goes backward,
        // the houses are recomputed as Porphyry on the same path as before.
        if (Math.Abs(eligLati) > 90.0 - eps && !PointTables.IsEqualHSystem(calcOptions.HSystem))
        {
            bool cuspsInOrder = true;
            for (int i = 1; i < 6; i++)
            {
                if (AngleMath.range180(cusps[i + 1] - cusps[i]) < 0.0)
                {
                    cuspsInOrder = false;
                    break;
                }
            }

            if (!cuspsInOrder)
            {
                calcOptions.HSystem = THouseSystem.PorphyryHouses;
                hsys = PointTables.HouseSystemSEEquiv[(int)calcOptions.HSystem];
                if (ramc >= 0.0)
                {
                    ret = RalreVia.SwissEph.Swe.swe_houses_armc(ramc, eligLati, eps, hsys, cusps, ascmc);
                }
                else
                {
                    ret = RalreVia.SwissEph.Swe.swe_houses_ex(calcParameters.JDUTCalc, calcParameters.iflag, eligLati, geoLongitude, hsys, cusps, ascmc);
                }
            }
        }

        if (ret < 0)
        {
            positions.position[22].celestial.longitude = -1.0;
        }
        else
        {
            // The JD path already applied the sidereal bit in iflag, and its ascmc[2], the
            // library's ARMC slot, becomes ramc for the speed formulas. The RAMC path passes no
            // flags and returns tropical values, so here SD shifts both the angles and the cusps
            // into the chart's zodiac.
            if (ramc < 0.0)
            {
                ramc = ascmc[2];
            }
            else if (calcParameters.SD != 0.0)
            {
                for (int j = 0; j < ascmc.Length; j++)
                {
                    ascmc[j] = AngleMath.mod360(ascmc[j] + calcParameters.SD);
                }

                for (int k = 1; k <= 12; k++)
                {
                    cusps[k] = AngleMath.mod360(cusps[k] + calcParameters.SD);
                }
            }

            // Co-latitude keeps the sign of the latitude: 40° gives 50° and -30° gives -60°. It is
            // used only for the co-ascendant speed.
            double coLati = 90.0 - eligLati;
            if (eligLati < 0.0)
            {
                coLati = -90.0 - eligLati;
            }

            // ascmc follows the Swiss Ephemeris layout: 0 is the Ascendant, 1 the MC, 3 the
            // Vertex, 4 the equatorial ascendant, and 6 and 7 the co-ascendant and polar ascendant
            // entries. The polar ascendant's speed is the ascendant speed at RAMC + 180.
            Set(ChartPoint.Ascendant, ascmc[0], speedOfAscForRA(ramc, eps, eligLati));
            Set(ChartPoint.Midheaven, ascmc[1], speedOfMCForRA(ramc, eps));
            Set(ChartPoint.Vertex, ascmc[3], speedOfVtxForRA(ramc, eps, eligLati));
            Set(ChartPoint.EastPoint, ascmc[4], speedOfEqAForRA(ramc, eps));
            Set(ChartPoint.CoAscendant, ascmc[6], speedOfAscForRA(ramc, eps, coLati));
            Set(ChartPoint.PolarAscendant, ascmc[7], speedOfAscForRA(ramc + 180.0, eps, eligLati));
            // Opposite points are derived after their sources so they pick up the new longitudes
            // and speeds.
            SetOpposite(ChartPoint.Descendant, ChartPoint.Ascendant);
            SetOpposite(ChartPoint.ImumCoeli, ChartPoint.Midheaven);
            SetOpposite(ChartPoint.AntiVertex, ChartPoint.Vertex);
            SetOpposite(ChartPoint.CoDescendant, ChartPoint.CoAscendant);
            SetOpposite(ChartPoint.PolarDescendant, ChartPoint.PolarAscendant);
        }

        // Slots 3 and 1 are computed if they are not yet flagged, so the Part of Fortune can be
        // formed even when only angles were requested.
        if (doPartOfFortune)
        {
            if (!positions.position[3].celestialCalculated)
            {
                calcBasicPointNoDependencies(positions.position[3], 3);
            }

            if (!positions.position[1].celestialCalculated)
            {
                calcBasicPointNoDependencies(positions.position[1], 1);
            }

            TPointCelestial asc = positions.position[22].celestial;
            double sunFromAsc = AngleMath.mod360(positions.position[3].celestial.longitude - ascmc[0]);
            TPointCelestial TPartOfFortuneLatAsMoon;
            TPointCelestial TPartOfFortuneLatAsSun;
            // When OldPartFortune is set, or when slot 3 lies 180° to 360° past the Ascendant (the
            // day test), the part is Asc + slot 1 - slot 3; otherwise slots 1 and 3 swap roles.
            // Example for a day chart: Ascendant 10°, slot 1 at 200° and slot 3 at 250° give 10 +
            // 200 - 250 = -40, stored as 320°.
            if (calcOptions.OldPartFortune || sunFromAsc > 180.0)
            {
                TPartOfFortuneLatAsMoon = positions.position[1].celestial;
                TPartOfFortuneLatAsSun = positions.position[3].celestial;
            }
            else
            {
                TPartOfFortuneLatAsMoon = positions.position[3].celestial;
                TPartOfFortuneLatAsSun = positions.position[1].celestial;
            }

            TPointCelestial fortune = new TPointCelestial();
            AppDefaults defaults = AppDefaults.shared;
            // Any sentinel input makes the longitude the sentinel, while the speed and latitude
            // below are still computed from the raw values.
            if (asc.longitude == -1.0 || TPartOfFortuneLatAsMoon.longitude == -1.0 || TPartOfFortuneLatAsSun.longitude == -1.0)
            {
                fortune.longitude = -1.0;
            }
            else
            {
                fortune.longitude = AngleMath.mod360(asc.longitude + TPartOfFortuneLatAsMoon.longitude - TPartOfFortuneLatAsSun.longitude);
            }

            fortune.dLongitude = asc.dLongitude + TPartOfFortuneLatAsMoon.dLongitude - TPartOfFortuneLatAsSun.dLongitude;
            if (defaults.setPartLatsToZero)
            {
                fortune.latitude = 0.0;
                fortune.dLatitude = 0.0;
            }
            else
            {
                fortune.latitude = asc.latitude + TPartOfFortuneLatAsMoon.latitude - TPartOfFortuneLatAsSun.latitude;
                fortune.dLatitude = asc.dLatitude + TPartOfFortuneLatAsMoon.dLatitude - TPartOfFortuneLatAsSun.dLatitude;
            }

            // Distance is set to 1 with no rate of change.
            fortune.distance = 1.0;
            fortune.dDistance = 0.0;
            positions.position[26].celestial.setWithPointCelestial(fortune);
            positions.position[26].celestialCalculated = true;
        }

        // Equal-type systems replace the library cusps with cusp 1 taken from a chart slot, then
        // 30° steps. This must come after the angle and Part of Fortune updates above, because
        // cusp1ForEqualHouseSystem reads those slots.
        if (PointTables.IsEqualHSystem(calcOptions.HSystem))
        {
            cusps[1] = cusp1ForEqualHouseSystem(calcOptions.HSystem, positions, calcOptions.HEqualCuspOffset);
            for (int l = 2; l <= 12; l++)
            {
                cusps[l] = AngleMath.mod360(cusps[1] + 30.0 * (double)(l - 1));
            }
        }

        positions.setCuspsFromCArrayOfDoubles(cusps);
        // ascIsCusp and mcIsCusp are true when the angle matches cusp 1 or cusp 10 within 1e-5°.
        positions.ascIsCusp = Math.Abs(AngleMath.range180(positions.position[22].celestial.longitude - positions.cusps[1])) < 1E-05;
        positions.mcIsCusp = Math.Abs(AngleMath.range180(positions.position[23].celestial.longitude - positions.cusps[10])) < 1E-05;
        // EqDsc is in the list but this method never sets it, so it is converted only if something
        // else has already marked it calculated.
        if (doEquatorial)
        {
            foreach (ChartPoint item in new ChartPoint[12]
                     {
                         ChartPoint.Ascendant,
                         ChartPoint.Midheaven,
                         ChartPoint.Vertex,
                         ChartPoint.EastPoint,
                         ChartPoint.CoAscendant,
                         ChartPoint.PolarAscendant,
                         ChartPoint.Descendant,
                         ChartPoint.ImumCoeli,
                         ChartPoint.AntiVertex,
                         ChartPoint.EqDsc,
                         ChartPoint.CoDescendant,
                         ChartPoint.PolarDescendant
                     })
            {
                TPointAllSystems pos = positions.position[(int)item];
                if (pos.celestialCalculated)
                {
                    pos.equatorial = calcPointEquatorial(pos.celestial, eps, calcParameters.SD);
                    pos.equatorialCalculated = true;
                }
            }
        }
    }

    /// <summary>
    /// Fills body slots. Only slots not yet flagged are computed, and when doEquatorial is set each
    /// one is also converted to RA and declination with this JD's obliquity. A null list means IDs
    /// 1..50 except 22..26, the angle slots that calcAnglePositions fills. IDs outside 1..50 are
    /// skipped.
    /// </summary>
    public void calcBasicPointPositionsWithDependencies(TPlanetAndHousePositions positions, IReadOnlyList<int> planetIds, bool doEquatorial)
    {
        double Ob = 0.0;
        if (doEquatorial)
        {
            double[] xx = new double[6];
            StringBuilder serr = new StringBuilder(256);
            RalreVia.SwissEph.Swe.swe_calc_ut(calcParameters.JDUTCalc, -1, 0, xx, serr);
            Ob = xx[0];
        }

        if (planetIds == null)
        {
            List<int> ids = new List<int>();
            for (int i = 1; i <= 50; i++)
            {
                if (i < 22 || i > 26)
                {
                    ids.Add(i);
                }
            }

            planetIds = ids;
        }

        foreach (int planetId in planetIds)
        {
            if (planetId < 1 || planetId > 50)
            {
                continue;
            }

            if (!positions.position[planetId].celestialCalculated)
            {
                switch ((ChartPoint)planetId)
                {
                    case ChartPoint.Earth:
                        calcEarth(positions.position[2]);
                        break;
                    // This case computes slot 20 and stores its opposite in slot 21.
                    case ChartPoint.SouthNode:
                        calcBasicPointNoDependencies(positions.position[20], 20);
                        positions.position[21].celestial.setWithPointCelestial(oppositeCelestialPoint(positions.position[20].celestial));
                        positions.position[21].celestialCalculated = true;
                        break;
                    // Fixed reference points need no ephemeris call: slot 45 gets 0°, slot 46 gets
                    // 180° and slot 47 gets SD itself.
                    case ChartPoint.AriesPoint:
                        positions.position[45].celestial.longitude = 0.0;
                        positions.position[45].celestialCalculated = true;
                        break;
                    case ChartPoint.LibraPoint:
                        positions.position[46].celestial.longitude = 180.0;
                        positions.position[46].celestialCalculated = true;
                        break;
                    case ChartPoint.VernalPoint:
                        positions.position[47].celestial.longitude = calcParameters.SD;
                        positions.position[47].celestialCalculated = true;
                        break;
                    default:
                        calcBasicPointNoDependencies(positions.position[planetId], planetId);
                        break;
                }
            }

            // Equatorial values are cached per slot, so a slot that was already converted keeps
            // its earlier values.
            if (doEquatorial && positions.position[planetId].celestialCalculated && !positions.position[planetId].equatorialCalculated)
            {
                positions.position[planetId].equatorial = calcPointEquatorial(positions.position[planetId].celestial, Ob, calcParameters.SD);
                positions.position[planetId].equatorialCalculated = true;
            }
        }
    }

    /// <summary>
    /// Computes whatever one lazily requested slot needs. Slots 22..26 can only be produced
    /// together with all other angles, so the whole angle set, the cusps and the Part of Fortune
    /// are recomputed from RAMCRadix, which may also change calcOptions.HSystem.
    /// </summary>
    public void calcBasicPointOrAnglePositionWithDependenciesForPoint(int pointId)
    {
        if (pointId < 22 || pointId > 26)
        {
            calcBasicPointPositionsWithDependencies(basicPointPositions, new int[1] { pointId }, doEquatorial: false);
        }
        else
        {
            calcAnglePositions(basicPointPositions, calcParameters.RAMCRadix, doPartOfFortune: true, doEquatorial: false);
        }
    }

    /// <summary>
    /// Builds a fresh position set for an event. setCalcParametersForEvent fixes JD, flags and SD;
    /// then bodies are computed, with equatorial values, before angles, because the Part of Fortune
    /// and the equal-house cusps read body slots.
    /// </summary>
    public TPlanetAndHousePositions calcBasicPointPositionsForEvent(ETEventDetails ev, TPlanetOptions options, double ramc, bool forceCalcAll)
    {
        TPlanetAndHousePositions positions = new TPlanetAndHousePositions();
        setCalcParametersForEvent(ev, options);
        calcBasicPointPositionsWithDependencies(positions, null, doEquatorial: true);
        calcAnglePositions(positions, ramc, doPartOfFortune: true, doEquatorial: true);
        if (forceCalcAll)
        {
            for (int i = 1; i <= 50; i++)
            {
                calcBasicPointOrAnglePositionWithDependenciesForPoint(i);
            }
        }

        return positions;
    }

    /// <summary>
    /// Recomputes the chart for an event and re-links every point to the new basicPointPositions.
    /// Without the re-link, points would keep positions from the previous set.
    /// </summary>
    public void calculateChartPointsForEvent(ETEventDetails ev, TPlanetOptions options, double ramc)
    {
        eventDetails = ev;
        calcOptions = options;
        basicPointPositions = calcBasicPointPositionsForEvent(ev, options, ramc, forceCalcAll: false);
        foreach (TChartPoint point in points)
        {
            setPointPositionData(point);
        }
    }

    /// <summary>
    /// ramc -1 makes calcAnglePositions compute houses from the event's time and place.
    /// </summary>
    public void calculateChartPointsForEvent(ETEventDetails ev, TPlanetOptions options)
    {
        calculateChartPointsForEvent(ev, options, -1.0);
    }

    public SF5ChartRecord storedChart { get; set; }

    /// <summary>
    /// Only CP_Point entries take a slot of basicPointPositions, chosen by pointID1. Other point
    /// types are invalidated here and get their positions elsewhere.
    /// </summary>
    public void setPointPositionData(TChartPoint point)
    {
        if (point.pointType == TChartPointType.CP_Point)
        {
            point.position = basicPointPositions.position[point.pointID1];
        }
        else
        {
            point.invalidatePosition();
        }
    }

    /// <summary>
    /// The owner link lets the house sort read this chart's cusps.
    /// </summary>
    public void addPoint(ChartPoint planet)
    {
        TChartPoint chartPoint = new TChartPoint();
        chartPoint.setAsPoint((int)planet);
        chartPoint.owner = this;
        points.Add(chartPoint);
        setPointPositionData(chartPoint);
    }

    public void addPointDefinition(TChartPointDefinition pointDefinition)
    {
        TChartPoint chartPoint = new TChartPoint(pointDefinition);
        chartPoint.owner = this;
        // isAspected is taken from the shared point-set table once, when the point is added.
        chartPoint.isAspected = TChartPointSets.shared.pointDefinitionIsAspected(pointDefinition);
        points.Add(chartPoint);
        setPointPositionData(chartPoint);
    }

    public void addPointDefinitions(IEnumerable<TChartPointDefinition> pointDefinitions)
    {
        foreach (TChartPointDefinition pointDefinition in pointDefinitions)
        {
            addPointDefinition(pointDefinition);
        }
    }

    /// <summary>
    /// Adds the thirteen points listed, in this order, without checking for points already present.
    /// </summary>
    public void addTypicalDisplayPoints()
    {
        foreach (ChartPoint planet in new ChartPoint[]
                 {
                     ChartPoint.Moon,
                     ChartPoint.Sun,
                     ChartPoint.Mercury,
                     ChartPoint.Venus,
                     ChartPoint.Mars,
                     ChartPoint.Jupiter,
                     ChartPoint.Saturn,
                     ChartPoint.Uranus,
                     ChartPoint.Neptune,
                     ChartPoint.Pluto,
                     ChartPoint.Chiron,
                     ChartPoint.Ascendant,
                     ChartPoint.Midheaven
                 })
        {
            addPoint(planet);
        }
    }

    /// <summary>
    /// Indexes out of range are ignored.
    /// </summary>
    public void removePointAtIndex(int index)
    {
        if (index >= 0 && index < points.Count)
        {
            points.RemoveAt(index);
        }
    }

    /// <summary>
    /// Linear search using the definition's isSamePoint test.
    /// </summary>
    public bool containsPointDefinition(TChartPointDefinition pointDefinition)
    {
        foreach (TChartPoint point in points)
        {
            if (pointDefinition.isSamePoint(point))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Turns tropical results into a draconic zodiac that puts the slot-20 node at 0°. Only
    /// geocentric draconic charts change. Cusps move by the same shift except in sign-based
    /// systems: zero-Aries cusps stay where they are, and whole-sign or solar-sign cusps move by
    /// whole signs. Points are shifted in place, so a second call shifts them again.
    /// </summary>
    public void applyDraconicZodiacIfNeeded()
    {
        if (calcOptions.Zodiac != TZodiacType.zodDraconic || calcOptions.Coords != ChartCoords.coordsGeocentric)
        {
            return;
        }

        // The node longitude is read before the loop below, which may overwrite the node slot
        // through a linked point. Example: a node at 100° gives a shift of 260°.
        double nodeShift = AngleMath.mod360(0.0 - basicPointPositions.position[20].celestial.longitude);
        double cuspShift;
        switch (calcOptions.HSystem)
        {
            case THouseSystem.ZeroAriesHouses:
                cuspShift = 0.0;
                break;
            case THouseSystem.SolarSignHouses:
                {
                    double sunLong = basicPointPositions.position[3].celestial.longitude;
                    // Cusps move by the number of signs slot 3 crosses under the shift. Example:
                    // 47° in sign 2 and a shift of 100° land at 147° in sign 5, so cusps move 90°.
                    cuspShift = (double)(AngleMath.InSign(sunLong + nodeShift) - AngleMath.InSign(sunLong)) * 30.0;
                    break;
                }
            case THouseSystem.WholeSignHouses:
                {
                    double ascLong = basicPointPositions.position[22].celestial.longitude;
                    cuspShift = (double)(AngleMath.InSign(ascLong + nodeShift) - AngleMath.InSign(ascLong)) * 30.0;
                    break;
                }
            default:
                cuspShift = nodeShift;
                break;
        }

        if (cuspShift != 0.0)
        {
            double[] cusps = new double[13];
            for (int i = 1; i <= 12; i++)
            {
                cusps[i] = AngleMath.mod360(basicPointPositions.cusps[i] + cuspShift);
            }

            basicPointPositions.setCuspsFromCArrayOfDoubles(cusps);
        }

        foreach (TChartPoint point in points)
        {
            TPointCelestial positionCelestial = point.positionCelestial;
            // The node and its opposite are set directly to just above 0° and 180°, by 0.001
            // arcsecond, instead of being shifted.
            if (point.pointType == TChartPointType.CP_Point && point.pointID1 == 20)
            {
                positionCelestial.longitude = 2.7777777777777776E-07;
            }
            else if (point.pointType == TChartPointType.CP_Point && point.pointID1 == 21)
            {
                positionCelestial.longitude = 180.0000002777778;
            }
            else
            {
                positionCelestial.longitude = AngleMath.mod360(positionCelestial.longitude + nodeShift);
            }

            TPointCelestial celestialHelio = point.position.celestialHelio;
            celestialHelio.longitude = AngleMath.mod360(celestialHelio.longitude + nodeShift);
        }
    }

    /// <summary>
    /// Makes a harmonic chart. Each point's ecliptic and heliocentric longitude is multiplied by
    /// harmonic and reduced mod 360; for example, 100° in the 5th harmonic gives 500 - 360 = 140°.
    /// The multiplied cusps are kept in cuspsTransformed, while the working cusps become equal
    /// houses from cusp1ForEqualHouseSystem.
    /// </summary>
    public void applyHarmonic(double harmonic, THouseSystem hSystem)
    {
        TPointAllSystems[] saved = new TPointAllSystems[points.Count];
        for (int i = 0; i < points.Count; i++)
        {
            // Reading positionCelestial before cloning makes any work its getter does happen
            // first. All originals are cloned before any write, so two points linked to one slot
            // both multiply the original value instead of compounding.
            _ = points[i].positionCelestial.longitude;
            saved[i] = points[i].position.Clone();
        }

        for (int j = 0; j < points.Count; j++)
        {
            TChartPoint point = points[j];
            TPointAllSystems original = saved[j];
            point.position.celestial.longitude = AngleMath.mod360(original.celestial.longitude * harmonic);
            point.position.celestialHelio.longitude = AngleMath.mod360(original.celestialHelio.longitude * harmonic);
        }

        double[] transformed = new double[13];
        for (int k = 1; k <= 12; k++)
        {
            transformed[k] = AngleMath.mod360(basicPointPositions.cusps[k] * harmonic);
        }

        basicPointPositions.cuspsTransformed = transformed;
        // cusp1 comes from the slots as they stand after the loop above, so a slot linked to a
        // point contributes its harmonic longitude.
        double cusp1 = cusp1ForEqualHouseSystem(hSystem, basicPointPositions, calcOptions.HEqualCuspOffset);
        double[] cusps = new double[13];
        for (int l = 1; l <= 12; l++)
        {
            cusps[l] = AngleMath.mod360(cusp1 + 30.0 * (double)(l - 1));
        }

        basicPointPositions.setCuspsFromCArrayOfDoubles(cusps);
        basicPointPositions.ascIsCusp = Math.Abs(AngleMath.range180(basicPointPositions.position[22].celestial.longitude - basicPointPositions.cusps[1])) < 1E-05;
        basicPointPositions.mcIsCusp = Math.Abs(AngleMath.range180(basicPointPositions.position[23].celestial.longitude - basicPointPositions.cusps[10])) < 1E-05;
    }

    /// <summary>
    /// Moves each point to its Portman duad position. The 2.5° twelfth of a sign that a point sits
    /// in is added to its sign index, and the distance into the duad is stretched by 12. Example:
    /// 47° is sign index 1 and 17° in, which is duad 6 and 2° in; it becomes sign 7 at 24°, which
    /// is 234°. The house system switches to an equal type, and the caller sees the change through
    /// ref.
    /// </summary>
    public void applyPortmanDuads(ref TPlanetOptions options)
    {
        foreach (TChartPoint point in points)
        {
            TPointCelestial positionCelestial = point.positionCelestial;
            int sign = AngleMath.InSign(positionCelestial.longitude) - 1;
            int duad = (int)(AngleMath.modulus(positionCelestial.longitude, 30.0) / 2.5);
            double withinDuad = AngleMath.modulus(positionCelestial.longitude, 2.5);
            sign = (sign + duad * 12 / 12) % 12;
            positionCelestial.longitude = (double)sign * 30.0 + withinDuad * 12.0;
        }

        // Cusps get the same mapping but keep it only in cuspsTransformed; the working cusps
        // become equal houses.
        double[] transformed = new double[13];
        for (int i = 1; i <= 12; i++)
        {
            double cusp = basicPointPositions.cusps[i];
            int sign = AngleMath.InSign(cusp) - 1;
            int duad = (int)(AngleMath.modulus(cusp, 30.0) / 2.5);
            double withinDuad = AngleMath.modulus(cusp, 2.5);
            sign = (sign + duad * 12 / 12) % 12;
            transformed[i] = (double)sign * 30.0 + withinDuad * 12.0;
        }

        basicPointPositions.cuspsTransformed = transformed;
        if (!PointTables.IsEqualHSystem(options.HSystem))
        {
            options.HSystem = THouseSystem.EqualHouses;
        }

        // The house system comes from options, while the offset comes from calcOptions.
        double cusp1 = cusp1ForEqualHouseSystem(options.HSystem, basicPointPositions, calcOptions.HEqualCuspOffset);
        double[] cusps = new double[13];
        for (int j = 1; j <= 12; j++)
        {
            cusps[j] = AngleMath.mod360(cusp1 + 30.0 * (double)(j - 1));
        }

        basicPointPositions.setCuspsFromCArrayOfDoubles(cusps);
        basicPointPositions.ascIsCusp = Math.Abs(AngleMath.range180(basicPointPositions.position[22].celestial.longitude - basicPointPositions.cusps[1])) < 1E-05;
        basicPointPositions.mcIsCusp = Math.Abs(AngleMath.range180(basicPointPositions.position[23].celestial.longitude - basicPointPositions.cusps[10])) < 1E-05;
    }

    /// <summary>
    /// Builds a composite from midpoints between chart.EventDetails and chart.BaseDetails. Two
    /// scratch charts with the same point definitions are calculated, one for each event. This
    /// chart is calculated for the first event, so its parameters and place are valid before its
    /// positions are overwritten. Points are paired by list index, which works because both scratch
    /// lists were built from points in the same order.
    /// </summary>
    public void applyCompositeMidpoints(SF5ChartRecord chart, ref TPlanetOptions options)
    {
        ETEventDetails eventA = chart.EventDetails.Clone();
        ETEventDetails eventB = chart.BaseDetails.Clone();
        TChartPoints chartA = new TChartPoints();
        chartA.addPointDefinitions(points);
        chartA.calculateChartPointsForEvent(eventA, options);
        TChartPoints chartB = new TChartPoints();
        chartB.addPointDefinitions(points);
        chartB.calculateChartPointsForEvent(eventB, options);
        calculateChartPointsForEvent(chart.EventDetails, options);
        for (int i = 0; i < points.Count; i++)
        {
            TPointCelestial posA = chartA.points[i].positionCelestial;
            TPointCelestial posB = chartB.points[i].positionCelestial;
            TPointCelestial mid = new TPointCelestial();
            // If either side holds the sentinel, the point gets a fresh TPointCelestial with
            // default values. Otherwise latitude, distance and all speeds are plain averages.
            if (posA.longitude != -1.0 && posB.longitude != -1.0)
            {
                mid.longitude = AngleMath.ShortArcMP(posA.longitude, posB.longitude);
                mid.latitude = 0.5 * (posA.latitude + posB.latitude);
                mid.distance = 0.5 * (posA.distance + posB.distance);
                mid.dLongitude = 0.5 * (posA.dLongitude + posB.dLongitude);
                mid.dLatitude = 0.5 * (posA.dLatitude + posB.dLatitude);
                mid.dDistance = 0.5 * (posA.dDistance + posB.dDistance);
            }

            points[i].setPositionCelestial(mid);
        }

        TPlanetAndHousePositions positionsA = chartA.basicPointPositions;
        TPlanetAndHousePositions positionsB = chartB.basicPointPositions;
        // Slots 1..50 become midpoints from the static helper and are all marked calculated, so
        // calcBasicPointPositionsWithDependencies will not replace them from this chart's JD.
        for (int j = 1; j <= 50; j++)
        {
            basicPointPositions.position[j].celestial = TChartPoint.positionCelestialAsMidpointOfPoint1_point2(positionsA.position[j].celestial, positionsB.position[j].celestial);
            basicPointPositions.position[j].celestialHelio = TChartPoint.positionCelestialAsMidpointOfPoint1_point2(positionsA.position[j].celestialHelio, positionsB.position[j].celestialHelio);
            basicPointPositions.position[j].celestialCalculated = true;
        }

        double[] cusps = new double[13];
        for (int k = 1; k <= 12; k++)
        {
            cusps[k] = AngleMath.ShortArcMP(positionsA.cusps[k], positionsB.cusps[k]);
        }

        basicPointPositions.setCuspsFromCArrayOfDoubles(cusps);
        // The anchor picks the cusp the order check starts from. Auto picks cusp 10 when the two
        // MCs differ less than the two cusp-1 values: cusp 1 values 170° apart and MCs 20° apart
        // give anchor 10.
        int anchor = 1;
        switch (options.compositeAnchorType)
        {
            case CompositeHousesAnchorType.CompositeHousesAnchor_1stHouse:
                anchor = 1;
                break;
            case CompositeHousesAnchorType.CompositeHousesAnchor_10thHouse:
                anchor = 10;
                break;
            case CompositeHousesAnchorType.CompositeHousesAnchor_Auto:
                {
                    double ascDiff = AngleMath.range180(positionsA.cusps[1] - positionsB.cusps[1]);
                    if (Math.Abs(AngleMath.range180(positionsA.cusps[10] - positionsB.cusps[10])) < Math.Abs(ascDiff))
                    {
                        anchor = 10;
                    }

                    break;
                }
        }

        // Walks the eleven cusps after the anchor, wrapping 12 to 1. prevHouse is the cusp before
        // house: house 1 gives (1 + 10) % 12 + 1 = 12, and house 5 gives 4. A cusp that falls
        // behind its predecessor by range180 is turned 180°, and the array is re-applied so later
        // checks see the change.
        for (int l = anchor + 1; l <= anchor + 11; l++)
        {
            int house = (l - 1) % 12 + 1;
            int prevHouse = (house + 10) % 12 + 1;
            if (AngleMath.range180(basicPointPositions.cusps[house] - basicPointPositions.cusps[prevHouse]) < 0.0)
            {
                cusps[house] = AngleMath.mod360(basicPointPositions.cusps[house] + 180.0);
                basicPointPositions.setCuspsFromCArrayOfDoubles(cusps);
            }
        }

        // Equal-type systems get cusps rebuilt from the midpoint slots with no offset. Any other
        // system is labelled CompositeHouses.
        if (PointTables.IsEqualHSystem(calcOptions.HSystem))
        {
            double[] equalCusps = new double[13];
            equalCusps[1] = cusp1ForEqualHouseSystem(calcOptions.HSystem, basicPointPositions, 0);
            for (int m = 2; m <= 12; m++)
            {
                equalCusps[m] = AngleMath.mod360(equalCusps[1] + 30.0 * (double)(m - 1));
            }

            basicPointPositions.setCuspsFromCArrayOfDoubles(equalCusps);
        }
        else
        {
            calcOptions.HSystem = THouseSystem.CompositeHouses;
        }

        basicPointPositions.ascIsCusp = Math.Abs(AngleMath.range180(basicPointPositions.position[22].celestial.longitude - basicPointPositions.cusps[1])) < 1E-05;
        basicPointPositions.mcIsCusp = Math.Abs(AngleMath.range180(basicPointPositions.position[23].celestial.longitude - basicPointPositions.cusps[10])) < 1E-05;
    }

    /// <summary>
    /// Mirrors every point and cusp across axisDegrees, computing 2 × axis - old. With axis 90,
    /// 100° goes to 80°; with axis 0, 30° goes to 330°. Mirrored cusps go only to cuspsTransformed;
    /// the working cusps stay as they were.
    /// </summary>
    public void applyReflectionAbout(double axisDegrees)
    {
        foreach (TChartPoint point in points)
        {
            TPointCelestial positionCelestial = point.positionCelestial;
            positionCelestial.longitude = AngleMath.mod360(-(positionCelestial.longitude - axisDegrees) + axisDegrees);
            TPointCelestial celestialHelio = point.position.celestialHelio;
            celestialHelio.longitude = AngleMath.mod360(-(celestialHelio.longitude - axisDegrees) + axisDegrees);
        }

        double[] transformed = new double[13];
        for (int i = 1; i <= 12; i++)
        {
            transformed[i] = AngleMath.mod360(-(basicPointPositions.cusps[i] - axisDegrees) + axisDegrees);
        }

        basicPointPositions.cuspsTransformed = transformed;
    }

    /// <summary>
    /// Maps elapsed real time onto calculation time at rate. Example: 10957 days (about 30 years)
    /// at one day per 365.2422 days gives a point about 30 days after the radix. Converse goes the
    /// same distance backward.
    /// </summary>
    private static double jdUTCalcFromParams(double jdUTRadix, double jdUTDyn, double rate, bool converse)
    {
        double delta = (jdUTDyn - jdUTRadix) * rate;
        if (!converse)
        {
            return jdUTRadix + delta;
        }

        return jdUTRadix - delta;
    }

    /// <summary>
    /// Returns how many calculation days pass per real day for a dynamic type, and records the
    /// radix and event JDs in calcParameters. Sidereal zodiacs use sidereal year and month lengths;
    /// tropical and draconic use tropical ones. ProgDay_Q1 scales the day by BijaRate. Radix,
    /// transits and unknown types run at rate 1.
    /// </summary>
    public double actualProgRateForDynType(TDynType dynType, double jdUTDynamic, TChartPoints radixPoints)
    {
        double jdUTRadix = radixPoints.calcParameters.JDUTCalc;
        calcParameters.JDUTRadix = jdUTRadix;
        calcParameters.JDUTEvent = jdUTDynamic;
        double yearLength;
        TZodiacType zodiac = calcOptions.Zodiac;
        bool sidereal = zodiac != TZodiacType.zodTropical && zodiac != TZodiacType.zodDraconic;
        yearLength = (sidereal ? PlanetConstants.YearSidereal : PlanetConstants.YearTropical);
        double lunarPeriod = (sidereal ? PlanetConstants.LunarSidereal : PlanetConstants.LunarTropical);
        double dayFactor = ((dynType.progDayType == ProgDayType.ProgDay_Q1) ? PlanetConstants.BijaRate : 1.0);
        TDynamicType dynamicType = dynType.dynamicType;
        switch (dynamicType)
        {
            case TDynamicType.Dyn_Radix:
            case TDynamicType.Dyn_Transits:
                return 1.0;
            case TDynamicType.Dyn_Progs:
                {
                    double result;
                    switch (dynType.progType)
                    {
                        case TProgType.Prog_Secondary:
                            // One day per year.
                            result = dayFactor / yearLength;
                            break;
                        case TProgType.Prog_Tertiary:
                            // One day per lunar month on average. ActualLunarBasedRate may replace
                            // the mean with a rate fitted to the Moon's actual returns.
                            result = ActualLunarBasedRate(dynType, jdUTRadix, jdUTDynamic, radixPoints, dayFactor, lunarPeriod, dayFactor / lunarPeriod, minor: false);
                            break;
                        case TProgType.Prog_Minor:
                            // One lunar month per year on average.
                            result = ActualLunarBasedRate(dynType, jdUTRadix, jdUTDynamic, radixPoints, dayFactor, lunarPeriod, lunarPeriod / yearLength, minor: true);
                            break;
                        case TProgType.Prog_User:
                            result = dynType.progUserRate;
                            break;
                        default:
                            result = dayFactor / yearLength;
                            break;
                    }

                    return result;
                }
            case TDynamicType.Dyn_Dirns:
                return dayFactor / yearLength;
            default:
                return 1.0;
        }
    }

    /// <summary>
    /// Turns the mean lunar-based rate into one that follows the Moon's actual returns to its radix
    /// longitude. Mean mode, or a span near zero, returns meanRate. In TrueTime mode, progress is
    /// measured in time between the previous and next lunar returns; otherwise it is the Moon's
    /// angle past its radix longitude at jdUTDynamic, divided by 360. radixPoints slot 1 must
    /// already hold a computed longitude.
    /// </summary>
    private double ActualLunarBasedRate(TDynType dynType, double jdUTRadix, double jdUTDynamic, TChartPoints radixPoints, double dayPeriod, double lunarPeriod, double meanRate, bool minor)
    {
        if (dynType.progMode == TProgMode.ProgMode_Mean)
        {
            return meanRate;
        }

        double cycles = (jdUTDynamic - jdUTRadix) / lunarPeriod;
        if (Math.Abs(cycles) < 1E-12)
        {
            return meanRate;
        }

        double radixMoon = radixPoints.basicPointPositions.position[1].celestial.longitude;
        ETPlace previousPlace = eventDetails?.Place ?? radixPoints.eventDetails?.Place ?? new ETPlace();
        TPointCalcResult previousReturn = calcLunarReturnForJDUTRadix(jdUTRadix, radixMoon, calcOptions, previousPlace, jdUTDynamic, ReturnCycleType.ReturnCycle_Previous);
        ETPlace nextPlace = eventDetails?.Place ?? radixPoints.eventDetails?.Place ?? new ETPlace();
        TPointCalcResult nextReturn = calcLunarReturnForJDUTRadix(jdUTRadix, radixMoon, calcOptions, nextPlace, jdUTDynamic, ReturnCycleType.ReturnCycle_Next);
        double fraction;
        if (dynType.progMode == TProgMode.ProgMode_TrueTime)
        {
            double span = nextReturn.JDUT - previousReturn.JDUT;
            fraction = ((Math.Abs(span) < 1E-12) ? 0.0 : ((jdUTDynamic - previousReturn.JDUT) / span));
        }
        else
        {
            fraction = AngleMath.mod360(calcCelestialForSEPlanet(1, jdUTDynamic, calcOptions).xxCelestial[0] - radixMoon) / 360.0;
        }

        // Whole mean cycles plus the true fraction, corrected by one cycle when the result and the
        // mean count differ by more than half a cycle. Example: 12.95 mean cycles and a fraction
        // of 0.02 give 12.02; the drift is -0.93, so the count becomes 13.02.
        double actualCycles = Math.Truncate(cycles) + fraction;
        double drift = actualCycles - cycles;
        if (drift > 0.5)
        {
            actualCycles -= 1.0;
        }
        else if (drift < -0.5)
        {
            actualCycles += 1.0;
        }

        // Tertiary rate: dayPeriod calculation days for each true cycle, divided by the elapsed
        // days. Spans of 1e-5 days or less return 1.
        if (!minor)
        {
            double elapsed = jdUTDynamic - jdUTRadix;
            if (Math.Abs(elapsed) > 1E-05)
            {
                return dayPeriod * actualCycles / elapsed;
            }

            return 1.0;
        }

        // Minor rate: the mean rate scaled by the true cycle count over the mean cycle count.
        return actualCycles / cycles * meanRate;
    }

    /// <summary>
    /// Positions this chart for a dynamic technique relative to radixPoints, whose JDUTCalc is the
    /// radix moment. Transits use rate 1. Progressions compute a calculation time, then progress
    /// the angles separately. Directions compute an arc, recalculate the radix and shift everything
    /// by the arc. Unknown types return after recording the JDs.
    /// </summary>
    public void setJDUTDynamic(double jdUTDyn, TDynType dynType, TChartPoints radixPoints)
    {
        double jdUTCalc = radixPoints.calcParameters.JDUTCalc;
        calcParameters.JDUTRadix = jdUTCalc;
        calcParameters.JDUTEvent = jdUTDyn;
        TDynamicType dynamicType = dynType.dynamicType;
        switch (dynamicType)
        {
            default:
                return;
            case TDynamicType.Dyn_Radix:
                setJDUTCalc(jdUTCalc);
                calcParameters.dynType = dynType;
                return;
            case TDynamicType.Dyn_Transits:
            {
                // With rate 1, jdut equals jdUTDyn, unless converse mirrors it about the radix.
                double jdut = jdUTCalcFromParams(jdUTCalc, jdUTDyn, 1.0, dynType.converse);
                setJDUTCalc(jdut);
                calcParameters.dynType = dynType;
                calcParameters.progRate = 1.0;
                return;
            }
            case TDynamicType.Dyn_Progs:
            {
                double rate = actualProgRateForDynType(dynType, jdUTDyn, radixPoints);
                double jdut = jdUTCalcFromParams(jdUTCalc, jdUTDyn, rate, dynType.converse);
                setJDUTCalc(jdut);
                // RAMCRadix is copied from the radix chart, replacing the value setJDUTCalc
                // derived from the progressed time.
                calcParameters.RAMCRadix = radixPoints.calcParameters.RAMCRadix;
                calcParameters.dynType = dynType;
                calcParameters.progRate = rate;
                double ramcRadix = radixPoints.calcParameters.RAMCRadix;
                // SD is subtracted from the longitudes so ProgressedRAMC works with unshifted
                // values; the RA values need no such adjustment.
                double mcRadix = radixPoints.getBasicPosition(ChartPoint.Midheaven).longitude - calcParameters.SD;
                double raSunRadix = radixPoints.getBasicPositionGeo(ChartPoint.Sun).RA;
                double sunRadix = radixPoints.getBasicPosition(ChartPoint.Sun).longitude - calcParameters.SD;
                double ramcProg = calcParameters.RAMCEvent;
                double raSunProg = getBasicPositionGeo(ChartPoint.Sun).RA;
                double sunProg = getBasicPosition(ChartPoint.Sun).longitude - calcParameters.SD;
                double diffDays = jdut - jdUTCalc;
                double latitude = radixPoints.eventDetails?.Place.Lati ?? calcParameters.lati;
                // longDif is the current place's longitude minus the radix place's, both in the
                // class's west-positive convention.
                double longDif = calcParameters.longi - (radixPoints.eventDetails?.Place.Longi ?? calcParameters.longi);
                double ramc = ProgressedRAMC(dynType.progAngType, calcParameters.Ob, latitude, diffDays, longDif, ramcRadix, mcRadix, ramcProg, raSunRadix, sunRadix, raSunProg, sunProg);
                calcParameters.RAMCEvent = ramc;
                calcAnglePositions(basicPointPositions, ramc, doPartOfFortune: true, doEquatorial: false);
                // Angle speeds come out per calculation day; multiplying by progRate makes them
                // per real day. Slots 22..26 and 37..44 hold the angle values written by
                // calcAnglePositions.
                for (int i = 22; i <= 26; i++)
                {
                    basicPointPositions.position[i].celestial.dLongitude *= calcParameters.progRate;
                }

                for (int j = 37; j <= 44; j++)
                {
                    basicPointPositions.position[j].celestial.dLongitude *= calcParameters.progRate;
                }

                foreach (TChartPoint point in points)
                {
                    if (point.isChartAngle)
                    {
                        setPointPositionData(point);
                    }
                }

                applyDraconicZodiacIfNeeded();
                return;
            }
            case TDynamicType.Dyn_Dirns:
            {
                double rate = actualProgRateForDynType(dynType, jdUTDyn, radixPoints);
                double jdut = jdUTCalcFromParams(jdUTCalc, jdUTDyn, rate, dynType.converse);
                setJDUTCalc(jdut);
                // setJDUTCalc(jdut) above moved this chart to the directed time, so
                // getBasicPosition here gives the progressed slot-3 longitude. Its distance from
                // the radix value is the solar arc.
                double radixSun = radixPoints.getBasicPosition(ChartPoint.Sun).longitude;
                double solarArc = AngleMath.mod360(getBasicPosition(ChartPoint.Sun).longitude - radixSun);
                double arc = 0.0;
                // Real years elapsed from the radix to the dynamic JD, used by the profection and
                // user-rate arcs.
                double years = (jdUTDyn - jdUTCalc) / PlanetConstants.YearTropical;
                ETEventDetails arcEvent = radixPoints.eventDetails;
                switch (dynType.dirType)
                {
                    case TDirType.Dir_SolArc:
                        arc = solarArc;
                        break;
                    case TDirType.Dir_AscArc:
                    case TDirType.Dir_VtxArc:
                    {
                        // Rebuilds the radix moment at the current place. With zone 0 and the date
                        // set from the UT radix JD, jdutFromEvent returns that same JD.
                        ETEventDetails radixEvent = new ETEventDetails();
                        if (radixPoints.eventDetails != null)
                        {
                            radixEvent.setFromEvent(radixPoints.eventDetails);
                        }

                        radixEvent.Place = new ETPlace("", "", (float)calcParameters.longi, (float)calcParameters.lati);
                        radixEvent.TimeZone.Zone = 0f;
                        radixEvent.DateTime.setFromJD(jdUTCalc);
                        TChartPoints radixAtPlace = new TChartPoints();
                        radixAtPlace.calculateChartPointsForEvent(radixEvent, calcOptions);
                        arcEvent = radixEvent;
                        TPlanetAndHousePositions directed = new TPlanetAndHousePositions();
                        // The directed RAMC comes from the radix MC advanced by the solar arc. The
                        // arc is then the distance of the directed Ascendant or Vertex from the
                        // radix one.
                        double ramc = RAMCFromMC(AngleMath.mod360(radixAtPlace.getBasicPosition(ChartPoint.Midheaven).longitude + solarArc), calcParameters.Ob, calcParameters.lati);
                        calcAnglePositions(directed, ramc, doPartOfFortune: false, doEquatorial: false);
                        if (dynType.dirType == TDirType.Dir_AscArc)
                        {
                            arc = AngleMath.mod360(directed.position[22].celestial.longitude - radixAtPlace.getBasicPosition(ChartPoint.Ascendant).longitude);
                        }
                        else if (dynType.dirType == TDirType.Dir_VtxArc)
                        {
                            arc = AngleMath.mod360(directed.position[24].celestial.longitude - radixAtPlace.getBasicPosition(ChartPoint.Vertex).longitude);
                        }

                        break;
                    }
                    // One sign per year: 2.5 years give 75°.
                    case TDirType.Dir_ProfectionsAnnual:
                        arc = AngleMath.mod360(years * 30.0);
                        break;
                    case TDirType.Dir_ProfectionsAnnualWholesign:
                        arc = AngleMath.mod360(years * 30.0);
                        // Subtracts the radix slot-22 longitude's degree within its sign from the
                        // arc; for 132° that is 12°.
                        arc -= AngleMath.modulus(radixPoints.basicPointPositions.position[22].celestial.longitude, 30.0);
                        break;
                    case TDirType.Dir_UserRate:
                        arc = dynType.dirUserRate * years;
                        break;
                    case TDirType.Dir_UserArc:
                        arc = dynType.dirUserRate;
                        break;
                    // The Van Dam path replaces longitudes through the radix arc factors and
                    // returns without the recalculation below. Its dirRate uses arc, which is
                    // still 0 here.
                    case TDirType.Dir_PrimaryVD:
                    {
                        // vanDamData is built on first use from this chart's calcParameters as
                        // they stand at that moment.
                        double ramc = RAMCFromMC(AngleMath.mod360(vanDamData.MCRadix + solarArc), calcParameters.Ob, calcParameters.lati);
                        applyRadixVanDamArcFactorsForDirectedRAMC(ramc);
                        basicPointPositions.ascIsCusp = radixPoints.basicPointPositions.ascIsCusp;
                        basicPointPositions.mcIsCusp = radixPoints.basicPointPositions.mcIsCusp;
                        calcParameters.dynType = dynType;
                        calcParameters.dirRate = arc / (jdUTDyn - jdUTCalc);
                        applyDraconicZodiacIfNeeded();
                        return;
                    }
                    default:
                        arc = 0.0;
                        break;
                }

                // Returns to the radix JD, recalculates the radix chart, then adds the arc to
                // every point and cusp. When jdUTDyn equals the radix JD the divisor below is
                // zero, so dirRate is NaN for a zero arc and infinite otherwise.
                setJDUTCalc(jdUTCalc);
                calculateChartPointsForEvent(arcEvent ?? eventDetails ?? new ETEventDetails(), calcOptions);
                double dirRate = arc / (jdUTDyn - jdUTCalc);
                applyArcInLongitude(arc, dirRate);
                basicPointPositions.ascIsCusp = radixPoints.basicPointPositions.ascIsCusp;
                basicPointPositions.mcIsCusp = radixPoints.basicPointPositions.mcIsCusp;
                calcParameters.dynType = dynType;
                calcParameters.dirRate = dirRate;
                return;
            }
        }
    }

    /// <summary>
    /// Recomputes angles, cusps and the Part of Fortune for a given RAMC and obliquity, writing
    /// slots by index into basicPointPositions. The fallback rules match calcAnglePositions, but
    /// this always takes the RAMC path and uses an equal-house offset of 0. eventDetails must
    /// already be set, and slots 1 and 3 must be computed, since both are read directly. Afterwards
    /// the angle slots get equatorial values and angle points are re-linked.
    /// </summary>
    public void updateAnglesForRAMC(double ramc, double eps, TPlanetOptions options)
    {
        TPlanetAndHousePositions positions = basicPointPositions;
        double[] cusps = new double[13];
        double[] ascmc = new double[10];
        int hsys;
        int hsysEquiv = PointTables.HouseSystemSEEquiv[(int)options.HSystem];
        if (hsysEquiv == 0)
        {
            hsys = PointTables.HouseSystemSEEquiv[9];
            if (!PointTables.IsEqualHSystem(options.HSystem))
            {
                options.HSystem = THouseSystem.EqualHouses;
            }
        }
        else
        {
            hsys = hsysEquiv;
        }

        double eligLati = eventDetails.Place.Lati;
        int ret = RalreVia.SwissEph.Swe.swe_houses_armc(ramc, eligLati, eps, hsys, cusps, ascmc);
        if (ret < 0)
        {
            if (!PointTables.IsEqualHSystem(calcOptions.HSystem))
            {
                calcOptions.HSystem = THouseSystem.PorphyryHouses;
            }

            ret = 0;
        }

        if (Math.Abs(eligLati) > 90.0 - eps && !PointTables.IsEqualHSystem(calcOptions.HSystem))
        {
            bool cuspsInOrder = true;
            for (int i = 1; i < 6; i++)
            {
                if (AngleMath.range180(cusps[i + 1] - cusps[i]) < 0.0)
                {
                    cuspsInOrder = false;
                    break;
                }
            }

            if (!cuspsInOrder)
            {
                calcOptions.HSystem = THouseSystem.PorphyryHouses;
                hsys = PointTables.HouseSystemSEEquiv[(int)calcOptions.HSystem];
                ret = RalreVia.SwissEph.Swe.swe_houses_armc(ramc, eligLati, eps, hsys, cusps, ascmc);
            }
        }

        if (ret < 0)
        {
            positions.position[22].celestial.longitude = -1.0;
        }
        else
        {
            // swe_houses_armc returns tropical values, so SD shifts all ten ascmc entries and the
            // cusps into the chart's zodiac.
            if (calcParameters.SD != 0.0)
            {
                for (int j = 0; j <= 9; j++)
                {
                    ascmc[j] = AngleMath.mod360(ascmc[j] + calcParameters.SD);
                }

                for (int k = 1; k <= 12; k++)
                {
                    cusps[k] = AngleMath.mod360(cusps[k] + calcParameters.SD);
                }
            }

            double coLati = 90.0 - eligLati;
            if (eligLati < 0.0)
            {
                coLati = -90.0 - eligLati;
            }

            // Slots match what calcAnglePositions writes: 22 Ascendant, 23 MC, 24 Vertex, 25
            // equatorial ascendant, and 37 and 38 from ascmc[6] and [7]. Slots 39..41, 43 and 44
            // hold their opposites; slot 42 is not written.
            positions.position[22].celestial.longitude = ascmc[0];
            positions.position[22].celestial.dLongitude = speedOfAscForRA(ramc, eps, eligLati);
            positions.position[22].celestialCalculated = true;
            positions.position[23].celestial.longitude = ascmc[1];
            positions.position[23].celestial.dLongitude = speedOfMCForRA(ramc, eps);
            positions.position[23].celestialCalculated = true;
            positions.position[24].celestial.longitude = ascmc[3];
            positions.position[24].celestialCalculated = true;
            positions.position[24].celestial.dLongitude = speedOfVtxForRA(ramc, eps, eligLati);
            positions.position[25].celestial.longitude = ascmc[4];
            positions.position[25].celestialCalculated = true;
            positions.position[25].celestial.dLongitude = speedOfEqAForRA(ramc, eps);
            positions.position[37].celestial.longitude = ascmc[6];
            positions.position[37].celestialCalculated = true;
            positions.position[37].celestial.dLongitude = speedOfAscForRA(ramc, eps, coLati);
            positions.position[38].celestial.longitude = ascmc[7];
            positions.position[38].celestialCalculated = true;
            positions.position[38].celestial.dLongitude = speedOfAscForRA(ramc + 180.0, eps, eligLati);
            positions.position[39].celestial = oppositeCelestialPoint(positions.position[22].celestial);
            positions.position[39].celestialCalculated = true;
            positions.position[40].celestial = oppositeCelestialPoint(positions.position[23].celestial);
            positions.position[40].celestialCalculated = true;
            positions.position[41].celestial = oppositeCelestialPoint(positions.position[24].celestial);
            positions.position[41].celestialCalculated = true;
            positions.position[43].celestial = oppositeCelestialPoint(positions.position[37].celestial);
            positions.position[43].celestialCalculated = true;
            positions.position[44].celestial = oppositeCelestialPoint(positions.position[38].celestial);
            positions.position[44].celestialCalculated = true;
            // Applies the same Part of Fortune rule as calcAnglePositions, using slots 1 and 3 as
            // they stand.
            TPointCelestial fortune = new TPointCelestial();
            TPointCelestial asc = positions.position[22].celestial;
            double sunFromAsc = AngleMath.mod360(positions.position[3].celestial.longitude - ascmc[0]);
            TPointCelestial TPartOfFortuneLatAsMoon;
            TPointCelestial TPartOfFortuneLatAsSun;
            if (calcOptions.OldPartFortune || sunFromAsc > 180.0)
            {
                TPartOfFortuneLatAsMoon = positions.position[1].celestial;
                TPartOfFortuneLatAsSun = positions.position[3].celestial;
            }
            else
            {
                TPartOfFortuneLatAsMoon = positions.position[3].celestial;
                TPartOfFortuneLatAsSun = positions.position[1].celestial;
            }

            AppDefaults defaults = AppDefaults.shared;
            if (asc.longitude == -1.0 || TPartOfFortuneLatAsMoon.longitude == -1.0 || TPartOfFortuneLatAsSun.longitude == -1.0)
            {
                fortune.longitude = -1.0;
            }
            else
            {
                fortune.longitude = AngleMath.mod360(asc.longitude + TPartOfFortuneLatAsMoon.longitude - TPartOfFortuneLatAsSun.longitude);
            }

            fortune.dLongitude = asc.dLongitude + TPartOfFortuneLatAsMoon.dLongitude - TPartOfFortuneLatAsSun.dLongitude;
            if (defaults.setPartLatsToZero)
            {
                fortune.latitude = 0.0;
                fortune.dLatitude = 0.0;
            }
            else
            {
                fortune.latitude = asc.latitude + TPartOfFortuneLatAsMoon.latitude - TPartOfFortuneLatAsSun.latitude;
                fortune.dLatitude = asc.dLatitude + TPartOfFortuneLatAsMoon.dLatitude - TPartOfFortuneLatAsSun.dLatitude;
            }

            fortune.distance = 1.0;
            fortune.dDistance = 0.0;
            positions.position[26].celestial.setWithPointCelestial(fortune);
            positions.position[26].celestialCalculated = true;
            // The equal-house rebuild tests HSystem on options, while the Porphyry fallback above
            // tests calcOptions.
            if (PointTables.IsEqualHSystem(options.HSystem))
            {
                cusps[1] = cusp1ForEqualHouseSystem(options.HSystem, positions, 0);
                for (int l = 2; l <= 12; l++)
                {
                    cusps[l] = AngleMath.mod360(cusps[1] + 30.0 * (double)(l - 1));
                }
            }

            positions.setCuspsFromCArrayOfDoubles(cusps);
            positions.ascIsCusp = Math.Abs(AngleMath.range180(positions.position[22].celestial.longitude - positions.cusps[1])) < 1E-05;
            positions.mcIsCusp = Math.Abs(AngleMath.range180(positions.position[23].celestial.longitude - positions.cusps[10])) < 1E-05;
        }

        // Equatorial values use the eps passed in, not calcParameters.Ob.
        for (int m = 22; m <= 26; m++)
        {
            positions.position[m].equatorial = calcPointEquatorial(positions.position[m].celestial, eps, calcParameters.SD);
            positions.position[m].equatorialCalculated = true;
        }

        basicPointPositions = positions;
        foreach (TChartPoint point in points)
        {
            if (point.isChartAngle)
            {
                setPointPositionData(point);
            }
        }
    }

    /// <summary>
    /// Shifts every point and cusp by arc and sets every point speed to dLong, replacing the
    /// computed speeds. Example: an arc of 32.5° moves 350° to 22.5°. Equatorial and topocentric
    /// caches are cleared so they are recomputed from the shifted longitudes.
    /// </summary>
    public void applyArcInLongitude(double arc, double dLong)
    {
        List<TPointAllSystems> saved = points.Select(p =>
        {
            // As in applyHarmonic, every position is read and cloned before any changes, so points
            // linked to the same slot are each shifted once from the original.
            _ = p.positionCelestial.longitude;
            return p.position.Clone();
        }).ToList();
        for (int i = 0; i < points.Count; i++)
        {
            TChartPoint point = points[i];
            TPointAllSystems original = saved[i];
            point.position.celestial.longitude = AngleMath.mod360(original.celestial.longitude + arc);
            point.position.celestial.dLongitude = dLong;
            point.position.celestialHelio.longitude = AngleMath.mod360(original.celestialHelio.longitude + arc);
            point.position.celestialHelio.dLongitude = dLong;
            point.position.equatorialCalculated = false;
            point.position.topocentricCalculated = false;
        }

        double[] cusps = new double[13];
        for (int j = 1; j <= 12; j++)
        {
            cusps[j] = AngleMath.mod360(basicPointPositions.cusps[j] + arc);
        }

        basicPointPositions.setCuspsFromCArrayOfDoubles(cusps);
    }

    /// <summary>
    /// Lazily computes a Van Dam arc factor for each point. The point is projected onto the
    /// ecliptic, or replaced by its opposite when it is not before the Ascendant, and converted to
    /// RA; the factor is its distance from RAMCRadix divided by the semi-arc. Entries line up with
    /// points by index at build time.
    /// </summary>
    public TVanDamRadixData vanDamData
    {
        get
        {
            if (_vanDamData == null)
            {
                _vanDamData = new TVanDamRadixData();
                // LF = tan(Ob) × tan(latitude). For a point on the ecliptic, sin(RA) × tan(Ob)
                // equals tan(declination), so asin(sin RA × LF) is the ascensional difference and
                // the semi-arc is 90 plus it. Beyond latitude 90 - Ob (about 66.56° for Ob 23.44°)
                // the argument can exceed 1 and Math.Asin returns NaN.
                _vanDamData.LF = AngleMath.TanDeg(calcParameters.Ob) * AngleMath.TanDeg(calcParameters.lati);
                _vanDamData.MCRadix = getBasicPosition(ChartPoint.Midheaven).longitude;
                List<(double, bool)> data = new List<(double, bool)>();
                foreach (TChartPoint point in points)
                {
                    double ascLong = getBasicPosition(ChartPoint.Ascendant).longitude;
                    TPointCelestial pos = new TPointCelestial();
                    pos.longitude = point.positionCelestial.longitude;
                    // A negative range180 means the point lies less than 180° behind the
                    // Ascendant. Other points are replaced by their opposite, and the flag records
                    // that.
                    bool beforeAsc = AngleMath.range180(pos.longitude - ascLong) < 0.0;
                    if (!beforeAsc)
                    {
                        pos.longitude = AngleMath.mod360(pos.longitude + 180.0);
                    }

                    pos.latitude = 0.0;
                    TPointEquatorial equatorial = calcPointEquatorial(pos, calcParameters.Ob, calcParameters.SD);
                    double semiArc = Math.Asin(AngleMath.SinDeg(equatorial.RA) * _vanDamData.LF) * 57.29577951308232 + 90.0;
                    // Example: an RA 30° from RAMCRadix with a semi-arc of 100° gives an arc
                    // factor of 0.3.
                    double arcFactor = AngleMath.range180(equatorial.RA - calcParameters.RAMCRadix) / semiArc;
                    data.Add((arcFactor, beforeAsc));
                }

                _vanDamData.vdData = data;
            }

            return _vanDamData;
        }
    }

    /// <summary>
    /// Applies the stored arc factors at a directed RAMC. Each factor gives back an RA, turned 180°
    /// for points stored by their opposite, and that RA becomes a longitude on the ecliptic. Angles
    /// and cusps are then recomputed for the same RAMC.
    /// </summary>
    public void applyRadixVanDamArcFactorsForDirectedRAMC(double RAMC)
    {
        for (int i = 0; i < points.Count; i++)
        {
            TChartPoint point = points[i];
            var (arcFactor, beforeAsc) = vanDamData.vdData[i];
            double ra = TPointSpeculum.RAForPAF(arcFactor, vanDamData.LF, RAMC);
            if (!beforeAsc)
            {
                ra = AngleMath.mod360(ra + 180.0);
            }

            double ob = calcParameters.Ob;
            double cosOb = AngleMath.CosDeg(ob);
            // cos Ob + sin² Ob / cos Ob equals 1 / cos Ob, so this is atan2(sin RA / cos Ob, cos
            // RA). That gives tan(longitude) = tan(RA) / cos Ob, the longitude of the ecliptic
            // point with that RA, in the same quadrant.
            double longitude = AngleMath.mod360(57.29577951308232 * Math.Atan2(AngleMath.SinDeg(ra) * (cosOb + Math.Pow(AngleMath.SinDeg(ob), 2.0) / cosOb), AngleMath.CosDeg(ra)));
            TPointCelestial positionCelestial = point.positionCelestial;
            positionCelestial.longitude = longitude;
            point.setPositionCelestial(positionCelestial);
        }

        calcAnglePositions(basicPointPositions, RAMC, doPartOfFortune: true, doEquatorial: false);
    }

    /// <summary>
    /// RA of the ecliptic point at longitude tropMC, from tan RA = tan λ × cos Ob, with atan2
    /// keeping the quadrant. Example: 90° gives 90° and 180° gives 180°. lat is not used.
    /// </summary>
    public static double RAMCFromMC(double tropMC, double ob, double lat)
    {
        return AngleMath.mod360(Math.Atan2(AngleMath.SinDeg(tropMC) * AngleMath.CosDeg(ob), AngleMath.CosDeg(tropMC)) * 180.0 / Math.PI);
    }

    /// <summary>
    /// Returns the progressed RAMC for the chosen angle method. Longitude methods advance the MC in
    /// longitude, by the solar arc or by the Naibod rate per day, then convert back to RAMC. RA
    /// methods advance the RAMC itself. The mean quotidian method uses the progressed chart's own
    /// RAMC, and unknown methods return 0.
    /// </summary>
    public static double ProgressedRAMC(ProgAngType anglesMethod, double ob, double latitude, double diffDays, double longDif, double ramcRadix, double mcRadix, double ramcProg, double raSunRadix, double sunRadix, double raSunProg, double sunProg)
    {
        switch (anglesMethod)
        {
            case ProgAngType.ProgAng_SALong:
            case ProgAngType.ProgAng_NaibodLong:
                {
                    double arc = ((anglesMethod == ProgAngType.ProgAng_SALong) ? AngleMath.mod360(sunProg - sunRadix) : (diffDays * PlanetConstants.NaibodRate));
                    // When the place differs from the radix place, the radix RAMC moves by longDif
                    // and the MC is recomputed from it. atan2 with a positive cos Ob gives
                    // -90..90, and the two corrections restore the quadrant. Example: RAMC 120
                    // gives -62.1, then 117.9. RAMC 300 also gives -62.1, then 117.9, and since it
                    // is over 180, 297.9.
                    if (longDif != 0.0)
                    {
                        ramcRadix = AngleMath.mod360(ramcRadix - longDif);
                        mcRadix = Math.Atan2(AngleMath.TanDeg(ramcRadix), AngleMath.CosDeg(ob)) * 180.0 / Math.PI;
                        if (mcRadix < 0.0)
                        {
                            mcRadix += 180.0;
                        }

                        if (ramcRadix > 180.0)
                        {
                            mcRadix += 180.0;
                        }
                    }

                    return RAMCFromMC(AngleMath.mod360(mcRadix + arc), ob, latitude);
                }
            case ProgAngType.ProgAng_SARA:
            case ProgAngType.ProgAng_NaibodRA:
                {
                    double arc = ((anglesMethod == ProgAngType.ProgAng_SARA) ? AngleMath.mod360(raSunProg - raSunRadix) : (diffDays * PlanetConstants.NaibodRate));
                    // Example: RAMC 100, longDif 10 and arc 25 give 115.
                    return AngleMath.mod360(ramcRadix - longDif + arc);
                }
            case ProgAngType.ProgAng_MeanQuotidian:
                return ramcProg;
            default:
                return 0.0;
        }
    }

    /// <summary>
    /// Finds the JD near jdut at which the Moon returns to toLongitude, or to its longitude at
    /// jdUTRadix when toLongitude is negative. It sets its own flags and library modes under the
    /// type lock. The first step picks the previous, nearest or next return. Each later step moves
    /// by period × diff / 360 toward the nearest solution, stopping within 0.1 arcsecond or after
    /// 50 steps.
    /// </summary>
    public static TPointCalcResult calcLunarReturnForJDUTRadix(double jdUTRadix, double toLongitude, TPlanetOptions options, ETPlace place, double jdut, ReturnCycleType whichReturn)
    {
        lock (typeof(TChartPoints))
        {
            TPointCalcResult result = TPointCalcResult.Create(jdut, 1);
            double period = PlanetConstants.LunarTropical;
            int iflag = 256;
            if (options.parallaxMoon)
            {
                RalreVia.SwissEph.Swe.swe_set_topo(0 - place.Longi, place.Lati, 0.0);
                iflag |= 0x8000;
            }

            int sidMode = PointTables.ZodiacSEEquivFor((int)options.Zodiac);
            if (sidMode != -99)
            {
                RalreVia.SwissEph.Swe.swe_set_sid_mode(sidMode, PlanetConstants.J1900, 0 - options.UserSVP1900);
                iflag |= 0x10000;
                period = PlanetConstants.LunarSidereal;
            }

            StringBuilder serr = new StringBuilder(256);
            double[] xx = new double[6];
            double target = toLongitude;
            if (target < 0.0)
            {
                RalreVia.SwissEph.Swe.swe_calc_ut(jdUTRadix, 1, iflag, xx, serr);
                target = xx[0];
            }

            RalreVia.SwissEph.Swe.swe_calc_ut(jdut, 1, iflag, xx, serr);
            double current = xx[0];
            double diff;
            switch (whichReturn)
            {
                // Previous pushes diff into (-360, 0] and next into (0, 360]. Example: target 100°
                // and current 10° give range180 = 90, which previous turns into -270, a step back
                // of three quarters of a period.
                case ReturnCycleType.ReturnCycle_Previous:
                    diff = AngleMath.range180(target - current);
                    if (diff > 0.0)
                    {
                        diff -= 360.0;
                    }
                    break;
                case ReturnCycleType.ReturnCycle_Nearest:
                    diff = AngleMath.range180(target - current);
                    break;
                default:
                    diff = AngleMath.range180(target - current);
                    if (diff <= 0.0)
                    {
                        diff += 360.0;
                    }
                    break;
            }

            int iterations = 0;
            while (Math.Abs(diff) > 2.7777777777777776E-05 && iterations++ < 50)
            {
                jdut += period * (diff / 360.0);
                RalreVia.SwissEph.Swe.swe_calc_ut(jdut, 1, iflag, xx, serr);
                current = xx[0];
                diff = AngleMath.range180(target - current);
            }

            result.JDUT = jdut;
            Array.Copy(xx, result.xxCelestial, 6);
            return result;
        }
    }

    /// <summary>
    /// Finds the next or previous moment of a given Moon-Sun phase from jdUT, or the nearest new or
    /// full moon when the phase is negative. Bodies 0 and 1 use a fixed flag of 256 with no
    /// sidereal bit; the phase is a difference, so a sidereal shift would cancel out anyway.
    /// </summary>
    public static TPointCalcResult calcNextLunationFromJDUT(double jdUT, double requiredPhaseAngle, bool backward)
    {
        lock (typeof(TChartPoints))
        {
            TPointCalcResult result = TPointCalcResult.Create(jdUT, (!(requiredPhaseAngle == 0.0)) ? 1 : 0);
            StringBuilder serr = new StringBuilder(256);
            double[] xxSun = new double[6];
            double[] xxMoon = new double[6];
            double jdStart = jdUT;
            RalreVia.SwissEph.Swe.swe_calc_ut(jdStart, 0, 256, xxSun, serr);
            RalreVia.SwissEph.Swe.swe_calc_ut(jdStart, 1, 256, xxMoon, serr);
            double phase = AngleMath.mod360(xxMoon[0] - xxSun[0]);
            if (requiredPhaseAngle < 0.0)
            {
                // A negative phase picks the first new or full moon in the search direction.
                // Forward from phase 200 gives 0 and from 100 gives 180; backward from 200 gives
                // 180 and from 100 gives 0.
                requiredPhaseAngle = (((phase > 180.0) != backward) ? 0.0 : 180.0);
                result.dataFlag = ((!(requiredPhaseAngle == 0.0)) ? 1 : 0);
            }

            // The first guess assumes a uniform phase rate. Example: forward from phase 90 to 180
            // moves a quarter of LunarPhaseDuration.
            jdUT = (backward ? (jdStart - AngleMath.mod360(phase - requiredPhaseAngle) / 360.0 * PlanetConstants.LunarPhaseDuration) : (jdStart + AngleMath.mod360(requiredPhaseAngle - phase) / 360.0 * PlanetConstants.LunarPhaseDuration));
            // Up to 50 corrections use range180, so later steps may go either way; the loop stops
            // within 0.1 arcsecond.
            for (int i = 0; i < 50; i++)
            {
                RalreVia.SwissEph.Swe.swe_calc_ut(jdUT, 0, 256, xxSun, serr);
                RalreVia.SwissEph.Swe.swe_calc_ut(jdUT, 1, 256, xxMoon, serr);
                phase = AngleMath.mod360(xxMoon[0] - xxSun[0]);
                double diff = AngleMath.range180(requiredPhaseAngle - phase);
                if (Math.Abs(diff) <= 2.7777777777777776E-05)
                {
                    break;
                }

                jdUT += PlanetConstants.LunarPhaseDuration * (diff / 360.0);
            }

            result.JDUT = jdUT;
            // The stored position is body 1's at the final JD.
            Array.Copy(xxMoon, result.xxCelestial, 6);
            return result;
        }
    }

    /// <summary>
    /// Finds when the Moon-Sun phase angle reaches toPhase, or the natal phase when toPhase is
    /// negative, starting from eventCalc.JDUT. Topocentric settings come from options and sidereal
    /// settings from the stored chart. The returned position is body 1's from the last step,
    /// because it is computed after body 0 in each pass.
    /// </summary>
    public static TPointCalcResult calcLunarPhaseReturnForChart(TSF6Chart chart, double toPhase, TPlanetOptions options, ETEventDetails eventCalc, ReturnCycleType whichReturn)
    {
        lock (typeof(TChartPoints))
        {
            TPointCalcResult result = TPointCalcResult.Create(eventCalc.JDUT, 1);
            double period = PlanetConstants.LunarPhaseDuration;
            ETEventDetails natal = chart.StoredChart.NatalDetails;
            int iflag = 256;
            if (options.parallaxMoon)
            {
                RalreVia.SwissEph.Swe.swe_set_topo(0 - natal.Place.Longi, natal.Place.Lati, 0.0);
                iflag |= 0x8000;
            }

            int sidMode = PointTables.ZodiacSEEquivFor(chart.StoredChart.Zodiac);
            if (sidMode != -99)
            {
                RalreVia.SwissEph.Swe.swe_set_sid_mode(sidMode, PlanetConstants.J1900, 0 - chart.StoredChart.UserSVP);
                iflag |= 0x10000;
                period = PlanetConstants.LunarSidereal;
            }

            StringBuilder serr = new StringBuilder(256);
            double[] xx = new double[6];
            double target = toPhase;
            if (target < 0.0)
            {
                RalreVia.SwissEph.Swe.swe_calc_ut(natal.JDUT, 0, iflag, xx, serr);
                double natalSun = xx[0];
                RalreVia.SwissEph.Swe.swe_calc_ut(natal.JDUT, 1, iflag, xx, serr);
                target = AngleMath.mod360(xx[0] - natalSun);
            }

            double jd = eventCalc.JDUT;
            RalreVia.SwissEph.Swe.swe_calc_ut(jd, 0, iflag, xx, serr);
            double sunLong = xx[0];
            RalreVia.SwissEph.Swe.swe_calc_ut(jd, 1, iflag, xx, serr);
            double currentPosition = AngleMath.mod360(xx[0] - sunLong);
            // Only the first difference applies whichReturn; the later ones correct toward the
            // nearest solution.
            double diff = ReturnDifference(target, currentPosition, whichReturn);
            int iterations = 0;
            while (Math.Abs(diff) > 2.7777777777777776E-05 && iterations++ < 50)
            {
                jd += period * (diff / 360.0);
                RalreVia.SwissEph.Swe.swe_calc_ut(jd, 0, iflag, xx, serr);
                sunLong = xx[0];
                RalreVia.SwissEph.Swe.swe_calc_ut(jd, 1, iflag, xx, serr);
                currentPosition = AngleMath.mod360(xx[0] - sunLong);
                diff = AngleMath.range180(target - currentPosition);
            }

            result.JDUT = jd;
            Array.Copy(xx, result.xxCelestial, 6);
            return result;
        }
    }

    /// <summary>
    /// The same search for body 0 returning to toLongitude, or to its natal longitude when
    /// toLongitude is negative. It starts at eventCalc.JDUT and uses the tropical or sidereal year
    /// as the step scale. No topocentric setting is made.
    /// </summary>
    public static TPointCalcResult calcSolarReturnForChart(TSF6Chart chart, double toLongitude, ETEventDetails eventCalc, ReturnCycleType whichReturn)
    {
        lock (typeof(TChartPoints))
        {
            TPointCalcResult result = TPointCalcResult.Create(eventCalc.JDUT, 0);
            double period = PlanetConstants.YearTropical;
            int iflag = 256;
            int sidMode = PointTables.ZodiacSEEquivFor(chart.StoredChart.Zodiac);
            if (sidMode != -99)
            {
                RalreVia.SwissEph.Swe.swe_set_sid_mode(sidMode, PlanetConstants.J1900, 0 - chart.StoredChart.UserSVP);
                iflag |= 0x10000;
                period = PlanetConstants.YearSidereal;
            }

            StringBuilder serr = new StringBuilder(256);
            double[] xx = new double[6];
            double target = toLongitude;
            if (target < 0.0)
            {
                RalreVia.SwissEph.Swe.swe_calc_ut(chart.StoredChart.NatalDetails.JDUT, 0, iflag, xx, serr);
                target = xx[0];
            }

            double jd = eventCalc.JDUT;
            RalreVia.SwissEph.Swe.swe_calc_ut(jd, 0, iflag, xx, serr);
            double current = xx[0];
            double diff = ReturnDifference(target, current, whichReturn);
            int iterations = 0;
            while (Math.Abs(diff) > 2.7777777777777776E-05 && iterations++ < 50)
            {
                jd += period * (diff / 360.0);
                RalreVia.SwissEph.Swe.swe_calc_ut(jd, 0, iflag, xx, serr);
                current = xx[0];
                diff = AngleMath.range180(target - current);
            }

            result.JDUT = jd;
            Array.Copy(xx, result.xxCelestial, 6);
            return result;
        }
    }

    /// <summary>
    /// Return of body 1 to its natal longitude near eventCalc.JDUT, with sidereal settings taken
    /// from options rather than from the stored chart.
    /// </summary>
    public static TPointCalcResult calcLunarReturnForChart(TSF6Chart chart, TPlanetOptions options, ETEventDetails eventCalc, ReturnCycleType whichReturn)
    {
        lock (typeof(TChartPoints))
        {
            TPointCalcResult result = TPointCalcResult.Create(eventCalc.JDUT, 1);
            double period = PlanetConstants.LunarTropical;
            ETEventDetails natal = chart.StoredChart.NatalDetails;
            int iflag = 256;
            int sidMode = PointTables.ZodiacSEEquivFor((int)options.Zodiac);
            if (sidMode != -99)
            {
                RalreVia.SwissEph.Swe.swe_set_sid_mode(sidMode, PlanetConstants.J1900, 0 - options.UserSVP1900);
                iflag |= 0x10000;
                period = PlanetConstants.LunarSidereal;
            }

            StringBuilder serr = new StringBuilder(256);
            double[] xx = new double[6];
            RalreVia.SwissEph.Swe.swe_calc_ut(natal.JDUT, 1, iflag, xx, serr);
            double target = xx[0];
            double jd = eventCalc.JDUT;
            RalreVia.SwissEph.Swe.swe_calc_ut(jd, 1, iflag, xx, serr);
            double currentPosition = xx[0];
            double diff = ReturnDifference(target, currentPosition, whichReturn);
            int iterations = 0;
            while (Math.Abs(diff) > 2.7777777777777776E-05 && iterations++ < 50)
            {
                jd += period * (diff / 360.0);
                RalreVia.SwissEph.Swe.swe_calc_ut(jd, 1, iflag, xx, serr);
                currentPosition = xx[0];
                diff = AngleMath.range180(target - currentPosition);
            }

            result.JDUT = jd;
            Array.Copy(xx, result.xxCelestial, 6);
            return result;
        }
    }

    /// <summary>
    /// Solar return counted in whole cycles from birth. The first guess is the natal JD plus cycles
    /// × period, refined to the natal longitude of body 0. Negative cycles search before birth.
    /// </summary>
    public static TPointCalcResult calcSolarReturnForChart(TSF6Chart chart, TPlanetOptions options, int cycles)
    {
        lock (typeof(TChartPoints))
        {
            TPointCalcResult result = TPointCalcResult.Create(chart.StoredChart.NatalDetails.JDUT, 0);
            double period = PlanetConstants.YearTropical;
            int iflag = 256;
            int sidMode = PointTables.ZodiacSEEquivFor((int)options.Zodiac);
            if (sidMode != -99)
            {
                RalreVia.SwissEph.Swe.swe_set_sid_mode(sidMode, PlanetConstants.J1900, 0 - options.UserSVP1900);
                iflag |= 0x10000;
                period = PlanetConstants.YearSidereal;
            }

            StringBuilder serr = new StringBuilder(256);
            double[] xx = new double[6];
            double jdNatal = chart.StoredChart.NatalDetails.JDUT;
            RalreVia.SwissEph.Swe.swe_calc_ut(jdNatal, 0, iflag, xx, serr);
            double target = xx[0];
            double jd = jdNatal + (double)cycles * period;
            RalreVia.SwissEph.Swe.swe_calc_ut(jd, 0, iflag, xx, serr);
            double current = xx[0];
            double diff = AngleMath.range180(target - current);
            int iterations = 0;
            while (Math.Abs(diff) > 2.7777777777777776E-05 && iterations++ < 50)
            {
                jd += period * (diff / 360.0);
                RalreVia.SwissEph.Swe.swe_calc_ut(jd, 0, iflag, xx, serr);
                current = xx[0];
                diff = AngleMath.range180(target - current);
            }

            result.JDUT = jd;
            Array.Copy(xx, result.xxCelestial, 6);
            return result;
        }
    }

    /// <summary>
    /// Turns a longitude gap into the first search step. Nearest keeps range180's value. Previous
    /// subtracts 360 from positive gaps. Any other value counts as next and adds 360 to gaps of 0
    /// or less. Example: required 10° and current 100° give -90 for nearest and previous, and 270
    /// for next.
    /// </summary>
    private static double ReturnDifference(double requiredPosition, double currentPosition, ReturnCycleType whichReturn)
    {
        double diff = AngleMath.range180(requiredPosition - currentPosition);
        switch (whichReturn)
        {
            case ReturnCycleType.ReturnCycle_Nearest:
                break;
            case ReturnCycleType.ReturnCycle_Previous:
                if (diff > 0.0)
                {
                    diff -= 360.0;
                }

                break;
            default:
                if (diff <= 0.0)
                {
                    diff += 360.0;
                }

                break;
        }

        return diff;
    }

    /// <summary>
    /// Calculates the chart a stored record describes, choosing the event and the transform for its
    /// type. The record is stored, and parts of it may be written back: harmonic, progressed and
    /// directed charts put a computed value in MultiPurpose, progressions and directions set
    /// ProgDayTyp, and directions copy the event place into BaseDetails.
    /// </summary>
    public void calculateChartPointsForStoredChart(SF5ChartRecord chart, TPlanetOptions options)
    {
        storedChart = chart;
        calcOptions = options;
        switch (chart.ChartType)
        {
            case SFChartType.ctNatal:
            case SFChartType.ctAnyReturn:
                calculateChartPointsForEvent(chart.EventDetails, options);
                applyDraconicZodiacIfNeeded();
                break;
            case SFChartType.ctAntiscia:
                {
                    // cmAntCap reflects about 90°; cmAntAri and any other method reflect about 0°.
                    double axisDegrees = chart.ChartMethod switch
                    {
                        SFChartMethod.cmAntCap => 90.0,
                        SFChartMethod.cmAntAri => 0.0,
                        _ => 0.0
                    };
                    calculateChartPointsForEvent(chart.NatalDetails, options);
                    applyDraconicZodiacIfNeeded();
                    applyReflectionAbout(axisDegrees);
                    break;
                }
            case SFChartType.ctHarmonic:
            {
                double harmonic = 1.0;
                switch (chart.ChartMethod)
                {
                    case SFChartMethod.cmNoMethod:
                        // With no method, MultiPurpose holds the harmonic number. The age methods
                        // compute it and write it back there.
                        harmonic = chart.MultiPurpose;
                        break;
                    case SFChartMethod.cmAge:
                    case SFChartMethod.cmAgePlus1:
                        harmonic = chart.ageYearsAtEvent;
                        if (chart.ChartMethod == SFChartMethod.cmAgePlus1)
                        {
                            harmonic += 1.0;
                        }

                        chart.MultiPurpose = harmonic;
                        break;
                    // Duads use their own mapping and house handling, then return early.
                    case SFChartMethod.cmDuads:
                        calculateChartPointsForEvent(chart.NatalDetails, options);
                        applyDraconicZodiacIfNeeded();
                        applyPortmanDuads(ref options);
                        calcOptions = options;
                        return;
                }

                // Harmonic charts use equal-type houses. The switch is made before the calculation
                // so the whole chart uses them.
                if (!PointTables.IsEqualHSystem(options.HSystem))
                {
                    options.HSystem = THouseSystem.EqualHouses;
                }

                calculateChartPointsForEvent(chart.NatalDetails, options);
                applyDraconicZodiacIfNeeded();
                applyHarmonic(harmonic, options.HSystem);
                calcOptions = options;
                break;
            }
            case SFChartType.ctCombined:
            {
                SFChartMethod chartMethod = chart.ChartMethod;
                if (chartMethod == SFChartMethod.cmMidPoints)
                {
                    applyCompositeMidpoints(chart, ref options);
                    applyDraconicZodiacIfNeeded();
                }
                else
                {
                    calculateChartPointsForEvent(chart.EventDetails, options);
                    applyDraconicZodiacIfNeeded();
                }

                break;
            }
            case SFChartType.ctSecProg:
            case SFChartType.ctTertProg:
            case SFChartType.ctMinorProg:
            case SFChartType.ctUserProg:
            case SFChartType.ctTrueTertProg:
            {
                // The record's day type is overwritten from options, then read back into dynType
                // below.
                chart.ProgDayTyp = (byte)options.progDayType;
                TDynType dynType = new TDynType();
                dynType.dynamicType = TDynamicType.Dyn_Progs;
                if (chart.ChartType == SFChartType.ctSecProg)
                {
                    dynType.progType = TProgType.Prog_Secondary;
                    dynType.progMode = TProgMode.ProgMode_Mean;
                }
                else if (chart.ChartType == SFChartType.ctTertProg)
                {
                    dynType.progType = TProgType.Prog_Tertiary;
                    dynType.progMode = TProgMode.ProgMode_Mean;
                }
                else if (chart.ChartType == SFChartType.ctTrueTertProg)
                {
                    dynType.progType = TProgType.Prog_Tertiary;
                    dynType.progMode = TProgMode.ProgMode_TrueSpace;
                }
                else if (chart.ChartType == SFChartType.ctMinorProg)
                {
                    dynType.progType = TProgType.Prog_Minor;
                    dynType.progMode = TProgMode.ProgMode_Mean;
                }
                else if (chart.ChartType == SFChartType.ctUserProg)
                {
                    dynType.progType = TProgType.Prog_User;
                    dynType.progMode = TProgMode.ProgMode_Mean;
                    // A fixed user rate for this chart type.
                    dynType.progUserRate = 0.002737909;
                }

                dynType.progDayType = (ProgDayType)chart.ProgDayTyp;
                dynType.progAngType = options.progAnglesType;
                dynType.precessed = false;
                dynType.converse = false;
                // Scratch chart for the natal moment with the same point definitions, used as the
                // radix for the rate calculation.
                TChartPoints radixPoints = new TChartPoints();
                radixPoints.addPointDefinitions(points);
                radixPoints.calculateChartPointsForEvent(chart.NatalDetails, options);
                double jdUTEvent = chart.EventDetails.JDUT;
                double jdUTBase = chart.BaseDetails.JDUT;
                double rate = actualProgRateForDynType(dynType, jdUTEvent, radixPoints);
                calcParameters.progRate = rate;
                // The progressed JD counts from BaseDetails and is stored in MultiPurpose, while
                // the rate was fitted against the natal chart.
                double jdProg = jdUTCalcFromParams(jdUTBase, jdUTEvent, rate, dynType.converse);
                chart.MultiPurpose = jdProg;
                calculateChartPointsForEvent(chart.BaseDetails, options);
                // The RA of slot 23 serves as the radix RAMC, since the RA of the MC equals the
                // RAMC. These equatorial values exist because calcBasicPointPositionsForEvent
                // converts with doEquatorial true.
                double ramcRadix = basicPointPositions.position[23].equatorial.RA;
                double mcRadix = basicPointPositions.position[23].celestial.longitude - calcParameters.SD;
                double raSunRadix = basicPointPositions.position[3].equatorial.RA;
                double sunRadix = basicPointPositions.position[3].celestial.longitude - calcParameters.SD;
                // With zone 0 and a date set from the UT JD, jdutFromEvent returns jdProg
                // unchanged.
                ETEventDetails progEvent = new ETEventDetails();
                progEvent.setFromEvent(chart.EventDetails);
                progEvent.TimeZone.Zone = 0f;
                progEvent.DateTime.setFromJD(jdProg);
                calculateChartPointsForEvent(progEvent, options);
                double ramcProg = basicPointPositions.position[23].equatorial.RA;
                double raSunProg = basicPointPositions.position[3].equatorial.RA;
                double sunProg = basicPointPositions.position[3].celestial.longitude - calcParameters.SD;
                double diffDays = jdProg - jdUTBase;
                double latitude = chart.EventDetails.Place.Lati;
                // mod360 keeps longDif in 0..360, so a place 10° the other way gives 350.
                double longDif = AngleMath.mod360(chart.EventDetails.Place.Longi - chart.BaseDetails.Place.Longi);
                double ob = 0.0;
                // Obliquity at the progressed JD, fetched under the lock like the other ephemeris
                // calls here.
                lock (typeof(TChartPoints))
                {
                    StringBuilder serr = new StringBuilder(256);
                    double[] xx = new double[6];
                    RalreVia.SwissEph.Swe.swe_calc_ut(jdProg, -1, 0, xx, serr);
                    ob = xx[0];
                }

                double ramc = ProgressedRAMC(options.progAnglesType, ob, latitude, diffDays, longDif, ramcRadix, mcRadix, ramcProg, raSunRadix, sunRadix, raSunProg, sunProg);
                calcParameters.RAMCEvent = ramc;
                updateAnglesForRAMC(ramc, ob, options);
                // As in setJDUTDynamic, angle speeds per calculation day become speeds per real
                // day.
                for (int i = 22; i <= 26; i++)
                {
                    basicPointPositions.position[i].celestial.dLongitude *= calcParameters.progRate;
                }

                for (int j = 37; j <= 44; j++)
                {
                    basicPointPositions.position[j].celestial.dLongitude *= calcParameters.progRate;
                }

                foreach (TChartPoint point in points)
                {
                    if (point.isChartAngle)
                    {
                        setPointPositionData(point);
                    }
                }

                applyDraconicZodiacIfNeeded();
                break;
            }
            case SFChartType.ctArcDirected:
            {
                chart.ProgDayTyp = (byte)options.progDayType;
                double jdUTEvent = chart.EventDetails.JDUT;
                double jdUTBase = chart.BaseDetails.JDUT;
                double elapsed = jdUTEvent - jdUTBase;
                double years = elapsed / PlanetConstants.YearTropical;
                double yearLength;
                // Chooses the year length and day factor the same way as the direction case of
                // actualProgRateForDynType.
                if (options.Zodiac != TZodiacType.zodTropical && options.Zodiac != TZodiacType.zodDraconic)
                {
                    yearLength = PlanetConstants.YearSidereal;
                }
                else
                {
                    yearLength = PlanetConstants.YearTropical;
                }

                double dayFactor = ((options.progDayType == ProgDayType.ProgDay_Q1) ? PlanetConstants.BijaRate : 1.0);
                double rate = dayFactor / yearLength;
                // Example: 30 real years at one day per year give a progressed JD about 30 days
                // after the base.
                double jdProg = jdUTBase + elapsed * rate;
                // User arc and user rate charts keep their own value in MultiPurpose, which is
                // read as the arc or rate below.
                if (chart.ChartMethod != SFChartMethod.cmUserArc && chart.ChartMethod != SFChartMethod.cmUserRate)
                {
                    chart.MultiPurpose = jdProg;
                }

                // The base chart is computed at the event's place, and the record keeps this
                // change.
                chart.BaseDetails.Place = chart.EventDetails.Place;
                calculateChartPointsForEvent(chart.BaseDetails, options);
                double arc = 0.0;
                double dLong = 0.0;
                double solarArc = 0.0;
                double dlongdt = 0.0;
                // Arc-based methods need the solar arc. It is the slot-3 longitude from a scratch
                // chart at jdProg minus body 3 computed into a scratch slot with this chart's
                // current, base-time parameters.
                switch (chart.ChartMethod)
                {
                    case SFChartMethod.cmSolarArc:
                    case SFChartMethod.cmAscArc:
                    case SFChartMethod.cmVtxArc:
                    case SFChartMethod.cmVanDam:
                        {
                            ETEventDetails progEvent = new ETEventDetails();
                            progEvent.setFromEvent(chart.EventDetails);
                            progEvent.TimeZone.Zone = 0f;
                            progEvent.DateTime.setFromJD(jdProg);
                            TChartPoints progPoints = new TChartPoints();
                            progPoints.setCalcParametersForEvent(progEvent, options);
                            double progSun = progPoints.getBasicPosition(ChartPoint.Sun).longitude;
                            dlongdt = progPoints.getBasicPosition(ChartPoint.Sun).dLongitude;
                            TPointAllSystems radixSun = new TPointAllSystems();
                            calcBasicPointNoDependencies(radixSun, 3);
                            double radixSunLong = radixSun.celestial.longitude;
                            solarArc = AngleMath.mod360(progSun - radixSunLong);
                            break;
                        }
                }

                // dLong becomes the speed given to all points: the solar or angle speed scaled by
                // rate, or a fixed daily value for profections.
                switch (chart.ChartMethod)
                {
                    case SFChartMethod.cmSolarArc:
                        arc = solarArc;
                        dLong = dlongdt * rate;
                        break;
                    case SFChartMethod.cmAscArc:
                    case SFChartMethod.cmVtxArc:
                        {
                            TPlanetAndHousePositions directed = new TPlanetAndHousePositions();
                            double ramc = RAMCFromMC(AngleMath.mod360(getBasicPosition(ChartPoint.Midheaven).longitude + solarArc), calcParameters.Ob, calcParameters.lati);
                            calcAnglePositions(directed, ramc, doPartOfFortune: false, doEquatorial: false);
                            if (chart.ChartMethod == SFChartMethod.cmAscArc)
                            {
                                arc = AngleMath.mod360(directed.position[22].celestial.longitude - getBasicPosition(ChartPoint.Ascendant).longitude);
                                dLong = directed.position[22].celestial.dLongitude * rate;
                            }
                            else if (chart.ChartMethod == SFChartMethod.cmVtxArc)
                            {
                                arc = AngleMath.mod360(directed.position[24].celestial.longitude - getBasicPosition(ChartPoint.Vertex).longitude);
                                dLong = directed.position[24].celestial.dLongitude * rate;
                            }

                            break;
                        }
                    case SFChartMethod.cmUserArc:
                        arc = chart.MultiPurpose;
                        dLong = 0.0;
                        break;
                    case SFChartMethod.cmUserRate:
                        arc = chart.MultiPurpose * years;
                        dLong = chart.MultiPurpose / PlanetConstants.YearTropical;
                        break;
                    case SFChartMethod.cmProfectedAnnual:
                        arc = 30.0 * years;
                        dLong = 0.08213727788406615;
                        break;
                    case SFChartMethod.cmProfectedAnnualWholeSign:
                        arc = 30.0 * years;
                        arc -= AngleMath.modulus(basicPointPositions.position[22].celestial.longitude, 30.0);
                        dLong = 0.08213727788406615;
                        break;
                    case SFChartMethod.cmProfectedMonthly:
                        // Monthly profection: one sign per year plus a full circle per year.
                        // Example: 2.5 years give 60 + 900 = 960, which applyArcInLongitude
                        // reduces to 240°.
                        arc = AngleMath.mod360(Math.Truncate(years) * 30.0) + 360.0 * years;
                        dLong = 0.9856473346087938;
                        break;
                    case SFChartMethod.cmProfectedMonthlyWholeSign:
                        arc = AngleMath.mod360(Math.Truncate(years) * 30.0) + 360.0 * years;
                        arc -= AngleMath.modulus(basicPointPositions.position[22].celestial.longitude, 30.0);
                        dLong = 0.9856473346087938;
                        break;
                    case SFChartMethod.cmVanDam:
                        {
                            double ramc = RAMCFromMC(AngleMath.mod360(getBasicPosition(ChartPoint.Midheaven).longitude + solarArc), calcParameters.Ob, calcParameters.lati);
                            applyRadixVanDamArcFactorsForDirectedRAMC(ramc);
                            applyDraconicZodiacIfNeeded();
                            return;
                        }
                }

                // The base chart is recalculated before the arc is applied, so the arc lands on
                // freshly computed positions after any draconic shift.
                calculateChartPointsForEvent(chart.BaseDetails, options);
                applyDraconicZodiacIfNeeded();
                applyArcInLongitude(arc, dLong);
                break;
            }
            case SFChartType.ctTransits:
                calculateChartPointsForEvent(chart.EventDetails, options);
                applyDraconicZodiacIfNeeded();
                break;
            default:
                calculateChartPointsForEvent(chart.EventDetails, options);
                applyDraconicZodiacIfNeeded();
                break;
        }
    }

    /// <summary>
    /// Computes an Arabic part as first + second - third in longitude, from its first three
    /// components. Fewer than three components leave position untouched. Otherwise
    /// position.celestial is reset to a fresh value first, so a part that does not apply, or has a
    /// sentinel component, keeps that value while celestialCalculated stays as it was.
    /// </summary>
    public void calcPartPosition(TPointAllSystems position, TArabicPartDefinition partDefinition)
    {
        if (partDefinition.components.Count < 3)
        {
            return;
        }

        TPointCelestial part = new TPointCelestial();
        position.celestial.setWithPointCelestial(part);
        TPointCelestial first = posForArabicPartComponent(partDefinition.components[0], partDefinition);
        TPointCelestial second = posForArabicPartComponent(partDefinition.components[1], partDefinition);
        TPointCelestial third = posForArabicPartComponent(partDefinition.components[2], partDefinition);
        if (first.longitude == -1.0 || second.longitude == -1.0 || third.longitude == -1.0)
        {
            return;
        }

        double sunLong = basicPointPositions.position[3].celestial.longitude;
        double ascLong = basicPointPositions.position[22].celestial.longitude;
        // The same day test as isDaytimeChart.
        bool isDay = AngleMath.mod360(sunLong - ascLong) > 180.0;
        bool applies = true;
        bool reverse = false;
        switch (partDefinition.dayNightType)
        {
            case DayNightType.DayNight_DayOnly:
                applies = isDay;
                break;
            case DayNightType.DayNight_NightOnly:
                applies = !isDay;
                break;
            // Shortest-arc parts swap second and third when that makes second - third less than
            // 180°. Example: second 100° and third 150° would add 310°; swapped, they add 50°.
            case DayNightType.DayNight_ShortestArc:
                {
                    double forwardArc = AngleMath.mod360(second.longitude - third.longitude);
                    reverse = AngleMath.mod360(third.longitude - second.longitude) < forwardArc;
                    break;
                }
            case DayNightType.DayNight_ReverseArcAtNight:
                reverse = !isDay;
                break;
        }

        if (!applies)
        {
            return;
        }

        if (reverse)
        {
            TPointCelestial swap = third;
            third = second;
            second = swap;
        }

        AppDefaults defaults = AppDefaults.shared;
        // Example: first 10°, second 200° and third 250° give -40, stored as 320°.
        part.longitude = AngleMath.mod360(first.longitude + second.longitude - third.longitude);
        part.dLongitude = first.dLongitude + second.dLongitude - third.dLongitude;
        if (defaults.setPartLatsToZero)
        {
            part.latitude = 0.0;
            part.dLatitude = 0.0;
        }
        else
        {
            part.latitude = first.latitude + second.latitude - third.latitude;
            part.dLatitude = first.dLatitude + second.dLatitude - third.dLatitude;
        }

        position.celestial.setWithPointCelestial(part);
        position.celestialCalculated = true;
    }

    /// <summary>
    /// -99 is the value ZodiacSEEquivFor returns when a zodiac has no library sidereal mode;
    /// setIflag tests for the same value.
    /// </summary>
    public static bool isSiderealZodiac(int zodiacSE)
    {
        return zodiacSE != -99;
    }

    /// <summary>
    /// Applies the same test as isSiderealZodiac.
    /// </summary>
    public static bool isPredefinedSiderealZodiac(int zodiacSE)
    {
        return isSiderealZodiac(zodiacSE);
    }

    /// <summary>
    /// Zodiac shift: 0 for tropical, the negated node longitude for draconic, and otherwise the
    /// zodiac's SVP plus the precession term, reduced mod 360.
    /// </summary>
    public static double getSDForZodiac(TZodiacType zodiacType, double nodePos, double p1900, double userSVP)
    {
        return zodiacType switch
        {
            TZodiacType.zodTropical => 0.0,
            TZodiacType.zodDraconic => AngleMath.mod360(0.0 - nodePos),
            _ => AngleMath.mod360(getZodiacSVP(zodiacType, userSVP) + p1900),
        };
    }

    /// <summary>
    /// User-defined zodiacs take userSVP; all others take the table value.
    /// </summary>
    public static double getZodiacSVP(TZodiacType zodiacType, double userSVP)
    {
        double svp = PointTables.ZodiacSVPFor(zodiacType);
        if (zodiacType == TZodiacType.zodUserDefined)
        {
            svp = userSVP;
        }

        return svp;
    }

    /// <summary>
    /// Rate of change of the MC in degrees per day. The MC follows tan MC = tan RA / cos Ob.
    /// Differentiating gives sec² RA / cos Ob × dRA/dt, divided by 1 + tan² MC, with dRA/dt being
    /// the daily rate 360.985647366. Example: RA 0 and Ob 23.44° give 360.9856 / 0.9175 ≈ 393.4.
    /// </summary>
    public static double speedOfMCForRA(double RA, double Ob)
    {
        double tanRA = AngleMath.TanDeg(RA);
        double cosOb = AngleMath.CosDeg(Ob);
        double tanMC = tanRA / cosOb;
        return (tanRA * tanRA + 1.0) / cosOb * 360.985647366 / (1.0 + tanMC * tanMC);
    }

    /// <summary>
    /// Rate of change of the Ascendant, where asc = atan(cos RA / (-sin RA cos Ob - tan Lat sin
    /// Ob)). The quotient rule gives the ratio's derivative, with each term scaled by the daily RA
    /// rate, and dividing by 1 + ratio² differentiates the arctangent.
    /// </summary>
    public static double speedOfAscForRA(double RA, double Ob, double Lat)
    {
        double cosRA = AngleMath.CosDeg(RA);
        double sinRA = AngleMath.SinDeg(RA);
        double numerator = cosRA;
        double cosOb = AngleMath.CosDeg(Ob);
        double tanLatSinOb = AngleMath.TanDeg(Lat) * AngleMath.SinDeg(Ob);
        double denominator = 0.0 - sinRA * cosOb - tanLatSinOb;
        double dNumerator = (0.0 - sinRA) * 360.985647366;
        double dDenominator = (0.0 - cosOb) * cosRA * 360.985647366;
        double ratio;
        double dRatio;
        // When the denominator is within 1e-10 of zero the ratio would be unbounded, so the code
        // uses ratio 0 and the fixed rate cos Ob × 360.985647366 instead.
        if (Math.Abs(denominator) >= 1E-10)
        {
            ratio = numerator / denominator;
            dRatio = (denominator * dNumerator - numerator * dDenominator) / (denominator * denominator);
        }
        else
        {
            ratio = 0.0;
            dRatio = cosOb * 360.985647366;
        }

        return dRatio / (1.0 + ratio * ratio);
    }

    /// <summary>
    /// Vertex speed, with cot Lat in place of tan Lat. A latitude within 1e-7 of zero is replaced
    /// by 1e-7 so the division by tan Lat stays finite.
    /// </summary>
    public static double speedOfVtxForRA(double RA, double Ob, double Lat)
    {
        if (Math.Abs(Lat) < 1E-07)
        {
            Lat = 1E-07;
        }

        double cosRA = AngleMath.CosDeg(RA);
        double sinRA = AngleMath.SinDeg(RA);
        double numerator = 0.0 - cosRA;
        double cosOb = AngleMath.CosDeg(Ob);
        double sinObOverTanLat = AngleMath.SinDeg(Ob) / AngleMath.TanDeg(Lat);
        double denominator = sinRA * cosOb - sinObOverTanLat;
        double dNumerator = sinRA * 360.985647366;
        double dDenominator = cosOb * cosRA * 360.985647366;
        double ratio;
        double dRatio;
        if (Math.Abs(denominator) >= 1E-10)
        {
            ratio = numerator / denominator;
            dRatio = (denominator * dNumerator - numerator * dDenominator) / (denominator * denominator);
        }
        else
        {
            ratio = 0.0;
            dRatio = cosOb * 360.985647366;
        }

        return dRatio / (1.0 + ratio * ratio);
    }

    /// <summary>
    /// Speed of the equatorial ascendant: the Ascendant formula without the latitude term.
    /// </summary>
    public static double speedOfEqAForRA(double RA, double Ob)
    {
        double cosOb = AngleMath.CosDeg(Ob);
        double cosRA = AngleMath.CosDeg(RA);
        double sinRA = AngleMath.SinDeg(RA);
        double numerator = cosRA;
        double denominator = (0.0 - cosOb) * sinRA;
        double ratio;
        double dRatio;
        if (Math.Abs(denominator) >= 1E-10)
        {
            ratio = numerator / denominator;
            dRatio = (denominator * ((0.0 - sinRA) * 360.985647366) - numerator * ((0.0 - cosOb) * cosRA * 360.985647366)) / (denominator * denominator);
        }
        else
        {
            ratio = 0.0;
            dRatio = cosOb * 360.985647366;
        }

        return dRatio / (1.0 + ratio * ratio);
    }

    /// <summary>
    /// Converts an ecliptic position and its speeds to RA and declination. SD is removed first, so
    /// the rotation works in the unshifted frame. A negative eps makes swe_cotrans_sp rotate from
    /// ecliptic to equatorial. A longitude of -1 returns the sentinel pair.
    /// </summary>
    public static TPointEquatorial calcPointEquatorial(TPointCelestial celestial, double eps, double sd)
    {
        TPointEquatorial result = new TPointEquatorial();
        if (celestial.longitude == -1.0)
        {
            result.RA = -1.0;
            result.Declination = -99.0;
            return result;
        }

        double[] xpo = new double[6]
        {
            AngleMath.mod360(celestial.longitude - sd),
            celestial.latitude,
            celestial.distance,
            celestial.dLongitude,
            celestial.dLatitude,
            celestial.dDistance
        };
        double[] xpn = new double[6];
        RalreVia.SwissEph.Swe.swe_cotrans_sp(xpo, xpn, 0.0 - eps);
        result.RA = xpn[0];
        result.Declination = xpn[1];
        result.dRA = xpn[3];
        result.dDeclination = xpn[4];
        return result;
    }

    /// <summary>
    /// The reverse conversion: a positive eps rotates equatorial to ecliptic, distance is taken as
    /// 1, and SD is added back.
    /// </summary>
    public static TPointCelestial calcPointCelestial(TPointEquatorial equatorial, double eps, double sd)
    {
        TPointCelestial result = new TPointCelestial();
        if (equatorial.RA == -1.0 || equatorial.Declination == -99.0)
        {
            result.longitude = -1.0;
            result.latitude = -99.0;
            return result;
        }

        double[] xpo = new double[6]
        {
            equatorial.RA,
            equatorial.Declination,
            1.0,
            equatorial.dRA,
            equatorial.dDeclination,
            0.0
        };
        double[] xpn = new double[6];
        RalreVia.SwissEph.Swe.swe_cotrans_sp(xpo, xpn, eps);
        result.longitude = AngleMath.mod360(xpn[0] + sd);
        result.latitude = xpn[1];
        result.distance = xpn[2];
        result.dLongitude = xpn[3];
        result.dLatitude = xpn[4];
        result.dDistance = xpn[5];
        return result;
    }

    /// <summary>
    /// Turns RA and declination into azimuth and altitude. The RA, offset from the RAMC by 90°, is
    /// rotated through 90 minus the latitude, so latitude 40 gives a rotation of 50. The RA speed
    /// is reduced by the daily rotation rate so the speeds are relative to the horizon. The output
    /// longitude x becomes azimuth 450 - x, reduced mod 360.
    /// </summary>
    public static TPointTopocentric calcPointTopocentric(TPointEquatorial equatorial, double lati, double RAMC)
    {
        TPointTopocentric result = new TPointTopocentric();
        if (equatorial.RA == -1.0 || equatorial.Declination == -99.0)
        {
            result.Azimuth = -1.0;
            result.Altitude = -99.0;
            return result;
        }

        double eps = 90.0 - lati;
        double[] xpo = new double[6]
        {
            AngleMath.mod360(equatorial.RA - RAMC - 90.0),
            equatorial.Declination,
            1.0,
            equatorial.dRA - 360.98564736599997,
            equatorial.dDeclination,
            0.0
        };
        double[] xpn = new double[6];
        RalreVia.SwissEph.Swe.swe_cotrans_sp(xpo, xpn, eps);
        result.Azimuth = AngleMath.mod360(360.0 - xpn[0] + 90.0);
        result.Altitude = xpn[1];
        result.dAzimuth = xpn[3];
        result.dAltitude = xpn[4];
        return result;
    }

    /// <summary>
    /// Opposite point: longitude plus 180, latitude and its speed negated, longitude speed and
    /// distance copied. A sentinel comes back unchanged.
    /// </summary>
    public static TPointCelestial oppositeCelestialPoint(TPointCelestial point)
    {
        TPointCelestial result = new TPointCelestial();
        result.setWithPointCelestial(point);
        if (point.longitude != -1.0)
        {
            result.longitude = AngleMath.mod360(point.longitude + 180.0);
            result.latitude = 0.0 - point.latitude;
            result.dLongitude = point.dLongitude;
            result.dLatitude = 0.0 - point.dLatitude;
        }

        return result;
    }

    /// <summary>
    /// Precession term in degrees for T1900 Julian centuries after J1900. Every term is in
    /// arcseconds (two periodic terms plus a polynomial), and the sum is divided by 3600. Example:
    /// T1900 = 1 gives about -5026.75 arcseconds plus the periodic terms, near -1.40°.
    /// </summary>
    public static double p1900FromT1900(double T1900)
    {
        double moonNode = AngleMath.mod360((933060.0 - (6962911.0 + 7.5 * T1900) * T1900) / 3600.0);
        double sunArg = (2.59205536E+08 * T1900 + 2013816.0) / 3600.0;
        sunArg = 17.23 * Math.Sin(moonNode * Math.PI / 180.0) + 1.27 * Math.Sin(sunArg * Math.PI / 180.0) - (5025.64 + 1.11 * T1900) * T1900;
        return sunArg / 3600.0;
    }

    /// <summary>
    /// Computes one body at jdUT with its own flag word: base 256, bit 8 for heliocentric, and the
    /// sidereal mode from options; it never adds the topocentric bit. A failed call gives longitude
    /// -1 and latitude -99.
    /// </summary>
    public static TPointCalcResult calcCelestialForSEPlanet(int planet, double jdUT, TPlanetOptions options)
    {
        TPointCalcResult result = TPointCalcResult.Create(jdUT, planet);
        int iflag = 256;
        if (options.Coords == ChartCoords.coordsHeliocentric)
        {
            iflag |= 8;
        }

        int sidMode = PointTables.ZodiacSEEquivFor((int)options.Zodiac);
        if (sidMode != -99)
        {
            RalreVia.SwissEph.Swe.swe_set_sid_mode(sidMode, PlanetConstants.J1900, 0 - options.UserSVP1900);
            iflag |= 0x10000;
        }

        double[] xx = new double[6];
        StringBuilder serr = new StringBuilder(256);
        if (RalreVia.SwissEph.Swe.swe_calc_ut(jdUT, planet, iflag, xx, serr) >= 0)
        {
            Array.Copy(xx, result.xxCelestial, 6);
        }
        else
        {
            result.xxCelestial[0] = -1.0;
            result.xxCelestial[1] = -99.0;
        }

        return result;
    }
}
