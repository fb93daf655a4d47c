/*
 * Describes one point that a chart can show or compare: a table-listed point, a midpoint of two
 * points, a Swiss Ephemeris body, a fixed longitude, a sign boundary, a fixed star, an Arabic
 * part, a house cusp, or a node or apside of a point, along with its display names, abbreviation
 * and glyph text. Each setAs method first calls clearPoint and then fills pointType, the ID fields
 * or fixedPos, and the text fields from PointTables, GlyphHelper, AngleFormatter or the Swiss
 * Ephemeris. The static As factories wrap these setters on a new instance. The read-only
 * properties switch on pointType to classify the point from the stored IDs and tables. Equality
 * goes through isSamePoint, while sortIndex packs type, IDs and position into one long whose low
 * bits also give the hash code.
 */
using RalreVia.SwissEph;
using System;
using System.Text;
namespace RalreVia.Common.Planets;

public class TChartPointDefinition {
    /// <summary>
    /// A new instance starts as CP_Point with pointID1 0, whereas clearPoint leaves CP_Unknown.
    /// </summary>
    public TChartPointType pointType { get; set; } = TChartPointType.CP_Point;
    /// <summary>
    /// Meaning depends on pointType: the table index for CP_Point, the first point of a midpoint,
    /// the body number for CP_SwissEphBody, the 1-based sign for CP_SignBoundary, the cusp number,
    /// or the base point of a node or apside.
    /// </summary>
    public int pointID1       { get; set; }
    /// <summary>
    /// Holds the second point of a midpoint, or the TNodeApsideType value cast to int for
    /// CP_NodeApside.
    /// </summary>
    public int pointID2       { get; set; }
    /// <summary>
    /// Longitude in degrees, set only by setAsFixedPos and setAsSignBoundary; the other setters
    /// leave it 0 through clearPoint.
    /// </summary>
    public double fixedPos     { get; set; }
    public TFixedStarDefinition? fixedStar  { get; set; }
    public TArabicPartDefinition? arabicPart { get; set; }
    public string filename    { get; set; } = "";
    public string nameFull    { get; set; } = "";
    public string nameFullNoThe { get; set; } = "";
    /// <summary>
    /// No setter assigns this flag; it is only reset by clearPoint and carried over by
    /// setWithPointDefinition.
    /// </summary>
    public bool isAspectedExtraPoint { get; set; }
    private string _nameFullForReturn = "";
    public string nameFullForReturn {
        // The getter depends only on pointID1 and nameFullNoThe, so it gives "Lunar" or "Solar"
        // whenever pointID1 matches Moon or Sun, whatever pointType is.
        get {
            if (pointID1 == (int)ChartPoint.Moon)  return "Lunar";
            if (pointID1 == (int)ChartPoint.Sun)   return "Solar";
            return nameFullNoThe;
        }
        set => _nameFullForReturn = value;
    }

    public string abbrFull    { get; set; } = "";
    public string glyphAsString { get; set; } = "";
    public string glyphFontName { get; set; } = "";

    // ---- Constructors ----
    public TChartPointDefinition() { }
    /// <summary>
    /// Copies field by field, so fixedStar and arabicPart are shared with the source object, and
    /// imageCacheStamp starts at 0 rather than being copied.
    /// </summary>
    public TChartPointDefinition(TChartPointDefinition other) =>
        setWithPointDefinition(other);

    // ---- Static factory helpers ----
    public static TChartPointDefinition AsPoint(int pointID)
    { var p = new TChartPointDefinition(); p.setAsPoint(pointID); return p; }

    public static TChartPointDefinition AsMidpoint(int pointID1, int pointID2)
    { var p = new TChartPointDefinition(); p.setAsMidpoint(pointID1, pointID2); return p; }

    public static TChartPointDefinition AsSwissEphBody(int pointID)
    { var p = new TChartPointDefinition(); p.setAsSwissEphBody(pointID); return p; }

    public static TChartPointDefinition AsFixedPos(double pos)
    { var p = new TChartPointDefinition(); p.setAsFixedPos(pos); return p; }

    public static TChartPointDefinition AsSignBoundary(int sign0Based)
    { var p = new TChartPointDefinition(); p.setAsSignBoundary(sign0Based); return p; }

    public static TChartPointDefinition AsFixedStar(TFixedStarDefinition star)
    { var p = new TChartPointDefinition(); p.setAsFixedStar(star); return p; }

    public static TChartPointDefinition AsArabicPart(TArabicPartDefinition part)
    { var p = new TChartPointDefinition(); p.setAsArabicPart(part); return p; }

