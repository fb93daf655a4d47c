/*
 * Builds a table of zodiacal releasing periods for the first chart on a page, with four levels
 * side by side and three columns per level. dataItemsForPageCharts asks ChartDignities for the
 * periods of the configured releasing type around selectedDate, stores them in allLevels and lays
 * them out one row per period index. A column's type id encodes both its level (id / 3) and its
 * cell kind (id % 3). Clicking a cell moves selectedDate to that period's start and asks for a
 * redraw. The context menu switches the releasing type, whose setter rewrites the header.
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
    public class AGPageObjectListZodiacalReleasings : AGPageObjectList
    {
        /// <summary>
        /// Last calculated periods, or null when the first chart lacked natal details or chart
        /// points; click handling and ListForLevel return early while it is null.
        /// </summary>
        private ZodiacalReleasingListsAllLevels? allLevels;

        private ZodiacalReleasingType _releasingType;

        public DateTime selectedDate { get; set; } = DateTime.UtcNow;

        public ZodiacalReleasingType releasingType
        {
            get => _releasingType;
            set
            {
                _releasingType = value;

                // Values 0–2 are named releasing types; higher values index sign names starting at
                // 1, so value 4 reads SignName[2].
                string query;
                if ((int)releasingType < 3)
                {
                    query = DignityNames.ZodiacalReleasingTypeNames[(int)releasingType];
                }
                else
                {
                    var signIndex = ((int)releasingType - 3) + 1;
                    query = PointTables.SignName[signIndex];
                }

                header.text = $"Zodiacal Releasings - {query}";
            }
        }

        public AGPageObjectListZodiacalReleasings()
            : base()
        {
            pageObjectCategory = PageObjectCategory.PageObject_PeriodsList;

            // Assigned through the property so that the header text is set too.
            releasingType = ZodiacalReleasingType.ZodiacalReleasing_LotOfFortune;

            // Ids 0–11 run in groups of three per level (sign, start date, then age or time), so
            // id 7 is the date column of level index 2.
            columns = new List<AGPageObjectColumn>()
            {
                AGPageObjectColumn.columnOfType(0, 2, "Sg"),
                AGPageObjectColumn.columnOfType(1, 5, "Level 1"),
                AGPageObjectColumn.columnOfType(2, 2.5, "Age"),

                AGPageObjectColumn.columnOfType(3, 2, "Sg"),
                AGPageObjectColumn.columnOfType(4, 5, "Level 2"),
                AGPageObjectColumn.columnOfType(5, 2.5, "Age"),

                AGPageObjectColumn.columnOfType(6, 2, "Sg"),
                AGPageObjectColumn.columnOfType(7, 5, "Level 3"),
                AGPageObjectColumn.columnOfType(8, 3.5, "Time"),

                AGPageObjectColumn.columnOfType(9, 2, "Sg"),
                AGPageObjectColumn.columnOfType(10, 5, "Level 4"),
                AGPageObjectColumn.columnOfType(11, 3.5, "Time")
            };

            footer.text = "(+) Peak Period   (*) Loosing of the Bond";
            footer.textScaleFactor = 0.8;
            footer.fontStyle = FontStyle.FontStyle_Italic;

            header.showConfigurationIcon = true;

            selectedDate = DateTime.UtcNow;
        }

        // All charts uses the same dates/etc.
        protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts(IList<CalculatedChart> pageCharts)
        {
            // Only the first chart is used; without natal details or chart points the stored
            // periods are cleared and an empty table is returned.
            var calculatedChart = pageCharts.FirstOrDefault();
            if (calculatedChart?.chart?.StoredChart.NatalDetails is null || calculatedChart.chartPoints is null)
            {
                allLevels = null;
                return new List<IList<AGPageObjectDataItem>>();
            }
            var calcDateUtc = calculatedChart.chart.StoredChart.NatalDetails.dateUtc;

            if (selectedDate == default)
            {
                selectedDate = DateTime.UtcNow;
            }

            // Copmute and store the actual ZR periods
            allLevels = ChartDignities.calcReleasingsforReleasingType(
                (int)releasingType,
                calcDateUtc,
                selectedDate,
                43200,
                calculatedChart);

            // Get maximum items per level
            var maxItems = 0;
            // The row count is that of the longest level, and shorter levels leave blank cells in
            // later rows.
            foreach (var periodsForLevel in allLevels.listByLevel)
            {
                maxItems = Math.Max(maxItems, periodsForLevel.items.Count);
            }

            // Return simple list filling one block
            IList<IList<AGPageObjectDataItem>> items = new List<IList<AGPageObjectDataItem>>();

            for (var itemIndex = 0; itemIndex < maxItems; itemIndex++)
            {
                List<AGPageObjectDataItem> rowItems = new();

                foreach (var column in columns)
                {
                    AGPageObjectDataItem dataItem = new();

                    // Identify the level
                    var levelNumber = column.columnTypeId / 3;
                    // Integer division picks the level and the remainder picks the cell kind, so
                    // id 5 is level 1, kind 2.
                    var zrForLevel = ListForLevel(levelNumber);
                    var zrColumnType = column.columnTypeId % 3;

                    if (zrForLevel is not null && itemIndex < zrForLevel.items.Count)
                    {
                        var zrItem = zrForLevel.items[itemIndex];

                        // Values (display 1-based values)
                        var sign_1Based = zrItem.sign_0Based + 1;
                        // The start is shifted back by the natal time-zone hours, the same way as
                        // on the profections page.
                        var timeStart = DateTimeSafe.AddSecondsClamped(zrItem.startDateTime,
                            -(calculatedChart.chart.StoredChart.NatalDetails.TimeZone.Zone * 3600d));

                        // Item data
                        switch (zrColumnType)
                        {
                            case 0:
                                dataItem = SignGlyphDataItem(sign_1Based - 1);
                                break;
                            case 1:
                                {
                                    dataItem.text = DateText(timeStart);

                                    var markString = "";
                                    // Loosing of the bond is written before peak, so a period that
                                    // is both shows "*+" ahead of the date.
                                    if (zrItem.isLoosingOfBond)
                                    {
                                        markString += "*";
                                    }
                                    if (zrItem.isPeakPeriod)
                                    {
                                        markString += "+";
                                    }

                                    if (markString.Length > 0)
                                    {
                                        dataItem.text = $"{markString} {dataItem.text}";
                                    }
                                }
                                break;

                            case 2:
                                {
                                    // Levels 0 and 1 show age in tropical years from the natal
                                    // date; deeper levels show the shifted start time instead.
                                    if (zrForLevel.level_0Based <= 1)
                                    {
                                        var ageYears = (zrItem.startDateTime - calcDateUtc).TotalDays / PlanetConstants.YearTropical;
                                        dataItem.text = ageYears.ToString("0.0", CultureInfo.InvariantCulture);
                                    }
                                    else
                                    {
                                        dataItem.text = TimeText(timeStart, false, false);
                                    }
                                }
                                break;
                        }

                        // Each column group highlights the row of its own level's current period.
                        dataItem.highlight = itemIndex == zrForLevel.indexofCurrentItem;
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

            var levelNumber = column.columnTypeId / 3;
            var zrForLevel = ListForLevel(levelNumber);
            if (zrForLevel is null)
            {
                return;
            }

            // Get the actual item clicked (accounting for dual block)
            var actualItemIndex = itemIndex % Math.Max(1, itemsPerBlockActual);

            // actualItemIndex is the row within one block, so 23 with 20 rows per block gives 3;
            // rows past the level's end are ignored, and otherwise the date moves to that period's
            // start and the view is asked to redraw.
            if (actualItemIndex < zrForLevel.items.Count)
            {
                var item = zrForLevel.items[actualItemIndex];
                selectedDate = item.startDateTime;

                parentView?.InvalidateVisual();
            }
        }

        // MARK: - Configuration option(s)
        protected override void presentConfigurationOptionsFromPoint(Point point)
        {
            ContextMenu contextMenu = new();

            // Entries 0–14 mirror the releasing type values: three named types, a separator, then
            // twelve sign entries labelled the same way as the header.
            for (var i = 0; i <= 14; i++)
            {
                if (i == 3)
                {
                    contextMenu.Items.Add(new Separator { });
                }

                string releasingTypeText;
                if (i < 3)
                {
                    releasingTypeText = DignityNames.ZodiacalReleasingTypeNames[i];
                }
                else
                {
                    var signIndex = (i - 3) + 1;
                    releasingTypeText = PointTables.SignName[signIndex];
                }

                var subItem = new MenuItem()
                {
                    Header = releasingTypeText,
                    Tag = (ZodiacalReleasingType)i,
                    IsCheckable = true,
                    IsChecked = (i == (int)releasingType)
                };

                // subItem is declared inside the loop, so each handler captures its own menu item.
                subItem.Click += (_, __) =>
                {
                    actionConfigureForMenuItem(subItem);
                };

                contextMenu.Items.Add(subItem);
            }

            addSaveFullListAsPDFItemIfScrolling(contextMenu);

            // Open Menu
            OpenConfigurationMenu(contextMenu, point);
        }

        private void actionConfigureForMenuItem(MenuItem menuItem)
        {
            // Items whose Tag is not a releasing type are ignored; the setter rewrites the header
            // before applyConfigurationChanges runs.
            if (menuItem.Tag is not ZodiacalReleasingType type)
            {
                return;
            }

            releasingType = type;

            applyConfigurationChanges();
        }

        // MARK: - Helpers
        private ZodiacalReleasingListForLevel? ListForLevel(int level_0Based)
        {
            // Returns null when nothing is calculated or the level index is outside listByLevel,
            // which leaves that column's cells empty.
            if (allLevels is null)
            {
                return null;
            }

            var index = level_0Based;
            if (index < 0 || index >= allLevels.listByLevel.Count)
            {
                return null;
            }

            return allLevels.listByLevel[index];
        }
    }
}
