/*
 * Builds and holds calculated chart state. CalculatedChart takes an input chart, chooses
 * geocentric or heliocentric point definitions, computes point positions with the given options,
 * and then fills a square aspect grid for its own points. CalculatedChartUntimed computes the same
 * points at the start and end of the chart's day to estimate when a point enters a new sign.
 * CalculatedSynastryGrid compares the points of two calculated charts into separate longitude and
 * declination grids, keeping only hits within a maximum orb. The aspect, equality and synastry
 * code all read state that calculateChart sets, so a chart must be calculated before it is used
 * there.
 */
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Planets;
using RalreVia.SwissEph;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace RalreVia.Common.ChartCalcs
{
    /// <summary>
    /// Holds one chart with its options, computed points, aspect set and self-aspect grid, all of
    /// which are replaced together by calculateChart.
    /// </summary>
    public class CalculatedChart
    {
        public TSF6Chart chart { get; private set; }

        public TPlanetOptions options { get; private set; }

        /// <summary>
        /// Built fresh on every calculation, so point references taken from an earlier calculation
        /// belong to the previous set.
        /// </summary>
        public TChartPoints chartPoints { get; private set; }

        public TAspectSet aspectSet { get; private set; }

        /// <summary>
        /// Rows and columns are indexes into chartPoints.points, with longitude hits above the
        /// diagonal and declination or latitude hits below it.
        /// </summary>
        public TAspectInfoGridSingleChart aspectInfoGrid { get; private set; }

        public bool usesCustomPointSet { get; set; }
        public bool usesCustomAspectSet { get; set; }

        public CalculatedChart()
        {

        }

        //performs full recalculation of inner state, only copies chart, options, aspect set and point set
        public CalculatedChart Clone()
        {
            // An instance that was never calculated clones to an empty instance. Otherwise the
            // clone runs a full calculateChart from this chart's current chart, options, points
            // and aspect set rather than copying the computed results.
            CalculatedChart cloned = new CalculatedChart();

            if (chart == null || chartPoints == null || aspectSet == null)
                return cloned;

            cloned.calculateChart(chart, options, chartPoints, aspectSet);

            return cloned;
        }

        /// <summary>
        /// Copies the definitions out of a TChartPoints into a list so the list-based overload can
        /// be used. The copy is made before that overload replaces chartPoints.
        /// </summary>
        public void calculateChart(TSF6Chart chart, TPlanetOptions options, TChartPoints chartPoints, TAspectSet aspectSet)
        {
            List<TChartPointDefinition> pointDefs = new();

            foreach (var point in chartPoints.points)
            {
                pointDefs.Add(point);
            }

            calculateChart(chart, options, pointDefs, aspectSet);
        }

        /// <summary>
        /// The order matters: options and point definitions are settled first, positions are
        /// computed from them, and the aspect grid is built last from those positions.
        /// </summary>
        public void calculateChart(TSF6Chart inputChart, TPlanetOptions inputOptions, System.Collections.Generic.IReadOnlyList<TChartPointDefinition> pointDefinitions, TAspectSet inputAspectSet)
        {
            // The stored chart is wrapped in a new SF5ChartRecord built from the input's stored
            // chart, and comments and events are carried over by reference.
            chart = new TSF6Chart(new SF5ChartRecord(inputChart.StoredChart))
            {
                Comments = inputChart.Comments,
                ChartEvents = inputChart.ChartEvents,
            };

            //if its heliocentric we should always keep tropical
            if (inputOptions.Coords == ChartCoords.coordsHeliocentric && 
                inputOptions.Zodiac == TZodiacType.zodDraconic)
            {
                // Only the draconic zodiac is overridden here; other zodiac choices are kept for
                // heliocentric charts.
                inputOptions.Zodiac = TZodiacType.zodTropical;
            }

            options = inputOptions;

            chartPoints = new TChartPoints();

            if (inputOptions.Coords == ChartCoords.coordsGeocentric)
            {
                chartPoints.addPointDefinitions(pointDefinitions);
            }
            else
            {
                // For heliocentric charts the definitions go through a TChartPointSet, and its
                // pointDefinitionsHelio list is used in place of the given definitions.
                TChartPointSet pointSet = new TChartPointSet(new(pointDefinitions), "");

                chartPoints.addPointDefinitions(pointSet.pointDefinitionsHelio);
            }

            aspectSet = inputAspectSet;

            // Must follow the options and point setup above, because positions depend on both.
            chartPoints.calculateChartPointsForStoredChart(chart.StoredChart, options);

            // Passes the MultiPurpose value from the calculated chart back to the caller's stored
            // chart.
            inputChart.StoredChart.MultiPurpose = chart.StoredChart.MultiPurpose;

            aspectInfoGrid = aspectInfoGridForChartPoints(chartPoints, aspectSet, options.Coords);
        }

        public void recalculate()
        {
            // Does nothing until a first calculateChart has set chart, points and aspect set.
            if (chart == null || chartPoints == null || aspectSet == null)
                return;

            calculateChart(chart, options, chartPoints, aspectSet);
        }

        public void setPointDefinitions(System.Collections.Generic.IReadOnlyList<TChartPointDefinition> pointDefinitions)
        {
            // chartPoints is not checked because calculateChart replaces it with the new
            // definitions.
            if (chart == null || aspectSet == null)
                return;

            calculateChart(chart, options, pointDefinitions, aspectSet);
        }

        /// <summary>
        /// Joins caption names with " / ", putting "?" where a chart or its stored chart is null.
        /// For example, a chart captioned A followed by an uncalculated chart gives "A / ?". An
        /// empty list gives an empty string.
        /// </summary>
        public static string chartNamesListForCalculatedCharts(IReadOnlyList<CalculatedChart> calculatedCharts)
        {
            if (calculatedCharts.Count == 0)
                return "";

            StringBuilder str = new StringBuilder();

            for (int i = 0; i < calculatedCharts.Count; i++)
            {
                if (i > 0)
                {
                    str.Append(" / ");
                }

                CalculatedChart calcChart = calculatedCharts[i];

                str.Append(calcChart.chart?.StoredChart?.captionStringForItem(ChartCaptionItemType.ccNameAndOptionalType) ?? "?");
            }

            return str.ToString();
        }

        /// <summary>
        /// Makes an n by n grid for n points. With a null aspect set the grid is returned empty.
        /// The diagonal (i == j) is never filled. With three points, the pairs (0,1), (0,2) and
        /// (1,2) get longitude aspects, and the pairs (1,0), (2,0) and (2,1) get declination or
        /// latitude aspects.
        /// </summary>
        public static TAspectInfoGridSingleChart aspectInfoGridForChartPoints(TChartPoints chartPoints, TAspectSet aspectSet, ChartCoords coords)
        {
            TAspectInfoGridSingleChart aspectInfoGrid = new(chartPoints.points.Count, chartPoints.points.Count);

            if (aspectSet == null)
                return aspectInfoGrid;

            int i = 0;

            foreach (var point in chartPoints.points)
            {
                int j = 0;

                foreach (var point2 in chartPoints.points)
                {
                    if (j > i)
                    {
                        //longitudes - upper grid

                        TFoundAspect foundAsp = Aspects.Aspects.findAspectFromPoint(
                            point,
                            point2,
                            point.positionCelestial,
                            point2.positionCelestial,
                            aspectSet,
                            TAspChartType.AS_Natal,
                            false);

                        // Applied after the search, so the grid still receives the found aspect
                        // object but marked as not found.
                        if (point.isOppositeAxisPoint(point2))
                        {
                            //do not draw off-axis aspects between axis points
                            foundAsp.anAspectWasFound = false;
                        }

                        aspectInfoGrid.setAspectFound(foundAsp, i, j, aspectSet);
                    }
                    else if (j < i)
                    {
                        //declinations - lower grid

                        double point1Lat, point1LatSpeed, point2Lat, point2LatSpeed;

                        // Heliocentric charts compare ecliptic latitude and its speed. Geocentric
                        // charts use equatorial declination and its speed.
                        if (coords == ChartCoords.coordsHeliocentric)
                        {
                            point1Lat = point.positionCelestial.latitude;
                            point1LatSpeed = point.positionCelestial.dLatitude;
                            point2Lat = point2.positionCelestial.latitude;
                            point2LatSpeed = point2.positionCelestial.dLatitude;
                        }
                        else
                        {
                            point1Lat = point.positionEquatorial.Declination;
                            point1LatSpeed = point.positionEquatorial.dDeclination;
                            point2Lat = point2.positionEquatorial.Declination;
                            point2LatSpeed = point2.positionEquatorial.dDeclination;
                        }

                        TFoundAspect foundAsp = Aspects.Aspects.findPllCplFromPoint(
                            point,
                            point2,
                            point1Lat,
                            point1LatSpeed,
                            point2Lat,
                            point2LatSpeed,
                            aspectSet,
                            TAspChartType.AS_Natal,
                            false);

                        if (point.isOppositeAxisPoint(point2))
                        {
                            //do not draw off-axis aspects between axis points
                            foundAsp.anAspectWasFound = false;
                        }

                        aspectInfoGrid.setAspectFound(foundAsp, i, j, aspectSet);
                    }

                    j++;
                }
                i++;
            }

            return aspectInfoGrid;
        }


        #region equality testing
        public bool hasSameStoredChartAsCalcChart([NotNullWhen(true)] CalculatedChart? other)
        {
            // Two uncalculated charts never compare equal here, because a null chart on either
            // side gives false.
            if (other == null || chart == null || other.chart == null)
                return false;

            return chart.isEqual(other.chart);
        }

        public bool hasSameOptionsAsCalcChart([NotNullWhen(true)] CalculatedChart? other)
        {
            if (other == null)
                return false;

            return options.Equals(other.options);
        }

        public bool hasSamePointsAsCalcChart([NotNullWhen(true)] CalculatedChart? other)
        {
            if (other == null || chartPoints == null || other.chartPoints == null)
                return false;

            // The comparison depends on order: the same points in a different order count as
            // different.
            if (chartPoints.points.Count != other.chartPoints.points.Count)
                return false;

            for (int i = 0; i < chartPoints.points.Count; i++)
            {
                if (chartPoints.points[i].isSamePoint(other.chartPoints.points[i]) == false)
                    return false;
            }

            return true;
        }

        public bool hasSameAspectsAsCalcChart([NotNullWhen(true)] CalculatedChart? other)
        {
            if (other == null)
                return false;

            // Two instances that both lack an aspect set count as having the same aspects.
            if (aspectSet == null)
                return other.aspectSet == null;

            return aspectSet.Equals(other.aspectSet);
        }

        /// <summary>
        /// Requires all four parts to match: the stored chart, options, points and aspect set.
        /// </summary>
        public bool isSameAsCalcChart([NotNullWhen(true)] CalculatedChart? other)
        {
            if (other == null)
                return false;

            if (!hasSameStoredChartAsCalcChart(other))
                return false;

            if (!hasSameOptionsAsCalcChart(other))
                return false;

            if (!hasSamePointsAsCalcChart(other))
                return false;

            if (!hasSameAspectsAsCalcChart(other))
                return false;

            return true;
        }

        /// <summary>
        /// Looser check that ignores points and aspects. Synastry uses it to detect a chart being
        /// compared with itself.
        /// </summary>
        public bool hasSameChartAndOptions([NotNullWhen(true)] CalculatedChart? other)
        {
            if (other == null)
                return false;

            if (!hasSameStoredChartAsCalcChart(other))
                return false;

            if (!hasSameOptionsAsCalcChart(other))
                return false;

            return true;
        }

        public override bool Equals(object? obj)
        {
            if (obj is CalculatedChart other)
                return isSameAsCalcChart(other);

            return false;
        }

        public override int GetHashCode()
        {
            // The hash does not include chartPoints, although Equals compares them.
            return HashCode.Combine(chart, options, aspectSet);
        }
        #endregion
    }

    /// <summary>
    /// Computes a chart's points at 00:00:00 and 23:59:59 of its date so that movement across the
    /// day can be estimated without a birth time.
    /// </summary>
    public class CalculatedChartUntimed
    {
        /// <summary>
        /// Copies of the input chart with the time moved to the start and the end of the day.
        /// </summary>
        TSF6Chart chartDayStart;
        TSF6Chart chartDayEnd;

        public TSF6Chart chart {  get; private set; }
        public TPlanetOptions options { get; private set; }

        //probably guaranteed to have the same points even at new day boundaries
        public TChartPoints chartPoints { get; private set; }

        //note: this isnt available if we only have the day stored (happens when doing search of charts)
        public TChartPoints chartPointsDayStart { get; private set; }
        public TChartPoints chartPointsDayEnd { get; private set; }

        /// <summary>
        /// Stores the input chart, options and points by reference. The two day-boundary point sets
        /// are built from the same definitions in the same order, which getDaySpanOfPointId depends
        /// on.
        /// </summary>
        public void calculateChart(TSF6Chart inputChart, TPlanetOptions inputOptions, TChartPoints inputPoints)
        {
            chart = inputChart;
            options = inputOptions;
            chartPoints = inputPoints;

            chartDayStart = new TSF6Chart(new SF5ChartRecord(inputChart.StoredChart));
            chartDayStart.StoredChart.EventDetails.DateTime.Hour = 0;
            chartDayStart.StoredChart.EventDetails.DateTime.Minute = 0;
            chartDayStart.StoredChart.EventDetails.DateTime.Second = 0;

            chartPointsDayStart = new TChartPoints();
            chartPointsDayStart.addPointDefinitions(inputPoints.points);
            chartPointsDayStart.calculateChartPointsForStoredChart(chartDayStart.StoredChart, inputOptions);

            chartDayEnd = new TSF6Chart(new SF5ChartRecord(inputChart.StoredChart));
            chartDayEnd.StoredChart.EventDetails.DateTime.Hour = 23;
            chartDayEnd.StoredChart.EventDetails.DateTime.Minute = 59;
            chartDayEnd.StoredChart.EventDetails.DateTime.Second = 59;

            chartPointsDayEnd = new TChartPoints();
            chartPointsDayEnd.addPointDefinitions(inputPoints.points);
            chartPointsDayEnd.calculateChartPointsForStoredChart(chartDayEnd.StoredChart, inputOptions);
        }

        public PointDaySpan getDaySpanOfPointId(int pointId)
        {
            PointDaySpan span = new()
            {
                pointID = pointId,
                changesSign = false
            };

            // Before calculateChart runs, the result only carries the point ID, with changesSign
            // false and no sign or time values.
            if (chartPointsDayStart == null || chartPointsDayEnd == null)
                return span;

            // The same index i is used in both lists, which relies on both sets having been built
            // from the same definitions in the same order.
            for (int i = 0; i < chartPointsDayStart.points.Count; i++)
            {
                var point = chartPointsDayStart.points[i];

                //always the first point
                if (point.pointType == TChartPointType.CP_Point && point.pointID1 == pointId)
                {
                    //assumption TChartPointType.CP_Point is always at the start of chart point list, with user custom points coming later

                    double value1 = point.positionValue(TPositionCoordinate.PC_Long);

                    double value2 = chartPointsDayEnd.points[i].positionValue(TPositionCoordinate.PC_Long);

                    span.signDayStart = AngleMath.InSign(value1);
                    span.signDayEnd = AngleMath.InSign(value2);

                    span.changesSign = span.signDayStart != span.signDayEnd;

                    // Degrees moved over the day, with the sign giving the direction and range180
                    // handling moves across 0°.
                    double angSpan = AngleMath.range180(value2 - value1);

                    // Position within the current 30° sign.
                    double angDifInSign = AngleMath.modulus(value1, 30);

                    // When the point moves forward, this is the distance to the next sign
                    // boundary. When it moves backward, it is the negative distance back to the
                    // start of the sign, so it has the same sign as angSpan.
                    angDifInSign = angSpan > 0 ? 30 - angDifInSign : -angDifInSign;

                    // Assumes constant motion over the day. For example, from 29° to 30.2°,
                    // angSpan is 1.2 and the distance is 1, so 1 / 1.2 × 24 = 20.0001 gives hour
                    // 20, minute 0. A point that does not move gives 0. The 0.0001 keeps
                    // truncation from dropping just below a whole number.
                    double changeHour = (angSpan == 0 ? 0 : angDifInSign / angSpan) * 24 + 0.0001;

                    // The result is not limited to 0–23: slow motion that does not reach a
                    // boundary gives hours past the end of the day.
                    span.hourOfChange = (int)Math.Truncate(changeHour);

                    changeHour = (changeHour - span.hourOfChange) * 60;

                    span.minuteOfChange = (int)Math.Truncate(changeHour);

                    break;
                }
            }

            return span;
        }
    }

    /// <summary>
    /// Aligns the points of one calculated chart against another and records longitude and
    /// declination aspects in two grids indexed by the to-chart and from-chart points.
    /// </summary>
    public class CalculatedSynastryGrid
    {
        //what object is being aligned onto the fixed chart
        public CalculatedChart calcChartTo { get; private set; }
        public CalculatedChart calcChartFrom { get; private set; }

        public TAspectSet aspectSet { get; private set; }

        //transits/progression over natal chart, or natal chart over progressed one
        public bool toChartFixed { get; private set; }

        //columns i - to, rows j - from (natal chart)
        public TAspectInfoGridSynastry aspectInfoGridLongitude { get; private set; }

        public TAspectInfoGridSynastry aspectInfoGridDeclination { get; private set; }

        /// <summary>
        /// Both grids are always allocated with their sizes from the two charts' point counts,
        /// which are 0 when points are missing. They are then left empty if either chart has no
        /// points.
        /// </summary>
        public void calculateAspects(TAspectSet aspects,
            CalculatedChart toChart, CalculatedChart fromChart,
            float maxOrb, bool fixedToChart)
        {
            aspectSet = aspects;

            calcChartTo = toChart;

            calcChartFrom = fromChart;

            toChartFixed = fixedToChart;

            // When both sides have the same stored chart and options, pairs of a point with itself
            // or with its opposite axis point are skipped.
            bool sameCharts = fromChart.hasSameChartAndOptions(toChart);

            int iTo = toChart.chartPoints?.points.Count ?? 0;
            int iFrom = fromChart.chartPoints?.points.Count ?? 0;

            aspectInfoGridLongitude = new(iTo, iFrom);
            aspectInfoGridDeclination = new(iTo, iFrom);

            if (toChart.chartPoints == null || fromChart.chartPoints == null)
                return;

            //i - to, j - from
            for (int i = 0; i < iTo; i++)
            {
                var pointTo = toChart.chartPoints.points[i];

                for (int j = 0; j < iFrom; j++)
                {
                    var pointFrom = fromChart.chartPoints.points[j];

                    //longitude aspects - don't calculate aspect between the same point

                    TFoundAspect foundAspLon = Aspects.Aspects.findAspectFromPoint(
                        pointFrom,
                        pointTo,
                        pointFrom.positionCelestial,
                        pointTo.positionCelestial,
                        aspectSet,
                        TAspChartType.AS_Natal,
                        fixedToChart);

                    // Because this skip comes after the longitude search, a skipped pair gets
                    // neither a longitude nor a declination entry.
                    if (sameCharts && (pointTo.isOppositeAxisPoint(pointFrom) || pointTo.isSamePoint(pointFrom)))
                        continue;

                    // The orb filter uses the absolute value, so orbs on either side of exact are
                    // kept up to maxOrb.
                    if (foundAspLon.anAspectWasFound && Math.Abs(foundAspLon.orbDegs) <= maxOrb)
                    {
                        aspectInfoGridLongitude.setAspectFound(foundAspLon, i, j, aspectSet);
                    }

                    //declination aspects
                    if (fromChart.options.Coords != toChart.options.Coords)
                        continue;

                    double pointToLat, pointToLatSpeed, pointFromLat, pointFromLatSpeed;

                    if (fromChart.options.Coords == ChartCoords.coordsHeliocentric)
                    {
                        pointToLat = pointTo.positionCelestial.latitude;
                        pointToLatSpeed = pointTo.positionCelestial.dLatitude;
                        pointFromLat = pointFrom.positionCelestial.latitude;
                        pointFromLatSpeed = pointFrom.positionCelestial.dLatitude;
                    }
                    else
                    {
                        pointToLat = pointTo.positionEquatorial.Declination;
                        pointToLatSpeed = pointTo.positionEquatorial.dDeclination;
                        pointFromLat = pointFrom.positionEquatorial.Declination;
                        pointFromLatSpeed = pointFrom.positionEquatorial.dDeclination;
                    }

                    // The from-chart values come first here, matching the argument order of the
                    // longitude search above.
                    TFoundAspect foundAspLat = Aspects.Aspects.findPllCplFromPoint(
                        pointFrom,
                        pointTo,
                        pointFromLat,
                        pointFromLatSpeed,
                        pointToLat,
                        pointToLatSpeed,
                        aspectSet,
                        TAspChartType.AS_Natal,
                        true);

                    if (foundAspLat.anAspectWasFound && Math.Abs(foundAspLat.orbDegs) <= maxOrb)
                    {
                        aspectInfoGridDeclination.setAspectFound(foundAspLat, i, j, aspectSet);
                    }
                }
            }
        }
    }
}
