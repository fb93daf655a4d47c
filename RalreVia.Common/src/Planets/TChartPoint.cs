/*
 * Represents one chart point and lazily computes and caches its positions in several coordinate
 * systems from an owning TChartPoints collection. Every position getter goes through
 * EnsureCelestial, which fills the geocentric and heliocentric ecliptic positions according to
 * pointType. Equatorial values derive from those, topocentric and speculum values derive from
 * equatorial, and flags in position record which systems are current. invalidatePosition clears
 * those flags and writes sentinel values (-1 longitude, -99 latitude) that other code checks,
 * while speed status, station info, parans and typical speed build on the cached positions. With
 * no owner, the lazy calculations are skipped and whatever is stored is returned.
 */
using RalreVia.SwissEph;
using System;
using System.Text;
using RalreVia.Common.Settings;

namespace RalreVia.Common.Planets;

/// <summary>
/// A chart point definition plus its calculated positions; most results depend on owner supplying
/// calculation options, parameters and shared basic point positions.
/// </summary>
public class TChartPoint : TChartPointDefinition
{
    /// <summary>
	///     Link to the global planets list in effect when this person was
	///     created.
	/// </summary>
	public TChartPoints? owner { get; set; }


    /// <summary>
	///     Thes are the planet's positions as the planet definition
	///     containing it is applied to the planet.
	/// </summary>
	public TPointAllSystems position { get; set; } = new TPointAllSystems();


    /// <summary>
	///     Flag marking planet as participating in aspects...
	/// </summary>
	public bool isAspected { get; set; } = true;


    public TChartPoint()
    {
    }


    /// <summary>
    /// Builds a point from an existing definition through the base constructor, then assigns
    /// filename from that definition.
    /// </summary>
    public TChartPoint(TChartPointDefinition pointDefinition) : base(pointDefinition)
    {
        this.filename = pointDefinition.filename;
    }


    /// <summary>
    /// The swephexp database planet ID for this object, or -1 if not
    /// a Swiss Ephemeris native body.
    /// </summary>
    public int SEPlanetID {
		// Points and node/apside points map pointID1 through PointSEEquiv; Swiss Ephemeris bodies
		// add 10000 (pointID1 5 gives 10005); every other point type gives -1.
		get 
		{
			switch(pointType)
            {
				case TChartPointType.CP_Point:
				case TChartPointType.CP_NodeApside:
				{
					// IDs outside 0..50 return -1 instead of indexing the equivalence table.
					if( pointID1 < 0 || pointID1 > 50 )
						return -1;
					else
					{
						return PointTables.PointSEEquiv[pointID1];
                    }
				}

				case TChartPointType.CP_SwissEphBody:
				{
					return pointID1 + 10000;	// swisseph conventional IDs
				}
			}
			return -1;
		}
	}


    /// <summary>
	///     Erase any previous positions. Will force full recalculation of them
	///     when accessed.
	/// </summary>
	public void invalidatePosition()
    {
        // Clearing every flag makes each getter recompute on its next access.
        position.celestialCalculated = false;
        position.equatorialCalculated = false;
        position.topocentricCalculated = false;
        position.speculumCalculated = false;
        position.stationInfoCalculated = false;

        // A longitude of -1 is the "not calculated" sentinel tested by the midpoint helper,
        // speedStatus and the basic point checks in EnsureCelestial.
        position.celestialHelio.longitude = -1;
        position.celestialHelio.latitude = -99;

        position.celestial.longitude = -1;
        position.celestial.latitude = -99;

        position.equatorial.RA = -1;
        position.equatorial.Declination = -99;

        position.topocentric.Azimuth = -1;
        position.topocentric.Altitude = -99;

        // Only the found flag is reset; stationInfo recomputes its other fields once
        // stationInfoCalculated is false.
        position.stationInfo.found = false;

        position.nodesApsidesCalculated = false;
        // Node and apside data is reset for both the geocentric and heliocentric sets.
        position.nodesApsides.invalidate();
        position.nodesApsidesHelio.invalidate();
    }


    /// <summary>
    /// Delegates to AngleFormatter so callers can format angles through the chart point type.
    /// </summary>
    public static string angleAsText(double angle, AngleType angleType, bool useSignGlyph, bool minutesOnly, bool forceSeconds)
    {
        return AngleFormatter.angleAsText(angle, angleType, useSignGlyph, minutesOnly, forceSeconds);
    }