    public static TChartPointDefinition AsHouseCusp(int cusp)
    { var p = new TChartPointDefinition(); p.setAsHouseCusp(cusp); return p; }

    public static TChartPointDefinition AsNodeApside(int pointID, TNodeApsideType type)
    { var p = new TChartPointDefinition(); p.setAsNodeApside(pointID, type); return p; }

    // ---- Copy ----
    public void setWithPointDefinition(TChartPointDefinition other)
    {
        // Only the reference is copied for fixedStar and arabicPart; imageCacheStamp is left
        // unchanged on this instance.
        pointType  = other.pointType;
        pointID1   = other.pointID1;
        pointID2   = other.pointID2;
        fixedPos   = other.fixedPos;
        fixedStar  = other.fixedStar;
        arabicPart = other.arabicPart;
        filename   = other.filename;
        nameFull   = other.nameFull;
        nameFullNoThe = other.nameFullNoThe;
        abbrFull   = other.abbrFull;
        glyphAsString = other.glyphAsString;
        glyphFontName = other.glyphFontName;
        isAspectedExtraPoint = other.isAspectedExtraPoint;
    }

    // ---- imageCacheStamp: incremented whenever the point is cleared ----
    public int imageCacheStamp { get; private set; }

    // ---- Reset / clear ----
    public void clearPoint()
    {
        // Every setAs method calls clearPoint first, so the stamp rises on each reassignment, and
        // a caller can compare stamps to see that the point changed.
        imageCacheStamp++;
        pointType  = TChartPointType.CP_Unknown;
        pointID1   = 0;
        pointID2   = 0;
        fixedPos   = 0;
        fixedStar  = null;
        filename   = "";
        nameFull   = "";
        nameFullNoThe = "";
        abbrFull   = "";
        glyphAsString = "";
        glyphFontName = "";
        isAspectedExtraPoint = false;
    }

    // ---- Setter methods ----
    public void setAsPoint(int pointID)
    {
        // Clearing first stops values from the previous type from staying on this point, such as
        // fixedPos from a fixed point or a star reference.
        clearPoint();
        pointType   = TChartPointType.CP_Point;
        pointID1    = pointID;
        // pointID indexes the PointTables arrays without a range check, so an ID outside the
        // tables throws.
        nameFull    = PointTables.PointName[pointID];
        nameFullNoThe = PointTables.NoThePointName[pointID];
        nameFullForReturn = PointTables.NoThePointName[pointID];
        abbrFull    = PointTables.PointAbbr[pointID];
        glyphAsString = GlyphHelper.StringFromGlyphAsChar(PointTables.BasicPointGlyph[pointID]);
    }

    public void setAsMidpoint(int p1, int p2)
    {
        clearPoint();
        pointType = TChartPointType.CP_MidPoint;
        pointID1  = p1; pointID2 = p2;
        // Both names are joined with "|" and both glyphs with "/", and the same form is used for
        // the full name, the no-"the" name and the abbreviation.
        nameFull  = PointTables.NoThePointName[p1] + "|" + PointTables.NoThePointName[p2];
        nameFullNoThe = nameFull;
        nameFullForReturn = nameFullNoThe;
        abbrFull  = PointTables.PointAbbr[p1] + "|" + PointTables.PointAbbr[p2];
        glyphAsString = GlyphHelper.StringFromGlyphAsChar(PointTables.BasicPointGlyph[p1]) + "/" +
                        GlyphHelper.StringFromGlyphAsChar(PointTables.BasicPointGlyph[p2]);
    }

    public void setAsSwissEphBody(int pointID)
    {
        clearPoint();
        pointType = TChartPointType.CP_SwissEphBody;
        pointID1  = pointID;
        // SEExtraBodies supplies the name when it knows the body; otherwise the Swiss Ephemeris is
        // asked for the name of pointID1 + 10000, which is the library's offset for numbered minor
        // planets.
        nameFull  = SEExtraBodies.nameForBodyNumber(pointID);
        if (nameFull.Length > 0)
        {
            var nm = new StringBuilder(256);
            Swe.swe_get_planet_name(pointID1 + 10000, nm);
        }
        if (nameFull.Length == 0)
        {
            var nm = new StringBuilder(256);
            Swe.swe_get_planet_name(pointID1 + 10000, nm);
            nameFull = nm.ToString();
        }
        nameFullNoThe = nameFull;
        // Takes at most three characters: a name of five letters yields its first three, a
        // two-letter name stays whole, and an empty name gives an empty abbreviation and glyph.
        abbrFull      = nameFull[..Math.Min(3, nameFull.Length)];
        glyphAsString = abbrFull;
    }

