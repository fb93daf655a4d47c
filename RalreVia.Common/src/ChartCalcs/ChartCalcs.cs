/*
 * Derives further results from an already calculated chart. It can recalculate the chart in
 * geocentric or heliocentric coordinates, find parans and aspects between the chart's points and a
 * fixed star set, find aspects from a single longitude, and build firdaria planetary periods. Each
 * star method builds a separate CalculatedChart that holds only the star points, from the same
 * chart record and options. It then compares those points with the original chart's points by
 * index. Each public method returns its input chart or an empty result when the parts of the chart
 * it needs are missing.
 */
using RalreVia.Common.Aspects;
using RalreVia.Common.Planets;
using System.Numerics;
using RalreVia.Common.ChartFiles;

namespace RalreVia.Common.ChartCalcs;

/// <summary>
/// One paran coincidence. indexP1 indexes the star chart's points and indexP2 the original chart's
/// points. Each carries the paran type that matched, along with the absolute orb in degrees.
/// </summary>
public class ParanHitInfo
{
    public int indexP1 { get; set; }
    public int indexP2 { get; set; }

    public ParanType paranType1 { get; set; }
    public ParanType paranType2 { get; set; }
    public double orbDegs { get; set; }
}

/// <summary>
/// A firdaria period or sub-period. pointID1 is the major period ruler and pointID2 the sub-period
/// ruler, with start and end given as Julian days.
/// </summary>
public class PlanetaryPeriod
{
    public int pointID1 { get; set; }
    public int pointID2 { get; set; }
    public double jdStart { get; set; }
    public double jdEnd { get; set; }
}

public static class ChartCalcs
{
    /// <summary>
    /// Paran types are indexed 0 to 3 from Paran_Rise. The caller's enabled list and each point's
    /// paranDegs are both read at these indexes.
    /// </summary>
    private const int numParanTypes = 4;
    
    /// <summary>
    /// Returns baseChart unchanged when it is incomplete, already in the requested coordinates, or
    /// the request is coordsEither. Otherwise it returns a new chart calculated from a new record.
    /// </summary>
    public static CalculatedChart forceChart(CalculatedChart baseChart, ChartCoords coords)
    {
        if (baseChart.chart == null || baseChart.aspectSet == null || baseChart.chartPoints == null)
            return baseChart;
        
        switch (coords)
        {
            case ChartCoords.coordsGeocentric:
                if (baseChart.options.Coords == ChartCoords.coordsGeocentric)
                    return baseChart;
                    
                var geocentricChart = new CalculatedChart();
                // A new record is built from the stored chart. Comments and events are assigned to
                // it separately before its coordinates are set.
                var geocentricRec = new TSF6Chart(new SF5ChartRecord(baseChart.chart.StoredChart));
                geocentricRec.Comments = baseChart.chart.Comments;
                geocentricRec.ChartEvents = baseChart.chart.ChartEvents;
                geocentricRec.StoredChart.Coords = (byte)ChartCoords.coordsGeocentric;
                var geocentricOptions = baseChart.options;
                geocentricOptions.Coords = ChartCoords.coordsGeocentric;
                
                geocentricChart.calculateChart(geocentricRec, geocentricOptions, 
                    TChartPointSets.shared.pointsDefaultDisplayed, baseChart.aspectSet);
                
                // The MultiPurpose value that the calculation leaves on the new record is written
                // back to the base chart's stored record.
                baseChart.chart.StoredChart.MultiPurpose = geocentricRec.StoredChart.MultiPurpose;
                return geocentricChart;

            case ChartCoords.coordsHeliocentric:
                if (baseChart.options.Coords == ChartCoords.coordsHeliocentric)
                    return baseChart;
                    
                var heliocentricChart = new CalculatedChart();
                var heliocentricRec = new TSF6Chart(new SF5ChartRecord(baseChart.chart.StoredChart));
                heliocentricRec.Comments = baseChart.chart.Comments;
                heliocentricRec.ChartEvents = baseChart.chart.ChartEvents;
                heliocentricRec.StoredChart.Coords = (byte)ChartCoords.coordsHeliocentric;
                var heliocentricOptions = baseChart.options;
                heliocentricOptions.Coords = ChartCoords.coordsHeliocentric;
                
                // The heliocentric calculation uses the helio point definitions of a set built
                // from the default displayed points, not the default list itself.
                var heliocentricPointSet = new TChartPointSet(
                    new List<TChartPointDefinition>(TChartPointSets.shared.pointsDefaultDisplayed), "");
                
                heliocentricChart.calculateChart(heliocentricRec, heliocentricOptions,
                    heliocentricPointSet.pointDefinitionsHelio, baseChart.aspectSet);
                
                baseChart.chart.StoredChart.MultiPurpose = heliocentricRec.StoredChart.MultiPurpose;
                return heliocentricChart;

            default: // coordsEither
                return baseChart;
        }
    }
    
