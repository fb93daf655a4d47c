/*
 * Lists every aspect pattern found in one chosen chart and lets a click show that pattern's points
 * on a wheel. dataItemsForPageCharts rebuilds the pattern list from scratch on every call. It runs
 * one AspectPatternSearch per definition in AspectPatternCollection and emits one row per
 * instance: the pattern name, coloured point glyphs and the mean orb ratio. The instances and the
 * selected row index are kept in fields, so dataWasClickedForColumnIndex can map a clicked row
 * back to its instance and set or clear the wheel's AspectFilter. The selection survives refreshes
 * of the same chart and is dropped when the chart changes or no patterns are found.
 */
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Planets;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using RalreVia.Common;

namespace RalreVia.Rendering.Pages
{
    public class AGPageObjectListAspectPatterns : AGPageObjectList
    {
        /// <summary>
        /// Wheel whose AspectFilter shows the selected pattern; if it is unset, the first left
        /// click fills it with the parent page's first wheel object.
        /// </summary>
        public AGPageObjectWheel? wheelDisplayingSelectedPattern { get; set; }

        /// <summary>
        /// Chart the current search ran on; each incoming chart is compared with it so that a new
        /// chart drops the old selection.
        /// </summary>
        private CalculatedChart? baseChart = null;
        /// <summary>
        /// Instances from the latest search, in the same order as the rows, so a row index is also
        /// an index into this list.
        /// </summary>
        private List<AspectPatternInstance> patternSearchInstances = new List<AspectPatternInstance>();
        /// <summary>
        /// Row of the selected instance, or -1 for none; it drives both the row highlight and the
        /// wheel filter.
        /// </summary>
        private int indexOfSelectedInstance = -1;

        public AGPageObjectListAspectPatterns()
        {
            pageObjectCategory = PageObjectCategory.PageObject_AspectsList;

            columns = new List<AGPageObjectColumn>
            {
                AGPageObjectColumn.columnOfType(0, 8, "Aspect Pattern", TextAlignment.Left),
                AGPageObjectColumn.columnOfType(1, 10, "Points", TextAlignment.Center),
                AGPageObjectColumn.columnOfType(2, 2, "Orb")
            };
        }

        protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts(IList<CalculatedChart> pageCharts)
        {
            // Math.Max keeps the upper bound at 0 for an empty list, because Math.Clamp throws
            // when its minimum exceeds its maximum; ElementAtOrDefault then yields null for the
            // empty case.
            int index0 = chartIndexesToUse.Count > 0 ? Math.Clamp(chartIndexesToUse[0], 0, Math.Max(0, pageCharts.Count - 1)) : 0;
            var calculatedAspectData = pageCharts.ElementAtOrDefault(index0);

            // Without a grid or points nothing can be searched, so the cached instances and the
            // selection are cleared before returning no rows.
            if (calculatedAspectData?.aspectInfoGrid is null || calculatedAspectData?.chartPoints is null)
            {
                patternSearchInstances = new List<AspectPatternInstance>();
                indexOfSelectedInstance = -1;
                return new List<IList<AGPageObjectDataItem>>();
            }

            // The same chart keeps the selection, so the highlighted row stays across redraws; a
            // different chart makes the old index meaningless.
            if (baseChart is null || !baseChart.isSameAsCalcChart(calculatedAspectData))
            {
                baseChart = calculatedAspectData;
                indexOfSelectedInstance = -1;
            }

            var apc = new AspectPatternCollection();
            patternSearchInstances = new List<AspectPatternInstance>();

            // Each definition is searched separately and its matches are appended, so rows come
            // out grouped by definition in collection order.
            foreach (var aspectPatternDefinition in apc.patternDefinitions)
            {
                var aps = new AspectPatternSearch(aspectPatternDefinition, baseChart.aspectInfoGrid, baseChart.chartPoints);
                if (aps.patternInstances.Count > 0)
                {
                    patternSearchInstances.AddRange(aps.patternInstances);
                }
            }

            // A single placeholder row is returned, with blank cells filling the other two
            // columns; clicking it reaches the empty-list branch of the click handler, which
            // clears any filter.
            if (patternSearchInstances.Count == 0)
            {
                indexOfSelectedInstance = -1;
                ClearWheelAspectFilterIfNeeded();
                return new List<IList<AGPageObjectDataItem>> { new List<AGPageObjectDataItem> { AGPageObjectDataItem.Text("None Found"), AGPageObjectDataItem.Text(""), AGPageObjectDataItem.Text("") } };
            }

            var result = new List<IList<AGPageObjectDataItem>>();
            for (int j = 0; j < patternSearchInstances.Count; j++)
            {
                var apd = patternSearchInstances[j];
                // textParts and partsColors grow in step, so each piece keeps its own colour; for
                // example, nodes {A} and {B, C} give the glyphs of A, then ", ", then B, "|" and
                // C.
                var textParts = new List<string>();
                var partsColors = new List<Color>();
                bool firstNode = true;
                foreach (var patternNode in apd.patternNodes)
                {
                    // Black comma separators go between nodes, and the points within one node are
                    // joined by a black bar.
                    if (!firstNode)
                    {
                        textParts.Add(", ");
                        partsColors.Add(Colors.Black);
                    }
                    firstNode = false;
                    for (int pi = 0; pi < patternNode.pointIndexes.Count; pi++)
                    {
                        int pointIndex = patternNode.pointIndexes[pi];
                        var pt1 = baseChart.chartPoints.points.ElementAtOrDefault(pointIndex);
                        // Point indexes outside the chart's point list are skipped rather than
                        // shown.
                        if (pt1 == null)
                        {
                            continue;
                        }
                        if (pi > 0)
                        {
                            textParts.Add("|");
                            partsColors.Add(Colors.Black);
                        }
                        textParts.Add(pt1.getGlyphFull());
                        partsColors.Add(PointColor(pt1));
                    }
                }
                // Glyph and text both hold the joined string, while textParts and textColors carry
                // the per-piece colouring; the orb cell shows the mean normalised orb ratio to two
                // decimals in invariant culture, so 0.456 becomes "0.46".
                var row = new List<AGPageObjectDataItem>
                {
                    AGPageObjectDataItem.Text(apd.patternDefinition.name),
                    new AGPageObjectDataItem
                    {
                        dataType = PageObjectDataType.PageObjectDataType_TextGlyph,
                        glyph = string.Concat(textParts),
                        text = string.Concat(textParts),
                        textParts = textParts.ToArray(),
                        textColors = partsColors.ToArray()
                    },
                    AGPageObjectDataItem.Text((apd.patternOrbData.orbNormalisedRatioMean).ToString("0.00", CultureInfo.InvariantCulture))
                };
                // Every cell of the selected row is highlighted, not only the first one.
                foreach (var item in row)
                {
                    item.highlight = (j == indexOfSelectedInstance);
                }

                result.Add(row);
            }

            // With nothing selected, any filter left on the wheel from an earlier selection is
            // removed.
            if (indexOfSelectedInstance == -1)
            {
                ClearWheelAspectFilterIfNeeded();
            }

            return result;
        }