    public void setAsFixedPos(double pos)
    {
        clearPoint();
        pointType = TChartPointType.CP_FixedPoint;
        fixedPos  = pos;
        // The full name uses the complete longitude format, while the abbreviation and glyph use
        // the degrees-only format and differ only in the first formatting flag.
        nameFull  = AngleFormatter.angleAsText(pos, AngleType.Angle_Longitude, false, false, false);
        nameFullNoThe = nameFull;
        abbrFull  = AngleFormatter.angleAsText(pos, AngleType.Angle_LongitudeDegsOnly, false, true, false);
        glyphAsString = AngleFormatter.angleAsText(pos, AngleType.Angle_LongitudeDegsOnly, true, true, false);
    }

    public void setAsSignBoundary(int sign0Based)
    {
        clearPoint();
        pointType = TChartPointType.CP_SignBoundary;
        // The tables are indexed from 1, so for example sign0Based 2 gives pointID1 3, fixedPos
        // 60.0 and the entries at index 3.
        pointID1  = sign0Based + 1;
        fixedPos  = sign0Based * 30.0;
        nameFull  = PointTables.SignName[sign0Based + 1];
        nameFullNoThe = nameFull;
        abbrFull  = PointTables.SignAbbr[sign0Based + 1];
        glyphAsString = GlyphHelper.StringFromGlyphAsChar(PointTables.SignGlyph[sign0Based + 1]);
    }

    public void setAsFixedStar(TFixedStarDefinition star)
    {
        clearPoint();
        pointType = TChartPointType.CP_Star;
        fixedStar = star;
        nameFull  = star.name;
        nameFullNoThe = star.name;
        // The abbreviation is the star name cut to three characters, and the same text serves as
        // the glyph.
        abbrFull  = nameFullNoThe[..Math.Min(3, nameFullNoThe.Length)];
        glyphAsString = abbrFull;
    }

    public void setAsArabicPart(TArabicPartDefinition part)
    {
        clearPoint();
        pointType  = TChartPointType.CP_Part;
        arabicPart = part;
        // A null part still sets CP_Part, with the placeholder name "Lot -", abbreviation "-" and
        // an empty no-"the" name.
        if (part != null)
        {
            nameFull  = part.name;
            abbrFull  = part.nameWithoutPrefix[..Math.Min(3, part.nameWithoutPrefix.Length)];
            nameFullNoThe = part.nameWithDayNightSuffix;
        }
        else
        {
            nameFull = "Lot -"; abbrFull = "-"; nameFullNoThe = "";
        }
        glyphAsString = abbrFull;
    }

    public void setAsHouseCusp(int cusp)
    {
        clearPoint();
        pointType = TChartPointType.CP_HouseCusp;
        pointID1  = cusp;
        // For example cusp 10 yields the abbreviation and glyph "H10", and its full name is the
        // ordinal text followed by " House Cusp".
        nameFull  = GlyphHelper.OrdinalString(cusp) + " House Cusp";
        nameFullNoThe = nameFull;
        abbrFull  = $"H{cusp}";
        glyphAsString = abbrFull;
    }

    public void setAsNodeApside(int pointID, TNodeApsideType type)
    {
        clearPoint();
        pointType = TChartPointType.CP_NodeApside;
        pointID1  = pointID;
        pointID2  = (int)type;
        // Any other type value gets "?"; the abbreviation keeps only the first letter of the
        // suffix, so NodeAsc gives "(A)" and ApsidePeri gives "(P)".
        string suffix = type switch
        {
            TNodeApsideType.NodeAsc   => "AsNo",
            TNodeApsideType.NodeDsc   => "DsNo",
            TNodeApsideType.ApsidePeri => "Per",
            TNodeApsideType.ApsideApo  => "Aph",
            _                          => "?",
        };
        nameFull  = PointTables.PointName[pointID]   + " (" + suffix + ")";
        nameFullNoThe = PointTables.NoThePointName[pointID] + " (" + suffix + ")";
        abbrFull  = $"{PointTables.PointAbbr[pointID]} ({suffix[0]})";
        glyphAsString = GlyphHelper.StringFromGlyphAsChar(PointTables.BasicPointGlyph[pointID]);
    }