    /// <summary>
    /// Returns every pairing of an enabled star paran with an enabled paran of an aspected chart
    /// point whose paran longitudes lie within orbDegs. The results are sorted by ascending orb.
    /// </summary>
    public static List<ParanHitInfo> paransWithStars(TFixedStarSet starSet, 
        CalculatedChart calculatedChart, double orbDegs, IReadOnlyList<bool> paranTypeEnabled)
    {
        var results = new List<ParanHitInfo>();
        
        // paranTypeEnabled must hold a flag for each of the four paran types.
        if (paranTypeEnabled.Count < 4)
            return results;
            
        if (calculatedChart.chart == null || calculatedChart.aspectSet == null || calculatedChart.chartPoints == null)
            return results;

        var pointsToCalc = new TChartPoints();
        foreach (var starDef in starSet.starDefinitions)
        {
            pointsToCalc.addPointDefinition(TChartPointDefinition.AsFixedStar(starDef));
        }
        
        var localCalc = new CalculatedChart();
        // Star positions are calculated against the same chart record and options as the original
        // chart, so both sets of parans come from the same chart data.
        localCalc.calculateChart(calculatedChart.chart, calculatedChart.options, pointsToCalc, calculatedChart.aspectSet);
        
        if (localCalc.chartPoints == null)
            return results;
        
        int indexP1 = 0;
        foreach (var point1 in localCalc.chartPoints.points)
        {
            var paranP1 = point1.parans;
            
            int indexP2 = 0;
            foreach (var point2 in calculatedChart.chartPoints.points)
            {
                // indexP2 still advances for skipped points, so it stays equal to the point's
                // position in calculatedChart.chartPoints.points.
                if (!point2.isAspected)
                {
                    indexP2++;
                    continue;
                }
                    
                var paranP2 = point2.parans;

                for (var p1 = ParanType.Paran_Rise; (int)p1 < numParanTypes; ++p1)
                {
                    if (!paranTypeEnabled[(int)p1] || paranP1.paranDegs == null || paranP1.paranDegs[(int)p1] < 0)
                        continue;
                        
                    for (var p2 = ParanType.Paran_Rise; (int)p2 < numParanTypes; ++p2)
                    {
                        if (!paranTypeEnabled[(int)p2] || paranP2.paranDegs == null || paranP2.paranDegs[(int)p2] < 0)
                            continue;
                            
                        // Calculate conjunction orb between the paran longitudes
                        var orb = AngleMath.range180(paranP2.paranDegs[(int)p2] - paranP1.paranDegs[(int)p1]);
                        // The difference is wrapped by AngleMath.range180 before its absolute
                        // value is compared. That absolute value is what gets stored as the hit's
                        // orb.
                        if (Math.Abs(orb) <= orbDegs)
                        {
                            results.Add(new ParanHitInfo {
                                indexP1 = indexP1,
                                indexP2 = indexP2,
                                paranType1 = p1,
                                paranType2 = p2,
                                orbDegs = Math.Abs(orb)
                            });
                        }
                    }
                }
                
                indexP2++;
            }
            
            indexP1++;
        }
        
        // OrderBy is stable, so hits with equal orbs keep their star-then-point loop order.
        return results.OrderBy(h => h.orbDegs).ToList();
    }
    