    /// <summary>
    /// Delegates parsing to AngleFormatter.
    /// </summary>
    public static double angleFromText(string text)
    {
        return AngleFormatter.angleFromText(text);
    }


    /// <summary>
    /// Copies the position through a six-element array, marks celestial as current and the derived
    /// systems as stale so they recompute from the new values; the heliocentric position is left
    /// unchanged.
    /// </summary>
    public void setPositionCelestial(TPointCelestial positionCelestial)
    {
		double[] pos6 = new double[6];
		positionCelestial.asCArray(pos6);
        position.celestial.setWithCArray(pos6);
		position.celestialCalculated = true;
		position.equatorialCalculated = false;
        position.topocentricCalculated = false;
        position.speculumCalculated = false;
	}


    /// <summary>
    /// Sets both geocentric and heliocentric positions; like the one-argument overload, it marks
    /// equatorial, topocentric and speculum stale.
    /// </summary>
    public void setPositionCelestial(TPointCelestial positionCelestial, TPointCelestial positionHelio)
    {
        position.celestial.setWithPointCelestial(positionCelestial);
        position.celestialHelio.setWithPointCelestial(positionHelio);
        position.celestialCalculated = true;
        position.equatorialCalculated = false;
        position.topocentricCalculated = false;
        position.speculumCalculated = false;
    }


	/// <summary>
	/// Returns a default TPointCelestial when either input still has the -1 longitude sentinel;
	/// otherwise longitude comes from ShortArcMP and every other field is the plain average of the
	/// two inputs.
	/// </summary>
	public static TPointCelestial positionCelestialAsMidpointOfPoint1_point2(TPointCelestial position1, TPointCelestial position2)
    {
		TPointCelestial result = new();

		if(position1.longitude != -1 && position2.longitude != -1)
        {
			result.longitude = AngleMath.ShortArcMP(position1.longitude, position2.longitude);
			result.dLongitude = (position1.dLongitude + position2.dLongitude) / 2.0;
			result.latitude = (position1.latitude + position2.latitude) / 2.0;
			result.dLatitude = (position1.dLatitude + position2.dLatitude) / 2.0;
			result.distance = (position1.distance + position2.distance) / 2.0;
			result.dDistance = (position1.dDistance + position2.dDistance) / 2.0;
        }
		return result;
    }


    /// <summary>
    /// position for this object, raw from swephexp or
	/// converted to Heliocentric in chart over-ride.
    /// </summary>
	public TPointCelestial positionCelestial { 
		// Triggers lazy calculation, then returns the heliocentric position when the owner's
		// options ask for heliocentric coordinates; with no owner, the geocentric position is
		// returned.
		get 
		{ 
			EnsureCelestial();
			if( owner?.calcOptions.Coords == ChartCoords.coordsHeliocentric )
				return position.celestialHelio;
			else
				return position.celestial;
		} 
	}


    /// <summary>
    /// position for this object, raw from swephexp
	/// ignoring any over-ride in chart
    /// </summary>
	public TPointCelestial positionCelestialHelio { 
		// Unlike positionCelestial, this always returns the heliocentric position, whatever the
		// owner's options.
		get 
		{ 
			EnsureCelestial();
			return position.celestialHelio;
		} 
	}


    /// <summary>
    /// lazy create in case places that don't change during chart rotation
    /// </summary>
	public TPointEquatorial positionEquatorial { 
		// Computed from positionCelestial, so a heliocentric chart yields equatorial values for
		// the heliocentric position; the result stays cached until the flag is cleared.
		get 
		{ 
			EnsureCelestial();
			if( !position.equatorialCalculated && owner != null )
            {
				position.equatorial =
                    TChartPoints.calcPointEquatorial(
					    positionCelestial,
					    owner.calcParameters.Ob,
					    owner.calcParameters.SD);
				position.equatorialCalculated = true;
			}
			return position.equatorial; 
		} 
		// A directly set equatorial position makes topocentric stale, because topocentric is
		// derived from it.
		set 
		{ 
			position.equatorial = value;
			position.equatorialCalculated = true;
			position.topocentricCalculated = false;
		} 
	}


