using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalreVia.Common;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;

namespace RalreVia.App.Windows;

/// <summary>The Search for Eclipses window: the solar and lunar eclipses of a kind over a range of years, placed in the
/// event-search radix chart, with the next one after the stepping chart's moment selected; choosing one steps the charts to it.</summary>
public partial class EclipseSearchController : Window
{
    /// <summary>One eclipse of the list; JD and Longitude sort the date, time and position columns.</summary>
    public sealed record EclipseRow(TEclipse Eclipse, string Type, double JD, string Date, string Time,
        double Longitude, string Position, string Magnitude, string Saros, string House);

    private CalculatedChart _chart = new();
    private double _jdFrom;
    private int _searchNumber;

    public EclipseSearchController()
    {
        InitializeComponent();
        AppDefaults defaults = AppDefaults.shared;
        // The list starts at LunEcl_EclipseAny, so index 0 is that kind. SearchAsync adds the
        // offset back; for example, index 2 is LunEcl_EclipseAny + 2.
        TypeComboBox.ItemsSource = EventSelectorVC.lunEclTypeName.Skip((int)LunEclType.LunEcl_EclipseAny).ToList();
        // Clamped so a saved option cannot select past the list.
        TypeComboBox.SelectedIndex = Math.Clamp(defaults.eclipseTypeOption, 0, TypeComboBox.Items.Count - 1);
        MaxEclipseTimeCheckBox.IsChecked = defaults.useMaxEclipseTime;
        // 0 to 0 is no saved range: the years around the stepping chart's.
        bool rangeSaved = defaults.eclipseYearStart != 0 || defaults.eclipseYearEnd != 0;
        int year = AppController.shared.getEventDetailsOfSelectedChartForStepping().DateTime.Year;
        // A stepping chart in 2000 gives 1999 to 2001.
        YearStartTextBox.Text = (rangeSaved ? defaults.eclipseYearStart : year - 1).ToString(CultureInfo.InvariantCulture);
        YearEndTextBox.Text = (rangeSaved ? defaults.eclipseYearEnd : year + 1).ToString(CultureInfo.InvariantCulture);
        invalidateCharts();
    }

    /// <summary>The selected charts changed: place the eclipses in the radix chart again and select the next one.</summary>
    public void invalidateCharts()
    {
        _chart = EventSelectorController.radixChart();
        _jdFrom = AppController.shared.getEventDetailsOfSelectedChartForStepping().JDUT;
        ChartText.Text = _chart.chart is null
            ? "No chart selected: positions are tropical."
            : $"Positions and houses in {_chart.chart.StoredChart.NatalDetails.ChartName}.";
        // Not awaited; a later search makes this one's results be dropped.
        _ = SearchAsync();
    }

    private void SearchButton_Click(object sender, RoutedEventArgs e) => _ = SearchAsync();

    private async Task SearchAsync()
    {
        int yearStart = ParseYear(YearStartTextBox);
        // The end year is raised to at least the start year and shown back.
        int yearEnd = Math.Max(yearStart, ParseYear(YearEndTextBox));
        YearEndTextBox.Text = yearEnd.ToString(CultureInfo.InvariantCulture);
        AppDefaults defaults = AppDefaults.shared;
        defaults.eclipseTypeOption = TypeComboBox.SelectedIndex;
        defaults.eclipseYearStart = yearStart;
        defaults.eclipseYearEnd = yearEnd;
        defaults.Save();

        LunEclType kind = (LunEclType)(TypeComboBox.SelectedIndex + (int)LunEclType.LunEcl_EclipseAny);
        TChartPoints? points = _chart.chart is null ? null : _chart.chartPoints;
        // The offset added to tropical longitudes for the chart's zodiac; 0 without a chart keeps
        // them tropical.
        double sd = points?.getSDForZodiac(points.calcOptions.Zodiac) ?? 0.0;
        // Only the latest search may fill the grid.
        int searchNumber = ++_searchNumber;
        DetailsText.Text = "Searching...";
        // The eclipse table is read the first time it is used: off the UI thread.
        List<EclipseRow> rows = await Task.Run(() => FindEclipses(kind, yearStart, yearEnd, points, sd));
        if (searchNumber != _searchNumber)
            return; // a later search replaces this one

        EclipsesGrid.ItemsSource = rows;
        DetailsText.Text = rows.Count == 0 ? "No eclipse found" : "";
        // Rows come in ascending JD, so this is the first eclipse at or after the stepping chart's
        // moment.
        if (rows.FirstOrDefault(row => row.JD >= _jdFrom) is EclipseRow next)
        {
            EclipsesGrid.SelectedItem = next;
            EclipsesGrid.ScrollIntoView(next);
        }
    }

