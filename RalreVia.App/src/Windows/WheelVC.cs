/*
 * Shows a chart wheel in the Host panel and re-renders it whenever the wheel definition, chart
 * list or caption flag changes, and once on Loaded. Charts set from outside are used as given;
 * otherwise they come from the app controller's list, with nulls dropped, padded up to the wheel's
 * chart count.
 */
using System.Collections.Generic;
using RalreVia.Common.ChartCalcs;
using RalreVia.Rendering;
using RalreVia.Rendering.Wheels;
using System.Windows;
using System.Windows.Controls;

namespace RalreVia.App.Windows;

// Renders a chart wheel with optional chart captions into a host panel
public partial class WheelVC : UserControl {
    private readonly ChartWheelView _cwv;
    private WheelDefinition? _wheelDefinition;
    private IList<CalculatedChart>? _calculatedCharts;
    private bool _showChartCaptions;

    public WheelVC() {
        InitializeComponent();
        _cwv = new ChartWheelView {
            WheelVerticalAlignment = System.Windows.VerticalAlignment.Center,
            WheelHorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            BorderFraction = 0.025,
        };
        Host.Children.Add(_cwv);
        Loaded += (_, _) => renderChart();
    }

    public WheelDefinition? wheelDefinition {
        get => _wheelDefinition;
        set { _wheelDefinition = value; _cwv.Wheel = value; renderChart(); }
    }

    public IList<CalculatedChart>? calculatedCharts {
        get {
            // An explicitly assigned list wins; otherwise a new list is built on every read.
            if (_calculatedCharts is { } charts) return charts;
            var calcs = new List<CalculatedChart>();
            foreach (var cc in AppController.shared.calculatedCharts) {
                if (cc is not null) calcs.Add(cc);
            }
            // With no wheel definition, the chart count defaults to 1.
            var numCharts = _wheelDefinition?.wheel.NumCharts ?? 1;
            if (calcs.Count > 0) {
                // Padding repeats the first chart. For example, with 1 chart and NumCharts 3 the
                // result is three copies of it. With no charts the list stays empty.
                for (int i = calcs.Count; i < numCharts; i++) calcs.Add(calcs[0]);
            }
            return calcs;
        }
        set { _calculatedCharts = value; renderChart(); }
    }

    public bool showChartCaptions {
        get => _showChartCaptions;
        set { _showChartCaptions = value; renderChart(); }
    }

    public void invalidateAppearance() => renderChart();

    private void renderChart() {
        // Only a single-chart wheel with captions shown is aligned right. Every other case is
        // centered.
        _cwv.WheelHorizontalAlignment = _showChartCaptions && (_wheelDefinition?.wheel.NumCharts ?? 1) == 1
            ? System.Windows.HorizontalAlignment.Right
            : System.Windows.HorizontalAlignment.Center;
        // Reading the getter here re-runs the fallback, so changes in the app controller's charts
        // show up on each render.
        _cwv.CalculatedCharts = calculatedCharts;
        _cwv.Wheel = _wheelDefinition;
        _cwv.ShowChartCaptions = _showChartCaptions;
        _cwv.InvalidateVisual();
    }
}