    /// <summary>
    /// Derived from positionEquatorial, which is computed first if needed, using the owner's
    /// latitude and RAMCRadix.
    /// </summary>
    public TPointTopocentric positionTopocentric { 
		get 
		{ 
			EnsureCelestial();
			if( !position.topocentricCalculated && owner != null )
            {
				position.topocentric
                    = TChartPoints.calcPointTopocentric(
						positionEquatorial,
						owner.calcParameters.lati, 
						owner.calcParameters.RAMCRadix);
				position.topocentricCalculated = true;
			}
			return position.topocentric; 
		} 
		set 
		{ 
			position.topocentric = value;
			position.topocentricCalculated = true;
		} 
	}


    /// <summary>
    /// Computed from the equatorial RA and declination plus the owner's RAMCRadix and latitude,
    /// then cached until speculumCalculated is cleared.
    /// </summary>
    public TPointSpeculum positionSpeculum {
		get
        {
			if( !position.speculumCalculated && owner != null )
            {
				TPointEquatorial equat = positionEquatorial; // ensure both eq and celestrial are calced
				position.speculum
                    = TPointSpeculum.getSpeculumForRAMC(
						 owner.calcParameters.RAMCRadix,
						 owner.calcParameters.lati,
						 equat.RA,
						 equat.Declination);
				position.speculumCalculated = true;
			}
			return position.speculum;
        }
		set {
			position.speculum = value;
			position.speculumCalculated = true;
		}
	}


	/// <summary>
	/// Returns at once if celestial is already current or there is no owner; otherwise fills the
	/// position according to pointType.
	/// </summary>
	private void EnsureCelestial() {
		if( position.celestialCalculated || owner == null ) return;

		switch(pointType)
        {
			// The owner's basic point longitude of -1 means it has not been computed yet, so the
			// owner computes it with its dependencies before this point adopts that entry as its
			// own position.
			case TChartPointType.CP_Point:
            {
				if(owner.basicPointPositions.position[pointID1].celestial.longitude == -1)
                {
					owner.calcBasicPointOrAnglePositionWithDependenciesForPoint(pointID1);
				}
				position = owner.basicPointPositions.position[pointID1];
				position.celestialCalculated = true;
				return;
			}

			// Both source basic points are made current first, so that their sentinel values are
			// never averaged.
			case TChartPointType.CP_MidPoint:
            {
				EnsureOwnerBasicPoint(pointID1);
				EnsureOwnerBasicPoint(pointID2);
				
				TPointCelestial posn1 = owner.basicPointPositions.position[pointID1].celestial;
				TPointCelestial posn2 = owner.basicPointPositions.position[pointID2].celestial;

				// Geocentric and heliocentric midpoints are built the same way: ShortArcMP for
				// longitude and arithmetic means for the other fields.
				position.celestial.longitude   = AngleMath.ShortArcMP(posn1.longitude, posn2.longitude);
				position.celestial.dLongitude  = (posn1.dLongitude + posn2.dLongitude) / 2.0;
				position.celestial.latitude    = (posn1.latitude   + posn2.latitude)   / 2.0;
				position.celestial.dLatitude   = (posn1.dLatitude  + posn2.dLatitude)  / 2.0;
				position.celestial.distance    = (posn1.distance   + posn2.distance)   / 2.0;
				position.celestial.dDistance   = (posn1.dDistance  + posn2.dDistance)  / 2.0;
				position.celestialCalculated = true;

				TPointCelestial posn1_h = owner.basicPointPositions.position[pointID1].celestialHelio;
				TPointCelestial posn2_h = owner.basicPointPositions.position[pointID2].celestialHelio;

				position.celestialHelio.longitude = AngleMath.ShortArcMP(posn1_h.longitude, posn2_h.longitude);
				position.celestialHelio.dLongitude = (posn1_h.dLongitude + posn2_h.dLongitude) / 2.0;
				position.celestialHelio.latitude = (posn1_h.latitude + posn2_h.latitude) / 2.0;
				position.celestialHelio.dLatitude = (posn1_h.dLatitude + posn2_h.dLatitude) / 2.0;
				position.celestialHelio.distance = (posn1_h.distance + posn2_h.distance) / 2.0;
				position.celestialHelio.dDistance = (posn1_h.dDistance + posn2_h.dDistance) / 2.0;

				return;
			}

			// The owner fills this point's position for the Swiss Ephemeris body numbered
			// pointID1.
			case TChartPointType.CP_SwissEphBody:
            {
				owner.calcSwissEphBodyPosition(position, pointID1);
				position.celestialCalculated = true;
				return;
			}

			// No calculated flag is set in this branch, and nothing is done when fixedStar is
			// null.
			case TChartPointType.CP_Star:
            {
				if(fixedStar != null)
                    owner.calcStarPosition(position, fixedStar);
				return;
			}

			// chart part positions are always lazy-recalced
			case TChartPointType.CP_Part:
            {
				if(arabicPart != null)
                    owner.calcPartPosition(position, arabicPart);
				return;
			}

			// Fixed positions sit on the ecliptic at fixedPos, and the heliocentric value is a
			// clone of the geocentric one.
			case TChartPointType.CP_FixedPoint:
			case TChartPointType.CP_SignBoundary:
            {
				position.celestial.longitude = fixedPos;
				position.celestial.latitude = 0;
				position.celestialCalculated = true;
				position.celestialHelio = position.celestial.Clone();
				
				return;
			}

			// Basic point 22's sentinel longitude decides whether the owner must compute first;
			// the cusp longitude is then read from cusps at index pointID1.
			case TChartPointType.CP_HouseCusp:
            {
				if(owner.basicPointPositions.position[22].celestial.longitude == -1) {
			        owner.calcBasicPointOrAnglePositionWithDependenciesForPoint(22);
		        }
                position.celestial.longitude = owner.basicPointPositions.cusps[pointID1];
				position.celestial.latitude = 0;
				position.celestialCalculated = true;
				return;
			}

			// Nodes and apsides are computed into a temporary object, and no calculated flag is
			// set, so this runs again on every access.
			case TChartPointType.CP_NodeApside:
            {
				TPointAllSystems tempAllSystems = new();
				int tempPlanetID = SEPlanetID;
				owner.calcNodesApsidesPosition( tempAllSystems, tempPlanetID );

				// pointID2 picks one of four entries; out-of-range values are pinned, so 7 selects
				// 3 and -2 selects 0.
				int index = Math.Clamp(pointID2, 0, 3); // index 0..3
				position.celestial.setWithPointCelestial(tempAllSystems.nodesApsides.nodeApside[index]);
				position.celestialHelio.setWithPointCelestial(tempAllSystems.nodesApsidesHelio.nodeApside[index]);
				return;
			}
		}
	}