    private static int ParseYear(TextBox box)
    {
        // Years are held to the eclipse table's range. Unparsable text gives the current UTC year,
        // and the box shows the value used.
        int year = int.TryParse(box.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
            ? Math.Clamp(parsed, TEclipses.yearMin, TEclipses.yearMax)
            : DateTime.UtcNow.Year;
        box.Text = year.ToString(CultureInfo.InvariantCulture);
        return year;
    }

    /// <summary>The eclipses of a kind from the start of yearStart to the end of yearEnd; the position in the chart's
    /// zodiac and the house in its houses, as the dynamic reports place an eclipse.</summary>
    private static List<EclipseRow> FindEclipses(LunEclType kind, int yearStart, int yearEnd, TChartPoints? points, double sd)
    {
        EclipseType[] allowed = EventSelectorVC.eclipseTypesFor(kind);
        // The start of the year after yearEnd is an exclusive bound.
        double jdEnd = new ETDateTime(yearEnd + 1, 1, 1, 0, 0, 0).JD;
        var rows = new List<EclipseRow>();
        for (TEclipse? eclipse = TEclipses.sharedInstance.getNextEclipseFromJD(new ETDateTime(yearStart, 1, 1, 0, 0, 0).JD, allowed, false);
             eclipse != null && eclipse.jdUT_exactPhase < jdEnd;
             eclipse = TEclipses.sharedInstance.getNextEclipseFromJD(eclipse.jdUT_exactPhase + 1.0, allowed, false))
        {
            var date = new ETDateTime();
            date.setFromJD(eclipse.jdUT_exactPhase);
            double longitude = AngleMath.mod360(eclipse.longitudeTropicalExactPhase + sd);
            rows.Add(new EclipseRow(eclipse, TEclipse.eclipseTypeName[(int)eclipse.type], eclipse.jdUT_exactPhase,
                date.dateAsString(), date.timeAsString(false, false), longitude,
                TChartPoint.angleAsText(longitude, AngleType.Angle_Longitude, false, false, false),
                eclipse.magnitude.ToString("0.000", CultureInfo.CurrentCulture),
                eclipse.sarosCycle < 0 ? "" : $"{eclipse.sarosCycle} ({eclipse.sarosCycleMember})",
                points?.isInHouse(eclipse.longitudeTropicalExactPhase).ToString(CultureInfo.CurrentCulture) ?? ""));
        }
        return rows;
    }

    private void EclipsesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        SetChartButton.IsEnabled = EclipsesGrid.SelectedItem is EclipseRow;
        if (EclipsesGrid.SelectedItem is not EclipseRow row)
            return;
        EclipseDetails details = row.Eclipse.details;
        var maximum = new ETDateTime();
        maximum.setFromJD(details.jdUT_maxEclipse);
        var where = new ETPlace("", "", (float)details.geoLocationMax.longitude, (float)details.geoLocationMax.latitude);
        string totality = details.durationTotalitySecs > 0 ? $", totality {Duration(details.durationTotalitySecs)}" : "";
        DetailsText.Text = $"Maximum {maximum.dateAsString()} {maximum.timeAsString(true, true)} UT at {where.latAsString()} {where.longAsString()}; "
            + $"duration {Duration(details.durationSecs)}{totality}";
    }

    /// <summary>
    /// Rounds to whole seconds; for example, 125.6 s shows as 0h 02m 06s.
    /// </summary>
    private static string Duration(double secs) => TimeSpan.FromSeconds(Math.Round(secs)).ToString(@"h\h\ mm\m\ ss\s", CultureInfo.InvariantCulture);

    private void MaxEclipseTimeCheckBox_Click(object sender, RoutedEventArgs e)
    {
        AppDefaults.shared.useMaxEclipseTime = MaxEclipseTimeCheckBox.IsChecked == true;
        AppDefaults.shared.Save();
    }

    private void SetChartButton_Click(object sender, RoutedEventArgs e) => SetChartsToSelectedEclipse();

    private void EclipsesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => SetChartsToSelectedEclipse();

    /// <summary>Steps the charts to the selected eclipse: its exact new or full moon, or its maximum.</summary>
    private void SetChartsToSelectedEclipse()
    {
        if (EclipsesGrid.SelectedItem is not EclipseRow row)
            return;
        // The checkbox chooses the eclipse maximum over the exact phase of the row.
        double jdUT = MaxEclipseTimeCheckBox.IsChecked == true ? row.Eclipse.details.jdUT_maxEclipse : row.JD;
        EventSelectorController.stepChartsTo(ETEventDetails.dateFromJDUT(jdUT));
    }
}
