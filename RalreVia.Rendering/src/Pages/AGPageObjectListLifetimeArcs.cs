/*
 * Builds the rows of a lifetime-arcs list page from the first chart's sensitive points.
 * dataItemsForPageCharts starts at the MC point and steps through the points in index order,
 * adding up the forward distance between successive longitudes. It turns each elapsed arc into an
 * age in days through ChartDignities and adds that age to the natal UTC date. It labels the first
 * kept row as conception and sets every cell of a conjunction row to bold. The two display
 * options, month-only dates and reduced prenatal detail, are loaded from AppDefaults in the
 * constructor, changed through the configuration menu, and written back by the property setters.
 * Each row's five cells follow the column order set in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartDignities;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Dynamic;
using RalreVia.Common.Planets;

namespace RalreVia.Rendering.Pages
{
    public class AGPageObjectListLifetimeArcs : AGPageObjectList
    {
        /// <summary>
        /// The constructor fills these backing fields straight from settings, so loading them never
        /// schedules a save; later changes go through the properties.
        /// </summary>
        private bool _showMonthOnly;
        private bool _showLessDetailPrenatal;

        public bool showMonthOnly
        {
            get { return _showMonthOnly; }
            set
            {
                _showMonthOnly = value;
                // Persist the checkbox state so reopening an arc page
                // renders with the previously chosen date granularity.
                // The settings store debounces writes.
                RalreVia.Common.Settings.AppDefaults.shared.lifetimearcsShowMonthOnly =
                    _showMonthOnly;
                RalreVia.Common.Settings.AppDefaults.shared.SaveDebounced(250);
            }
        }

        public bool showLessDetailPrenatal
        {
            get { return _showLessDetailPrenatal; }
            set
            {
                // Persists the prenatal option the same way as showMonthOnly;
                // dataItemsForPageCharts reads this option through the property when it filters
                // rows.
                _showLessDetailPrenatal = value;
                RalreVia.Common.Settings.AppDefaults.shared.lifetimearcsShowLessDetailPrenatal =
                    _showLessDetailPrenatal;
                RalreVia.Common.Settings.AppDefaults.shared.SaveDebounced(250);
            }
        }

        public AGPageObjectListLifetimeArcs()
        {
            pageObjectCategory = PageObjectCategory.PageObject_PeriodsList;
            header.text = "Life Time Arcs";
            _showMonthOnly = RalreVia.Common.Settings.AppDefaults.shared.lifetimearcsShowMonthOnly;
            _showLessDetailPrenatal =
                RalreVia.Common.Settings.AppDefaults.shared.lifetimearcsShowLessDetailPrenatal;
            // The columns are Date, Asp, Point, Age and Long, in that order, and only Point is
            // left-aligned. Each row built in dataItemsForPageCharts adds its cells in the same
            // order, so moving or adding a column needs a matching change there.
            columns = new List<AGPageObjectColumn>
            {
                AGPageObjectColumn.columnOfType(0, 4.5, "Date"),
                AGPageObjectColumn.columnOfType(1, 2.5, "Asp"),
                AGPageObjectColumn.columnOfType(2, 5.0, "Point", TextAlignment.Left),
                AGPageObjectColumn.columnOfType(3, 2.5, "Age"),
                AGPageObjectColumn.columnOfType(4, 5.0, "Long"),
            };
            header.showConfigurationIcon = true;
        }

        protected override IList<IList<AGPageObjectDataItem>>
            dataItemsForPageCharts(IList<CalculatedChart> pageCharts)
        {
            // Only the first chart is used. A missing chart, or missing chart points, aspect set
            // or natal details, yields an empty list instead of throwing.
            CalculatedChart? sourceChart = pageCharts.FirstOrDefault();
            if (sourceChart?.chartPoints == null || sourceChart.aspectSet == null ||
                sourceChart.chart?.StoredChart.NatalDetails == null)
            {
                return new List<IList<AGPageObjectDataItem>>();
            }

            TChartPoints chartPoints = sourceChart.chartPoints;
            RalreVia.Common.Dynamic.SensitiveRadixPoints live =
                new RalreVia.Common.Dynamic.SensitiveRadixPoints();
            // Sensitive points are built on longitude and only for the enter/leave event type;
            // with no points, the walk below has nothing to index, hence the early return.
            live.setPointsFromChartPoints(
                chartPoints,
                sourceChart.aspectSet,
                TPositionCoordinate.PC_Long,
                new HashSet<TDynEvent>
                {
                    TDynEvent.Evt_EnterLeave,
                });
            if (live.sensitivePoints.Count == 0)
            {
                return new List<IList<AGPageObjectDataItem>>();
            }

            double ascLong = chartPoints.basicPointPositions.cusps[1];
            double mcLong = chartPoints.basicPointPositions.cusps[10];
            // The arc starts behind the ASC by the reversed distance
            // from the MC to the ASC.
            double arcReversedDegrees =
                360.0 - RalreVia.Common.AngleMath.mod360(mcLong - ascLong);
            // Worked example with ASC 100 and MC 10: mc − asc is −90, which becomes 270 when
            // reduced into 0–360. The reversed distance is then 90, so the arc starts at 100 − 90
            // = 10, the MC's own longitude. In general the start is the MC longitude, or that
            // value minus 360.
            double arcFromLongitude = ascLong - arcReversedDegrees;
            // Start at the sensitive point nearest the MC. An index outside the list falls back to
            // the first point.
            int eventStartIndex = live.nearestSensitivePoint(mcLong);
            if (eventStartIndex < 0 || eventStartIndex >= live.sensitivePoints.Count)
            {
                eventStartIndex = 0;
            }

            RalreVia.Common.Dynamic.SensitiveRadixPoint startPoint =
                live.sensitivePoints[eventStartIndex];
            if (startPoint.RadixPointType != RalreVia.Common.Dynamic.TSensitiveRadixPointType.SRP_HouseCusp ||
                startPoint.RadixPointID != 10)
            {
                // The MC sensitive point is expected to coincide with the
                // MC radix cusp; if not, fall back to that cusp when present.
                int preferredStart = live.sensitivePoints.FindIndex(sp =>
                    sp.RadixPointType == RalreVia.Common.Dynamic.TSensitiveRadixPointType.SRP_HouseCusp &&
                    sp.RadixPointID == 10);
                if (preferredStart >= 0)
                {
                    eventStartIndex = preferredStart;
                }
            }

            int eventIndex = eventStartIndex;
            double lastLongitude = arcFromLongitude;
            double elapsedDegrees = 0.0;
            var rows = new List<IList<AGPageObjectDataItem>>();
            DateTime eventBaseUtc = sourceChart.chart.StoredChart.NatalDetails.dateUtc;
            // safetyIndex caps the walk at twice the point count, so it still ends if elapsed
            // never reaches 380. For example, points that all share one longitude add zero each
            // step. The 380 test runs before each point, so the point that carries elapsed past
            // 380 (a full circle plus 20) is still processed.
            int safetyIndex = 0;
            while (elapsedDegrees < 380 &&
                    safetyIndex++ < live.sensitivePoints.Count * 2)
            {
                RalreVia.Common.Dynamic.SensitiveRadixPoint sensitivePoint =
                    live.sensitivePoints[eventIndex];
                // On the first pass (start index, safetyIndex 1) nothing is added, so the start
                // point sits at elapsed 0. When the walk comes back to the start index,
                // safetyIndex is above 1 and that distance is counted.
                if (eventIndex != eventStartIndex || safetyIndex > 1)
                {
                    elapsedDegrees += RalreVia.Common.AngleMath.mod360(
                        sensitivePoint.longitude - lastLongitude);
                }

                // Updating lastLongitude and eventIndex before the filters below matters, because
                // the continue statements can then skip a row without losing the distance
                // travelled.
                lastLongitude = sensitivePoint.longitude;
                eventIndex = (eventIndex + 1) % live.sensitivePoints.Count;

                // The first row listed marks the conception moment.
                bool isConceptionRow = rows.Count == 0;
                // The argument equals elapsedDegrees minus the reversed distance. With the example
                // above (reversed 90), it is −90 at the start and 0 once 90 degrees have elapsed.
                double ageDays =
                    RalreVia.Common.ChartDignities.ChartDignities.lifetimeArcAgeDaysAtArcDegs(
                        arcFromLongitude + elapsedDegrees - ascLong);
                double ageYears = ageDays / PlanetConstants.YearTropical;
                TAspectDefn? aspectDefn = sourceChart.aspectSet.aspectDefnForID(sensitivePoint.DynamicAspectID);
                // An ID with no definition leaves aspectDefn null, so aspectID takes its default
                // value and the Asp cell stays empty.
                TAspectID aspectID = aspectDefn?.AspectID ?? default(TAspectID);
                // With reduced prenatal detail on, negative-age rows are kept only for
                // conjunctions.
                if (ageYears < 0 && showLessDetailPrenatal &&
                        aspectID != TAspectID.Conjunction)
                {
                    continue;
                }

                // Rows for house cusp 1 are never listed, whatever the options.
                if (sensitivePoint.RadixPointType ==
                        RalreVia.Common.Dynamic.TSensitiveRadixPointType.SRP_HouseCusp &&
                    sensitivePoint.RadixPointID == 1)
                {
                    continue;
                }

                // Ages use invariant culture with one decimal: for example, 12.34 years prints as
                // "12.3" with a point in every locale. The conception row shows a blank age.
                List<AGPageObjectDataItem> row = new()
                {
                    AGPageObjectDataItem.Text(
                        isConceptionRow
                            ? "Conception"
                            : FormatLifetimeArcDate(
                                RalreVia.Common.DateTimeSafe.AddDaysClamped(
                                    eventBaseUtc,
                                    ageDays),
                                showMonthOnly)),
                    AGPageObjectDataItem.Text(aspectDefn?.Abbr ?? ""),
                    AGPageObjectDataItem.Text(LifetimeArcPointName(sourceChart, sensitivePoint)),
                    AGPageObjectDataItem.Text(isConceptionRow ? "" :
                        ageYears.ToString("0.0", CultureInfo.InvariantCulture)),
                    AGPageObjectDataItem.Text(
                        RalreVia.Common.Planets.TChartPoint.angleAsText(
                            sensitivePoint.longitude,
                            RalreVia.Common.AngleType.Angle_Longitude,
                            useSignGlyph: false,
                            minutesOnly: false,
                            forceSeconds: true)),
                };

                // A conjunction changes the style of every cell in the row, not only the Asp cell.
                if (aspectID == TAspectID.Conjunction)
                {
                    foreach (AGPageObjectDataItem dataItem in row)
                    {
                        dataItem.dataType = PageObjectDataType.PageObjectDataType_TextBold;
                    }
                }

                rows.Add(row);
            }

            return rows;
        }

        protected override void presentConfigurationOptionsFromPoint(Point point)
        {
            // The first two items act as a pair. Their checked states mirror each other, and both
            // go to actionConfigureForMenuItemA, which sets showMonthOnly to the item's bool Tag.
            ContextMenu contextMenu = new();
            MenuItem menuItem = new()
            {
                Header = "Show Month Only",
                Tag = true,
                IsCheckable = true,
                IsChecked = _showMonthOnly,
            };
            menuItem.Click += (sender, _) => actionConfigureForMenuItemA((MenuItem)sender);
            contextMenu.Items.Add(menuItem);

            menuItem = new MenuItem
            {
                Header = "Show Full Date",
                Tag = false,
                IsCheckable = true,
                IsChecked = !_showMonthOnly,
            };
            menuItem.Click += (sender, _) => actionConfigureForMenuItemA((MenuItem)sender);
            contextMenu.Items.Add(menuItem);

            contextMenu.Items.Add(new Separator());

            // This item's Tag is never read. actionConfigureForMenuItemB just flips the current
            // value.
            menuItem = new MenuItem
            {
                Header = "Show Detailed Prenatal Events",
                Tag = !_showLessDetailPrenatal,
                IsCheckable = true,
                IsChecked = !_showLessDetailPrenatal,
            };
            menuItem.Click += (sender, _) => actionConfigureForMenuItemB((MenuItem)sender);
            contextMenu.Items.Add(menuItem);

            addSaveFullListAsPDFItemIfScrolling(contextMenu);

            OpenConfigurationMenu(contextMenu, point);
        }

        private void actionConfigureForMenuItemA(MenuItem menuItem)
        {
            // A Tag that is not a bool leaves the option and the page unchanged.
            if (menuItem.Tag is not bool tag)
            {
                return;
            }

            showMonthOnly = tag;
            applyConfigurationChanges();
        }

        private void actionConfigureForMenuItemB(MenuItem menuItem)
        {
            showLessDetailPrenatal = !_showLessDetailPrenatal;
            applyConfigurationChanges();
        }

        private static string FormatLifetimeArcDate(DateTime eventUtc, bool monthOnly)
        {
            // ToLocalTime uses the machine's time zone. A value whose Kind is Local comes back
            // unchanged, and one with Unspecified kind is treated as UTC.
            DateTime eventLocal = eventUtc.ToLocalTime();
            ETDateTime displayDateTime = new(
                eventLocal.Year,
                (byte)eventLocal.Month,
                (byte)eventLocal.Day,
                (byte)eventLocal.Hour,
                (byte)eventLocal.Minute,
                (byte)eventLocal.Second);

            if (monthOnly)
            {
                return displayDateTime.dateAsStringWithCustomDateFormat("MMM yyyy");
            }

            return displayDateTime.dateAsString();
        }

        private static string LifetimeArcPointName(
                CalculatedChart sourceChart,
                RalreVia.Common.Dynamic.SensitiveRadixPoint sensitivePoint)
        {
            switch (sensitivePoint.RadixPointType)
            {
                case RalreVia.Common.Dynamic.TSensitiveRadixPointType.SRP_ChartPoint:
                    TChartPoints? chartPoints = sourceChart.chartPoints;
                    // ElementAtOrDefault gives null for an ID past the end of the list, which
                    // leads to an empty name.
                    TChartPoint? toRow = chartPoints?.points.ElementAtOrDefault(
                        sensitivePoint.RadixPointID);
                    string fullName = toRow?.nameFullNoThe ?? "";
                    // Names of up to 10 characters are shown whole. Longer ones use abbrFull, or
                    // the full name when that is null; an 11-character name, for example, switches
                    // to the abbreviation.
                    return fullName.Length <= 10 ? fullName : toRow?.abbrFull ?? fullName;
                case RalreVia.Common.Dynamic.TSensitiveRadixPointType.SRP_HouseCusp:
                    return $"{RalreVia.Common.GlyphHelper.OrdinalString(sensitivePoint.RadixPointID)} Cusp";
                case RalreVia.Common.Dynamic.TSensitiveRadixPointType.SRP_SignCusp:
                    // The radix ID is used directly as the index into SignName.
                    return RalreVia.Common.Planets.PointTables.SignName[
                        sensitivePoint.RadixPointID];
                default:
                    return "";
            }
        }
    }
}