    /// <summary>
    /// Treats a bare longitude as a fixed point and finds its natal aspects to every aspected chart
    /// point. Results fill row 0 of a one-row grid at each point's index, and aspectCount receives
    /// the number found.
    /// </summary>
    public static TAspectInfoGridSynastry aspectsToLongitudes(double pos,
        CalculatedChart calculatedChart, TAspectSet aspectSet, out int aspectCount)
    {        
        aspectCount = 0;
        // Without chart points, the grid has one row and no columns, and aspectCount stays 0.
        if (calculatedChart.chartPoints == null)
            return new TAspectInfoGridSynastry(1, 0);
            
        var aspects = new TAspectInfoGridSynastry(1, calculatedChart.chartPoints.points.Count);

        var fauxPoint = TChartPointDefinition.AsFixedPos(pos);
        var pp = new TPointCelestial() { longitude = pos };

        int p2Index = 0;
        int p1Index = 0;
        foreach (var point in calculatedChart.chartPoints.points)
        {
            if (point.isAspected)
            {
                var foundAspect = Aspects.Aspects.findAspectFromPoint(fauxPoint, point,
                    pp, point.positionCelestial, aspectSet, TAspChartType.AS_Natal, false);

                if (foundAspect.anAspectWasFound)
                {
                    aspectCount += 1;
                    aspects.setAspectFound(foundAspect, p1Index, p2Index, aspectSet);
                }
            }

            // p2Index advances for every point, aspected or not, so grid columns line up with
            // chartPoints.points. p1Index stays 0 for the single row.
            p2Index += 1;
        }
        
        return aspects;
    }

