/*
 * Builds the rows of a seven-row table, one per traditional planet, from the first chart of the
 * page. dataItemsForPageCharts works out four flags for each planet: its sect nature, the chart's
 * day or night state, its side of the Ascendant and the parity of its sign. It passes them to
 * PlanetarySectItemForColumn, which turns each column id into a coloured cell. SectCondition
 * combines the four flags. isMunakara follows the sign-ruler chain two steps through DispositorOf,
 * which changes the one Rulerships object shared by a whole table build.
 */
using RalreVia.Common;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Colors;
using RalreVia.Common.Dignities;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace RalreVia.Rendering.Pages
{
    /// <summary>惑星のセクト (昼/夜) 状態のリスト表示。
    /// Pt / Nature / Cht / Plc / Sgn / Condition / Munakara の 7 カラム。</summary>
    public class AGPageObjectListPlanetarySect : AGPageObjectList
    {
        /// <summary>
        /// Sets the row order of the table; each entry yields exactly one row.
        /// </summary>
        private static readonly ChartPoint[] SectPoints =
        {
            ChartPoint.Sun,
            ChartPoint.Moon,
            ChartPoint.Mercury,
            ChartPoint.Venus,
            ChartPoint.Mars,
            ChartPoint.Jupiter,
            ChartPoint.Saturn,
        };

        /// <summary>
        /// These are expression-bodied properties, so the colour is converted again on every access
        /// rather than cached.
        /// </summary>
        private static System.Windows.Media.Color ColorDiurnal => ColorFromArgbInt(NamedAppearanceColors.ColorDiurnalArgb);
        private static System.Windows.Media.Color ColorNocturnal => ColorFromArgbInt(NamedAppearanceColors.ColorNocturnalArgb);
        private static System.Windows.Media.Color ColorDignified => ColorFromArgbInt(NamedAppearanceColors.ColorDignifiedArgb);
        private static System.Windows.Media.Color ColorUndignified => ColorFromArgbInt(NamedAppearanceColors.ColorUndignifiedArgb);

        public AGPageObjectListPlanetarySect()
        {
            pageObjectCategory = PageObjectCategory.PageObject_PointsList;
            header.text = "Planetary Sects";
            // The first argument of each column is the id matched by the switch in
            // PlanetarySectItemForColumn, and cells are produced in this list's order, so a new
            // column needs a matching case there or it renders as empty text.
            columns = new List<AGPageObjectColumn>
            {
                AGPageObjectColumn.columnOfType(0, 2.0, "Pt"),
                AGPageObjectColumn.columnOfType(1, 2.5, "Nature"),
                AGPageObjectColumn.columnOfType(2, 2.0, "Cht"),
                AGPageObjectColumn.columnOfType(3, 2.0, "Plc"),
                AGPageObjectColumn.columnOfType(4, 2.0, "Sgn"),
                AGPageObjectColumn.columnOfType(5, 4.0, "Condition"),
                AGPageObjectColumn.columnOfType(6, 4.0, "Munakara"),
            };
        }

        protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts(IList<CalculatedChart> pageCharts)
        {
            // Only the first chart of the page is used; an empty page or a chart without points
            // yields no rows.
            var cc = pageCharts.FirstOrDefault();
            var chartPoints = cc?.chartPoints;
            if (chartPoints == null)
                return new List<IList<AGPageObjectDataItem>>();

            var mercuryLongitude = chartPoints.getBasicPosition(ChartPoint.Mercury).longitude;
            // Sun, Jupiter and Saturn are always of diurnal nature, Mercury only when isOriental
            // reports it, and Moon, Venus and Mars are never in the set; isMunakara uses this same
            // set to classify dispositors.
            var diurnalPoints = new HashSet<ChartPoint>
            {
                ChartPoint.Sun,
                ChartPoint.Jupiter,
                ChartPoint.Saturn,
            };
            if (chartPoints.isOriental(mercuryLongitude))
                diurnalPoints.Add(ChartPoint.Mercury);

            var isDaytimeChart = chartPoints.isDaytimeChart;
            var ascendantLongitude = chartPoints.getBasicPosition(ChartPoint.Ascendant).longitude;
            // One Rulerships instance serves every DispositorOf call in this build, and each call
            // sets its sign index before the ruler lookup.
            var rulerships = new Rulerships { rulershipType = RulershipType.RulershipType_Traditional };

            var out_ = new List<IList<AGPageObjectDataItem>>();
            foreach (var pointId in SectPoints)
            {
                var longitude = chartPoints.getBasicPosition(pointId).longitude;
                var nature = diurnalPoints.Contains(pointId);
                // Wraps the distance from the Ascendant into ±180; for example Ascendant 100° and
                // planet 40° give -60, so the flag is true in a day chart and, after the flip
                // below, false in a night chart.
                var sectorDiurnal = AngleMath.range180(longitude - ascendantLongitude) < 0;
                if (!isDaytimeChart) sectorDiurnal = !sectorDiurnal;
                // The Sun's sector flag ignores its position and simply follows the chart's sect.
                if (pointId == ChartPoint.Sun) sectorDiurnal = isDaytimeChart;
                // Odd sign numbers count as diurnal, so sign 1 is diurnal and sign 2 nocturnal.
                var signDiurnal = AngleMath.InSign(longitude) % 2 == 1;
                var munakara = isMunakara(pointId, nature, chartPoints, rulerships, diurnalPoints);

                var cells = new List<AGPageObjectDataItem>(columns.Count);
                foreach (var col in columns)
                    cells.Add(PlanetarySectItemForColumn(
                        col.columnTypeId, pointId, nature, isDaytimeChart, sectorDiurnal, signDiurnal, munakara));
                out_.Add(cells);
            }
            return out_;
        }

        private static AGPageObjectDataItem PlanetarySectItemForColumn(
            int columnTypeId,
            ChartPoint pointId,
            bool diurnalNature,
            bool diurnalChart,
            bool diurnalSector,
            bool diurnalSign,
            bool isMunakara)
        {
            // Unknown column ids fall through to an empty, colourless cell.
            AGPageObjectDataItem item = columnTypeId switch
            {
                0 => PlanetGlyph(pointId),
                1 => DiurnalFlag(diurnalNature),
                2 => DiurnalFlag(diurnalChart),
                3 => DiurnalFlag(diurnalSector),
                4 => DiurnalFlag(diurnalSign),
                5 => SectCondition(diurnalNature, diurnalChart, diurnalSector, diurnalSign),
                6 => isMunakara
                    ? AGPageObjectDataItem.Text("Munakara", ColorUndignified)
                    : AGPageObjectDataItem.Text("", null),
                _ => AGPageObjectDataItem.Text("", null),
            };
            // Applied after the switch so it overrides every colour, including the null colour of
            // empty cells.
            if (AppDefaults.shared.monochromeOverrideIsOn)
                item.color = System.Windows.Media.Colors.Black;
            return item;
        }

        private static AGPageObjectDataItem DiurnalFlag(bool diurnal) =>
            AGPageObjectDataItem.Text(diurnal ? "D" : "N", diurnal ? ColorDiurnal : ColorNocturnal);

        private static AGPageObjectDataItem SectCondition(
            bool diurnalNature, bool diurnalChart, bool diurnalSector, bool diurnalSign)
        {
            // A condition is shown only when sign, chart and sector all agree. For example, in a
            // day chart with a diurnal sector and sign, Saturn (diurnal nature) gets In Hayz and
            // Mars (nocturnal) gets Ex Cond, while any disagreement gives an empty cell.
            if (diurnalSign == diurnalChart && diurnalSign == diurnalSector)
            {
                return diurnalNature != diurnalSign
                    ? AGPageObjectDataItem.Text("Ex Cond", ColorUndignified)
                    : AGPageObjectDataItem.Text("In Hayz", ColorDignified);
            }
            return AGPageObjectDataItem.Text("", null);
        }

        private static bool isMunakara(
            ChartPoint rootPlanet,
            bool rootDiurnal,
            TChartPoints chartPoints,
            Rulerships rulerships,
            ISet<ChartPoint> diurnalPoints)
        {
            // The result is true when the planet's sign ruler has the opposite nature to it and
            // that ruler's own ruler flips back, without the chain returning to the planet. Mars
            // in a Jupiter sign, with Jupiter in a Venus sign, gives true, but Jupiter in a Mars
            // sign gives false. A cast -1 marks a failed lookup and yields false.
            var firstDispositor = DispositorOf(rootPlanet, chartPoints, rulerships);
            if (firstDispositor == (ChartPoint)(-1)) return false;
            var firstDiurnal = diurnalPoints.Contains(firstDispositor);
            if (rootDiurnal == firstDiurnal) return false;

            var secondRoot = firstDispositor;
            var secondRootDiurnal = firstDiurnal;
            var secondDispositor = DispositorOf(secondRoot, chartPoints, rulerships);
            if (secondDispositor == (ChartPoint)(-1)) return false;
            var secondDiurnal = diurnalPoints.Contains(secondDispositor);
            return secondRootDiurnal != secondDiurnal && secondDispositor != rootPlanet;
        }

        private static ChartPoint DispositorOf(ChartPoint point, TChartPoints chartPoints, Rulerships rulerships)
        {
            // Enum value 0 and any index beyond the position table are rejected with the cast -1
            // sentinel.
            var index = (int)point;
            if (index <= 0 || index >= chartPoints.basicPointPositions.position.Length)
                return (ChartPoint)(-1);

            // InSign is treated as 1-based here, so subtracting 1 gives a sign index from 0 to 11.
            var sign = AngleMath.InSign(chartPoints.getBasicPosition(point).longitude) - 1;
            if (sign < 0 || sign > 11) return (ChartPoint)(-1);
            // The index must be set before signDigs.Ruler is read, because the ruler comes from
            // this same Rulerships object.
            rulerships.signRulerShips.signIndex = sign;
            var dispositor = rulerships.signRulerShips.signDigs.Ruler;
            // A ruler value that is not a defined ChartPoint is reported as -1 rather than cast.
            if (!Enum.IsDefined(typeof(ChartPoint), dispositor)) return (ChartPoint)(-1);
            return (ChartPoint)dispositor;
        }

        private static AGPageObjectDataItem PlanetGlyph(ChartPoint pointId)
        {
            // Points outside the glyph table, or enum value 0, get an empty text cell instead of a
            // glyph.
            var index = (int)pointId;
            if (index <= 0 || index >= PointTables.BasicPointGlyph.Length)
                return AGPageObjectDataItem.Text("", null);
            return AGPageObjectDataItem.Glyph(
                GlyphHelper.StringFromGlyphAsChar(PointTables.BasicPointGlyph[index]),
                ColorFromLongInt(ColorCatalog.shared.currentPointColors.colorForPoint(pointId)));
        }
    }
}