    // ---- Accessor methods ----
    public string getNameFull() => nameFull;
    public string getNoTheNameFull() => nameFullNoThe;
    public string getAbbrFull() => abbrFull;

    public string getGlyphFull()
    {
        // Points and midpoints rebuild the glyph from the tables here rather than reading
        // glyphAsString. Types that are not listed, including CP_HouseCusp and CP_Unknown, give
        // "?".
        return pointType switch
        {
            TChartPointType.CP_Point       => GlyphHelper.StringFromGlyphAsChar(PointTables.BasicPointGlyph[pointID1]),
            TChartPointType.CP_MidPoint    => GlyphHelper.StringFromGlyphAsChar(PointTables.BasicPointGlyph[pointID1]) + "/" +
                                              GlyphHelper.StringFromGlyphAsChar(PointTables.BasicPointGlyph[pointID2]),
            TChartPointType.CP_FixedPoint or TChartPointType.CP_Star or TChartPointType.CP_Part
                or TChartPointType.CP_SwissEphBody or TChartPointType.CP_NodeApside
                or TChartPointType.CP_SignBoundary => glyphAsString,
            _ => "?",
        };
    }

    // ---- Helpers: comparison ----
    public bool isSamePoint(TChartPointDefinition? other)
    {
        // Points of different types are never the same, and each type is compared only on the
        // fields its setter fills.
        if (other is null) return false;
        if (pointType != other.pointType) return false;
        return pointType switch
        {
            TChartPointType.CP_Point or TChartPointType.CP_SwissEphBody or TChartPointType.CP_HouseCusp
                => pointID1 == other.pointID1,
            TChartPointType.CP_MidPoint or TChartPointType.CP_NodeApside
                => pointID1 == other.pointID1 && pointID2 == other.pointID2,
            TChartPointType.CP_Star
                => fixedStar?.name != null && fixedStar.name == other.fixedStar?.name,
            TChartPointType.CP_Part
                => arabicPart != null && arabicPart.isSamePart(other.arabicPart!),
            TChartPointType.CP_FixedPoint or TChartPointType.CP_SignBoundary
                => Math.Abs(fixedPos - other.fixedPos) < 0.000001,
            _ => false,
        };
    }

    public bool isOppositeAxisPoint(TChartPointDefinition? other)
    {
        if (other is null) return false;
        // Only plain table points are paired. Each case checks both directions, so the relation is
        // symmetric, as with Ascendant and Descendant.
        if (pointType != TChartPointType.CP_Point) return false;
        if (pointType != other.pointType) return false;
        return (ChartPoint)pointID1 switch
        {
            ChartPoint.NorthNode     => other.pointID1 == (int)ChartPoint.SouthNode,
            ChartPoint.SouthNode     => other.pointID1 == (int)ChartPoint.NorthNode,
            ChartPoint.Ascendant     => other.pointID1 == (int)ChartPoint.Descendant,
            ChartPoint.Descendant    => other.pointID1 == (int)ChartPoint.Ascendant,
            ChartPoint.Midheaven     => other.pointID1 == (int)ChartPoint.ImumCoeli,
            ChartPoint.ImumCoeli     => other.pointID1 == (int)ChartPoint.Midheaven,
            ChartPoint.Vertex        => other.pointID1 == (int)ChartPoint.AntiVertex,
            ChartPoint.AntiVertex    => other.pointID1 == (int)ChartPoint.Vertex,
            ChartPoint.EastPoint     => other.pointID1 == (int)ChartPoint.EqDsc,
            ChartPoint.EqDsc         => other.pointID1 == (int)ChartPoint.EastPoint,
            ChartPoint.CoAscendant   => other.pointID1 == (int)ChartPoint.CoDescendant,
            ChartPoint.CoDescendant  => other.pointID1 == (int)ChartPoint.CoAscendant,
            ChartPoint.PolarAscendant  => other.pointID1 == (int)ChartPoint.PolarDescendant,
            ChartPoint.PolarDescendant => other.pointID1 == (int)ChartPoint.PolarAscendant,
            ChartPoint.AriesPoint    => other.pointID1 == (int)ChartPoint.LibraPoint,
            ChartPoint.LibraPoint    => other.pointID1 == (int)ChartPoint.AriesPoint,
            _ => false,
        };
    }

