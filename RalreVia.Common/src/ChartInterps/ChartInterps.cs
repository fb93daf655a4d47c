/*
 * Builds a tree of ReportEntry sections that interpret a calculated chart, either against a radix
 * chart or against a second chart as synastry. setChartWithRadix and setChartToSynastry each start
 * a new report, work out interpsType and write it into the shared interpsForReports, then add
 * Introduction, aspect and About sections. Introduction and About text comes from
 * interpsForReports. Point definitions come from pointDefInterpForAnyPoint, which reads midpoint
 * text from interpsForMidpoints. The static helpers also supply the item name lists for each
 * interp key and the caption text at the top of a report.
 */
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Planets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RalreVia.Common.ChartInterps {
    /// <summary>
    /// Composes descriptions of charts to support button panel reports and printed standalone interpretation reports.
    /// 
    /// The ChartInterps object builds its ReportEntry tree of sections.
    /// </summary>
    public class ChartInterps {
        /// <summary>
        /// Caption items in display order; CaptionForChartReport reads one line per item and joins
        /// them with newlines.
        /// </summary>
        static readonly ChartCaptionItemType[] captionLines_Event = {
            ChartCaptionItemType.ccName,
            ChartCaptionItemType.ccChartTypeAndNonDefaultOptions,
            ChartCaptionItemType.ccDateWithDayOfWeek,
            ChartCaptionItemType.ccTime,
            ChartCaptionItemType.ccPlace,
            ChartCaptionItemType.ccLatLong
        };

        // Private instance fields
        readonly InterpsWithUserEdits interpsForReports;
        /// <summary>
        /// Read only by pointDefInterpForAnyPoint, for CP_MidPoint definitions, which are keyed by
        /// both point IDs.
        /// </summary>
        readonly InterpsWithUserEdits interpsForMidpoints;
        readonly string appName;
        /// <summary>
        /// When true, interchart and chart-to-radix aspects with no interp text still get an entry
        /// with empty text; read in setChartToSynastry and BuildAspectsToRadix.
        /// </summary>
        readonly bool includeSynAspectsWithoutInterps;
        /// <summary>
        /// The same switch for aspects within one chart; read only by BuildAspectsInSameChart.
        /// </summary>
        readonly bool includeNatalAspectsWithoutInterps;
       
        // Public instance properties
        public ReportEntry report { get; private set; }     // The top node
        /// <summary>
        /// The chart whose points drive the sections; in synastry it is the first chart, whose
        /// names fill %1 when its point has the lower ID.
        /// </summary>
        public CalculatedChart chart { get; private set; }
        public CalculatedChart chart2 { get; private set; }
        /// <summary>
        /// In setChartWithRadix, an object equal to chart selects same-chart aspects and any other
        /// chart selects aspects to it; setChartToSynastry sets it to the second chart.
        /// </summary>
        public CalculatedChart radixChart { get; private set; }
        /// <summary>
        /// Person names used in the titles and %1/%2 substitutions; in synastry they fall back to
        /// full chart names when the first names match.
        /// </summary>
        public string reportChartName { get; private set; } = "";
        public string reportChart2Name { get; private set; } = "";
        
        /// <summary>
        /// Also copied into interpsForReports.interpsType, so the shared interps object carries the
        /// same type as this report.
        /// </summary>
        public InterpsType interpsType { get; private set; }
        
        /// <summary>
        /// Pick the male or female word in [male/female/n] substitutions; chart2GenderMale is set
        /// only by setChartToSynastry.
        /// </summary>
        public bool chartGenderMale { get; private set; }
        public bool chart2GenderMale { get; private set; }


        // MARK: - Constructor & main methods

        public ChartInterps(InterpsWithUserEdits interpsForReports, InterpsWithUserEdits interpsForMidpoints, string appName = "RalreVia",
                            bool includeSynAspectsWithoutInterps = false, bool includeNatalAspectsWithoutInterps = false) {
            // Only stores settings; no report exists until one of the set methods is called.
            this.interpsForReports = interpsForReports;
            this.interpsForMidpoints = interpsForMidpoints;                     
            this.appName = appName;
            this.includeSynAspectsWithoutInterps = includeSynAspectsWithoutInterps;
            this.includeNatalAspectsWithoutInterps = includeNatalAspectsWithoutInterps;
        }

        /// <summary>
        /// Rebuilds the report for a single chart judged against a radix: the chart type chooses
        /// interpsType, then each point of cht gets sections for its definition, sign, radix house
        /// and aspects.
        /// </summary>
        public void setChartWithRadix(CalculatedChart cht, CalculatedChart chtRadix, TAspectSet aspectSet) {
            // Returns early when both objects are the ones already used, so the earlier report is
            // kept and aspectSet is not read again.
            if (cht == chart && chtRadix == radixChart) return;

            radixChart = chtRadix;
            // cht.chart must be non-null here; the ! only silences the compiler.
            chartGenderMale = cht.chart!.StoredChart.chartGender == SFEventType.EventType_Male;
            reportChartName = cht.chart.StoredChart.NatalDetails.ChartName;

            // Natal is the default, so a return chart whose method is neither solar nor lunar, or
            // any other chart type, is reported as natal.
            interpsType = InterpsType.InterpsType_Natal;

            SF5ChartRecord rec = cht.chart!.StoredChart;
            if (rec.ChartType == SFChartType.ctAnyReturn) {
                if (rec.ChartMethod == SFChartMethod.cmSolar) interpsType = InterpsType.InterpsType_SolarReturn;
                else if (rec.ChartMethod == SFChartMethod.cmLunar) interpsType = InterpsType.InterpsType_LunarReturn;
            } else if (rec.ChartType == SFChartType.ctSecProg) interpsType = InterpsType.InterpsType_ProgsToNatal;
            else if (rec.ChartType == SFChartType.ctArcDirected) interpsType = InterpsType.InterpsType_DirectionsToNatal;
            else if (rec.isTransitsType()) interpsType = InterpsType.InterpsType_TransitsToNatal;
            // Written before any getInterpText call below, so every lookup in this build uses the
            // new type.
            interpsForReports.interpsType = interpsType;

            chart = cht;
            // A fresh root replaces the previous report; nothing from an earlier build is kept.
            report = new ReportEntry();

            string aType;
            switch (interpsType) {
                case InterpsType.InterpsType_SolarReturn: aType = "Solar Return"; break;
                case InterpsType.InterpsType_LunarReturn: aType = "Lunar Return"; break;
                case InterpsType.InterpsType_TransitsToNatal: aType = "Transits"; break;
                case InterpsType.InterpsType_ProgsToNatal: aType = "Progressions"; break;
                case InterpsType.InterpsType_DirectionsToNatal: aType = "Directions"; break;
                default: aType = "Natal Chart"; break;
            }

            report.title = appName + " " + aType + " Report";
            report.text = CaptionForChartReport(cht.chart);

            ReportEntry secIntro = new ReportEntry() { title = "Introduction" };
            StringBuilder sbINtro = new StringBuilder();
            // The Introduction key takes no items, so all three item arguments are 0.
            interpsForReports.getInterpText(TInterpKey300.Introduction, 0, 0, 0, sbINtro);
            secIntro.text = sbINtro.ToString();
            report.sections.Add(secIntro);

            ReportEntry secPlanetsList = new ReportEntry() { title = "Planets And Aspects" };
            report.sections.Add(secPlanetsList);

            // ptInd is passed on as the point's grid index, so it must stay the position in
            // chart.chartPoints.points.
            for (int ptInd = 0; ptInd < chart.chartPoints.points.Count; ptInd++) {
                TChartPoint point1 = chart.chartPoints.points[ptInd];
                // The definition text depends on the point type, which covers midpoints, stars,
                // parts, extra bodies and cusps as well as planets.
                ReportEntry secPointList = new ReportEntry() { title = point1.getNameFull(), text = pointDefInterpForAnyPoint(point1, interpsForReports, interpsForMidpoints), point1Definition = point1 };
                secPlanetsList.sections.Add(secPointList);

                int sign = AngleMath.InSign(point1.positionCelestial.longitude);
                ReportEntry secPointInSign = new ReportEntry() { title = point1.getNameFull() + " in " + PointTables.SignName[sign], titleBrief = "In " + PointTables.SignName[sign] };
                // Only CP_Point entries get sign text; other point types keep the title with no
                // text.
                if (point1.pointType == TChartPointType.CP_Point) {
                    StringBuilder sbPointInSign = new StringBuilder();
                    interpsForReports.getInterpText(TInterpKey300.PointInSignDef, point1.pointID1, sign, 0, sbPointInSign);
                    secPointInSign.text = sbPointInSign.ToString();
                }
                secPointList.sections.Add(secPointInSign);

                // The house is taken from the radix chart's cusps, so a transiting or progressed
                // point is placed in the radix houses; in a natal report the two charts are the
                // same.
                int house = radixChart.chartPoints.isInHouse(point1.positionCelestial.longitude);
                string houseStr = GlyphHelper.OrdinalString(house);
                ReportEntry secPointInHouse = new ReportEntry() { title = point1.getNameFull() + " in " + houseStr + " House", titleBrief = "In " + houseStr + " House" };
                if (point1.pointType == TChartPointType.CP_Point) {
                    StringBuilder sbPointInSign = new StringBuilder();
                    interpsForReports.getInterpText(TInterpKey300.PointInHouseDef, point1.pointID1, house, 0, sbPointInSign);
                    secPointInHouse.text = sbPointInSign.ToString();
                }
                secPointList.sections.Add(secPointInHouse);

                ReportEntry secAspectsOfPlanet = new ReportEntry() { title = "Aspects of " + point1.getNameFull() };
                secPointList.sections.Add(secAspectsOfPlanet);

                // Reference inequality selects the builder: a separate radix gives chart-to-radix
                // aspects, and the same object gives aspects within one chart.
                if (radixChart != chart) BuildAspectsToRadix(secAspectsOfPlanet, point1, ptInd, aspectSet);
                else BuildAspectsInSameChart(secAspectsOfPlanet, point1, ptInd, aspectSet);
            }

            ReportEntry secAbout = new ReportEntry() { title = "About" };
            StringBuilder sbAboutText = new StringBuilder();
            interpsForReports.getInterpsCopyrightText(sbAboutText);
            secAbout.text = sbAboutText.ToString();
            report.sections.Add(secAbout);
        }

        /// <summary>
        /// Rebuilds the report for two charts as one flat list of interchart aspects sorted by orb,
        /// with names and genders from both charts substituted into each text.
        /// </summary>
        public void setChartToSynastry(CalculatedChart cht, CalculatedChart cht2, TAspectSet aspectSet) {
            if (cht == chart && cht2 == chart2) return;

            // radixChart becomes the second chart, so a later setChartWithRadix with the same pair
            // compares against it.
            radixChart = cht2;

            chart = cht;
            chart2 = cht2;
            chartGenderMale = chart.chart!.StoredChart.chartGender == SFEventType.EventType_Male;
            reportChartName = chart.chart.StoredChart.firstName;
            chart2GenderMale = chart2.chart!.StoredChart.chartGender == SFEventType.EventType_Male;
            reportChart2Name = chart2.chart.StoredChart.firstName;
            // For example, two charts that both have the first name "Sam" switch to their full
            // chart names so %1 and %2 stay distinct.
            if (reportChartName == reportChart2Name) {
                reportChartName = chart.chart.StoredChart.NatalDetails.ChartName;
                reportChart2Name = chart2.chart.StoredChart.NatalDetails.ChartName;
            }

            SF5ChartRecord rec = chart.chart!.StoredChart;
            // A non-natal first chart gives progressions, directions or otherwise synastry; a
            // natal-type chart counts as transits when its event name contains "transit" in any
            // case, e.g. "Transits for June".
            if (!rec.isNatalType()) {
                if (rec.ChartType == SFChartType.ctSecProg) interpsType = InterpsType.InterpsType_ProgsToNatal;
                else if (rec.ChartType == SFChartType.ctArcDirected) interpsType = InterpsType.InterpsType_DirectionsToNatal;
                else interpsType = InterpsType.InterpsType_Synastry;
            } else {
                string chtEventName = chart.chart.StoredChart.EventDetails.ChartName;
                interpsType = (chtEventName.IndexOf("transit", StringComparison.OrdinalIgnoreCase) < 0) ? InterpsType.InterpsType_Natal : InterpsType.InterpsType_TransitsToNatal;
            }
            interpsForReports.interpsType = interpsType;

            // InterpsTypeName is indexed by the enum value, so it needs an entry for every
            // InterpsType.
            report = new ReportEntry() { title = Interps.InterpsTypeName[(int)interpsType] + " Interpretations " + appName + " Report", text = CaptionForChartReport(chart.chart) };

            ReportEntry secIntro = new ReportEntry() { title = "Introduction" };
            StringBuilder sbIntro = new StringBuilder();
            interpsForReports.getInterpText(TInterpKey300.Introduction, 0, 0, 0, sbIntro);
            secIntro.text = sbIntro.ToString();
            report.sections.Add(secIntro);

            ReportEntry interchartList = new ReportEntry() { title = "Interchart Aspects", text = "This section lists all interchart aspects within an orb of " + AngleFormatter.angleAsString(2.0) + ", sorted by closeness of orb." };
            report.sections.Add(interchartList);

            CalculatedSynastryGrid calcedGrid = new CalculatedSynastryGrid();
            // chart2 is passed before chart, which is why each found aspect's pointIndex1 indexes
            // chart2 and pointIndex2 indexes chart below.
            calcedGrid.calculateAspects(aspectSet, chart2, chart, 999.0f, true);
            TAspectInfoGridSynastry foundGridLongs = calcedGrid.aspectInfoGridLongitude;
            // Sorting by orb makes the sorted-index accessor below return the closest aspects
            // first.
            foundGridLongs.sortIntoOrder(AspectSortOrder.AspectSort_ByOrb);
            for (int i = 0; i < foundGridLongs.numAspectsOfLongitude; i++) {

                // Point1 of the found aspect is in chart2 and Point2 is in chart1
                TFoundAspectWithPoints fap_for_sorting = foundGridLongs.foundSortedAspectOfLongitudeForIndex(i);
                TFoundAspectWithPoints fap = fap_for_sorting;
                TChartPoint pnt1 = chart.chartPoints.points[fap_for_sorting.pointIndex2];
                TChartPoint pnt2 = chart2.chartPoints.points[fap_for_sorting.pointIndex1];

                // The title reads from chart to chart2, but point1Definition holds the chart2
                // point, which matches the grid's point order.
                ReportEntry pointPointRep = new ReportEntry() { title = $"{pnt1.getNameFull()} {Aspects.Aspects.aspectNameAsVerb(fap.aspectDefn.Name)} {pnt2.getNameFull()}", titleBrief = $"{pnt1.getNoTheNameFull()} {fap.aspectDefn.Abbr} {pnt2.getNoTheNameFull()}", point1Definition = pnt2, point2Definition = pnt1 };
                bool bInterpFound = false;

                // Point-aspect-point text is looked up only when both are CP_Point; otherwise
                // bInterpFound stays false.
                if (pnt1.pointType == TChartPointType.CP_Point && pnt2.pointType == TChartPointType.CP_Point) {
                    StringBuilder sb = new StringBuilder();
                    bInterpFound = interpsForReports.getInterpText(TInterpKey300.PointAspectPointDef, pnt1.pointID1, (int)fap.aspectID, pnt2.pointID1, sb);
                    pointPointRep.text = sb.ToString();
                }

                // The lower point ID decides which chart's name becomes %1: with pnt1 ID 2 and
                // pnt2 ID 5, %1 is reportChartName; equal IDs take the else branch, so the chart2
                // name becomes %1.
                if (bInterpFound || includeSynAspectsWithoutInterps) {
                    string interpText = pointPointRep.text;
                    if (pnt1.pointID1 < pnt2.pointID1)
                        interpText = textWithNameAndGenderSubstitutions(interpText, reportChartName, reportChart2Name, chartGenderMale, chart2GenderMale, fap);
                    else
                        interpText = textWithNameAndGenderSubstitutions(interpText, reportChart2Name, reportChartName, chart2GenderMale, chartGenderMale, fap);
                    pointPointRep.text = interpText;
                    interchartList.sections.Add(pointPointRep);
                }
            }

            ReportEntry secAbout = new ReportEntry() { title = "About" };
            StringBuilder sbAboutText = new StringBuilder();
            interpsForReports.getInterpsCopyrightText(sbAboutText);
            secAbout.text = sbAboutText.ToString();
            report.sections.Add(secAbout);
        }

        /// <summary>
        /// Finds aspects from each radix point to one point of chart within a 2 degree orb and adds
        /// an entry for each one that has interp text or is allowed without it. The grid is
        /// recalculated on every call, once per chart point.
        /// </summary>
        void BuildAspectsToRadix(ReportEntry sectionAspectsOfPlanet, TChartPoint point1, int p1Index, TAspectSet aspectSet) {
            // Create and calculate the grid of aspects between the chart and the radix chart
            CalculatedSynastryGrid calcedGrid = new CalculatedSynastryGrid();
            CalculatedChart radix = radixChart!, chrt = chart!;
            // The radix comes first, so pointIndex1 in the grid refers to radix points and p1Index
            // is the second index.
            calcedGrid.calculateAspects(aspectSet, radix, chrt, 2.0f, true);
            TAspectInfoGridSynastry foundGridLongs = calcedGrid.aspectInfoGridLongitude;

            // Look at the aspects of each point in the radix chart (radix) to this point in chart (transits, progs, etc)
            for (int i2 = 0; i2 < radix.chartPoints.points.Count; i2++) {
                // Looks up the pair (radix point i2, this chart point); most pairs have no aspect
                // within orb and are skipped.
                TFoundAspectWithPoints asp = foundGridLongs.foundAspectForPointIndex1(i2, p1Index);
                if (!asp.anAspectWasFound) continue;
                TChartPoint point2 = radix.chartPoints.points[i2];

                string aspPointName = Aspects.Aspects.aspectNameAsVerb(asp.aspectDefn.Name);
                string aspOrbText = Aspects.Aspects.orbAsText(asp, false, true);
                // point1Definition is the radix point and point2Definition the chart point, the
                // reverse of the interp lookup order below.
                ReportEntry pointPointRep = new ReportEntry() { title = $"{aspPointName} {point2.getNameFull()} Orb {aspOrbText}", titleBrief = asp.aspectDefn.Abbr + " " + point2.getNoTheNameFull(), point1Definition = point2, point2Definition = point1 };
                bool bInterpFound = false;
                if (point1.pointType == TChartPointType.CP_Point && point2.pointType == TChartPointType.CP_Point) {
                    StringBuilder sb = new StringBuilder();
                    bInterpFound = interpsForReports.getInterpText(TInterpKey300.PointAspectPointDef, point1.pointID1, (int)asp.aspectID, point2.pointID1, sb);
                    pointPointRep.text = sb.ToString();
                }

                if (bInterpFound || includeSynAspectsWithoutInterps)
                    sectionAspectsOfPlanet.sections.Add(pointPointRep);
            }
            // A placeholder aspect holding only orb 2.0 lets the summary format that orb the same
            // way as real aspect orbs.
            TFoundAspect asp2 = new TFoundAspect() { orbDegs = 2.0f, isApplying = true };
            string orbText = Aspects.Aspects.orbAsText(asp2, false, true);
            // Set after the loop because it reports the count of entries added, e.g. "has 3
            // aspects within orb of …".
            sectionAspectsOfPlanet.text = (sectionAspectsOfPlanet.sections.Count == 0) ? point1.getNameFull() + " has no aspects within orb of " + orbText + "." :
                $"{point1.getNameFull()} has {sectionAspectsOfPlanet.sections.Count} aspects within orb of {orbText}.";
        }

        /// <summary>
        /// Adds an entry for every aspect between this point and each other point of the same
        /// chart, one per coordinate type found, tagged Weak, Medium or Strong by how much of the
        /// maximum orb is used.
        /// </summary>
        void BuildAspectsInSameChart(ReportEntry sectionAspectsOfPlanet, TChartPoint point1, int p1Index, TAspectSet aspectSet) {
            // Aspects between points of the same chart
            TAspectInfoGridSingleChart chartAspectGrid = CalculatedChart.aspectInfoGridForChartPoints(chart!.chartPoints, aspectSet, chart.options.Coords);

            for (int i2 = 0; i2 < chart.chartPoints.points.Count; i2++) {
                // A point is not compared with itself.
                if (i2 == p1Index) continue;

                // Each coordinate type up to DeclinationOnly is checked, so one pair of points can
                // produce several entries, e.g. one in longitude and one in declination.
                for (AspectCoordType coord = 0; coord <= AspectCoordType.AspectCoord_DeclinationOnly; coord++) {
                    TFoundAspectWithPoints asp = chartAspectGrid!.foundAspectExForPointIndex1(p1Index, i2, coord);
                    if (!asp.anAspectWasFound) continue;
                    TChartPoint point2 = chart.chartPoints.points[i2];
                    // Opposite axis pairs such as ASC and DSC are skipped.
                    if (point1.isOppositeAxisPoint(point2)) continue;       // Ignore opposite axis points such as ASC/DSC

                    string axisString;
                    // For example 0.7 is Weak, 0.5 is Medium, and 0.3 or exactly 0.3333 is Strong,
                    // since both tests are strictly greater-than.
                    if (asp.orbProportionOfMax > 0.6666f) axisString = "Weak";
                    else if (asp.orbProportionOfMax > 0.3333f) axisString = "Medium";
                    else axisString = "Strong";

                    string aspPointName = Aspects.Aspects.aspectNameAsVerb(asp.aspectDefn.Name);
                    string aspOrbText = Aspects.Aspects.orbAsText(asp, false, true);
                    ReportEntry pointPointRep = new ReportEntry() { title = $"{aspPointName} {point2.getNameFull()} Orb {aspOrbText}\n({axisString} Influence)", titleBrief = asp.aspectDefn.Abbr + " " + point2.getNoTheNameFull(), point1Definition = point1, point2Definition = point2 };
                    bool bInterpFound = false;
                    if (point1.pointType == TChartPointType.CP_Point && point2.pointType == TChartPointType.CP_Point) {
                        StringBuilder sb = new StringBuilder();
                        bInterpFound = interpsForReports.getInterpText(TInterpKey300.PointAspectPointDef, point1.pointID1, (int)asp.aspectID, point2.pointID1, sb);
                        pointPointRep.text = sb.ToString();
                    }
                    if (bInterpFound || includeNatalAspectsWithoutInterps)
                        sectionAspectsOfPlanet.sections.Add(pointPointRep);
                }
            }
            // The count includes every coordinate-type entry, so one other point can add more than
            // one to it.
            sectionAspectsOfPlanet.text = (sectionAspectsOfPlanet.sections.Count == 0) ? point1.getNameFull() + " has no aspects to other chart points." :
                $"{point1.getNameFull()} has {sectionAspectsOfPlanet.sections.Count} aspects to other chart points.";
        }

        /// <summary>
        /// Fills %1 and %2 with the two names, adds an "Orb …" first line, then resolves
        /// [male/female/n] groups from left to right, with n = 1 choosing the first chart's gender
        /// and any other number the second chart's.
        /// </summary>
        static string textWithNameAndGenderSubstitutions(string text, string repChartName, string repChart2Name, bool chartMale, bool chart2Male, TFoundAspect foundAspect) {
            // Every %1 and %2 is replaced, not only the first.
            text = text.Replace("%1", repChartName).Replace("%2", repChart2Name);

            string orbText = Aspects.Aspects.orbAsText(foundAspect, false, true);
            // The orb line is added before the bracket scan, so it is part of the text that scan
            // searches.
            text = "Orb " + orbText + "\n" + text;

            // Each pass replaces the leftmost [..] group: with chart2Male false, "[he/she/2]"
            // becomes "she". The loop stops when no group is left or at the first group that is
            // unclosed, lacks three parts or has a non-numeric index, and text from that group on
            // stays as it is.
            for (;;) {   // Replace gender substitutions, e.g [him/her/1] matches male/female/chart1Gender
                int i = text.IndexOf('[');

                if (i < 0) break;
                int i2 = text.IndexOf(']', i + 1);
                if (i2 < 0) break;
                string subsText = text.Substring(i + 1, (i2 - (i + 1)));             // e.g 'him/her/1'
                string[] genders = subsText.Split('/');
                if (genders.Length != 3 || !int.TryParse(genders[2], out int chartIndex)) break;
                int ig = (chartIndex == 1 ? chartMale : chart2Male) ? 0 : 1;         // ig is index into strings e.g [him/her/1].  0 is male, 1 is female
                string genderName = genders[ig];
                text = text.Substring(0, i) + genderName + text.Substring(i2 + 1);
            }
            return text;
        }

        /// <summary>
        /// Returns the definition text for any point type by choosing its source: report interps
        /// for planets and cusps, midpoint interps keyed by both point IDs, a star's name lookup, a
        /// part's own interpretation text, or an extra body number. Unknown types, a null star or a
        /// null part give an empty string.
        /// </summary>
        public static string pointDefInterpForAnyPoint(TChartPointDefinition pointDef, InterpsWithUserEdits interpsForReports, InterpsWithUserEdits interpsForMidpoints) {
            StringBuilder sb = new StringBuilder();

            switch (pointDef.pointType) {
                case TChartPointType.CP_Point: interpsForReports.getInterpText(TInterpKey300.PointDef, pointDef.pointID1, 0, 0, sb); break;
                case TChartPointType.CP_MidPoint: interpsForMidpoints.getInterpText(TInterpKey300.MidPointKey, pointDef.pointID1, pointDef.pointID2, 0, sb); break;
                case TChartPointType.CP_Star: if (pointDef.fixedStar != null) sb.Append(interpsForReports.fixedStarInterpsForStarName(pointDef.fixedStar.name)); break;     
                case TChartPointType.CP_Part: if (pointDef.arabicPart != null) sb.Append(pointDef.arabicPart.interpretation); break;     
                case TChartPointType.CP_SwissEphBody: sb.Append(interpsForReports.extraBodyInterpsForBodyNumber(pointDef.pointID1)); break;
                // House cusp definitions use the HouseDef key with 1 as the second item.
                case TChartPointType.CP_HouseCusp: interpsForReports.getInterpText(TInterpKey300.HouseDef, pointDef.pointID1, 1, 0, sb); break;
                default: break;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the display names for one item position (0, 1 or 2) of an interp key; any other
        /// position, or a key with no list for it, gives an empty list.
        /// </summary>
        public static List<string> interpItemNamesForKey(TInterpKey300 key, int itemIndex, Interps interps) {
            List<string> names = [];

            switch (itemIndex) {

                case 0:     // First key item name list (the item title)
                    FillFirstItemNames(key, interps, names);
                    break;

                case 1:     // Second key item name list (the second list of key items)
                    FillSecondItemNames(key, interps, names);
                    break;

                case 2:     // Third key item name list (the third list of key items)
                    FillThirdItemNames(key, interps, names);
                    break;
            }
            return names;
        }

        /// <summary>
        /// Names for the first item of each key; lists that use 1-based tables start reading them
        /// at index 1.
        /// </summary>
        static void FillFirstItemNames(TInterpKey300 key, Interps interps, List<string> names) {
            switch (key) {
                case TInterpKey300.DegreeDef:
                    // One name per degree of the zodiac: i = 47 gives sign 1 and degree 17, so
                    // SignAbbr[2] followed by 17º00.
                    for (int i = 0; i < 360; ++i) {
                        int sign = i / 30;
                        int deg = i % 30;
                        names.Add($"{PointTables.SignAbbr[sign + 1]} {deg}º00");
                    }
                    break;

                case TInterpKey300.DecanateDef:
                    // Three decanates per sign: i = 5 gives sign 1 and decanate 2, so SignAbbr[2]
                    // followed by OrdinalString(3).
                    for (int i = 0; i < 36; ++i) {
                        int sign = i / 3, decanate = i % 3;
                        names.Add(PointTables.SignAbbr[sign + 1] + " " + GlyphHelper.OrdinalString(decanate + 1));
                    }
                    break;

                case TInterpKey300.QuadrantDef:
                    for (int i = 1; i <= 4; ++i) names.Add(GlyphHelper.OrdinalString(i));
                    break;

                case TInterpKey300.HemiDef:        names.AddRange(["Eastern", "Northern", "Western", "Southern"]); break;
                case TInterpKey300.ElementDef:     names.AddRange(["Fire", "Earth", "Air", "Water"]); break;
                case TInterpKey300.ModeDef:        names.AddRange(["Cardinal", "Fixed", "Mutable"]); break;
                case TInterpKey300.RayDef:         for (int i = 1; i <= 7; ++i) names.Add(GlyphHelper.OrdinalString(i) + " Ray"); break;

                // AspectName is read from index 1 through 26.
                case TInterpKey300.AspectDef:      for (int i = 0; i < 26; ++i) names.Add(AspectTables.AspectName[i + 1]); break;

                case TInterpKey300.LunPhaseDef:    names.AddRange(["New Moon", "Crescent", "First Quarter", "Gibbous", "Full Moon", "Disseminating", "Third Quarter", "Balsamic"]); break;

                case TInterpKey300.HouseDef:       for (int i = 1; i <= 12; ++i) names.Add(GlyphHelper.OrdinalString(i) + " House"); break;

                case TInterpKey300.SignDef:
                case TInterpKey300.SignOnHouseDef: for (int i = 1; i <= 12; ++i) names.Add(PointTables.SignName[i]); break;

                case TInterpKey300.PointDef:
                case TInterpKey300.PointInHouseDef:
                case TInterpKey300.PointInSignDef:
                case TInterpKey300.PointAspectPointDef:
                case TInterpKey300.MidPointKey:
                case TInterpKey300.PointOnMidpointKey:
                // Point names run from 1 through interps.maxPointsCount, so NoThePointName must
                // have at least that many entries after index 0.
                case TInterpKey300.MidPointOnPointKey: for (int i = 1; i <= interps.maxPointsCount; ++i) names.Add(PointTables.NoThePointName[i]); break;
            }
        }

        /// <summary>
        /// Names for the second item: keys with emphasis get the fixed Definition/Weak/Strong list
        /// and return before the switch; other keys get houses, signs, mapped aspects or points.
        /// </summary>
        static void FillSecondItemNames(TInterpKey300 key, Interps interps, List<string> names) {

            // Many interps have emphasis:  Weak/Strong
            if (InterpsHaveEmphasis(key)) { names.AddRange(["Definition", "Weak", "Strong"]); return; }

            switch (key) {
                case TInterpKey300.PointInHouseDef:
                case TInterpKey300.SignOnHouseDef: for (int i = 1; i <= 12; ++i) names.Add(GlyphHelper.OrdinalString(i) + " House"); break;
                case TInterpKey300.PointInSignDef: for (int i = 1; i <= 12; ++i) names.Add(PointTables.SignName[i]); break;

                case TInterpKey300.PointAspectPointDef:
                    // The aspect list comes from the interps' mapped aspects rather than the full
                    // aspect table.
                    for (int i = 0; i < interps.numMappedAspects; ++i) {
                        string name = interps.MappedAspectName(i);
                        names.Add(name);
                    }
                    break;

                case TInterpKey300.MidPointKey:
                case TInterpKey300.PointOnMidpointKey:
                case TInterpKey300.MidPointOnPointKey: for (int i = 1; i <= interps.maxPointsCount; ++i) names.Add(PointTables.NoThePointName[i]); break;
            }
        }

        /// <summary>
        /// Only keys with a second point have a third item, which is always a point name.
        /// </summary>
        static void FillThirdItemNames(TInterpKey300 key, Interps interps, List<string> names) {
            if (key == TInterpKey300.PointAspectPointDef || key == TInterpKey300.MidPointOnPointKey || key == TInterpKey300.PointOnMidpointKey)
                for (int i = 1; i <= interps.maxPointsCount; ++i) names.Add(PointTables.NoThePointName[i]);
        }

        /// <summary>
        /// The bounds check treats any key outside the InterpsHaveEmphasis table as having no
        /// emphasis instead of throwing.
        /// </summary>
        static bool InterpsHaveEmphasis(TInterpKey300 key) {
            return key >= 0 && (int)key < Interps.InterpsHaveEmphasis.Length && Interps.InterpsHaveEmphasis[(int)key];
        }

        // MARK: - Helper methods

        public static string CaptionForChartReport(TSF6Chart chart) {
            // Joins the caption items with newlines, with none before the first line or after the
            // last.
            string s = "";
            for (int i = 0, n = captionLines_Event.Length; i < n; i++) {
                string line = chart.StoredChart.captionStringForItem(captionLines_Event[i]);
                string separator = i > 0 ? "\n" : "";
                s = s + separator + line;
            }
            return s;
        }
    }
}
