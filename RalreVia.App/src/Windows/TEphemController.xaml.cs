/*
 * Builds an ephemeris table: for each day between two typed dates it calculates a transits chart
 * at 0h UT with the default transiting points. Each row lists every point's longitude, marked R
 * when the point is retrograde. The constructor fills in the first and last day of the current
 * month and calculates when the window loads. The Calculate button reruns the table after the
 * dates are edited, rebuilding the columns each time.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using RalreVia.Common;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;

namespace RalreVia.App.Windows;

/// <summary>
/// The Ephemeris Tables window: the longitudes of the standard transiting points at 0h UT on each day
/// of a date range (the current month to begin with), one row a day.
/// </summary>
public partial class TEphemController : Window
{
    public TEphemController()
    {
        InitializeComponent();
        WindowSizePersistence.Attach(
            this,
            d => d.tEphemWindowWidth,
            d => d.tEphemWindowHeight,
            (d, width, height) =>
            {
                d.tEphemWindowWidth = width;
                d.tEphemWindowHeight = height;
            });
        var today = new ETDateTime();
        FromDateText.Text = new ETDateTime(today.Year, today.Month, 1, 0, 0, 0).dateAsString();
        // daysInMonth gives the last day of the month, for example 30 for April.
        ToDateText.Text = new ETDateTime(today.Year, today.Month, (byte)DateMath.daysInMonth(today.Year, today.Month), 0, 0, 0).dateAsString();
        Loaded += (_, _) => Calculate();
    }

    private void Calculate_Click(object sender, RoutedEventArgs e)
    {
        Calculate();
    }

    /// <summary>Calculates a chart for each day of the range and lists its points' positions.</summary>
    private void Calculate()
    {
        ETDateTime from = DateFromText(FromDateText);
        ETDateTime to = DateFromText(ToDateText);
        List<TChartPointDefinition> points = TChartPointSets.shared.pointsDefaultTransiting;
        TableGrid.Columns.Clear();
        // Each row is a string array, so column k binds to index k; index 0 holds the date.
        TableGrid.Columns.Add(new DataGridTextColumn { Header = "Date (0h UT)", Binding = new Binding("[0]") });

        TSF6Chart chart = TSF6Chart.CreateCurrentTransits();
        ETEventDetails day = chart.StoredChart.EventDetails;
        // One chart is reused for every day; only its date changes, in a UT zone with offset 0.
        day.TimeZone = new ETTimeZone("UT", 0);
        var rows = new List<string[]>();
        List<TChartPoint> returned = [];
        // The half-day margin makes the end date inclusive: the 1st to the 30th gives 30 rows.
        for (double jd = from.JD; jd < to.JD + 0.5; jd += 1.0)
        {
            day.DateTime.setFromJD(jd + 1.0 / 86400.0);
            day.DateTime.Second = 0;
            var calculated = new CalculatedChart();
            calculated.calculateChart(chart, AppDefaults.shared.defPlanetOptions, points, new TAspectSet());
            returned = calculated.chartPoints.points;
            rows.Add(returned.Select(PositionText).Prepend(day.DateTime.dateAsString()).ToArray());
        }
        // Headers come from the last day's points; with an empty range only the date column
        // remains.
        for (int i = 0; i < returned.Count; i++)
        {
            TableGrid.Columns.Add(new DataGridTextColumn { Header = returned[i].getAbbrFull(), Binding = new Binding($"[{i + 1}]") });
        }
        TableGrid.ItemsSource = rows;
    }

    private static ETDateTime DateFromText(TextBox textBox)
    {
        var date = new ETDateTime();
        date.setFromDateString(textBox.Text);
        date.Hour = 0;
        date.Minute = 0;
        date.Second = 0;
        // Writes the parsed date back, so the box shows the date that was used.
        textBox.Text = date.dateAsString();
        return date;
    }

    /// <summary>
    /// A negative longitude speed marks the point retrograde with " R".
    /// </summary>
    private static string PositionText(TChartPoint point) =>
        point.longitudeAsTextWithSignGlyph(false, true, false) + (point.speedValue(TPositionCoordinate.PC_Long) < 0 ? " R" : "");
}
