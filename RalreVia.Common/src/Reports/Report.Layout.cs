/*
 * Builds the report as a flat list of ReportRow entries, each naming a row type, a chart index, an
 * item index and an aspect grid index. The build is lazy: numItems and reportRowItemForRow call
 * setupRowInfoForReportType, which works only while _needsRowSetup is set and clears it when done.
 * Each report type's builder walks the charts from last to first. Aspect rows point into
 * _aspectInfoGrid and dignity lookups use _dignityResultsPerSelectedChart, and both are filled in
 * the same build.
 */
using System;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartDignities;
using RalreVia.Common.Dignities;
using RalreVia.Common.Planets;

namespace RalreVia.Common.Reports
{
    public partial class Report
    {
        public int numItems
        {
            get
            {
                setupRowInfoForReportType(_reportType);
                return _reportRowInfo.Count;
            }
        }

        /// <summary>
        /// Out-of-range rows return the default ReportRow instead of throwing.
        /// </summary>
        public ReportRow reportRowItemForRow(int row)
        {
            setupRowInfoForReportType(_reportType);
            if (row < 0 || row >= _reportRowInfo.Count)
                return default;
            return _reportRowInfo[row];
        }

        /// <summary>
        /// Does not trigger a build; slots stay null until an essential-dignity build fills them.
        /// </summary>
        public AlmutenResults dignityResultsForSelChartId(int selChart)
        {
            if (selChart < 0 || selChart >= _dignityResultsPerSelectedChart.Count)
                return null;
            return _dignityResultsPerSelectedChart[selChart];
        }

        /// <summary>
        /// The row and grid lists are cleared before rebuilding, so grid indices held from earlier
        /// rows no longer apply. With no charts nothing is added, not even the closing spacer; a
        /// report type without a case gets only that spacer.
        /// </summary>
        private void setupRowInfoForReportType(ReportType repType)
        {
            if (!_needsRowSetup)
                return;

            _reportRowInfo.Clear();
            _aspectInfoGrid.Clear();
            EnsureDignitySlots();

            if (_calculatedCharts.Count == 0)
            {
                _needsRowSetup = false;
                return;
            }

            // One chart selects chart 0; two or more use -1, which the builders read as all
            // charts, last to first.
            _chartSelectionId = _calculatedCharts.Count < 2 ? 0 : -1;

            switch (repType)
            {
                case ReportType.RT_BasicDetails:
                    SetupBasicDetailsRows();
                    break;
                case ReportType.RT_AspectsList:
                    SetupAspectRows();
                    break;
                case ReportType.RT_EssDigList:
                    SetupEssentialDignityRows();
                    break;
            }

            AddRow(ReportRowType.RR_Spacer, 0, 0);
            _needsRowSetup = false;
        }

        /// <summary>
        /// Applies the stored basic sort order to every chart before reading pointsSorted. Example
        /// with three charts: blocks for charts 2, 1 and 0, a spacer between blocks, and in each
        /// block four heading and spacer rows followed by one row per sorted point.
        /// </summary>
        private void SetupBasicDetailsRows()
        {
            int chartFrom = _chartSelectionId;
            int chartTo = _chartSelectionId;
            if (_chartSelectionId < 0)
            {
                chartFrom = _calculatedCharts.Count - 1;
                chartTo = 0;
            }

            setCalculatedChartsPointSortOrder(_reportSortOrderBasic);
            for (int i = chartFrom; i >= chartTo; i--)
            {
                if (i != chartFrom)
                    AddRow(ReportRowType.RR_Spacer, 0, 0);

                AddRow(ReportRowType.RR_ChartHeader, i, 0);
                AddRow(ReportRowType.RR_Spacer, 0, 0);
                AddRow(ReportRowType.RR_PlanetDetailsHeader, i, 0);
                AddRow(ReportRowType.RR_Spacer, 0, 0);

                CalculatedChart calculatedChart = _calculatedCharts[i];
                if (calculatedChart.chartPoints != null)
                {
                    for (int j = 0; j < calculatedChart.chartPoints.pointsSorted.Count; j++)
                        AddRow(ReportRowType.RR_PlanetDetails, i, j);
                }
            }
        }