    /// <summary>
    /// Builds a grid with one row per star and one column per original chart point. It records the
    /// aspect result for each pair of star and aspected point.
    /// </summary>
    public static TAspectInfoGridSynastry aspectsWithStars(TFixedStarSet starSet, 
        CalculatedChart calculatedChart)
    {
        if (calculatedChart.chart == null || calculatedChart.chartPoints == null || calculatedChart.aspectSet == null)
        {
            return new TAspectInfoGridSynastry(starSet.starDefinitions.Count, 0);
        }

        var aspects = new TAspectInfoGridSynastry(starSet.starDefinitions.Count, calculatedChart.chartPoints.points.Count);

        // A stored FixedStars.asp aspect set is used when available. Otherwise a standard set is
        // reduced to conjunction and opposition only, each with a 3-degree orb.
        var starAspectSet = Aspects.Aspects.shared.aspectSetForFilename("FixedStars.asp");
        if (starAspectSet == null)
        {
            starAspectSet = new TAspectSet();
            starAspectSet.setOptions(AspectOptionsAG.AspectOptionsAG_Standard);

            foreach (var aspDef in starAspectSet.AspectRecsLongitude)
            {
                if (aspDef.AspectID == TAspectID.Conjunction || aspDef.AspectID == TAspectID.Opposition)
                {
                    var defn = aspDef.AspectDefn;

                    var orb = (float)3.0;
                    // Sets the same orb in all twelve orb slots: one for each combination of 2
                    // motion, 2 planet-type and 3 chart-type values.
                    for (var a=0; a<2; ++a)
                        for (var p=0; p<2; ++p)
                            for (var c=0; c<3; ++c)
                                defn.Orb[TSFAspectDefn.OrbIndex((TAspMotion)a, (TAspPlanetType)p, (TAspChartType)c)] = orb;
                    // Assigning defn back stores the edited orbs on the aspect record.
                    aspDef.AspectDefn = defn;

                    aspDef.setIsOn(true);
                }
                else
                {
                    aspDef.setIsOn(false);
                }
            }
        }
        
        var pointsToCalc = new TChartPoints();
        foreach (var starDef in starSet.starDefinitions)
        {
            pointsToCalc.addPointDefinition(TChartPointDefinition.AsFixedStar(starDef));
        }
        
        var localCalc = new CalculatedChart();
            localCalc.calculateChart(calculatedChart.chart, calculatedChart.options, pointsToCalc, starAspectSet);
        
        if (localCalc.chartPoints == null)
            return aspects;

        int p2Index = 0;
        foreach (var point2 in localCalc.chartPoints.points)
        {
            int p1Index = 0;
            foreach (var point1 in calculatedChart.chartPoints.points)
            {
                if (!point1.isAspected)
                {
                    p1Index += 1;
                    continue;
                }
                
                // A chart point that is the same point as the star is skipped, so its grid cell is
                // left unset.
                if ( point2.isSamePoint(point1))
                {
                    p1Index += 1;
                    continue;
                }
                var foundAspect = Aspects.Aspects.findAspectFromPoint(point2, point1,
                    point2.positionCelestial, point1.positionCelestial, starAspectSet, TAspChartType.AS_Natal, false);

                if (foundAspect.anAspectWasFound)
                {
                    // Aspects are found with the star aspect set's orbs. The stored definition is
                    // then taken from the chart's own aspect set by ID when that set has one, so
                    // it matches the chart's definitions.
                    foundAspect.aspectDefn = calculatedChart.aspectSet!.aspectDefnForID(foundAspect.aspectID) ?? foundAspect.aspectDefn;
                }

                // A result is written for every compared pair, found or not. The row is p2Index
                // for the star and the column is p1Index for the chart point.
                aspects.setAspectFound(foundAspect, p2Index, p1Index, starAspectSet);
                p1Index += 1;
            }

            p2Index += 1;
        }
        
        return aspects;

    }

    /// <summary>
    /// Reports daytime when positions are unavailable. No chart points, or a Sun or Ascendant
    /// longitude of -1, gives true before the chart's own flag is read.
    /// </summary>
    private static bool isDaytimeChart(CalculatedChart chart)
    {
        if (chart.chartPoints == null)
            return true;

        double sunLongitude = chart.chartPoints.basicPointPositions.position[(int)ChartPoint.Sun].celestial.longitude;
        double asc = chart.chartPoints.basicPointPositions.position[(int)ChartPoint.Ascendant].celestial.longitude;
        
        if (sunLongitude == -1 || asc == -1)
        {
            return true;
        }

        return chart.chartPoints.isDaytimeChart;
    }
    