	/// <summary>
	/// Asks the owner to compute a basic point only while its longitude still holds the -1
	/// sentinel.
	/// </summary>
	private void EnsureOwnerBasicPoint(int pointID) {
		if(owner == null) return;
		if( owner.basicPointPositions.position[pointID].celestial.longitude == -1 )
        {
			owner.calcBasicPointOrAnglePositionWithDependenciesForPoint(pointID);
		}
	}


    /// <summary>
    /// Each case reads through the lazy getters, so asking for a value can trigger calculation;
    /// coordinates with no case return -1.
    /// </summary>
    public double positionValue(TPositionCoordinate positionCoordinate)
    {
        switch(positionCoordinate)
        {
            case TPositionCoordinate.PC_Long: return positionCelestial.longitude;
            case TPositionCoordinate.PC_Lat: return positionCelestial.latitude;
            case TPositionCoordinate.PC_Radius: return positionCelestial.distance;
            case TPositionCoordinate.PC_RadiusHelio: return positionCelestialHelio.distance;
            case TPositionCoordinate.PC_RA: return positionEquatorial.RA;
            case TPositionCoordinate.PC_Decl: return positionEquatorial.Declination;
            case TPositionCoordinate.PC_Azi: return positionTopocentric.Azimuth;
            case TPositionCoordinate.PC_Alt: return positionTopocentric.Altitude;
            default: return -1;
        }
    }