        /// <summary>
        /// With a single chart the loop runs once for chart 0 with its own aspect grid, and stops
        /// if that grid is null. With several charts it pairs chart 0 with each other chart from
        /// last down to 1, building a synastry grid each time and skipping pairs with no longitude
        /// grid. Example with three charts: grids for (0,2), then (0,1), then the loop stops at i =
        /// 0.
        /// </summary>
        private void SetupAspectRows()
        {
            int chartFrom = _chartSelectionId >= 0 ? _chartSelectionId : _calculatedCharts.Count - 1;
            int minChartId = 0;

            for (int i = chartFrom; i >= minChartId; i--)
            {
                if (chartFrom == 0)
                {
                    var calculatedChart = _calculatedCharts[_chartSelectionId];
                    if (calculatedChart.aspectInfoGrid == null)
                        break;

                    _aspectInfoGrid.Add(calculatedChart.aspectInfoGrid);
                    AddRow(ReportRowType.RR_ChartHeader, 0, 0);
                }
                else
                {
                    if (i == minChartId)
                        break;
                    if (i != chartFrom)
                        AddRow(ReportRowType.RR_Spacer, 0, 0);

                    var radixChart = _calculatedCharts[0];
                    var secondaryChart = _calculatedCharts[i];
                    var synastryGrid = new CalculatedSynastryGrid();
                    synastryGrid.calculateAspects(_aspectSet ?? new TAspectSet(), radixChart, secondaryChart, 999f, true);
                    if (synastryGrid.aspectInfoGridLongitude == null)
                        continue;

                    _aspectInfoGrid.Add(synastryGrid.aspectInfoGridLongitude);
                    AddRow(ReportRowType.RR_ChartHeader, i, 0);
                    AddRow(ReportRowType.RR_Spacer, minChartId, 0);
                    AddRow(ReportRowType.RR_ChartHeader, minChartId, 0);
                }

                AddRow(ReportRowType.RR_Spacer, 0, 0);
                if (i != minChartId)
                    AddRow(ReportRowType.RR_AspectChartsHeader, i, 0);

                AddRow(ReportRowType.RR_AspectDetailsHeader, 0, 0);
                AddRow(ReportRowType.RR_Spacer, 0, 0);

                // The grid just added is sorted in place before its rows are added, and each
                // aspect row records that grid's index in aspectInfoGrid.
                var infoGrid = _aspectInfoGrid[_aspectInfoGrid.Count - 1];
                infoGrid.sortIntoOrder(_reportSortOrderAspects switch
                {
                    ReportSortOrderAspects.RSOA_ByPoint1 => AspectSortOrder.AspectSort_ByPoint1,
                    ReportSortOrderAspects.RSOA_ByPoint2 => AspectSortOrder.AspectSort_ByPoint2,
                    _ => AspectSortOrder.AspectSort_ByOrb
                });

                int infoGridId = _aspectInfoGrid.Count - 1;
                for (int j = 0; j < infoGrid.numAspectsOfLongitude; j++)
                    AddRow(ReportRowType.RR_AspectDetails, i, j, infoGridId);
            }
        }

