/*
 * Builds a scrolling table of profections for the first chart on a page, with the 12-year, yearly
 * and monthly levels side by side. dataItemsForPageCharts picks a starting longitude from the
 * configured base. It asks ChartDignities for the periods of every level, stores them in allLevels
 * and turns them into one row per period index. The click and menu handlers later read that stored
 * result. A click moves selectedDate to a period's start and asks for a redraw. The context menu
 * changes the base or house type, whose setters rewrite the header before
 * applyConfigurationChanges runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using RalreVia.Common;
using RalreVia.Common.Dignities;
using RalreVia.Common.Planets;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartDignities;

namespace RalreVia.Rendering.Pages
{
    public class AGPageObjectListProfectionsAnnual : AGPageObjectList
    {
        /// <summary>
        /// Kinds of cell a column can show; the same kinds repeat for each level, so the kind is
        /// looked up per column type id in profectionColumnTypeFromNumber rather than computed from
        /// the id.
        /// </summary>
        private enum ProfectionColumnType
        {
            ProfectionColumn_Date,
            ProfectionColumn_Age,
            ProfectionColumn_Sign,
            ProfectionColumn_House,
            ProfectionColumn_Lord
        }

        /// <summary>
        /// Periods from the last successful calculation, or null when the first chart lacked natal
        /// details or chart points; the click handler and ListForLevel return early while it is
        /// null.
        /// </summary>
        private ProfectionPeriodsListsAllLevels? allLevels;
        /// <summary>
        /// One lookup object shared by every ruler lookup: callers set signRulerShips.signIndex and
        /// then read signDigs.Ruler, so the index must be assigned right before each read.
        /// </summary>
        private readonly Rulerships rulerships;

        private ProfectionBaseType _profectionBaseType;
        private ProfectionHouseType _profectionHouseType;

        /// <summary>
        /// Maps a column type id from 1 to 12 to its cell kind; ids 1–2 belong to the 12-year
        /// level, 3–7 to years and 8–12 to months, matching levelFromColumnType.
        /// </summary>
        private readonly Dictionary<int, ProfectionColumnType> profectionColumnTypeFromNumber
            = new();

        /// <summary>
        /// Date the calculation is centred on; clicking a period moves it to that period's start.
        /// </summary>
        public DateTime selectedDate { get; set; } = DateTime.UtcNow;

        public ProfectionBaseType profectionBaseType
        {
            get => _profectionBaseType;
            // Both configuration setters rebuild the header text at once, so the header always
            // names the current base and house type.
            set
            {
                _profectionBaseType = value;
                setupHeader();
            }
        }
        public ProfectionHouseType profectionHouseType
        {
            get => _profectionHouseType;
            set
            {
                _profectionHouseType = value;
                setupHeader();
            }
        }

        public AGPageObjectListProfectionsAnnual()
            : base()
        {
            pageObjectCategory = PageObjectCategory.PageObject_PeriodsList;

            _profectionBaseType = ProfectionBaseType.ProfectionBase_PartFortune;
            _profectionHouseType = ProfectionHouseType.ProfectionHouse_WholeSign;

            // The type id of each column picks both its level and its cell kind; every id used
            // here needs an entry in profectionColumnTypeFromNumber, because the row builder
            // indexes that dictionary without checking.
            columns = new List<AGPageObjectColumn>()
            {
                AGPageObjectColumn.columnOfType(1, 5, "12 Year"),
                AGPageObjectColumn.columnOfType(2, 2.5, "Age"),

                AGPageObjectColumn.columnOfType(3, 5, "Year"),
                AGPageObjectColumn.columnOfType(4, 2.5, "Age"),
                AGPageObjectColumn.columnOfType(5, 2, "Sg"),
                AGPageObjectColumn.columnOfType(7, 2, "Lord"),

                AGPageObjectColumn.columnOfType(8, 5, "Month"),
                AGPageObjectColumn.columnOfType(9, 2.5, "Age"),
                AGPageObjectColumn.columnOfType(10, 2, "Sg"),
                AGPageObjectColumn.columnOfType(12, 2, "Lord")
            };

            footer.text = "(+) Month in which Lord of Year is activated";
            footer.textScaleFactor = 0.8;
            footer.fontStyle = FontStyle.FontStyle_Italic;

            header.showConfigurationIcon = true;

            // MARK: - Setup Profection Column Type Dictionary

            profectionColumnTypeFromNumber[1] = ProfectionColumnType.ProfectionColumn_Date;
            profectionColumnTypeFromNumber[2] = ProfectionColumnType.ProfectionColumn_Age;

            profectionColumnTypeFromNumber[3] = ProfectionColumnType.ProfectionColumn_Date;
            profectionColumnTypeFromNumber[4] = ProfectionColumnType.ProfectionColumn_Age;
            profectionColumnTypeFromNumber[5] = ProfectionColumnType.ProfectionColumn_Sign;
            profectionColumnTypeFromNumber[6] = ProfectionColumnType.ProfectionColumn_House;
            profectionColumnTypeFromNumber[7] = ProfectionColumnType.ProfectionColumn_Lord;

            profectionColumnTypeFromNumber[8] = ProfectionColumnType.ProfectionColumn_Date;
            profectionColumnTypeFromNumber[9] = ProfectionColumnType.ProfectionColumn_Age;
            profectionColumnTypeFromNumber[10] = ProfectionColumnType.ProfectionColumn_Sign;
            profectionColumnTypeFromNumber[11] = ProfectionColumnType.ProfectionColumn_House;
            profectionColumnTypeFromNumber[12] = ProfectionColumnType.ProfectionColumn_Lord;

            // MARK: - For Lord of Year

            rulerships = new Rulerships();
            // Traditional rulerships decide which planet rules a sign, for both the Lord column
            // and the Lord-of-Year mark.
            rulerships.rulershipLevel = rulerships.indexRulershipsTraditional;

            // Runs after both configuration fields are set, because the header text reads both of
            // them.
            setupHeader();
        }

        /// <summary>
        /// Any id outside 1–12 yields level -1, which ListForLevel rejects, so that column's cells
        /// stay empty.
        /// </summary>
        private ProfectionLevel levelFromColumnType(int typeId)
        {
            ProfectionLevel level = typeId switch
            {
                1 or 2 => ProfectionLevel.ProfectionLevel_12Year, // Year 12
                3 or 4 or 5 or 6 or 7 => ProfectionLevel.ProfectionLevel_Year, // Annual
                8 or 9 or 10 or 11 or 12 => ProfectionLevel.ProfectionLevel_Month, // Monthly
                _ => (ProfectionLevel)(-1)
            };

            return level;
        }

        private void setupHeader()
        {
            // Base type
            string baseType;
            // Values 0–4 are named base types; higher values index sign names starting at 1, so
            // value 7 reads SignName[3].
            if ((int)profectionBaseType < 5)
            {
                baseType = DignityNames.ProfectionBaseTypeNames[(int)profectionBaseType];
            }
            else
            {
                var signIndex = ((int)profectionBaseType - 5) + 1;
                baseType = PointTables.SignName[signIndex];
            }

            // House type
            var houseType = profectionHouseType == ProfectionHouseType.ProfectionHouse_WholeSign ? "Hellenistic" : "Medieval";
            // Whole-sign houses are labelled Hellenistic and any other house type Medieval.
            header.text = $"Annual & Monthly Profections ({houseType}) - {baseType}";
        }

        // All charts uses the same dates/etc.
        protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts(IList<CalculatedChart> pageCharts)
        {
            // Only the first chart is used; without natal details or chart points the stored
            // periods are cleared and an empty table is returned, so clicks do nothing until valid
            // data arrives.
            var calculatedChart = pageCharts.FirstOrDefault();
            if (calculatedChart?.chart?.StoredChart.NatalDetails is null || calculatedChart.chartPoints is null)
            {
                allLevels = null;
                return new List<IList<AGPageObjectDataItem>>();
            }
            var calcDateUtc = calculatedChart.chart.StoredChart.NatalDetails.dateUtc;

            // An unset date falls back to the current UTC time.
            if (selectedDate == default)
            {
                selectedDate = DateTime.UtcNow;
            }

            // Determine if we need to use a house instead of a chart point
            ChartPoint basePoint = (ChartPoint)(-1);
            int houseIndex = 0;

            // The five named bases take their longitude from a chart point; every other value sets
            // houseIndex to value - 5 + 1, so 5 gives 1 and 16 gives 12.
            switch (profectionBaseType)
            {
                case ProfectionBaseType.ProfectionBase_PartFortune:
                    basePoint = ChartPoint.PartFortune;
                    break;
                case ProfectionBaseType.ProfectionBase_Midheaven:
                    basePoint = ChartPoint.Midheaven;
                    break;
                case ProfectionBaseType.ProfectionBase_Sun:
                    basePoint = ChartPoint.Sun;
                    break;
                case ProfectionBaseType.ProfectionBase_Moon:
                    basePoint = ChartPoint.Moon;
                    break;
                case ProfectionBaseType.ProfectionBase_Ascendant:
                    basePoint = ChartPoint.Ascendant;
                    break;
                default:
                    houseIndex = ((int)profectionBaseType - 5) + 1;
                    break;
            }

            // Starting longitude passed to the calculation; it stays 0 when the chart point index
            // falls outside the position array.
            double ascLongitude = 0;
            if (houseIndex > 0)
            {
                // Start of the houseIndex-th 30-degree segment plus a tiny offset, so the value
                // sits just inside that segment rather than on its boundary: houseIndex 3 gives
                // 60.00001.
                ascLongitude = ((houseIndex - 1) * 30d) + 0.00001;
            }
            else if ((int)basePoint >= 0 && (int)basePoint < calculatedChart.chartPoints.basicPointPositions.position.Length)
            {
                ascLongitude = calculatedChart.chartPoints.basicPointPositions.position[(int)basePoint].celestial.longitude;
            }

            // Copmute and store the actual profection periods
            allLevels = ChartDignities.calcProfectionsForYearType(
                ProfectionYearType.ProfectionYear_Calendar,
                ProfectionMonthType.ProfectionMonth_OneTwelthYear,
                ProfectionDayType.ProfectionDay_OneTwelthMonth,
                profectionHouseType,
                calcDateUtc,
                selectedDate,
                calculatedChart,
                ascLongitude);

            // Get maximum items per level
            var maxItems = 0;
            // Levels can hold different numbers of periods, so the row count is that of the
            // longest level, and shorter levels leave blank cells in later rows.
            foreach (var periodsForLevel in allLevels.listByLevel)
            {
                maxItems = Math.Max(maxItems, periodsForLevel.items.Count);
            }

            // Current Lord of Year
            var currentLord_0Based = -1;
            // Finds the sign holding the ruler of the current year's sign, for the month marks
            // below; it stays -1 when there is no current year or the ruler index is outside the
            // position array.
            var annualsForLevel = ListForLevel(ProfectionLevel.ProfectionLevel_Year);
            if (annualsForLevel is not null && annualsForLevel.indexofCurrentItem >= 0 && annualsForLevel.indexofCurrentItem < annualsForLevel.items.Count)
            {
                var item = annualsForLevel.items[annualsForLevel.indexofCurrentItem];

                // signIndex has to be set before Ruler is read, because Ruler answers for whatever
                // sign was set last.
                rulerships.signRulerShips.signIndex = item.sign_0Based;
                var rulerIndex = rulerships.signRulerShips.signDigs.Ruler;
                if (rulerIndex >= 0 && rulerIndex < calculatedChart.chartPoints.basicPointPositions.position.Length)
                {
                    currentLord_0Based = AngleMath.InSign(calculatedChart.chartPoints.basicPointPositions.position[rulerIndex].celestial.longitude);
                }
            }

            // Return simple list filling one block
            IList<IList<AGPageObjectDataItem>> items = new List<IList<AGPageObjectDataItem>>();

            // One row per period index, with one cell per column in column order.
            for (var itemIndex = 0; itemIndex < maxItems; itemIndex++)
            {
                List<AGPageObjectDataItem> rowItems = new();

                foreach (var column in columns)
                {
                    AGPageObjectDataItem dataItem = new();

                    // Identify the level
                    var profectionLevelNumber = levelFromColumnType(column.columnTypeId);
                    // A null level list, or an index past its end, leaves the cell as an empty
                    // default item.
                    var profectionForLevel = ListForLevel(profectionLevelNumber);
                    var profectionColumnType = profectionColumnTypeFromNumber[column.columnTypeId];

                    if (profectionForLevel is not null && itemIndex < profectionForLevel.items.Count)
                    {
                        var profectionItem = profectionForLevel.items[itemIndex];

                        // Values (display 1-based values)
                        var sign_1Based = profectionItem.sign_0Based + 1;
                        // The start is shifted back by the natal time-zone hours, so a Zone of -5
                        // adds 18000 seconds.
                        var timeStart = DateTimeSafe.AddSecondsClamped(profectionItem.startDateTime,
                            -(calculatedChart.chart.StoredChart.NatalDetails.TimeZone.Zone * 3600d));

                        // Points the shared Rulerships at this period's sign, so the Lord column
                        // shows that sign's ruler.
                        rulerships.signRulerShips.signIndex = sign_1Based - 1;
                        var ruler_0Based = rulerships.signRulerShips.signDigs.Ruler;

                        // Item data
                        switch (profectionColumnType)
                        {
                            case ProfectionColumnType.ProfectionColumn_Date:
                                {
                                    dataItem.text = DateText(timeStart);

                                    var markString = "";
                                    // Only monthly rows get the '+' mark, and only when their
                                    // 0-based sign equals currentLord_0Based minus one, as the
                                    // footer explains.
                                    if (profectionLevelNumber == ProfectionLevel.ProfectionLevel_Month && (profectionItem.sign_0Based == currentLord_0Based - 1))
                                    {
                                        markString += "+";
                                    }

                                    if (markString.Length > 0)
                                    {
                                        dataItem.text = $"{markString} {dataItem.text}";
                                    }
                                }
                                break;
                            case ProfectionColumnType.ProfectionColumn_Age:
                                {
                                    // Age is measured from the natal UTC date to the unshifted
                                    // start, in tropical years, and shown with one decimal in
                                    // invariant culture, so a start exactly ten tropical years
                                    // after birth shows 10.0.
                                    var ageYears = (profectionItem.startDateTime - calcDateUtc).TotalDays / PlanetConstants.YearTropical;
                                    dataItem.text = ageYears.ToString("0.0", CultureInfo.InvariantCulture);
                                }
                                break;
                            case ProfectionColumnType.ProfectionColumn_Sign:
                                dataItem = SignGlyphDataItem(sign_1Based - 1);
                                break;
                            case ProfectionColumnType.ProfectionColumn_House:
                                {
                                    // house_0Based is displayed 1-based as an ordinal.
                                    dataItem.text = GlyphHelper.OrdinalString(profectionItem.house_0Based + 1);
                                }
                                break;
                            case ProfectionColumnType.ProfectionColumn_Lord:
                                dataItem = PointGlyphDataItem(ruler_0Based);
                                break;
                        }

                        // Each column group highlights the row holding its own level's current
                        // period, so different groups can highlight different rows.
                        dataItem.highlight = itemIndex == profectionForLevel.indexofCurrentItem;
                    }

                    rowItems.Add(dataItem);
                }

                items.Add(rowItems);
            }

            return items;
        }

        protected override void dataWasClickedForColumnIndex(int columnIndex, int itemIndex, Rect itemRect, bool rightButton)
        {
            // Right clicks, and clicks before any periods exist, are ignored.
            if (rightButton || allLevels is null)
            {
                return;
            }

            if (columnIndex < 0 || columnIndex >= columns.Count)
            {
                return;
            }
            var column = columns[columnIndex];

            var levelNumber = levelFromColumnType(column.columnTypeId);
            var profectionForLevel = ListForLevel(levelNumber);
            if (profectionForLevel is null)
            {
                return;
            }

            // Get the actual item clicked (accounting for dual block)
            var actualItemIndex = itemIndex % Math.Max(1, itemsPerBlockActual);

            if (actualItemIndex < profectionForLevel.items.Count)
            {
                var item = profectionForLevel.items[actualItemIndex];
                // Moving selectedDate to the clicked period's start and asking the parent view to
                // redraw is how a click shifts the selection.
                selectedDate = item.startDateTime;

                parentView?.InvalidateVisual();
            }
        }

        // MARK: - Configuration option(s)
        protected override void presentConfigurationOptionsFromPoint(Point point)
        {
            ContextMenu contextMenu = new();

            // Entries 0–16 mirror the base type values: five named bases, then a separator and
            // twelve sign entries labelled the same way as setupHeader.
            for (var i = 0; i <= 16; i++)
            {
                if (i == 5)
                {
                    contextMenu.Items.Add(new Separator { });
                }

                string baseTypeText;
                if (i < 5)
                {
                    baseTypeText = DignityNames.ProfectionBaseTypeNames[i];
                }
                else
                {
                    var signIndex = (i - 5) + 1;
                    baseTypeText = PointTables.SignName[signIndex];
                }

                // Tag carries the enum value back to the click handler, and the current base is
                // shown checked.
                var subItem = new MenuItem()
                {
                    Header = baseTypeText,
                    Tag = (ProfectionBaseType)i,
                    IsCheckable = true,
                    IsChecked = (i == (int)profectionBaseType)
                };

                // subItem is declared inside the loop, so each handler captures its own menu item.
                subItem.Click += (_, __) =>
                {
                    actionConfigureBaseTypeForMenuItem(subItem);
                };

                contextMenu.Items.Add(subItem);
            }

            // --- House Type ----

            contextMenu.Items.Add(new Separator { });

            // Only house type values 0 and 1 are offered; any other value would get an empty
            // label.
            for (var i = 0; i <= 1; i++)
            {
                var profectionHouseName = ((ProfectionHouseType)i) switch
                {
                    ProfectionHouseType.ProfectionHouse_WholeSign => "Hellenistic (Wholesign)",
                    ProfectionHouseType.ProfectionHouse_NonWholeSign => "Medieval (Sign)",
                    _ => ""
                };

                var subItem = new MenuItem()
                {
                    Header = profectionHouseName,
                    Tag = (ProfectionHouseType)i,
                    IsCheckable = true,
                    IsChecked = (i == (int)profectionHouseType)
                };

                subItem.Click += (_, __) =>
                {
                    actionConfigureHouseTypeForMenuItem(subItem);
                };

                contextMenu.Items.Add(subItem);
            }

            addSaveFullListAsPDFItemIfScrolling(contextMenu);

            // Open Menu
            OpenConfigurationMenu(contextMenu, point);
        }

        private void actionConfigureBaseTypeForMenuItem(MenuItem menuItem)
        {
            // Items whose Tag is not a base type are ignored; assigning the property refreshes the
            // header before applyConfigurationChanges runs.
            if (menuItem.Tag is not ProfectionBaseType baseType)
            {
                return;
            }

            profectionBaseType = baseType;

            applyConfigurationChanges();
        }

        private void actionConfigureHouseTypeForMenuItem(MenuItem menuItem)
        {
            // Same as the base type handler: the setter updates the header, then the change is
            // applied.
            if (menuItem.Tag is not ProfectionHouseType houseType)
            {
                return;
            }

            profectionHouseType = houseType;

            applyConfigurationChanges();
        }

        // MARK: - Helpers
        private ProfectionPeriodsListForLevel? ListForLevel(ProfectionLevel level)
        {
            // Casts the level enum to an index into listByLevel; the result is null when nothing
            // is calculated or the index is out of range, including the -1 from
            // levelFromColumnType.
            if (allLevels is null)
            {
                return null;
            }

            var index = (int)level;
            if (index < 0 || index >= allLevels.listByLevel.Count)
            {
                return null;
            }

            return allLevels.listByLevel[index];
        }
    }
}