    /// <summary>
    /// Speed counterparts of positionValue; PC_RadiusHelio has no case here and returns -1.
    /// </summary>
    public double speedValue(TPositionCoordinate positionCoordinate)
    {
        switch(positionCoordinate)
        {
            case TPositionCoordinate.PC_Long: return positionCelestial.dLongitude;
            case TPositionCoordinate.PC_Lat: return positionCelestial.dLatitude;
            case TPositionCoordinate.PC_Radius: return positionCelestial.dDistance;
            case TPositionCoordinate.PC_RA: return positionEquatorial.dRA;
            case TPositionCoordinate.PC_Decl: return positionEquatorial.dDeclination;
            case TPositionCoordinate.PC_Azi: return positionTopocentric.dAzimuth;
            case TPositionCoordinate.PC_Alt: return positionTopocentric.dAltitude;
            default: return -1;
        }
    }


    /// <summary>
    /// The current speed type and state of the object.
    /// </summary>
    public TChartPointSpeedStatus speedStatus
    {
        // Stays Fast when the longitude is still -1. Otherwise a negative speed means Retrograde,
        // a speed at or above the typical speed means Fast, and anything else means Slow; for
        // example, typical 1°/day with current 0.5°/day gives Slow.
        get
        {
            TChartPointSpeedStatus	speedStatus = TChartPointSpeedStatus.SpeedStatus_Fast;

            if( positionCelestial.longitude != -1 )
            {
                if( positionCelestial.dLongitude < 0)
                    speedStatus = TChartPointSpeedStatus.SpeedStatus_Retrograde;
                else if( positionCelestial.dLongitude >= getTypicalSpeedDegPerDay())
                    speedStatus = TChartPointSpeedStatus.SpeedStatus_Fast;
                else speedStatus = TChartPointSpeedStatus.SpeedStatus_Slow;

                // now refine for stationarity - after above so sense between rx and direct is correct
                if( isStationary )
                    speedStatus =
                        positionCelestial.dLongitude < 0
                            ? TChartPointSpeedStatus.SpeedStatus_StationaryRetro
                            : TChartPointSpeedStatus.SpeedStatus_StationaryDirect;
            }
            return speedStatus;
        }
    }


    /// <summary>
    /// Calculate distance from today to adjacent station for this planet.
    /// </summary>
    public TPointStationInfo stationInfo
    {
        // Searched once and cached in position until invalidatePosition clears
        // stationInfoCalculated.
        get
        {
            if( !position.stationInfoCalculated )
            {
                position.stationInfo.found = false;

                int     swissPlanetNumber = -1;
                bool    canFindStation = false;

                switch( pointType )
                {
                    case TChartPointType.CP_Point:
                        // Basic points qualify only when GeoStationingPoints marks their ID, and
                        // they use the PointSEEquiv number when the ID is in range.
                        if( pointID1 >= 0 && pointID1 < PointTables.GeoStationingPoints.Length && PointTables.GeoStationingPoints[pointID1] )
                            canFindStation = true;
                            
                        // this is also the equivalent SwissEph planet code
                        if( pointID1 >= 0 && pointID1 < PointTables.PointSEEquiv.Length )
                            swissPlanetNumber = PointTables.PointSEEquiv[pointID1];
                        
                        // For points 20 and 21, a false UseTrueNode option turns the search off; a
                        // missing owner counts as true, and then the Swiss Ephemeris number 11 is
                        // used.
                        if (pointID1 == 20 || pointID1 == 21)
                        {
                            bool shouldUseTrueNode = owner?.calcOptions.UseTrueNode ?? true;
                            if (!shouldUseTrueNode)
                            {
                                canFindStation = false;
                            }
                            else
                            {
                                swissPlanetNumber = 11;
                            }
                        }
                        break;

                    // Swiss Ephemeris bodies always qualify, using the same 10000 offset as
                    // SEPlanetID.
                    case TChartPointType.CP_SwissEphBody:
                        canFindStation = true;
                        swissPlanetNumber = pointID1 + 10000;
                        break;

                    default:
                        canFindStation = false;
                        break;
                }

				if( canFindStation && owner != null )
                {
                    // The heliocentric speed is stored before searching and is kept even if no
                    // station is found.
                    position.stationInfo.helioSpeed = positionCelestialHelio.dLongitude;

                    // Searches backward from the calculation time, then forward only if a past
                    // station was found; found is set from the past search alone.
                    TPointStationInfo pastStationTemp = owner.findAdjacentStationForPlanet(
                        swissPlanetNumber,
                        owner.calcParameters.JDUTCalc,
                        false);

                    if( pastStationTemp.found )
                    {
                        TPointStationInfo futureStationTemp = owner.findAdjacentStationForPlanet(
                            swissPlanetNumber,
                            owner.calcParameters.JDUTCalc,
                            true);

                        position.stationInfo.found = true;

                        // fix any progressed stations to progressed time
                        if( owner.calcParameters.dynType.dynamicType == TDynamicType.Dyn_Progs)
                        {
                            // For progressions, station times are mapped back toward radix time:
                            // with radix 2450000, a station at 2450365.25 and progRate 365.25 give
                            // 2450001.
                            pastStationTemp.stationJDUT0 = owner.calcParameters.JDUTRadix
                                + (pastStationTemp.stationJDUT0 - owner.calcParameters.JDUTRadix) / owner.calcParameters.progRate;

                            futureStationTemp.stationJDUT0 = owner.calcParameters.JDUTRadix
                                + (futureStationTemp.stationJDUT0 - owner.calcParameters.JDUTRadix) / owner.calcParameters.progRate;
                        }

                        position.stationInfo.stationJDUT0 = pastStationTemp.stationJDUT0;
                        position.stationInfo.stationPos0 = pastStationTemp.stationPos0;

                        position.stationInfo.stationJDUT1 = futureStationTemp.stationJDUT0;
                        position.stationInfo.stationPos1 = futureStationTemp.stationPos0;

                        // Day counts are negative for the past station and positive for the future
                        // station.
                        position.stationInfo.stationDaysUntil0 = position.stationInfo.stationJDUT0 - owner.calcParameters.JDUTCalc;
                        position.stationInfo.stationDaysUntil1 = position.stationInfo.stationJDUT1 - owner.calcParameters.JDUTCalc;

						// just the long degs
                        position.stationInfo.stationDegsUntil0 = AngleMath.range180(position.stationInfo.stationPos0.longitude - positionCelestial.longitude);
                        // range180 keeps the longitude gap signed and short, so a station just
                        // across 0° gives a small value rather than one near 360.
                        position.stationInfo.stationDegsUntil1 = AngleMath.range180(position.stationInfo.stationPos1.longitude - positionCelestial.longitude);
                    }
				}
				
				// Set even when nothing was found, so a failed search is not repeated until
				// invalidation.
				position.stationInfoCalculated = true;
            }

            return position.stationInfo;
        }
    }
	