        /// <summary>
        /// All dignity slots are reset first, so charts outside the chosen range keep null. Every
        /// chart in range gets its header rows; point rows follow only when the chart has points
        /// and an almuten result, and a missing almutenDefinition gives a null result for every
        /// chart.
        /// </summary>
        private void SetupEssentialDignityRows()
        {
            int chartFrom = _chartSelectionId;
            int chartTo = _chartSelectionId;
            if (_chartSelectionId < 0)
            {
                chartFrom = _calculatedCharts.Count - 1;
                chartTo = 0;
            }

            for (int i = 0; i < _dignityResultsPerSelectedChart.Count; i++)
                _dignityResultsPerSelectedChart[i] = null;

            var essDig = Dignities.Dignities.essDig;
            var almutenDefinition = essDig.almutenDefinition;

            for (int i = chartFrom; i >= chartTo; i--)
            {
                var calculatedChart = _calculatedCharts[i];
                var almutenResult = almutenDefinition == null
                    ? null
                    : ChartDignities.ChartDignities.calcAlmuten(almutenDefinition, calculatedChart, essDig, -1.0);

                _dignityResultsPerSelectedChart[i] = almutenResult;

                if (i != chartFrom)
                    AddRow(ReportRowType.RR_Spacer, 0, 0);

                AddRow(ReportRowType.RR_ChartHeader, i, 0);
                AddRow(ReportRowType.RR_Spacer, 0, 0);
                AddRow(ReportRowType.RR_EssDigPlanetaryHour, i, 0);
                AddRow(ReportRowType.RR_Spacer, 0, 0);
                AddRow(ReportRowType.RR_EssDigHeader, 0, 0);
                AddRow(ReportRowType.RR_Spacer, 0, 0);

                if (calculatedChart.chartPoints == null || almutenResult == null)
                    continue;

                // sortByScore is set from the report's order before pointIndexForChartSorted is
                // enumerated.
                almutenResult.sortByScore = _reportSortOrderEssDig == ReportSortOrderEssDig.RSOE_ByScore;
                foreach (int index in almutenResult.pointIndexForChartSorted)
                {
                    if (index < 0 || index >= calculatedChart.chartPoints.points.Count)
                        continue;
                    var point = calculatedChart.chartPoints.points[index];
                    // Keeps only indices inside the chart's point list whose point is a CP_Point
                    // with pointID1 from 1 to the number of almutenPointResults.
                    if (point.pointType != TChartPointType.CP_Point ||
                        point.pointID1 < 1 ||
                        point.pointID1 > almutenResult.almutenPointResults.Count)
                        continue;

                    AddRow(ReportRowType.RR_EssDigPointDetails, i, index);
                }
            }
        }

        /// <summary>
        /// Also stores rsob. Longitude and declination sort by that coordinate, the enum default
        /// means no sorting, and any other value sorts by house; modulusDegs is always 30 and the
        /// order always ascending. Every chart that has points is given the same options value.
        /// </summary>
        private void setCalculatedChartsPointSortOrder(ReportSortOrderBasic rsob)
        {
            _reportSortOrderBasic = rsob;
            TPointSortOptions sortOptions = new()
            {
                sortCoordinate = TPositionCoordinate.PC_Long,
                sortAscending = true,
                modulusDegs = 30.0
            };

            if (rsob == default(ReportSortOrderBasic))
                sortOptions.sortOrder = PointSortOrder.PSO_None;
            else if (rsob == ReportSortOrderBasic.RSOB_ByLongitude)
            {
                sortOptions.sortOrder = PointSortOrder.PSO_PositionCoordinate;
                sortOptions.sortCoordinate = TPositionCoordinate.PC_Long;
            }
            else if (rsob == ReportSortOrderBasic.RSOB_ByDeclination)
            {
                sortOptions.sortOrder = PointSortOrder.PSO_PositionCoordinate;
                sortOptions.sortCoordinate = TPositionCoordinate.PC_Decl;
            }
            else
                sortOptions.sortOrder = PointSortOrder.PSO_House;

            foreach (var calculatedChart in _calculatedCharts)
                if (calculatedChart.chartPoints != null)
                    calculatedChart.chartPoints.sortOptions = sortOptions;
        }

        /// <summary>
        /// Takes itemId before infoGridId but passes them to ReportRow in the opposite order, so
        /// call sites must use AddRow's order.
        /// </summary>
        private void AddRow(ReportRowType rowType, int chartId, int itemId, int infoGridId = 0)
            => _reportRowInfo.Add(new ReportRow(rowType, chartId, infoGridId, itemId));

        /// <summary>
        /// Pads with null or trims from the end so that slot i lines up with chart i, which the
        /// dignity builder's indexed writes need.
        /// </summary>
        private void EnsureDignitySlots()
        {
            while (_dignityResultsPerSelectedChart.Count < _calculatedCharts.Count)
                _dignityResultsPerSelectedChart.Add(null);

            while (_dignityResultsPerSelectedChart.Count > _calculatedCharts.Count)
                _dignityResultsPerSelectedChart.RemoveAt(_dignityResultsPerSelectedChart.Count - 1);
        }
    }
}
