/*
 * Builds a table of the lunar mansion for each point of the page's first chart, with columns for
 * the mansion ordinal, English title, Picatrix star and Arabic star. The page's zodiac setting
 * sets the header text and, when it differs from the chart's own zodiac, ChartForZodiac supplies a
 * recalculated chart. Both the table builder and the click handler use that chart, so the popup
 * matches the row. One shared LunarMansions object must have its mansionIndex set before its text
 * properties are read. The configuration menu lists zodiac types, and picking one stores it and
 * reapplies the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalreVia.Common;            // GlyphHelper, AngleFormatter, AngleType
using RalreVia.Common.ChartCalcs; // CalculatedChart
using RalreVia.Common.Dignities;  // LunarMansions
using RalreVia.Common.Planets;    // TChartPoint, TZodiacType, PointTables, TPlanetOptions
using RalreVia.Common.Settings;   // AppDefaults

namespace RalreVia.Rendering.Pages
{
    public class AGPageObjectListLunarMansions : AGPageObjectList
    {
        private TZodiacType _zodiacType;
        public TZodiacType zodiacType
        {
            get => _zodiacType;
            set
            {
                _zodiacType = value;
                // The header is rebuilt on every assignment, which is why the constructor sets the
                // zodiac through this property rather than the field.
                header.text = "Lunar Mansions - " + ZodiacName(_zodiacType);
            }
        }

        /// <summary>
        /// Shared, mutable lookup: each use assigns mansionIndex first, then reads title, stars or
        /// interpretation for that index.
        /// </summary>
        private readonly LunarMansions mansions = new();

        public AGPageObjectListLunarMansions()
        {
            pageObjectCategory = PageObjectCategory.PageObject_PeriodsList;

            // Default from user options
            zodiacType = AppDefaults.shared.defPlanetOptions.Zodiac;

            // Display order is not type-id order: English (id 4) sits before Picatrix (2) and
            // Arabic (3), and the switch below matches on columnTypeId, not position.
            columns = new List<AGPageObjectColumn>
            {
                AGPageObjectColumn.columnOfType(0, 2,  "Pt"),           // point symbol (row index)
                AGPageObjectColumn.columnOfType(1, 3,  "Mans"),         // ordinal mansion index
                AGPageObjectColumn.columnOfType(4, 10, "English Name", TextAlignment.Left),
                AGPageObjectColumn.columnOfType(2, 6,  "Picatrix Name", TextAlignment.Left),
                AGPageObjectColumn.columnOfType(3, 7,  "Arabic Name",   TextAlignment.Left),
            };

            header.showConfigurationIcon = true;
        }

        // ------------------------------------------------------------ data
        protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts(
            IList<CalculatedChart> pageCharts)
        {
            // Only the first chart on the page is listed; any others are ignored.
            var calculatedChart = pageCharts.FirstOrDefault();

            // If zodiac changed vs chart options, recalculate with user options
            calculatedChart = ChartForZodiac(calculatedChart);

            // Returns an empty table when there is no chart or the chart has no points.
            if (calculatedChart?.chartPoints == null)
                return new List<IList<AGPageObjectDataItem>>();

            int count = calculatedChart.chartPoints.pointsSorted.Count;
            var list = new List<IList<AGPageObjectDataItem>>(count);

            for (int pointIndex = 0; pointIndex < count; pointIndex++)
            {
                var row = new List<AGPageObjectDataItem>();

                foreach (var pageObjectColumn in columns)
                {
                    var dataItem = new AGPageObjectDataItem();
                    TChartPoint chartPoint = calculatedChart.chartPoints.pointsSorted[pointIndex];

                    // Compute mansion using current zodiac's longitude
                    int mansionIndex = (int)(chartPoint.positionCelestial.longitude / 360.0 * 28.0);
                    // Must precede the reads of mansionTitle and the star names in cases 2–4.
                    mansions.mansionIndex = mansionIndex;

                    switch (pageObjectColumn.columnTypeId)
                    {
                        case 0: // point glyph
                            // Replaces the blank item with the point's glyph item, then stores the
                            // row index as the raw value.
                            dataItem = PointGlyphDataItem(chartPoint);
                            dataItem.rawValue = pointIndex;
                            break;

                        case 1: // ordinal mansion index
                            dataItem.rawValue = mansionIndex;
                            // The stored index is zero-based, so one is added for the ordinal
                            // text.
                            dataItem.text = GlyphHelper.OrdinalString(mansionIndex + 1);
                            break;

                        case 2: // Picatrix star
                            dataItem.rawValue = mansionIndex;
                            dataItem.text = mansions.mansionStarPicatrix;
                            break;

                        case 3: // Arabic star
                            dataItem.rawValue = mansionIndex;
                            dataItem.text = mansions.mansionStarArabic;
                            break;

                        case 4: // English title
                            dataItem.rawValue = mansionIndex;
                            dataItem.text = mansions.mansionTitle;
                            break;
                    }

                    row.Add(dataItem);
                }

                list.Add(row);
            }

            return list;
        }

        // ------------------------------------------------------------ clicks
        protected override void dataWasClickedForColumnIndex(
            int columnIndex, int itemIndex, Rect itemRect, bool rightButton)
        {
            if (rightButton) return;

            // Maps a clicked item to a point row by taking its position within a block, e.g. 12
            // items per block and item 14 gives point 2; Math.Max keeps the divisor at least 1.
            int pointIndex = itemIndex % Math.Max(1, itemsPerBlockActual);

            var calculatedChart = calculatedCharts.FirstOrDefault();
            // Applies the same zodiac recalculation as the table, so the clicked row and the popup
            // use the same longitude.
            calculatedChart = ChartForZodiac(calculatedChart);
            if (calculatedChart?.chartPoints == null || pointIndex < 0 ||
                pointIndex >= calculatedChart.chartPoints.pointsSorted.Count)
                return;

            TChartPoint chartPoint = calculatedChart.chartPoints.pointsSorted[pointIndex];

            // Use current zodiac longitude for popup too
            int mansionIndex = (int)(chartPoint.positionCelestial.longitude / 360.0 * 28.0);
            mansions.mansionIndex = mansionIndex;

            // Falls back to getNameFull() when the stored full name is empty or whitespace.
            var name = string.IsNullOrWhiteSpace(chartPoint.nameFull)
                     ? chartPoint.getNameFull()
                     : chartPoint.nameFull;

            string title = "Lunar Mansion of " + name;
            string mainText =
                GlyphHelper.OrdinalString(mansions.mansionIndex + 1) + " Mansion - " +
                mansions.mansionTitle + "\n\n" +
                mansions.mansionInterpretation;

            showPopupInterpsWithMainHeader("", title, mainText);
        }

        // ---------------------------------------------------------------- configuration menu: Zodiac list
        protected override void presentConfigurationOptionsFromPoint(Point point)
        {
            var menu = new ContextMenu();

            // Builds one checkable entry per zodiac value 0 through 9, checking the one matching
            // the current setting.
            for (int t = 0; t < 10; t++)
            {
                var item = new MenuItem
                {
                    Header = ZodiacName((TZodiacType)t),
                    Tag = (TZodiacType)t,
                    IsCheckable = true,
                    IsChecked = t == (int)zodiacType
                };

                var subItem = item; // capture
                // The handler receives the clicked item itself, and its Tag carries the zodiac
                // value.
                subItem.Click += (_, _) => actionConfigureForMenuItem(subItem);

                menu.Items.Add(subItem);
            }

            addSaveFullListAsPDFItemIfScrolling(menu);
            OpenConfigurationMenu(menu, point);
        }

        private void actionConfigureForMenuItem(MenuItem menuItem)
        {
            // Ignores items whose Tag is not a zodiac value.
            if (menuItem.Tag is not TZodiacType z) return;

            zodiacType = z;
            // The zodiac is stored first so that reapplying the configuration rebuilds the header
            // and data with it.
            applyConfigurationChanges();
        }

        /* Recalculate the chart if user zodiac differs from chart options */
        private RalreVia.Common.ChartCalcs.CalculatedChart ChartForZodiac(
            RalreVia.Common.ChartCalcs.CalculatedChart calculatedChart)
        {
            // With no chart or no points there is nothing to recalculate, so the input is returned
            // unchanged.
            if (calculatedChart?.chart == null || calculatedChart.chartPoints == null)
                return calculatedChart;

            // When the zodiacs already agree, the existing chart is reused and no recalculation
            // happens.
            if (zodiacType == calculatedChart.options.Zodiac)
                return calculatedChart; // No need to recalc

            var newChartResult = new RalreVia.Common.ChartCalcs.CalculatedChart();

            TPlanetOptions options = AppDefaults.shared.defPlanetOptions;
            // Starts from the app's default planet options and overrides only the zodiac with the
            // page's choice.
            options.Zodiac = zodiacType;

            // The aspect set falls back from the chart's own, to the shared default, to a new
            // empty set.
            newChartResult.calculateChart(
                calculatedChart.chart,
                options,
                calculatedChart.chartPoints,
                calculatedChart.aspectSet ?? RalreVia.Common.Aspects.Aspects.shared.defaultAspectSet ?? new RalreVia.Common.Aspects.TAspectSet());

            return newChartResult;
        }

        // ---------------------------------------------------------------- helpers
        private static string ZodiacName(TZodiacType type)
        {
            int idx = (int)type;
            // Returns an empty string for enum values outside the name table.
            if (idx < 0 || idx >= PointTables.ZodiacName.Length) return "";

            string name = PointTables.ZodiacName[idx];
            // Lahiri's name is followed by the user's SVP1900 angle as formatted text.
            if (type == TZodiacType.zodLahiri)
            {
                name = name + " " + AngleFormatter.angleAsText(
                    AppDefaults.shared.defPlanetOptions.UserSVP1900,
                    AngleType.Angle_Latitude,
                    useSignGlyph: false, minutesOnly: false, forceSeconds: false);
            }
            return name;
        }
    }
}