	/// <summary>
	/// A convenience opt-independent function, many callers already have calc options
	/// </summary>
	public bool isStationary
    {
		// Uses the application-wide default station options rather than any chart-specific
		// options.
		get { return isStationaryUsingCalcOptions(AppDefaults.shared.defStationCalcOptions); }
	}


    /// <summary>
    /// Check speed against choice of criteria.
    /// </summary>
    public bool isStationaryUsingCalcOptions(TStationCalcOptions calcOptions)
    {
        // When stations are disabled, every point reports not stationary.
        if( !calcOptions.stationsEnabled )
        {
            return false;
        }

        // calculate time and dist from nearest station for types which need it
        bool needsStationsInfo = calcOptions.stationMethod is TStationMethod.station_time or TStationMethod.station_distance;
        // Left at its default for the speed-based methods, which never read it.
        TPointStationInfo stationInfo = new();

        if (needsStationsInfo)
        {
            stationInfo = this.stationInfo;
            if (!stationInfo.found)
            {
                return false;
            }
        }

        switch (calcOptions.stationMethod)
        {
            case TStationMethod.station_time:
                // Day offsets are converted to hours: a station 0.25 days away is 6 hours, which
                // is within a 12-hour orb.
                return Math.Abs(stationInfo.stationDaysUntil0 * 24) < calcOptions.timeOrbHours ||
                       Math.Abs(stationInfo.stationDaysUntil1 * 24) < calcOptions.timeOrbHours;

            case TStationMethod.station_distance:
                return Math.Abs(stationInfo.stationDegsUntil0) < calcOptions.angleOrbDegs ||
                    Math.Abs(stationInfo.stationDegsUntil1) < calcOptions.angleOrbDegs;

            case TStationMethod.station_speed_abs:
                // Compares absolute daily longitude speed against a fixed minimum rate.
                return Math.Abs(positionCelestial.dLongitude) < calcOptions.minAbsDailyRate;

            case TStationMethod.station_speed_ratio:

                // A typical speed of zero (fixed points, sign boundaries, failed lookups) would
                // make the ratio undefined, so such points never count as stationary.
                double typicalSpeed = getTypicalSpeedDegPerDay();
                if (typicalSpeed == 0)
                {
                    // some points don't move (fixed points, etc)
                    return false;
                }

                double currentSpeed = positionCelestial.dLongitude;
                if (currentSpeed == 0)
                {
                    // Returns before the division, so an exactly still point is stationary under
                    // this method.
                    return true;
                }

                // The sign is dropped: typical 1°/day with current -0.05 gives 0.05, which is
                // stationary for a threshold of 0.1.
                double proportionOfNormalSpeedMultiple = currentSpeed / typicalSpeed;
                return Math.Abs(proportionOfNormalSpeedMultiple) < calcOptions.proportionOfAvgSpeed;

            default:
                return false;
        }
    }


