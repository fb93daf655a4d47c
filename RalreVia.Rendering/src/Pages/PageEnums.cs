/*
 * Holds the numeric choices shared by the page objects: hot-spot areas, sorting, balances, list
 * item ids, categories, data styles, page types and wheel options. Most enums start at 0 and
 * number their members in declaration order, so inserting a member in the middle shifts every
 * later value. PageType instead gives every member an explicit, widely spaced number. Two sort
 * enums add First and Last aliases that bound their range.
 */
namespace RalreVia.Rendering.Pages
{
    /// <summary>
    /// Values run 0 to 4, from data item to footer.
    /// </summary>
    public enum AGPageObjectHotSpotType
    {
        AGPageObjectHotSpot_DataItem = 0,
        AGPageObjectHotSpot_Header,
        AGPageObjectHotSpot_ColumnHeader,
        AGPageObjectHotSpot_Subheader,
        AGPageObjectHotSpot_Footer
    }

    /// <summary>Column type ids of the fixed-star aspects list.</summary>
    public static class AGPageObjectListColumnType
    {
        /// <summary>
        /// The four ids run 0 to 3 and double as the column order of that list.
        /// </summary>
        public const int StarGlyph = 0;
        public const int AspectGlyph = 1;
        public const int FixedStarName = 2;
        public const int OrbText = 3;
    }

    public enum AlignmentPosition
    {
        AlignmentPositionLeftOrTop = 0,
        AlignmentPositionRightOrBottom,
        AlignmentPositionCentre
    }

    public enum AlmutensListType
    {
        AlmutensListAG_A = 0
    }

    public enum ArabicLotsSortType
    {
        ArabicLotsSort_ByName = 0,
        ArabicLotsSort_ByLongitude = 1,
        ArabicLotsSort_ByHouse = 2,
        /// <summary>
        /// First and Last reuse the values of ByName and ByHouse, so a check between them covers
        /// every sort; a sort added after ByHouse needs Last moved. Enum.ToString on an aliased
        /// value may return either name.
        /// </summary>
        ArabicLotsSort_First = 0,
        ArabicLotsSort_Last = 2
    }

    public enum BorderType
    {
        BorderType_None = 0,
        BorderType_SingleLine,
        BorderType_DoubleLine
    }

    public enum ChartCaptionType
    {
        ChartCaption_Full = 0,
        ChartCaption_FullNoLatLon,
        ChartCaption_Event,
        ChartCaption_NameDateTime
    }

    public enum ColumnSortIndicatorType
    {
        ColumnSortIndicator_None = 0,
        ColumnSortIndicator_Downwards,
        ColumnSortIndicator_Upwards
    }

    public enum ListBalanceType
    {
        ListBalanceType_SignPolarities = 0,
        ListBalanceType_SignModes,
        ListBalanceType_SignElements,
        ListBalanceType_Signs,
        ListBalanceType_HouseModes,
        ListBalanceType_Houses,
        ListBalanceType_HemispheresEastWest,
        ListBalanceType_HemispheresAboveBelow,
        ListBalanceType_Quadrants
    }

    public enum ListHouseItemTypeId
    {
        /// <summary>
        /// ListHouseItemCount comes last and equals 7, the number of items before it. New items
        /// must go before it to keep that count right.
        /// </summary>
        ListHouseItem_Number = 0,
        ListHouseItem_LonMins,
        ListHouseItem_LonSecs,
        ListHouseItem_DispositorGlyph,
        ListHouseItem_AlmutenGlyph1,
        ListHouseItem_AlmutenGlyphOnly,
        ListHouseItem_AlmutenGlyph2,
        ListHouseItemCount
    }

    public enum ListPointItemTypeId
    {
        /// <summary>
        /// ListPointItemCount equals 37, the number of items before it. The Mins and Secs pairs are
        /// separate ids rather than one id with a precision flag.
        /// </summary>
        ListPointItem_Glyph = 0,
        ListPointItem_GlyphUnsortable,
        ListPointItem_Abbr,
        ListPointItem_Name,
        ListPointItem_PointID,
        ListPointItem_LonMins,
        ListPointItem_LonSecs,
        ListPointItem_LatMins,
        ListPointItem_LatSecs,
        ListPointItem_RAMins,
        ListPointItem_RASecs,
        ListPointItem_DeclMins,
        ListPointItem_DeclSecs,
        ListPointItem_AziMins,
        ListPointItem_AziSecs,
        ListPointItem_AltMins,
        ListPointItem_AltSecs,
        ListPointItem_dLongitude,
        ListPointItem_Direction,
        ListPointItem_SpeedStatus,
        ListPointItem_SignGlyph,
        ListPointItem_HouseNumber,
        ListPointItem_NodAsc_Mins,
        ListPointItem_NodDsc_Mins,
        ListPointItem_Perihelion_Mins,
        ListPointItem_Aphelion_Mins,
        ListPointItem_NodAsc_Secs,
        ListPointItem_NodDsc_Secs,
        ListPointItem_Perihelion_Secs,
        ListPointItem_Aphelion_Secs,
        ListPointItem_Perihelion_Dist,
        ListPointItem_Aphelion_Dist,
        ListPointItem_DistGeo,
        ListPointItem_DistHelio,
        ListPointItem_AsteroidNumber,
        ListPointItem_StarMagnitude,
        ListPointItem_House,
        ListPointItemCount
    }