    /// <summary>
    /// Walks the day or night ruler sequence from the natal JDUT, giving each ruler yearsAll[ruler]
    /// tropical years. Each such period is split into seven equal sub-periods whose rulers follow
    /// order, starting at the ruler itself. Rulers with a ChartPoint value of 20 or more get one
    /// undivided period. The sequence wraps until maxPeriods entries exist, and at least one entry
    /// is returned even when maxPeriods is zero or less.
    /// </summary>
    public static List<PlanetaryPeriod> periodsForFirdariaType(FirdariaType type, 
        CalculatedChart chart, int maxPeriods)
    {
        var periods = new List<PlanetaryPeriod>();
        
        if (chart.chart == null || chart.chartPoints == null)
            return periods;
            
        bool isDaytime = isDaytimeChart(chart);
        
        // Orders adjusted for day/night charts
        var daytimeOrder = new[] { ChartPoint.Sun, ChartPoint.Venus, ChartPoint.Mercury, ChartPoint.Moon, 
                     ChartPoint.Saturn, ChartPoint.Jupiter, ChartPoint.Mars, ChartPoint.NorthNode, ChartPoint.SouthNode };
            
        // The night sequence differs by type. The normal type puts Sun, Venus and Mercury before
        // the nodes, while the other type puts the nodes straight after Mars.
        var nighttimeOrder = type == FirdariaType.FirdariaType_Normal
            ? new[] { ChartPoint.Moon, ChartPoint.Saturn, ChartPoint.Jupiter, ChartPoint.Mars, 
                     ChartPoint.Sun, ChartPoint.Venus, ChartPoint.Mercury, ChartPoint.NorthNode, ChartPoint.SouthNode }
            : new[] { ChartPoint.Moon, ChartPoint.Saturn, ChartPoint.Jupiter, ChartPoint.Mars, 
                     ChartPoint.NorthNode, ChartPoint.SouthNode , ChartPoint.Sun, ChartPoint.Venus, ChartPoint.Mercury};
            
        var sequence = isDaytime ? daytimeOrder : nighttimeOrder;
        // order keeps only points with values below 20 and supplies the sub-period rulers. Points
        // at 20 or above are never sub-period rulers.
        var order = sequence.Where(p => (int)p < 20).ToArray();

        var yearsAll = new Dictionary<ChartPoint, int> { 
            {ChartPoint.Moon, 9}, {ChartPoint.Sun, 10}, {ChartPoint.Mercury, 13}, 
            {ChartPoint.Venus, 8}, {ChartPoint.Mars, 7}, {ChartPoint.Jupiter, 12}, 
            {ChartPoint.Saturn, 11}, {ChartPoint.NorthNode, 3}, {ChartPoint.SouthNode, 2}
        };
        
        var currentTime = chart.chart.StoredChart.NatalDetails.JDUT;
        int sequenceIndex = 0;
        
        int periodsAdded = 0;
        bool finished = false;
        
        while (!finished)
        {
            var point = sequence[sequenceIndex];
            // For example, a 10-year ruler spans 10 × YearTropical. Each of its seven sub-periods
            // lasts 10/7 of a year, about 1.43 years.
            var periodLength = yearsAll[point] * PlanetConstants.YearTropical;
            
            // Find starting index for sub-period sequence
            int subIndex = 0;
            // If the ruler is absent from order, subIndex stays 0. This happens only for rulers at
            // 20 or above, which take the undivided branch and never read subIndex.
            for (int i = 0; i < order.Length; i++)
            {
                if (order[i] == point)
                {
                    subIndex = i;
                    break;
                }
            }
            
            // Create sub-periods
            for (int i = 0; i < 7; i++)
            {
                var period = new PlanetaryPeriod { pointID1 = (int)point };
                
                if ((int)point >= 20)
                {
                    period.pointID2 = (int)point;
                    period.jdStart = currentTime;
                    period.jdEnd = currentTime + periodLength;
                    periods.Add(period);
                    subIndex = (subIndex + 1) % 7;
                    periodsAdded+=1;
                    
                    // End
                    break;
                }
                else
                {
                    var subPoint = order[subIndex];
                    period.pointID2 = (int)subPoint;
                    period.jdStart = currentTime + (periodLength * (i / 7.0));
                    period.jdEnd = currentTime + (periodLength * ((i + 1) / 7.0));
                    periods.Add(period);                    
                    // The modulo 7 relies on order holding at least seven points. The sub-period
                    // ruler cycles through them, starting from the major ruler.
                    subIndex = (subIndex + 1) % 7;
                    periodsAdded+=1;
                 }
                
                // Stopping here can cut a major period short, so the last major ruler may have
                // fewer than seven sub-periods.
                if (periodsAdded >= maxPeriods)
                {
                    finished = true;
                    break;
                }
            }
            
            // The next major period starts where this one ends, whether or not all of its
            // sub-periods were added.
            currentTime += periodLength;
            sequenceIndex = (sequenceIndex + 1) % sequence.Length;

            if (periodsAdded >= maxPeriods)
                break;
        }
        
        
        return periods;
    }
    

}