    /// <summary>
    /// Returns geocentric data unless the owner asks for other coordinates; with no owner,
    /// geocentric data is returned.
    /// </summary>
    public TPointNodesApsidesInfo positionNodesApsidesCelestial
    {
        get
        {
            if( !position.nodesApsidesCalculated && hasNodeApside && owner != null )
            {
                owner.calcNodesApsidesPosition( position, SEPlanetID );
            }

            return owner == null || owner.calcOptions.Coords == ChartCoords.coordsGeocentric
                ? position.nodesApsides
                : position.nodesApsidesHelio;
        }
    }


    /// <summary>
    /// Same lazy calculation as positionNodesApsidesCelestial, but always returns the heliocentric
    /// set.
    /// </summary>
    public TPointNodesApsidesInfo positionNodesApsidesCelestialHelio
    {
        get
        {
            if( !position.nodesApsidesCalculated && hasNodeApside && owner != null )
            {
                owner.calcNodesApsidesPosition(position, SEPlanetID);
            }

            return position.nodesApsidesHelio;
        }
    }


    /// <summary>
    /// Not cached: each access asks the owner again, and result.found stays false for points
    /// without nodes/apsides or without an owner.
    /// </summary>
    public TPointOrbitalInfo orbitalInfo
    {
        get
        {
            TPointOrbitalInfo result = new TPointOrbitalInfo();

            result.found = false;

            if(hasNodeApside && owner != null )
            {
                result = owner.calcOrbitalInfo(SEPlanetID);
            }

            return result;
        }
    }


    /// <summary>
    /// Entries 1 and 3 are RA and RA+180. Entries 0 and 2 lie theta either side of RA, where theta
    /// comes from the latitude (0 when there is no owner) and the declination. They stay -999 when
    /// the cosine product is near zero, and become -1 when the ratio is 1 or more and positive.
    /// </summary>
    public TParans parans 
    {
        get
        {
            TParans result = TParans.CreateDefault();

            double thisRA = positionEquatorial.RA;
            double thisDec = positionEquatorial.Declination;
            double thisLat = owner?.calcParameters.lati ?? 0;

            result.paranDegs[0] = -999;
            result.paranDegs[1] = thisRA;
            result.paranDegs[2] = -999;
            result.paranDegs[3] = AngleMath.mod360(thisRA + 180);

            double sinTheta = AngleMath.CosDeg(thisLat) * AngleMath.CosDeg(thisDec);
            if(sinTheta > 1e-9)
            {
                double cosTheta = (AngleMath.SinDeg(thisLat) * AngleMath.SinDeg(thisDec)) / sinTheta;
                if(Math.Abs(cosTheta) < 1)
                {
                    // At latitude 0 the ratio is 0, acos gives 90 and theta is 90, so the entries
                    // become RA-90 and RA+90.
                    double theta  = 180 - AngleMath.AcosDeg(cosTheta);
                    result.paranDegs[0] = AngleMath.mod360(thisRA - theta);
                    result.paranDegs[2] = AngleMath.mod360(thisRA + theta);
                }
                else
                {
                    if(cosTheta > 1e-9)
                    {
                        result.paranDegs[0] = -1;
                        result.paranDegs[2] = -1;
                    }
                }
            }
            return result;
        }
    }


    /// <summary>
    /// Formats the lazily computed longitude, optionally with a sign glyph.
    /// </summary>
    public string longitudeAsTextWithSignGlyph(bool useSignGlyph, bool minutesOnly, bool forceSeconds)
    {
        return TChartPoint.angleAsText( positionValue(TPositionCoordinate.PC_Long), AngleType.Angle_Longitude, useSignGlyph, minutesOnly, forceSeconds );
    }


