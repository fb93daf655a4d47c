/*
 * Holds the report's settings, the charts it covers and the lists the row build in Report.Layout
 * produces. The constructor only stores its inputs and sizes the dignity slots; rows are built on
 * run() or on the first numItems or row lookup. Each setter that affects the layout sets
 * _needsRowSetup and rebuilds straight away for the current report type.
 */
using System.Collections.Generic;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartDignities;

namespace RalreVia.Common.Reports
{
    public partial class Report
    {
        private ReportType _reportType;
        private ReportSortOrderBasic _reportSortOrderBasic;
        private ReportSortOrderAspects _reportSortOrderAspects;
        private ReportSortOrderEssDig _reportSortOrderEssDig;
        private List<CalculatedChart> _calculatedCharts;
        private readonly CalculatedChart _radixChart;
        private readonly TAspectSet _aspectSet;
        private int _chartSelectionId;

        private readonly List<TAspectInfoGrid> _aspectInfoGrid = new();
        private readonly List<AlmutenResults> _dignityResultsPerSelectedChart = new();
        private readonly List<ReportRow> _reportRowInfo = new();
        /// <summary>
        /// Starts true so the first access builds the rows.
        /// </summary>
        private bool _needsRowSetup = true;

        public Report(
            ReportType reportType,
            List<CalculatedChart> calculatedCharts,
            CalculatedChart radixChart,
            TAspectSet aspectSet,
            ReportSortOrderBasic rsob,
            ReportSortOrderAspects rsoa,
            ReportSortOrderEssDig rsoe)
        {
            _reportType = reportType;
            _calculatedCharts = calculatedCharts;
            _radixChart = radixChart;
            _aspectSet = aspectSet;
            _reportSortOrderBasic = rsob;
            _reportSortOrderAspects = rsoa;
            _reportSortOrderEssDig = rsoe;
            EnsureDignitySlots();
        }

        /// <summary>
        /// Setting the same type does nothing; a new type discards the rows and rebuilds them.
        /// </summary>
        public ReportType reportType
        {
            get => _reportType;
            set
            {
                if (_reportType == value)
                    return;
                _reportType = value;
                _needsRowSetup = true;
                setupRowInfoForReportType(_reportType);
            }
        }

        /// <summary>
        /// This setter has no equality check: it always reapplies point sorting to every chart and
        /// rebuilds.
        /// </summary>
        public ReportSortOrderBasic reportSortOrderBasic
        {
            get => _reportSortOrderBasic;
            set
            {
                _reportSortOrderBasic = value;
                setCalculatedChartsPointSortOrder(value);
                _needsRowSetup = true;
                setupRowInfoForReportType(_reportType);
            }
        }

        public ReportSortOrderAspects reportSortOrderAspects
        {
            get => _reportSortOrderAspects;
            set
            {
                if (_reportSortOrderAspects == value)
                    return;
                _reportSortOrderAspects = value;
                _needsRowSetup = true;
                setupRowInfoForReportType(_reportType);
            }
        }

        public ReportSortOrderEssDig reportSortOrderEssDig
        {
            get => _reportSortOrderEssDig;
            set
            {
                if (_reportSortOrderEssDig == value)
                    return;
                _reportSortOrderEssDig = value;
                _needsRowSetup = true;
                setupRowInfoForReportType(_reportType);
            }
        }

        /// <summary>
        /// The slots are resized before the rebuild so the dignity builder can write by chart
        /// index.
        /// </summary>
        public List<CalculatedChart> calculatedCharts
        {
            get => _calculatedCharts;
            set
            {
                _calculatedCharts = value;
                EnsureDignitySlots();
                _needsRowSetup = true;
                setupRowInfoForReportType(_reportType);
            }
        }

        /// <summary>
        /// Indices match the grid index stored in each aspect row; the list is cleared on every
        /// rebuild.
        /// </summary>
        public IReadOnlyList<TAspectInfoGrid> aspectInfoGrid => _aspectInfoGrid;

        /// <summary>
        /// Builds rows only when a rebuild is pending; otherwise does nothing.
        /// </summary>
        public void run()
            => setupRowInfoForReportType(_reportType);
    }
}
