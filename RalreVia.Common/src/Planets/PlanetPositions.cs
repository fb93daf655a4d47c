/*
 * Holds calculated positions for a chart: an array of per-point records plus house cusp arrays.
 * Each point record keeps one sub-record per coordinate system and flags marking which of them
 * have been calculated. reset() replaces everything with fresh objects, 51 point slots and
 * 13-entry cusp arrays, and clears the transformed cusps.
 */
using RalreVia.SwissEph;

namespace RalreVia.Common.Planets;

public class TPlanetAndHousePositions
{
    public TPointAllSystems[] position { get; set; } = Array.Empty<TPointAllSystems>();

    public double[] cusps { get; set; } = Array.Empty<double>();

    public double[] cuspsShifted { get; set; } = Array.Empty<double>();

    /// <summary>
    /// Stays null until a caller sets it, and reset sets it back to null.
    /// </summary>
    public double[]? cuspsTransformed { get; set; }

    public bool ascIsCusp { get; set; }

    public bool mcIsCusp { get; set; }


    public TPlanetAndHousePositions()
    {
        reset();
    }

    public void reset()
    {
        var numPointsAndAngles = 51;
        position = new TPointAllSystems[numPointsAndAngles];
        for (var i = 0; i < numPointsAndAngles; i++)
            position[i] = new TPointAllSystems();
        cusps = new double[13];
        cuspsShifted = new double[13];
        cuspsTransformed = null;
    }

    /// <summary>
    /// Copies the first 13 values into a new array, so later changes to the source do not reach
    /// cusps. Array.Copy throws if the source holds fewer than 13 values.
    /// </summary>
    public void setCuspsFromCArrayOfDoubles(double[] doubles)
    {
        var cuspsDestination = new double[13];
        Array.Copy(doubles, cuspsDestination,
            13);
        cusps = cuspsDestination;
    }
}

public class TPointAllSystems
{
    public TPointCelestial celestialHelio { get; set; }
    public TPointCelestial celestial { get; set; }
    public TPointEquatorial equatorial { get; set; }
    public TPointTopocentric topocentric { get; set; }
    public TPointSpeculum speculum { get; set; }
    public TPointStationInfo stationInfo { get; set; }
    public TPointNodesApsidesInfo nodesApsidesHelio { get; set; }
    public TPointNodesApsidesInfo nodesApsides { get; set; }
    public bool celestialCalculated { get; set; }
    public bool equatorialCalculated { get; set; }
    public bool topocentricCalculated { get; set; }
    public bool speculumCalculated { get; set; }
    public bool stationInfoCalculated { get; set; }
    public bool nodesApsidesCalculated { get; set; }


    public TPointAllSystems()
    {
        celestialHelio = new TPointCelestial();
        celestial = new TPointCelestial();
        equatorial = new TPointEquatorial();
        topocentric = new TPointTopocentric();
        speculum = new TPointSpeculum();
        stationInfo = new TPointStationInfo();
        nodesApsides = new TPointNodesApsidesInfo();
        nodesApsidesHelio = new TPointNodesApsidesInfo();
    }


    /// <summary>
    /// The clone gets copies of the heliocentric celestial, celestial, equatorial, topocentric and
    /// speculum records. Station info and both node/apsides records are new defaults, and every
    /// calculated flag is false.
    /// </summary>
    public TPointAllSystems Clone()
    {
        return new TPointAllSystems
        {
            celestialHelio = celestialHelio.Clone(),
            celestial = celestial.Clone(),
            equatorial = equatorial.Clone(),
            topocentric = topocentric.Clone(),
            speculum = speculum.Clone()
        };
    }
}
