/*
 * Lists the node and apside points of one page chart through the inherited point-list columns, and
 * shows an orbital-parameters popup when a row is clicked. dataItemsForPageCharts recalculates a
 * chart that holds only the source chart's points with node/apside data. It reuses that chart
 * until the source chart, its options or its aspects change, and gives it to the base class in
 * place of the source chart. After the base builds the rows, the current sort column's ordering is
 * reproduced into pointsSortedForDisplay, which the click handler indexes by row.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO.Compression;
using System.Windows;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;
using RalreVia.Rendering;

namespace RalreVia.Rendering.Pages
{
public class AGPageObjectListPointsNodesApsides : AGPageObjectListPoints
{
    private CalculatedChart? extraBodiesChart;
    private readonly List<TChartPoint> pointsSortedForDisplay = new List<TChartPoint>();

    public AGPageObjectListPointsNodesApsides() : base()
    {
        // Column header sorting is on; CachePointsSortedForDisplay follows whichever column is
        // chosen, so clicks still map to the right point.
        allowsColumnHeaderSorting = true;
    }

    /// <summary>
    /// Clearing extraBodiesChart makes the next data pass recalculate the derived chart.
    /// </summary>
    public void invalidateData()
    {
        extraBodiesChart = null;
        dataItems = new List<IList<AGPageObjectDataItem>>();
        pointsSortedForDisplay.Clear();
        itemStartIndex = 0;
    }

    protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts(IList<CalculatedChart> pageCharts)
    {
        // The first requested chart index is clamped into range, so with two charts a request of 4
        // selects index 1.
        int chartIndex = chartIndexesToUse.Count > 0
            ? Math.Clamp(chartIndexesToUse[0], 0, Math.Max(0, pageCharts.Count - 1))
            : 0;

        CalculatedChart? nativeChart = pageCharts.Count > 0 ? pageCharts[chartIndex] : null;
        if (nativeChart?.chart == null || nativeChart.chartPoints == null || nativeChart.aspectSet == null)
        {
            pointsSortedForDisplay.Clear();
            return new List<IList<AGPageObjectDataItem>>();
        }

        // Build an extra-bodies chart once per (options/aspects/chart) signature and cache it in the instance.
        if (extraBodiesChart?.chart == null || !nativeChart.hasSameChartAndOptions(extraBodiesChart) || !nativeChart.hasSameAspectsAsCalcChart(extraBodiesChart))
        {
            var pointsDef = new TChartPoints();

            foreach (TChartPoint point in nativeChart.chartPoints.points)
            {
                // Every point with node/apside data is copied as it is, whatever its point type.
                if (!point.hasNodeApside)
                    continue;
                pointsDef.addPointDefinition(point);
            }

            extraBodiesChart = new CalculatedChart();
            extraBodiesChart.calculateChart(nativeChart.chart, nativeChart.options, pointsDef, nativeChart.aspectSet);
        }

        // Build a charts list for the rendering base-class that includes the synthetic chart at the same index.
        List<CalculatedChart> chartsForSuper = new List<CalculatedChart>(pageCharts);
        while (chartsForSuper.Count <= chartIndex)
        {
            chartsForSuper.Add(extraBodiesChart);
        }
        // Replace (or set) the chart at chartIndex with our synthetic chart
        chartsForSuper[chartIndex] = extraBodiesChart;

        calculatedCharts = chartsForSuper;

        // The base receives a one-chart list, so its rows come from the derived chart alone.
        var itemsForColumns = base.dataItemsForPageCharts(new List<CalculatedChart>() { extraBodiesChart } );

        // Snapshot the same point ordering used to build dataItems for click handling.
        CachePointsSortedForDisplay(extraBodiesChart);

        return itemsForColumns;
    }

	protected override void dataWasClickedForColumnIndex(int columnIndex, int itemIndex, Rect itemRect, bool rightButton)
	{
	    if (rightButton)
	        return;

        // Rows are matched through pointsSortedForDisplay, so the index must lie within the
        // ordering captured on the last data pass.
        if (extraBodiesChart?.chartPoints == null || itemIndex < 0 || itemIndex >= pointsSortedForDisplay.Count)
            return;

        TChartPoint point = pointsSortedForDisplay[itemIndex];
        TPointOrbitalInfo info = point.orbitalInfo;

        List<string> lines = new List<string>();
        // When no orbital info was found, the popup shows a single notice line instead of the
        // parameter sections.
        if (!info.found)
        {
            lines.Add("Data not available for this point");
        }
        else
        {
            // HELIOCENTRIC PARAMETERS
            lines.Add("<b>Heliocentric Parameters</b>");

            // Near/Far status
            bool isNear = point.positionCelestialHelio.distance < info.distance_semimajor;
            // Dist (semimajor): Approaching if decreasing, Receding if increasing
            bool isApproaching = point.positionCelestialHelio.dDistance < 0.0;
            // The status text uses the current culture, while the distances below use the
            // invariant culture and so always show a dot as the decimal separator.
            string status = string.Format(CultureInfo.CurrentCulture, "{0} / {1}",
                isNear ? "Near" : "Far",
                isApproaching ? "Approaching" : "Receding");
            lines.Add("Status: " + status);

            lines.Add(string.Format(CultureInfo.InvariantCulture, "Perihelion Distance: {0:0.0000} AU", info.distance_perihelion));
            
            // The current-distance line goes before the average when the body is nearer than the
            // semimajor distance and after it otherwise, so it sits on the side of the average
            // where it falls.
            if (point.positionCelestialHelio.distance < info.distance_semimajor)
                lines.Add(string.Format(CultureInfo.InvariantCulture, "Current Distance: {0:0.0000} AU", point.positionCelestialHelio.distance));
            
            lines.Add(string.Format(CultureInfo.InvariantCulture, "Average Distance: {0:0.0000} AU", info.distance_semimajor));
            
            if (point.positionCelestialHelio.distance >= info.distance_semimajor)
                lines.Add(string.Format(CultureInfo.InvariantCulture, "Current Distance: {0:0.0000} AU", point.positionCelestialHelio.distance));
            
            lines.Add(string.Format(CultureInfo.InvariantCulture, "Aphelion Distance: {0:0.0000} AU", info.distance_aphelion));

            // Compute nearest perihelion time adjusted for current chart date
            double chartJD = extraBodiesChart.chart?.StoredChart.NatalDetails.JDUT ?? 0.0;
            double nearestPerihelionJD = info.perihelionJDET;
            double timeDiff = nearestPerihelionJD - chartJD;
            double halfPeriod = info.period_orbit_tropicalyears * PlanetConstants.YearTropical * 0.5;
            
            // Adjust a past perihelion forward to the one nearest the chart date
            if (timeDiff < 0 && halfPeriod > 0)
            {
                while (Math.Abs(timeDiff) > halfPeriod)
                {
                    timeDiff += info.period_orbit_tropicalyears * PlanetConstants.YearTropical;
                }
                nearestPerihelionJD = chartJD + timeDiff;
            }
            
            ETDateTime perihelionDate = new ETDateTime();
            perihelionDate.setFromJD(nearestPerihelionJD);
            lines.Add("Nearest Perihelion: " + perihelionDate.dateAsString());
            lines.Add(string.Format(CultureInfo.InvariantCulture, "Orbital Period: {0:0.000} yrs", info.period_orbit_tropicalyears));
            lines.Add("");

            // GEOCENTRIC PARAMETERS
            lines.Add("<b>Geocentric Parameters</b>");
            lines.Add(string.Format(CultureInfo.InvariantCulture, "Minimum Distance: {0:0.0000} AU", info.distance_geomin));
            lines.Add(string.Format(CultureInfo.InvariantCulture, "Current Distance: {0:0.0000} AU", point.positionCelestial.distance));
            lines.Add(string.Format(CultureInfo.InvariantCulture, "Maximum Distance: {0:0.0000} AU", info.distance_geomax));
        }

        // The lines are joined with HTML line breaks, matching the bold section headings, for the
        // popup body.
        showPopupInterpsWithMainHeader("", "Orbit of " + point.nameFull, string.Join("<br/>", lines));
	}

	private void CachePointsSortedForDisplay(CalculatedChart chart)
	{
	    pointsSortedForDisplay.Clear();

	    TChartPoints? listPoints = chart.chartPoints;
	    if (listPoints == null)
            return;

	    // The shared point list's own sort options are saved and restored around the read of
	    // pointsSorted, so the chart's ordering is left as it was found.
	    TPointSortOptions savedSortOptions = listPoints.sortOptions;
	    IReadOnlyList<TChartPoint> points = listPoints.points;

	    // With no valid sort column, or a column whose definition has no sort order, the chart's
	    // existing point order is kept. Otherwise the column type id is clamped into the
	    // definitions list, longitude is the default coordinate, and the reverse flag turns into
	    // descending order.
	    if (sortedByColumnIndex >= 0 && sortedByColumnIndex < columns.Count)
	    {
	        AGPageObjectColumn overallColumn = columns[sortedByColumnIndex];
	        AGPageObjectColumnDefinition definition = listItemColumnDefinitions[Math.Clamp(overallColumn.columnTypeId, 0, listItemColumnDefinitions.Count - 1)];
	        PointSortOrder effectiveSortOrder = definition.sortOrder ?? PointSortOrder.PSO_None;

	        if (effectiveSortOrder != PointSortOrder.PSO_None)
	        {
	            listPoints.sortOptions = new TPointSortOptions()
	            {
	                sortOrder = effectiveSortOrder,
	                sortCoordinate = definition.sortCoordinate ?? TPositionCoordinate.PC_Long,
	                sortAscending = !sortedInReverseOrder,
	                modulusDegs = 360.0
	            };
	            points = listPoints.pointsSorted;
	            listPoints.sortOptions = savedSortOptions;
	        }
	    }

        pointsSortedForDisplay.AddRange(points);
	}
}

}