    // equals based on isSamePoint, hash based on sortIndex
    public override bool Equals(object? obj)
    {
        // Types that isSamePoint does not handle, CP_Unknown among them, are never equal, even to
        // the same instance.
        if (obj is not TChartPointDefinition other) return false;
        return isSamePoint(other);
    }
    /// <summary>
    /// Masking keeps bits 0 to 30, so pointID1 from bit 32 up does not affect the hash. Stars and
    /// parts have zero IDs and position, so all points of one such type share a hash code.
    /// </summary>
    public override int GetHashCode() => (int)(sortIndex & 0x7FFFFFFF);

    public TChartPointDefinition Clone() => new(this);

    // ---- sortIndex: encodes type + ID + fixedPos for sorting ----
    public long sortIndex
    {
        get
        {
            // Fields sit in separate ranges, ordered by pointID1, then pointID2, then type, then
            // arc minutes. For example a sign boundary at 60 degrees adds 3600 minutes plus the
            // type times 65536 plus 3 times 4294967296. This holds while minutes stay under 65536
            // and type and pointID2 stay under 256.
            return (long)Math.Floor(fixedPos * 60.0) + (int)pointType * 65536L
                   + pointID2 * 16777216L + pointID1 * 4294967296L;
        }
    }



    /// <summary>
    /// Table points take their listed weight. A midpoint sums the weights of its two points and
    /// divides by 1000, which puts it well below either point. Types without a case weigh 1.
    /// </summary>
    public float pointWeight => pointType switch
    {
        TChartPointType.CP_Point       => PointTables.PointWeight[pointID1],
        TChartPointType.CP_SwissEphBody => 0.01f,
        TChartPointType.CP_Star        => 0.001f,
        TChartPointType.CP_Part        => 0.002f,
        TChartPointType.CP_MidPoint    => (PointTables.PointWeight[pointID1] + PointTables.PointWeight[pointID2]) / 1000f,
        TChartPointType.CP_HouseCusp   => 0.0001f,
        TChartPointType.CP_NodeApside  => 0.0002f,
        _ => 1f,
    };


    public bool isPrimaryAxisPoint
    {
        get
        {
            if (pointType != TChartPointType.CP_Point) return false;
            return (ChartPoint)pointID1 switch
            {
                ChartPoint.NorthNode    => true,
                ChartPoint.Ascendant   => true,
                ChartPoint.Midheaven   => true,
                ChartPoint.Vertex      => true,
                ChartPoint.EastPoint   => true,
                ChartPoint.CoAscendant => true,
                ChartPoint.PolarAscendant => true,
                ChartPoint.AriesPoint    => true,
                _ => false,
            };
        }
    }

    public bool isNonPrimaryAxisPoint
    {
        get
        {
            if (pointType != TChartPointType.CP_Point) return false;
            var pt = (ChartPoint)pointID1;
            // The two ranges depend on the declared order of ChartPoint values, so reordering that
            // enum changes which points count here.
            return pt == ChartPoint.SouthNode || (pt >= ChartPoint.Descendant && pt <= ChartPoint.EqDsc)
                   || (pt >= ChartPoint.CoDescendant && pt <= ChartPoint.PolarDescendant)
                   || pt == ChartPoint.LibraPoint;
        }
    }

    public bool isChartAngle
    {
        get
        {
            // Every Arabic part and every house cusp counts as an angle, and a midpoint counts
            // when either end is an angle.
            return pointType switch
            {
                TChartPointType.CP_Point => PointTables.ChartAnglePoints[pointID1],
                TChartPointType.CP_MidPoint => PointTables.ChartAnglePoints[pointID1] || PointTables.ChartAnglePoints[pointID2],
                TChartPointType.CP_Part => true,
                TChartPointType.CP_HouseCusp => true,
                _ => false,
            };
        }
    }

    public bool isReturnablePoint
    {
        get
        {
            // Plain points qualify only when they are not chart angles. Bodies and body elements
            // always qualify.
            return pointType switch
            {
                TChartPointType.CP_Point => !isChartAngle,
                TChartPointType.CP_SwissEphBody => true,
                TChartPointType.CP_BodyElements => true,
                _ => false,
            };
        }
    }

    public bool isRetrograding
    {
        get
        {
            // Midpoints qualify when either point appears in GeoStationingPoints. Swiss Ephemeris
            // bodies, body elements and nodes or apsides always qualify.
            return pointType switch
            {
                TChartPointType.CP_Point => PointTables.GeoStationingPoints[pointID1],
                TChartPointType.CP_MidPoint => PointTables.GeoStationingPoints[pointID1] || PointTables.GeoStationingPoints[pointID2],
                TChartPointType.CP_SwissEphBody => true,
                TChartPointType.CP_BodyElements => true,
                TChartPointType.CP_NodeApside => true,
                _ => false,
            };
        }
    }