	/// <summary>
	/// Formats the lazily computed declination, never with a sign glyph.
	/// </summary>
	public string declinationAsTextWithMinutesOnly(bool minutesOnly, bool forceSeconds)
    {
		return angleAsText(positionValue(TPositionCoordinate.PC_Decl), AngleType.Angle_Declination, false, minutesOnly, forceSeconds );
	}


    /// <summary>
    /// Convenience function to estimate a typical speed for a point.
    /// </summary>
    public double getTypicalSpeedDegPerDay()
    {
        // Most cases convert a typical period in days to degrees per day: a period of 365.25 days
        // gives about 0.9856.
        switch(pointType)
        {
            case TChartPointType.CP_Point:
                return 360 / PointTables.BasicPointTypicalPeriodDays[pointID1];

			case TChartPointType.CP_MidPoint:
				{
					// A midpoint's speed is the difference of its two components' speeds: 1.0 and
					// 0.5 give 0.5.
					double p1Speed = 360 / PointTables.BasicPointTypicalPeriodDays[pointID1];
					double p2Speed = 360 / PointTables.BasicPointTypicalPeriodDays[pointID2];
					return Math.Max(p1Speed, p2Speed) - Math.Min(p1Speed, p2Speed);
				}

			// cheat...
			case TChartPointType.CP_FixedPoint:
			case TChartPointType.CP_SignBoundary:
				return 0;

            case TChartPointType.CP_Star: // approx.
				return 3.8056125941136205e-05;

			case TChartPointType.CP_Part:
				// Parts and house cusps reuse basic point 22's period, and body elements use basic
				// point 1's.
				return 360 / PointTables.BasicPointTypicalPeriodDays[22];

            case TChartPointType.CP_SwissEphBody:
				double[] orbE = new double[50];
				StringBuilder sErr = new(255);
				// The elements are taken at the current wall-clock time, not the chart time; an
				// error code yields 0.
				int retCode = Swe.swe_get_orbital_elements(
					JDUT_FROM_NSDATE_DateNow(),
					pointID1 + 10000,
					10,
					orbE,
					sErr);
				if(retCode < 0)
					return 0;
				return orbE[11];

            case TChartPointType.CP_BodyElements:
				return 360 / PointTables.BasicPointTypicalPeriodDays[1];

			case TChartPointType.CP_HouseCusp:
				return 360 / PointTables.BasicPointTypicalPeriodDays[22];
				
			case TChartPointType.CP_NearLunPhase:
			case TChartPointType.CP_NearEclipse:
				return 0;

			case TChartPointType.CP_NodeApside:
				double[] orbEl = new double[50];
				StringBuilder err = new(255);
				// Returns 0 rather than querying with -1.
				int planetID = SEPlanetID; // can return -1
				if (planetID == -1)
				{
					return 0;
				}
				int sweRetCode = Swe.swe_get_orbital_elements(
					JDUT_FROM_NSDATE_DateNow(),
					planetID,
					10,
					orbEl,
					err);
				// A zero or failed period is reported as 0, which isStationaryUsingCalcOptions
				// treats as a non-moving point.
				if (sweRetCode < 0 || Math.Abs(orbEl[12]) < 1e-9)
				{
					return 0;
				}

				// The 365.25 factor treats orbEl[12] as years: 12 gives 360 / 4383, about
				// 0.0821°/day.
				return 360 / (365.25 * orbEl[12]);

			default:
				return 0;
        }
    }


    /// <summary>
    /// Julian date for the current UTC time.
    /// </summary>
    /// <returns>Julian Date</returns>
    private static double JDUT_FROM_NSDATE_DateNow()
    {
        DateTime now = DateTime.UtcNow;
        // Builds a fractional hour: 06:30:00.000 gives 6.5.
        double hour = now.Hour + (now.Minute / 60.0) + (now.Second / 3600.0) + (now.Millisecond / 3600000.0);
        // The final argument 1 selects the Gregorian calendar in swe_julday.
        return Swe.swe_julday(now.Year, now.Month, now.Day, hour, 1);
    }
} // TChartPoint