        /// <summary>
        /// A left click toggles the selection. Clicking the already-selected row, or any row when
        /// no instances exist, clears the selection and the filter; another valid row becomes
        /// selected and its points become the wheel's filter.
        /// </summary>
        protected override void dataWasClickedForColumnIndex(int columnIndex, int itemIndex, Rect itemRect, bool rightButton)
        {
            if (rightButton)
            {
                return;
            }

            // Binds lazily to the first wheel on the parent page; with no wheel there is nowhere
            // to show a pattern, so the click is ignored.
            if (wheelDisplayingSelectedPattern is null)
            {
                var wheel = parentPage?.allWheelObjects().FirstOrDefault();
                wheelDisplayingSelectedPattern = wheel;
            }

            if (wheelDisplayingSelectedPattern is null)
            {
                return;
            }

            if (indexOfSelectedInstance == itemIndex || patternSearchInstances.Count == 0)
            {
                indexOfSelectedInstance = -1;
                wheelDisplayingSelectedPattern.cwv.AspectFilter = null;
            }
            else
            {
                // Out-of-range rows return before the selection changes, which leaves the current
                // filter as it was.
                if (itemIndex < 0 || itemIndex >= patternSearchInstances.Count || baseChart?.chartPoints == null)
                {
                    return;
                }

                indexOfSelectedInstance = itemIndex;
                var pointsInAspect = new List<TChartPointDefinition>();

                // Gathers a TChartPointDefinition for every resolvable point of every node,
                // matching the points shown in that row's text.
                foreach (var patternNode in patternSearchInstances[indexOfSelectedInstance].patternNodes)
                {
                    for (int pi = 0; pi < patternNode.pointIndexes.Count; pi++)
                    {
                        int pointIndex = patternNode.pointIndexes[pi];
                        var pt = baseChart.chartPoints.points.ElementAtOrDefault(pointIndex);
                        if (pt is null)
                        {
                            continue;
                        }

                        var defn = new TChartPointDefinition(pt);
                        pointsInAspect.Add(defn);
                    }
                }

                var aspectFilter = AspectFilter.aspectFilterWithPoints(pointsInAspect);
                wheelDisplayingSelectedPattern.cwv.AspectFilter = aspectFilter;
            }
            // Reached only after the selection or the filter changed; the early returns above skip
            // it.
            applyConfigurationChanges();
        }

        /// <summary>
        /// Writes only when a filter is present, so repeated refreshes with nothing selected leave
        /// the wheel untouched.
        /// </summary>
        private void ClearWheelAspectFilterIfNeeded()
        {
            if (wheelDisplayingSelectedPattern?.cwv.AspectFilter is not null)
            {
                wheelDisplayingSelectedPattern.cwv.AspectFilter = null;
            }
        }

        /// <summary>
        /// Points of type CP_Point with pointID1 from 1 to 50 take their colour from the current
        /// point colour catalogue; every other point is black.
        /// </summary>
        private static Color PointColor(TChartPoint point)
        {
            if (point.pointType == TChartPointType.CP_Point && point.pointID1 >= 1 && point.pointID1 <= 50)
            {
                return AGPageObject.ColorFromLongInt(RalreVia.Common.Colors.ColorCatalog.shared.currentPointColors.colorForPoint((ChartPoint)point.pointID1));
            }
            return Colors.Black;
        }
    }
}