    public bool isLuminary
    {
        get
        {
            // A midpoint counts only when both ends are the Sun or Moon, so Sun/Moon qualifies but
            // Sun/Mars does not.
            return pointType switch
            {
                TChartPointType.CP_Point => pointID1 == (int)ChartPoint.Sun || pointID1 == (int)ChartPoint.Moon,
                TChartPointType.CP_MidPoint => (pointID1 == (int)ChartPoint.Sun || pointID1 == (int)ChartPoint.Moon) &&
                                               (pointID2 == (int)ChartPoint.Sun || pointID2 == (int)ChartPoint.Moon),
                _ => false,
            };
        }
    }

    public bool isValidHelioPoint
    {
        get
        {
            // A node or apside is judged by its base point's table entry. Types without a case,
            // such as stars or fixed positions, are valid.
            return pointType switch
            {
                TChartPointType.CP_Point or TChartPointType.CP_NodeApside => !PointTables.PointGeoOnly[pointID1],
                TChartPointType.CP_MidPoint => !PointTables.PointGeoOnly[pointID1] && !PointTables.PointGeoOnly[pointID2],
                TChartPointType.CP_Part => false,
                TChartPointType.CP_HouseCusp => false,
                TChartPointType.CP_NearLunPhase => false,
                TChartPointType.CP_NearEclipse => false,
                _ => true,
            };
        }
    }

    public ChartPoint pointIDForAspectOrbs
    {
        get
        {
            // A midpoint uses the lower of its two IDs. Every type other than points and midpoints
            // falls back to Pluto's orbs.
            return pointType switch
            {
                TChartPointType.CP_Point => (ChartPoint)pointID1,
                TChartPointType.CP_MidPoint => (ChartPoint)Math.Min(pointID1, pointID2),
                _ => ChartPoint.Pluto,
            };
        }
    }

    public bool hasNodeApside
    {
        get
        {
            switch (pointType)
            {
                case TChartPointType.CP_Point:
                {
                    // Points whose Swiss Ephemeris equivalent lies between 23 and 10000 have no
                    // node or apside, and neither do chart angles or the bodies listed below.
                    int se = PointTables.PointSEEquiv[pointID1];
                    if (se >= 23 && se <= 10000) return false;
                    if (isChartAngle) return false;
                    return (ChartPoint)pointID1 switch
                    {
                        ChartPoint.Moon or ChartPoint.Earth or ChartPoint.Sun or
                        ChartPoint.NorthNode or ChartPoint.SouthNode or ChartPoint.Lilith or
                        ChartPoint.AriesPoint or ChartPoint.LibraPoint or ChartPoint.VernalPoint => false,
                        _ => true,
                    };
                }
                case TChartPointType.CP_SwissEphBody:
                    return true;
                default:
                    return false;
            }
        }
    }

    public int asteroidNumberOrZero
    {
        get
        {
            // A Swiss Ephemeris body returns its own number unchanged.
            if (pointType == TChartPointType.CP_SwissEphBody) return pointID1;
            if (pointType != TChartPointType.CP_Point) return 0;
            // Only table indices 0 to 49 are looked up; any other index gives 0.
            if (pointID1 < 0 || pointID1 >= 50) return 0;
            int se = PointTables.PointSEEquiv[pointID1];
            // Swiss Ephemeris body numbers are mapped to minor-planet numbers. Values above the
            // 10000 offset carry the number directly, so 10005 gives 5 and 10010 gives 10.
            return se switch
            {
                17 => 1, 18 => 2, 19 => 3, 20 => 4, 10005 => 5, 10010 => 10,
                16 => 5145, 15 => 2060,
                _ => 0,
            };
        }
    }

    /// <summary>
    /// Fixed positions, sign boundaries, parts and house cusps have no image.
    /// </summary>
    public bool hasImage =>
        pointType is TChartPointType.CP_Point or TChartPointType.CP_SwissEphBody
                   or TChartPointType.CP_BodyElements
                   or TChartPointType.CP_Star or TChartPointType.CP_MidPoint
                   or TChartPointType.CP_NodeApside;

    /// <summary>
    /// The same set as hasImage except for fixed stars, which have no wide image.
    /// </summary>
    public bool hasImageWide =>
        pointType is TChartPointType.CP_Point or TChartPointType.CP_SwissEphBody
                   or TChartPointType.CP_BodyElements
                   or TChartPointType.CP_MidPoint or TChartPointType.CP_NodeApside;
}
