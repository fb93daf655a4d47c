/*
 * Builds a table of chart points for a page, with one row per point and one cell per configured
 * column. The constructor fills a 37-slot table of column definitions indexed by
 * ListPointItemTypeId. Each definition holds the header text, the width and the sort order and
 * coordinate used for that column. headerWasClickedForColumnIndex cycles the clicked column's sort
 * indicator and records sortedByColumnIndex and sortedInReverseOrder. dataItemsForPageCharts reads
 * that state when it builds rows: it briefly swaps the chart points' sort options to get the
 * sorted list, then restores them. Each cell comes from DataItemForPoint, which sends the column
 * type to a text, glyph or image formatter, and shows "-" where a position is missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using RalreVia.Common;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Colors;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;

namespace RalreVia.Rendering.Pages
{
    /// <summary>
    /// Sorting state lives in this object, not in the shared chart points, so each list keeps its
    /// own order.
    /// </summary>
    public class AGPageObjectListPoints : AGPageObjectList
    {
        /// <summary>
        /// When false, left clicks on headers leave both the sort state and the indicators
        /// unchanged.
        /// </summary>
        public bool allowsColumnHeaderSorting { get; set; } = true;
        /// <summary>
        /// Decides what a third click on the sorted column does: true returns to the points' own
        /// order, false goes back to ascending.
        /// </summary>
        public bool allowsUnsortedState { get; set; } = true;
        /// <summary>
        /// This is a position in columns, not a column type id. -1 means unsorted, and
        /// dataItemsForPageCharts ignores any value outside the range of columns.
        /// </summary>
        public int sortedByColumnIndex { get; set; } = -1;
        /// <summary>
        /// Becomes sortAscending = !sortedInReverseOrder when rows are sorted, so false means
        /// ascending.
        /// </summary>
        public bool sortedInReverseOrder { get; set; }

        /// <summary>
        /// initColumnDefinitions runs before setColumnsFromArrayOfListItems, so the definitions
        /// table is filled before the starting columns are chosen by type id.
        /// </summary>
        public AGPageObjectListPoints()
        {
            pageObjectCategory = PageObjectCategory.PageObject_PointsList;
            initColumnDefinitions();
            setColumnsFromArrayOfListItems(new[] { 0, 5, 21 });
        }

        /// <summary>
        /// Every slot first gets a blank definition 2.0 wide, so an id with no SetDef call below
        /// still has an entry and indexing by id stays within the list. The calls below then
        /// overwrite slots by id. This method is virtual so a subclass can replace the table.
        /// </summary>
        protected virtual void initColumnDefinitions()
        {
            listItemColumnDefinitions = Enumerable.Range(0, 37)
                .Select(_ => AGPageObjectColumnDefinition.columnDefinitionWith("", "", 2.0))
                .ToList();
            // This one and GlyphUnsortable render the same way, but GlyphUnsortable has PSO_None,
            // so clicks on its header are ignored.
            SetDef(ListPointItemTypeId.ListPointItem_Glyph, "Point Glyph", "Pt", 2.0, PointSortOrder.PSO_PointID);
            SetDef(ListPointItemTypeId.ListPointItem_GlyphUnsortable, "Point Glyph", "Pt", 2.0, PointSortOrder.PSO_None);
            SetDef(ListPointItemTypeId.ListPointItem_Abbr, "Point Abbr", "Pt", 3.0, PointSortOrder.PSO_PointID);
            SetDef(ListPointItemTypeId.ListPointItem_Name, "Point Name", "Name", 6.0, PointSortOrder.PSO_Name);
            SetDef(ListPointItemTypeId.ListPointItem_PointID, "Point ID", "Number", 4.0, PointSortOrder.PSO_PointID);
            // Each Mins/Secs pair shares its header text and sort key, and differs only in the
            // width passed (Secs is wider for longitude and altitude) and in how DataItemForPoint
            // formats it.
            SetDef(ListPointItemTypeId.ListPointItem_LonMins, "Longitude (Mins)", "Long", 4.0, PointSortOrder.PSO_PositionCoordinate, TPositionCoordinate.PC_Long);
            SetDef(ListPointItemTypeId.ListPointItem_LonSecs, "Longitude (Secs)", "Long", 5.0, PointSortOrder.PSO_PositionCoordinate, TPositionCoordinate.PC_Long);
            SetDef(ListPointItemTypeId.ListPointItem_LatMins, "Latitude (Mins)", "Lat", 4.0, PointSortOrder.PSO_PositionCoordinate, TPositionCoordinate.PC_Lat);
            SetDef(ListPointItemTypeId.ListPointItem_LatSecs, "Latitude (Secs)", "Lat", 4.0, PointSortOrder.PSO_PositionCoordinate, TPositionCoordinate.PC_Lat);
            SetDef(ListPointItemTypeId.ListPointItem_RAMins, "R.A. (Mins)", "R.A.", 4.0, PointSortOrder.PSO_PositionCoordinate, TPositionCoordinate.PC_RA);
            SetDef(ListPointItemTypeId.ListPointItem_RASecs, "R.A. (Secs)", "R.A.", 4.0, PointSortOrder.PSO_PositionCoordinate, TPositionCoordinate.PC_RA);
            SetDef(ListPointItemTypeId.ListPointItem_DeclMins, "Decl. (Mins)", "Decl", 4.0, PointSortOrder.PSO_PositionCoordinate, TPositionCoordinate.PC_Decl);
            SetDef(ListPointItemTypeId.ListPointItem_DeclSecs, "Decl. (Secs)", "Decl", 4.0, PointSortOrder.PSO_PositionCoordinate, TPositionCoordinate.PC_Decl);
            SetDef(ListPointItemTypeId.ListPointItem_AziMins, "Azimuth (Mins)", "Azi", 4.0, PointSortOrder.PSO_PositionCoordinate, TPositionCoordinate.PC_Azi);
            SetDef(ListPointItemTypeId.ListPointItem_AziSecs, "Azimuth (Secs)", "Azi", 4.0, PointSortOrder.PSO_PositionCoordinate, TPositionCoordinate.PC_Azi);
            SetDef(ListPointItemTypeId.ListPointItem_AltMins, "Altitude (Mins)", "Alt", 4.0, PointSortOrder.PSO_PositionCoordinate, TPositionCoordinate.PC_Alt);
            SetDef(ListPointItemTypeId.ListPointItem_AltSecs, "Altitude (Secs)", "Alt", 5.0, PointSortOrder.PSO_PositionCoordinate, TPositionCoordinate.PC_Alt);
            // The three speed columns share PSO_SpeedCoordinate and take SetDef's default sort
            // coordinate, PC_Long.
            SetDef(ListPointItemTypeId.ListPointItem_dLongitude, "Travel", "Travel", 4.0, PointSortOrder.PSO_SpeedCoordinate);
            SetDef(ListPointItemTypeId.ListPointItem_Direction, "Direction", "D/R", 2.0, PointSortOrder.PSO_SpeedCoordinate);
            SetDef(ListPointItemTypeId.ListPointItem_SpeedStatus, "Speed Status", "Speed", 3.0, PointSortOrder.PSO_SpeedCoordinate);
            // Sorts by position with the default coordinate PC_Long, which matches the longitude
            // the sign glyph is drawn from.
            SetDef(ListPointItemTypeId.ListPointItem_SignGlyph, "Sign Glyph", "Sg", 2.0, PointSortOrder.PSO_PositionCoordinate);
            SetDef(ListPointItemTypeId.ListPointItem_HouseNumber, "House Number", "Hs", 2.0, PointSortOrder.PSO_House);
            SetDef(ListPointItemTypeId.ListPointItem_House, "House", "Hs", 3.0, PointSortOrder.PSO_House);
            SetDef(ListPointItemTypeId.ListPointItem_NodAsc_Mins, "Ascending Node", "Asc Node", 4.0, PointSortOrder.PSO_NodeAsc);
            SetDef(ListPointItemTypeId.ListPointItem_NodDsc_Mins, "Descending Node", "Desc Node", 4.0, PointSortOrder.PSO_NodeDsc);
            SetDef(ListPointItemTypeId.ListPointItem_Perihelion_Mins, "Perihelion", "Peri", 4.0, PointSortOrder.PSO_PeriGeo);
            SetDef(ListPointItemTypeId.ListPointItem_Aphelion_Mins, "Aphelion", "Aphe", 4.0, PointSortOrder.PSO_ApoGeo);
            SetDef(ListPointItemTypeId.ListPointItem_NodAsc_Secs, "Ascending Node", "Asc Node", 5.0, PointSortOrder.PSO_NodeAsc);
            SetDef(ListPointItemTypeId.ListPointItem_NodDsc_Secs, "Descending Node", "Desc Node", 5.0, PointSortOrder.PSO_NodeDsc);
            SetDef(ListPointItemTypeId.ListPointItem_Perihelion_Secs, "Perihelion", "Peri", 5.0, PointSortOrder.PSO_PeriGeo);
            SetDef(ListPointItemTypeId.ListPointItem_Aphelion_Secs, "Aphelion", "Aphe", 5.0, PointSortOrder.PSO_ApoGeo);
            SetDef(ListPointItemTypeId.ListPointItem_Perihelion_Dist, "Perihelion Distance", "Peri Dist", 4.0, PointSortOrder.PSO_PeriHelDist);
            SetDef(ListPointItemTypeId.ListPointItem_Aphelion_Dist, "Aphelion Distance", "Aphe Dist", 4.0, PointSortOrder.PSO_ApoHelDist);
            SetDef(ListPointItemTypeId.ListPointItem_DistGeo, "Geocentric Distance", "Geo Dist", 4.0, PointSortOrder.PSO_PositionCoordinate, TPositionCoordinate.PC_Radius);
            SetDef(ListPointItemTypeId.ListPointItem_DistHelio, "Heliocentric Distance", "Hel Dist", 4.0, PointSortOrder.PSO_PositionCoordinate, TPositionCoordinate.PC_RadiusHelio);
            SetDef(ListPointItemTypeId.ListPointItem_AsteroidNumber, "Asteroid Number", "Number", 4.0, PointSortOrder.PSO_AsteroidID);
            SetDef(ListPointItemTypeId.ListPointItem_StarMagnitude, "Star Magnitude", "Mag", 3.0, PointSortOrder.PSO_StarMagnitude);
        }

        /// <summary>
        /// The enum value is used directly as the list index, so every id passed here must be below
        /// the 37 slots created above. Every call in this class leaves the alignment at its Center
        /// default.
        /// </summary>
        private void SetDef(ListPointItemTypeId id, string desc, string headerText, double width, PointSortOrder sortOrder, TPositionCoordinate sortCoordinate = TPositionCoordinate.PC_Long, TextAlignment alignment = TextAlignment.Center)
        {
            listItemColumnDefinitions[(int)id] = AGPageObjectColumnDefinition.columnDefinitionWith(desc, headerText, width, sortOrder, sortCoordinate, alignment);
        }

        /// <summary>
        /// Only the first chart is used. With no charts, or a first chart without points, the base
        /// class builds the rows instead.
        /// </summary>
        protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts(IList<CalculatedChart> pageCharts)
        {
            var points = pageCharts.FirstOrDefault()?.chartPoints;
            if (points == null)
            {
                return base.dataItemsForPageCharts(pageCharts);
            }
            var dataItemsOuter = new List<IList<AGPageObjectDataItem>>();
            // The points object is shared, so its sort options are saved here and put back after
            // the sorted list is read.
            var savedSortOptions = points.sortOptions;
            var sortedPoints = points.points;
            // Sorting applies only when the stored index still names an existing column. For
            // example, with columns of type ids [0, 5, 21] and sortedByColumnIndex 1, the
            // definition for type 5 supplies the sort order.
            if (sortedByColumnIndex >= 0 && sortedByColumnIndex < columns.Count)
            {
                var column = columns[sortedByColumnIndex];
                // The type id is clamped into the definitions list, so an out-of-range id uses the
                // first or last definition instead of throwing.
                var colDef = listItemColumnDefinitions[Math.Clamp(column.columnTypeId, 0, listItemColumnDefinitions.Count - 1)];
                var sortOrder = colDef.sortOrder.GetValueOrDefault();
                // A PSO_None column leaves sortedPoints in the points' own order.
                if (sortOrder != PointSortOrder.PSO_None)
                {
                    // modulusDegs 360.0 is passed with every sort built here, whatever the column.
                    points.sortOptions = new TPointSortOptions
                    {
                        sortOrder = sortOrder,
                        sortCoordinate = colDef.sortCoordinate.GetValueOrDefault(),
                        sortAscending = !sortedInReverseOrder,
                        modulusDegs = 360.0
                    };
                    // pointsSorted is read while the temporary options are in place, and the saved
                    // options are put back straight after.
                    sortedPoints = points.pointsSorted;
                    points.sortOptions = savedSortOptions;
                }
            }

            // Cells are added in the order of columns, so each row lines up with the headers. An
            // empty point list gives an empty table rather than the base result.
            foreach (var point in sortedPoints)
            {
                var dataItemsInner = new List<AGPageObjectDataItem>();
                foreach (var column in columns)
                {
                    dataItemsInner.Add(DataItemForPoint(points, point, (ListPointItemTypeId)column.columnTypeId));
                }
                dataItemsOuter.Add(dataItemsInner);
            }
            return dataItemsOuter;
        }

        /// <summary>
        /// Unknown type ids fall to the default case and yield empty text. Virtual, so a subclass
        /// can add or change cell kinds.
        /// </summary>
        protected virtual AGPageObjectDataItem DataItemForPoint(TChartPoints points, TChartPoint point, ListPointItemTypeId typeId)
        {
            switch (typeId)
            {
                case ListPointItemTypeId.ListPointItem_Glyph:
                case ListPointItemTypeId.ListPointItem_GlyphUnsortable:
                    return DataItemForPointGlyph(point);
                case ListPointItemTypeId.ListPointItem_Abbr:
                    return AGPageObjectDataItem.Text(point.abbrFull, null);
                case ListPointItemTypeId.ListPointItem_Name:
                    return AGPageObjectDataItem.Text(point.nameFullNoThe, TChartPointDefinitionImages.getColorFull(point));
                case ListPointItemTypeId.ListPointItem_PointID:
                    return AGPageObjectDataItem.Text(point.pointID1.ToString(CultureInfo.InvariantCulture), null);
                case ListPointItemTypeId.ListPointItem_LonMins:
                    // Mins columns pass minutesOnly true, and Secs columns pass forceSeconds true.
                    return AGPageObjectDataItem.Text(PositionText(point, TPositionCoordinate.PC_Long, false, true, false), null);
                case ListPointItemTypeId.ListPointItem_LonSecs:
                    return AGPageObjectDataItem.Text(PositionText(point, TPositionCoordinate.PC_Long, false, false, true), null);
                case ListPointItemTypeId.ListPointItem_LatMins:
                    return AGPageObjectDataItem.Text(PositionText(point, TPositionCoordinate.PC_Lat, false, true, false), null);
                case ListPointItemTypeId.ListPointItem_LatSecs:
                    return AGPageObjectDataItem.Text(PositionText(point, TPositionCoordinate.PC_Lat, false, false, true), null);
                case ListPointItemTypeId.ListPointItem_RAMins:
                    return AGPageObjectDataItem.Text(PositionText(point, TPositionCoordinate.PC_RA, false, true, false), null);
                case ListPointItemTypeId.ListPointItem_RASecs:
                    return AGPageObjectDataItem.Text(PositionText(point, TPositionCoordinate.PC_RA, false, false, true), null);
                case ListPointItemTypeId.ListPointItem_DeclMins:
                    // Declination has its own helper because it uses a different missing-value
                    // marker and colors out-of-bounds values.
                    return DeclinationDataItem(points, point, true);
                case ListPointItemTypeId.ListPointItem_DeclSecs:
                    return DeclinationDataItem(points, point, false);
                case ListPointItemTypeId.ListPointItem_AziMins:
                    return AGPageObjectDataItem.Text(PositionText(point, TPositionCoordinate.PC_Azi, false, true, false), null);
                case ListPointItemTypeId.ListPointItem_AziSecs:
                    return AGPageObjectDataItem.Text(PositionText(point, TPositionCoordinate.PC_Azi, false, false, true), null);
                case ListPointItemTypeId.ListPointItem_AltMins:
                    return AGPageObjectDataItem.Text(PositionText(point, TPositionCoordinate.PC_Alt, false, true, false), null);
                case ListPointItemTypeId.ListPointItem_AltSecs:
                    return AGPageObjectDataItem.Text(PositionText(point, TPositionCoordinate.PC_Alt, false, false, true), null);
                case ListPointItemTypeId.ListPointItem_dLongitude:
                    return AGPageObjectDataItem.Text(TravelText(point), null);
                case ListPointItemTypeId.ListPointItem_Direction:
                    return DirectionDataItem(point);
                case ListPointItemTypeId.ListPointItem_SpeedStatus:
                    return AGPageObjectDataItem.Text(SpeedStatusText(point.speedStatus), null);
                case ListPointItemTypeId.ListPointItem_SignGlyph:
                    return SignGlyphDataItemForPoint(point);
                case ListPointItemTypeId.ListPointItem_HouseNumber:
                case ListPointItemTypeId.ListPointItem_House:
                    // HouseNumber and House both show the same number, from isInHouse on the
                    // point's longitude.
                    return AGPageObjectDataItem.Text(points.isInHouse(point.positionValue(TPositionCoordinate.PC_Long)).ToString(CultureInfo.InvariantCulture), null);
                case ListPointItemTypeId.ListPointItem_NodAsc_Mins:
                    // Node and apside cells always use the geocentric record here; the last
                    // argument is false in every call.
                    return AGPageObjectDataItem.Text(NodeApsideText(point, TNodeApsideType.NodeAsc, false, false), null);
                case ListPointItemTypeId.ListPointItem_NodDsc_Mins:
                    return AGPageObjectDataItem.Text(NodeApsideText(point, TNodeApsideType.NodeDsc, false, false), null);
                case ListPointItemTypeId.ListPointItem_Perihelion_Mins:
                    return AGPageObjectDataItem.Text(NodeApsideText(point, TNodeApsideType.ApsidePeri, false, false), null);
                case ListPointItemTypeId.ListPointItem_Aphelion_Mins:
                    return AGPageObjectDataItem.Text(NodeApsideText(point, TNodeApsideType.ApsideApo, false, false), null);
                case ListPointItemTypeId.ListPointItem_NodAsc_Secs:
                    return AGPageObjectDataItem.Text(NodeApsideText(point, TNodeApsideType.NodeAsc, true, false), null);
                case ListPointItemTypeId.ListPointItem_NodDsc_Secs:
                    return AGPageObjectDataItem.Text(NodeApsideText(point, TNodeApsideType.NodeDsc, true, false), null);
                case ListPointItemTypeId.ListPointItem_Perihelion_Secs:
                    return AGPageObjectDataItem.Text(NodeApsideText(point, TNodeApsideType.ApsidePeri, true, false), null);
                case ListPointItemTypeId.ListPointItem_Aphelion_Secs:
                    return AGPageObjectDataItem.Text(NodeApsideText(point, TNodeApsideType.ApsideApo, true, false), null);
                case ListPointItemTypeId.ListPointItem_Perihelion_Dist:
                    // The distances are read from the geocentric node and apside record and
                    // formatted by DistanceText.
                    return AGPageObjectDataItem.Text(DistanceText(point.positionNodesApsidesCelestial.nodeApside[(int)TNodeApsideType.ApsidePeri].distance), null);
                case ListPointItemTypeId.ListPointItem_Aphelion_Dist:
                    return AGPageObjectDataItem.Text(DistanceText(point.positionNodesApsidesCelestial.nodeApside[(int)TNodeApsideType.ApsideApo].distance), null);
                case ListPointItemTypeId.ListPointItem_DistGeo:
                    return AGPageObjectDataItem.Text(DistanceText(point.positionCelestial.distance), null);
                case ListPointItemTypeId.ListPointItem_DistHelio:
                    return AGPageObjectDataItem.Text(DistanceText(point.positionCelestialHelio.distance), null);
                case ListPointItemTypeId.ListPointItem_AsteroidNumber:
                    // A zero or negative asteroid number gives a blank cell.
                    return AGPageObjectDataItem.Text(point.asteroidNumberOrZero > 0 ? point.asteroidNumberOrZero.ToString(CultureInfo.InvariantCulture) : "", null);
                case ListPointItemTypeId.ListPointItem_StarMagnitude:
                    // Only points with a fixed star have a magnitude; every other point gets empty
                    // text.
                    return AGPageObjectDataItem.Text(point.fixedStar?.magnitudeAsString ?? "", null);
                default:
                    return AGPageObjectDataItem.Text("", null);
            }
        }

        /// <summary>
        /// positionValue returns -1 when a coordinate is missing, and that shows as "-".
        /// Coordinates not listed in the switch, such as the radius values, format as a general
        /// angle.
        /// </summary>
        private static string PositionText(TChartPoint point, TPositionCoordinate coordinate, bool useSignGlyph, bool minutesOnly, bool forceSeconds)
        {
            var value = point.positionValue(coordinate);
            if (value == -1)
            {
                return "-";
            }
            var angleType = coordinate switch
            {
                TPositionCoordinate.PC_Long => AngleType.Angle_Longitude,
                TPositionCoordinate.PC_Lat => AngleType.Angle_Latitude,
                TPositionCoordinate.PC_RA => AngleType.Angle_RightAscension,
                TPositionCoordinate.PC_Decl => AngleType.Angle_Declination,
                TPositionCoordinate.PC_Azi => AngleType.Angle_Azimith,
                TPositionCoordinate.PC_Alt => AngleType.Angle_Altitude,
                _ => AngleType.Angle_General
            };
            return TChartPoint.angleAsText(value, angleType, useSignGlyph, minutesOnly, forceSeconds);
        }

        /// <summary>
        /// Reads positionCelestial.longitude directly rather than through positionValue, with the
        /// same -1 marker for a missing value.
        /// </summary>
        private static AGPageObjectDataItem SignGlyphDataItemForPoint(TChartPoint point)
        {
            var longitude = point.positionCelestial.longitude;
            if (longitude == -1)
            {
                return AGPageObjectDataItem.Text("-", null);
            }
            // The same sign value indexes both the glyph table and the sign color table, so the
            // glyph and its color always match.
            var sign = AngleMath.InSign(longitude);
            return AGPageObjectDataItem.Glyph(GlyphHelper.StringFromGlyphAsChar(PointTables.SignGlyph[sign]),
                                              AGPageObject.ColorFromLongInt(ColorCatalog.shared.currentSignColors.colorForSign(sign)));
        }

        /// <summary>
        /// A square image is preferred; it is passed with its reversed variant and the
        /// abbreviation. Without an image, the point's glyph string is drawn in the point's color.
        /// </summary>
        private static AGPageObjectDataItem DataItemForPointGlyph(TChartPoint point)
        {
            var image = TChartPointDefinitionImages.imageSquare(point);
            if (image != null)
            {
                return AGPageObjectDataItem.Image(image, TChartPointDefinitionImages.imageSquareReversed(point), point.abbrFull, 1.4);
            }
            return AGPageObjectDataItem.Glyph(point.glyphAsString, TChartPointDefinitionImages.getColorFull(point));
        }

        /// <summary>
        /// The missing-value marker here is -99, outside the ±90° range of declination, because -1
        /// is itself a valid declination.
        /// </summary>
        private static AGPageObjectDataItem DeclinationDataItem(TChartPoints points, TChartPoint point, bool minutesOnly)
        {
            var decl = point.positionEquatorial.Declination;
            if (decl == -99)
            {
                return AGPageObjectDataItem.Text("-", null);
            }
            // minutesOnly and forceSeconds are always opposite, so each call gives either minutes
            // or seconds. rawValue keeps the number next to the formatted text.
            var dataItem = AGPageObjectDataItem.Text(TChartPoint.angleAsText(decl, AngleType.Angle_Declination, false, minutesOnly, !minutesOnly), null);
            dataItem.rawValue = decl;
            // Out-of-bounds declinations turn purple unless the monochrome override is on.
            if (points.isOutOfBounds(decl) && !AppDefaults.shared.monochromeOverrideIsOn)
            {
                dataItem.color = Colors.Purple;
            }
            return dataItem;
        }

        /// <summary>
        /// Picks the geocentric or heliocentric record, then the entry indexed by the node/apside
        /// type. A longitude of -1 means missing and gives "-". The seconds flag switches between
        /// minutes only and forced seconds.
        /// </summary>
        private static string NodeApsideText(TChartPoint point, TNodeApsideType nodeApsideType, bool seconds, bool heliocentric = false)
        {
            var nodeApside = heliocentric ? point.positionNodesApsidesCelestialHelio : point.positionNodesApsidesCelestial;
            var lng = nodeApside.nodeApside[(int)nodeApsideType].longitude;
            return lng != -1 ? TChartPoint.angleAsText(lng, AngleType.Angle_Longitude, false, !seconds, seconds) : "-";
        }

        /// <summary>
        /// NaN, or any magnitude below 1e-07, counts as missing and gives "-". Other values get
        /// four decimals with invariant culture, for example 1.523679 gives "1.5237".
        /// </summary>
        private static string DistanceText(double distance)
        {
            return (double.IsNaN(distance) || Math.Abs(distance) < 1e-07) ? "-" : distance.ToString("0.0000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The check uses the longitude marker even though the value shown is the longitude speed.
        /// </summary>
        private static string TravelText(TChartPoint point)
        {
            if (point.positionCelestial.longitude == -1)
            {
                return "-";
            }
            var travel = point.speedValue(TPositionCoordinate.PC_Long);
            // Speeds with magnitude 1000 or more become the fixed text "> 1000°". Smaller ones are
            // formatted as general angles with seconds, for example -0.5 shows as a negative half
            // degree.
            return Math.Abs(travel) < 1000 ? TChartPoint.angleAsText(travel, AngleType.Angle_General, false, false, true) : "> 1000°";
        }

        /// <summary>
        /// A negative longitude speed gives "R", and zero or positive gives "D". Only "R" gets a
        /// color, taken from entry 13 of the current sign colors; "D" is left uncolored.
        /// </summary>
        private static AGPageObjectDataItem DirectionDataItem(TChartPoint point)
        {
            var letter = point.speedValue(TPositionCoordinate.PC_Long) < 0 ? "R" : "D";
            var color = (letter == "R") ? AGPageObject.ColorFromLongInt(ColorCatalog.shared.currentSignColors.colorForSign(13)) : (Color?)null;
            return AGPageObjectDataItem.Text(letter, color);
        }

        /// <summary>
        /// Any status not named here, including values added to the enum later, shows as "Fast".
        /// </summary>
        private static string SpeedStatusText(TChartPointSpeedStatus status)
        {
            switch (status)
            {
                case TChartPointSpeedStatus.SpeedStatus_Retrograde:
                    return "Retro";
                case TChartPointSpeedStatus.SpeedStatus_Slow:
                    return "Slow";
                case TChartPointSpeedStatus.SpeedStatus_StationaryDirect:
                    return "Stat D";
                case TChartPointSpeedStatus.SpeedStatus_StationaryRetro:
                    return "Stat R";
                default:
                    return "Fast";
            }
        }

        /// <summary>
        /// Right clicks, clicks when sorting is disabled, indexes outside columns and clicks on
        /// PSO_None columns all return before any state changes. The type id lookup uses the same
        /// clamp as dataItemsForPageCharts.
        /// </summary>
        public override void headerWasClickedForColumnIndex(int columnIndex, bool rightButton)
        {
            if (rightButton || !allowsColumnHeaderSorting)
            {
                return;
            }
            if (columnIndex < 0 || columnIndex >= columns.Count)
            {
                return;
            }
            var column = columns[columnIndex];
            if (listItemColumnDefinitions[Math.Clamp(column.columnTypeId, 0, listItemColumnDefinitions.Count - 1)].sortOrder.GetValueOrDefault() == PointSortOrder.PSO_None)
            {
                return;
            }
            // Every other column's indicator is cleared, so at most one column shows a sort
            // direction.
            for (var i = 0; i < columns.Count; i++)
            {
                if (i != columnIndex)
                {
                    columns[i].sortIndicatorType = ColumnSortIndicatorType.ColumnSortIndicator_None;
                    continue;
                }
                // The cycle is read from the clicked column's own indicator. With
                // allowsUnsortedState true, three clicks on column 2 give: index 2 ascending,
                // index 2 reversed, then -1 unsorted.
                switch (columns[i].sortIndicatorType)
                {
                    case ColumnSortIndicatorType.ColumnSortIndicator_None:
                        sortedByColumnIndex = columnIndex;
                        sortedInReverseOrder = false;
                        // The Downwards indicator stands for ascending order, because
                        // sortedInReverseOrder false becomes sortAscending true.
                        columns[i].sortIndicatorType = ColumnSortIndicatorType.ColumnSortIndicator_Downwards;
                        break;
                    case ColumnSortIndicatorType.ColumnSortIndicator_Downwards:
                        sortedByColumnIndex = columnIndex;
                        sortedInReverseOrder = true;
                        columns[i].sortIndicatorType = ColumnSortIndicatorType.ColumnSortIndicator_Upwards;
                        break;
                    // Upwards and any other indicator value end here. If unsorted is not allowed,
                    // the column starts again from ascending.
                    default:
                        if (allowsUnsortedState)
                        {
                            sortedByColumnIndex = -1;
                            sortedInReverseOrder = false;
                            columns[i].sortIndicatorType = ColumnSortIndicatorType.ColumnSortIndicator_None;
                        }
                        else
                        {
                            sortedByColumnIndex = columnIndex;
                            sortedInReverseOrder = false;
                            columns[i].sortIndicatorType = ColumnSortIndicatorType.ColumnSortIndicator_Downwards;
                        }
                        break;
                }
            }
            // Asks the host view to redraw after the sort state changes. Nothing is drawn when
            // there is no parent view.
            parentView?.InvalidateVisual();
        }
    }
}