    public enum MidpointsSortType
    {
        /// <summary>
        /// The sorts run 0 to 4, and First and Last alias 0 and 4 to mark the range. A new sort
        /// past ByModulus needs Last updated.
        /// </summary>
        MidPointsSort_ByPoint = 0,
        MidPointsSort_BySign = 1,
        MidPointsSort_ByMode = 2,
        MidPointsSort_ByModeSign = 3,
        MidPointsSort_ByModulus = 4,
        MidPointsSort_First = 0,
        MidPointsSort_Last = 4
    }

    public enum ObjectOrientationType
    {
        ObjectOrientation_Horizontal = 0,
        ObjectOrientation_Vertical
    }

    /// <summary>
    /// Implicit values run 0 to 11. The lifetime arcs list uses PageObject_PeriodsList, which is
    /// 10.
    /// </summary>
    public enum PageObjectCategory
    {
        PageObject_Image = 0,
        PageObject_Wheel,
        PageObject_Grid,
        PageObject_ChartCaption,
        PageObject_BalancesList,
        PageObject_PointsList,
        PageObject_HousesList,
        PageObject_AspectsList,
        PageObject_MidpointsList,
        PageObject_DynamicList,
        PageObject_PeriodsList,
        PageObject_ModulusStrip
    }

    public enum PageObjectDataType
    {
        /// <summary>
        /// PageObjectDataType_TextBold (2) is the style the lifetime arcs list sets on every cell
        /// of a conjunction row.
        /// </summary>
        PageObjectDataType_TextPlain = 0,
        PageObjectDataType_TextItalic,
        PageObjectDataType_TextBold,
        PageObjectDataType_TextGlyph,
        PageObjectDataType_Image
    }

    /// <summary>
    /// Every value is explicit and the numbers leave gaps between groups: wheels below 100, lists
    /// and tables from 101, and PageType_Test1 at 1001. A new member needs its own unused number,
    /// and inserting one never shifts the others.
    /// </summary>
    public enum PageType
    {
        PageType_WheelUni = 1,
        PageType_WheelBi = 2,
        PageType_WheelTri = 3,
        PageType_WheelQuad = 4,
        PageType_WheelUniImage = 11,
        PageType_WheelUniDual = 12,
        PageType_WheelUniThree = 13,
        PageType_WheelUniFour = 14,
        PageType_WheelBiDual = 20,
        PageType_WheelAndGridUni = 21,
        PageType_GridUni = 31,
        PageType_GridBi = 32,
        PageType_WheelUniSunSignSingle = 40,
        PageType_WheelUniSunSigns = 41,
        PageType_WheelUniAzimuth = 50,
        PageType_PointsList = 101,
        PageType_NodeApsideList = 102,
        PageType_NodeApsideAspects = 103,
        PageType_AsteroidsList = 111,
        PageType_AsteroidsAspects = 112,
        PageType_PartsList = 115,
        PageType_PartsAspects = 116,
        PageType_EssentialDignities = 121,
        PageType_PlanetarySect = 122,
        PageType_HouseDignities = 123,
        PageType_Almutens = 124,
        PageType_Firdaria = 131,
        PageType_ProfectionsAnnual = 132,
        PageType_ZodiacalReleasings = 141,
        PageType_MidpointTrees = 151,
        PageType_MidpointsList = 152,
        PageType_StarsList = 160,
        PageType_StarAspects = 161,
        PageType_StarParans = 162,
        PageType_LunarPhases = 171,
        PageType_LunarPhasesProgressed = 172,
        PageType_LunarMansions = 181,
        /// <summary>
        /// The lifetime arcs page has the value 191.
        /// </summary>
        PageType_LifetimeArcs = 191,
        PageType_Basics = 201,
        PageType_Beginner = 211,
        PageType_DignitiesHorary = 221,
        PageType_DignitiesSects = 231,
        PageType_AspectPatterns = 241,
        PageType_HouseAspects = 251,
        PageType_Test1 = 1001
    }

    public enum PagesListType
    {
        PagesList_MRU = 0,
        PagesList_Favourites
    }

    /// <summary>
    /// Two period types, 0 and 1.
    /// </summary>
    public enum PeriodsType
    {
        PeriodsType_Firdaria = 0,
        PeriodsType_FirdariaNodalVariation
    }

    public enum WheelCoordinateType
    {
        WheelCoordinate_Longitude = 0,
        WheelCoordinate_RA,
        WheelCoordinate_Azimuth
    }

    public enum WheelDialType
    {
        /// <summary>
        /// WheelDial_FollowDefault is 0, so a default-initialised value selects it.
        /// </summary>
        WheelDial_FollowDefault = 0,
        WheelDial_Wheel,
        WheelDial_Dial
    }
}
