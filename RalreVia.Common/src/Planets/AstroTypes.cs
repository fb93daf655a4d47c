using RalreVia.SwissEph;
using System.Runtime.InteropServices;

namespace RalreVia.Common.Planets
{
  public enum ArabicPartComponentType
  {
    ArabicPartComponent_Point = 0,
    ArabicPartComponent_PointsRuler,
    ArabicPartComponent_PrenatalLunarPhaseNew,
    ArabicPartComponent_PrenatalLunarPhaseSyzygy,
    ArabicPartComponent_NestedArabicPart
  }

  public enum ChartCoords
  {
    coordsEither = 0,
    coordsGeocentric,
    coordsHeliocentric
  };

  /// <summary>
  /// Values run consecutively from Moon = 1: Earth = 2, Sun = 3, Pluto = 12, NorthNode = 20,
  /// Ascendant = 22, Lilith = 36, Eris = 50. Point sets and default tables use these numbers, so
  /// inserting or reordering members shifts every later ID.
  /// </summary>
  public enum ChartPoint
  {
    /// <summary>
    /// Lies outside the 1-based ID range, so it never matches a real point; 0 has no name.
    /// </summary>
    NullChartPoint = -1,
    // Planets
    Moon = 1,
    Earth,
    Sun,
    Vulcan,
    Mercury,
    Venus,
    Mars,
    Jupiter,
    Saturn,
    Uranus,
    Neptune,
    Pluto,
    // Asteroids
    Chiron,
    Vesta,
    Pallas,
    Juno,
    Ceres,
    Hygeia,
    Astraea,
    // Other Points
    NorthNode, SouthNode,
    // Angles
    Ascendant, Midheaven, Vertex, EastPoint,
    // More
    PartFortune,
    // Hamburg School
    Cupido, // ficticious radiation source Symmetric Role: Peak of Pleasure/Peace
    Hades, // ficticious radiation source Symmetric Role: Stimulation
    Zeus, // ficticious radiation source Symmetric Role: Source of Inertia - ‘life’s struggle’.
    Kronos, // ficticious radiation source Symmetric Role: Source of Concentration
    Apollon, // ficticious radiation source Symmetric Role: Source of Stimulus: Collectivity/Idealism
    Admetos, // ficticious radiation source Symmetric Role: Source of Lethargy/Limitation/Karma, a.k.a. Hel, Gustos.
    Vulcanus, // ficticious radiation source Symmetric Role: Source of Revolution: 'nothing remains as it was'.
    Poseidon, // ficticious radiation source Symmetric Interferes with Apollon, Mercurius, Uranus, Uranian/Cosmic/Grand Square/Trine
    TransPluto, // ficticious radiation source Symmetric Role: Source of Concentration/Fame
    Lilith,

    CoAscendant,
    PolarAscendant,

    Descendant,
    ImumCoeli,
    AntiVertex,
    EqDsc,
    CoDescendant,
    PolarDescendant,

    AriesPoint,
    LibraPoint,
    VernalPoint,

    Selena,
    Sedna,
    Eris,

    /// <summary>
    /// These are aliases sharing values with real points, so Enum.GetValues returns those values
    /// twice and ToString on such a value may give either name. Ranges are inclusive. The angle
    /// range ends at PartFortune and overlaps the NorthNode..PartFortune range.
    /// </summary>
    FirstPlanet = (int)Moon,
    LastPlanet = (int)Pluto,
    FirstAsteroid = (int)Chiron,
    LastAsteroid = (int)Astraea,
    FirstAngle = (int)Ascendant,
    LastAngle = (int)PartFortune,
    FirstOther = (int)NorthNode,
    LastOther = (int)PartFortune,
    FirstTransNep = (int)Cupido,
    LastTransNep = (int)TransPluto,
    FirstAngle2 = (int)CoAscendant,
    LastAngle2 = (int)PolarDescendant,
    FirstChartPoint = (int)Moon,
    /// <summary>
    /// MaxChartPointsSF5 is 36 and MaxChartPointsSF7 is 50, the highest point ID.
    /// </summary>
    MaxChartPointsSF5 = (int)Lilith,
    MaxChartPointsSF7 = (int)Eris
  };


  public enum ChartTypeMethod
  {
    ChartTypeMethod_Static = 0,
    ChartTypeMethod_Transits,
    ChartTypeMethod_Progressions,
    ChartTypeMethod_Directions,
    ChartTypeMethod_ReturnOrIngress,
    ChartTypeMethod_Combined,
    ChartTypeMethod_Transform,
    /// <summary>
    /// Count is 7 and counts only the members declared before it.
    /// </summary>
    ChartTypeMethod_Count
  };
  public enum CompositeHousesAnchorType
  {
    CompositeHousesAnchor_Auto = 0,
    CompositeHousesAnchor_1stHouse,
    CompositeHousesAnchor_10thHouse,
    CompositeHousesAnchor_Count
  };

  public enum DayNightType
  {
    DayNight_Same = 0,
    DayNight_DayOnly,                   // always above horizon
    DayNight_NightOnly,                 // always below horizon
    DayNight_ReverseArcAtNight,         // use reverse arc (180 degrees further) at night
    DayNight_ShortestArc,                // use shortest arc
    /// <summary>
    /// The range spans 0 to 4 inclusive. A mode added after ShortestArc stays outside it unless
    /// DayNight_Max is moved.
    /// </summary>
    DayNight_Min = DayNight_Same,
    DayNight_Max = DayNight_ShortestArc
  };

  public enum EclipseCurveSide
  {
    EclipseCurve_South = -1,
    EclipseCurve_Center = 0,
    EclipseCurve_North = 1
  };

  /// <summary>
  /// Sequential layout puts latitude before longitude in memory, so swapping the declarations swaps
  /// the values a marshalled consumer reads.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct EclipseGeoLocation
  {
    public double latitude, longitude;
  };

  /// <summary>
  /// Solar kinds are 0 to 3 and lunar kinds 4 to 6, so a value below EclipseLunar_Total is solar.
  /// The explicit 4 equals the value sequencing would give.
  /// </summary>
  public enum EclipseType
  {
    EclipseSolar_Total = 0,
    EclipseSolar_Annular,
    EclipseSolar_Hybrid,
    EclipseSolar_Partial,
    EclipseLunar_Total = 4,
    EclipseLunar_Partial,
    EclipseLunar_Penumbral
  }

  public enum NodeType
  {
    nodTrue,
    nodMean
  }

  public enum ParanType
  {
    /// <summary>
    /// Paran_First..Paran_Last covers 0 to 3, the four events in this order.
    /// </summary>
    Paran_Rise = 0,   // Paran or Local Transit: ascendant
    Paran_Culm,       // Paran or Local Transit: upper culmination
    Paran_Set,        // Paran or Local Transit: descendant
    Paran_ACulm,      // Paran or Local Transit: lower culmination
    Paran_First = Paran_Rise,
    Paran_Last = Paran_ACulm
  }

  public enum PartRulershipType
  {
    PartRulership_Traditional = 0,
    PartRulership_Modern,
    /// <summary>
    /// The bounds are literal 0 and 1, not tied to members, so a third rulership needs
    /// PartRulership_Max raised by hand.
    /// </summary>
    PartRulership_Min = 0,
    PartRulership_Max = 1
  }

  public static class PlanetConstants
  {
    public const double BijaRate = 0.997269566; // days per sidereal day (24hr)
    public const double YearTropical = 365.24219907; // days
    public const double YearSidereal = 365.25636042; // days
    public const double LunarTropical = 27.32158648147; // days
    public const double LunarSidereal = 27.39639050855; // days
    public const double LunarPhaseDuration = 29.53059027778; // days
    /// <summary>
    /// 360 / YearTropical = 360 / 365.24219907 ≈ 0.98564736, rounded here to six places.
    /// </summary>
    public const double NaibodRate = 0.985647; // degrees per year (rounded)
    public const double J1900 = 2415020.0;
    /// <summary>
    /// Each null sentinel sits outside its valid range: -1 below 0..360 and -99 beyond ±90. Test
    /// for them explicitly, because zero is a real coordinate.
    /// </summary>
    public const double NullCircularCoord = -1.0;
    public const double NullLatitudinalCoord = -99.0;
    public const double NullStarMagnitude = 1000.0; // stars with vMag > 6.0 on Swiss Ephemeris files are null!
    /// <summary>
    /// 0.5 / 3600 ≈ 0.000138889 of the unit whose 3600th part is one second, e.g. a degree. The
    /// tenth and thousandth variants scale the same way.
    /// </summary>
    public const double kHalfSec = 0.5 / 3600.0;
    public const double kTenthSec = 0.1 / 3600.0;
    public const double kThousandthSec = 0.001 / 3600.0;
    /// <summary>
    /// The two paran sentinels are distinct negative values, so "always above" and "always below"
    /// never compare equal.
    /// </summary>
    public const int kParanAlwaysAbove = -1;
    public const int kParanAlwaysBelow = -999;
    public const string kFixedStarsMasterFile = "sefstars.txt";
    // Notifications
    public const string kNotificationPointListDisplayedChanged = "PointListDisplayedChanged";
    public const string kNotificationPointListAspectedChanged = "PointListAspectedChanged";
    public const string kNotificationPointListTransitingChanged = "PointListTransitingChanged";
    public const string kNotificationPointListProgressingChanged = "PointListProgressingChanged";
    public const string kNotificationPointListDirectingChanged = "PointListDirectingChanged";
  };

  public enum PointSortOrder
  {
    PSO_None = 0,
    PSO_AsteroidID,
    PSO_PositionCoordinate,
    PSO_SpeedCoordinate,
    PSO_House,
    PSO_Modulus,
    PSO_ModeModulus,
    PSO_ModeSign,
    PSO_Name,
    PSO_StarMagnitude,
    PSO_PointID,
    // Derived Bodies
    PSO_NodeAsc,
    PSO_NodeDsc,
    PSO_PeriGeo,
    PSO_ApoGeo,
    PSO_PeriHel,
    PSO_ApoHel,
    PSO_PeriHelDist,
    PSO_ApoHelDist,
    /// <summary>
    /// PSO_Count is 19, since PSO_None is 0 and PSO_ApoHelDist is 18; PSO_Last is 18.
    /// </summary>
    PSO_Count,
    PSO_First = PSO_None,
    PSO_Last = PSO_ApoHelDist
  };

  public enum ProgAngType
  {
    ProgAng_SALong = 0,     // using solar arc longitude (default)
    ProgAng_SARA,           // using solar arc r/a or mundane directions.
    ProgAng_NaibodLong,     // using Naibod longitude
    ProgAng_NaibodRA,       // using Naibod r/a
    ProgAng_MeanQuotidian,  // using quotidian rate, adapted from Noel Tyl
    /// <summary>
    /// ProgAng_Count is 5, one past ProgAng_Last (4).
    /// </summary>
    ProgAng_Count,
    ProgAng_First = ProgAng_SALong,
    ProgAng_Last = ProgAng_MeanQuotidian
  };

  public enum ProgDayType
  {
    ProgDay_Q2 = 0,
    ProgDay_Q1,
    /// <summary>
    /// ProgDay_Count is 2, one past ProgDay_Last (1).
    /// </summary>
    ProgDay_Count,
    ProgDay_First = ProgDay_Q2,
    ProgDay_Last = ProgDay_Q1
  };

  public enum ReturnCycleType
  {
    ReturnCycle_Previous = 0,       // previous return or ingress
    ReturnCycle_Nearest,            // nearest return or ingress
    ReturnCycle_Next,               // next return or ingress
  }

  [StructLayout(LayoutKind.Sequential)]     // define memory layout of structure precisely
  public struct TCalcParameters
  {
    // time
    public double JDUTCalc,      // UT of calculation, either UTRadix or UTEvent
    // time
    JDUTRadix,      // UT of radix time
    JDUTEvent;      // UT of event time (required for ProgAngType.ProgAng_MeanQuotidian dynamic method only)
    public double Ob,          // Mean Obliquity (ecliptic of date) at which calculation is to be made (=obliquity of calculated time if event is different from radix)

    SD,            // Semi-Diameter of sun on date
    // location
    lati,          // radix estimated phi (latitude)
    longi,         // radix east-positive lambda (longitude)
    // sidereal time
    RAMCRadix,     // Right Ascension of the MC (radix time) (radix ST)
    RAMCEvent;     // Right Ascension of the MC (event time) (event ST) (required for ProgAngType.ProgAng_MeanQuotidian dynamic method only)
    public TDynType dynType;       // specify transit, progression, or direction method
    public double progRate,      // scaling factor for eg secondary progression (1 day : 1 year = 1.0)
    dirRate;       // specify plain SolarArc rate etc (not used for PrimMundane)
    public int iflag;            // Swiss Ephemeris or FixStar pointCalculationFlag
  };

  public enum TChartPointSpeedStatus
  {
    SpeedStatus_Fast = 0,   // point is above its daily statistical average travel speed
    SpeedStatus_Slow,       // point is below its daily statistical average travel speed
    SpeedStatus_StationaryDirect, // point is either at or crossing 0.0 speed moving direct
    SpeedStatus_StationaryRetro,  // point is either at or crossing 0.0 speed moving retrograde
    SpeedStatus_Retrograde  // point speed is negative
    // non-moving points like Ascendant and MC do not have a speed status
    // note astrological exact speed aspect orb is not the same as mthematical/scientific exact speed aspect orb
  };

  public enum TChartPointType
  {
    CP_Unknown = 0,
    CP_Point,
    CP_MidPoint,
    CP_FixedPoint,
    CP_Star,
    CP_Part,
    CP_SwissEphBody,
    CP_BodyElements,
    CP_HouseCusp,
    CP_NearLunPhase,
    CP_NearEclipse,
    CP_NodeApside,
    CP_SignBoundary
  };

  public enum TDirType
  {
    Dir_SolArc = 0,
    Dir_AscArc,
    Dir_VtxArc,
    Dir_UserRate,
    Dir_PrimMundane,
    Dir_ProfectionsAnnual,
    Dir_PrimaryVD,
    Dir_Firdaria1, // Hour 1
    Dir_Firdaria2, // Hour 2
    Dir_UserArc,
    Dir_ProfectionsAnnualWholesign
  };

  public enum TDirectionArcMultiplier
  {
    mult_None = 0,
    mult_Double,
    mult_Half,
    mult_Minus,
    mult_MinusDouble,
    mult_MinusHalf
  };

  [StructLayout(LayoutKind.Sequential)]     // define memory layout of structure precisely
  public struct TDynType
  {
    public TDynamicType dynamicType;                  // select radix, transit, progression or direction
    public TProgType progType;
    public TProgMode progMode;
    public double progUserRate;
    public ProgAngType progAngType;
    public ProgDayType progDayType;

    // direction options are only valid if dynamicType = Dyn_Dirns
    public TDirType dirType;
    public TDirectionArcMultiplier dirArcMultiplier;      // double, half and/or minus arc
    public double dirUserRate;                // factor for user rate, i.e. dirUserRate=0.167 = 100 year life rate
    public TPrimRateMethod primRateMethod;    // specify conversion to primary rate when dirType = Dir_PrimMundane only
    // dynamic type options:
    public bool
    precessed,
    converse; // suffix 'c' denotes converse
  }

  public enum TDynamicType
  {
    Dyn_Radix = 0,      // do not move radix - for transits
    Dyn_Transits,       // move the radix chartpoints
    Dyn_Progs,          // move the radix houses (progressions)
    Dyn_Dirns           // move the radix houses (directions)
  };

  /// <summary>
  /// FirstEqualSystem..LastEqualSystem spans 9 to 26. That range takes in SolarSignHouses, the
  /// planet-1st-house systems, Vtx7thHouse, EP1stHouse and MC10thHouse, not only Equal and
  /// WholeSign.
  /// </summary>
  public enum THouseSystem
  {
    CampanusHouses = 1,
    KochHouses = 2,
    MeridianHouses = 3,
    MorinusHouses = 4,
    PlacidusHouses = 5,
    PorphyryHouses = 6,
    RegioHouses = 7,
    TopoHouses = 8,
    EqualHouses = 9,
    ZeroAriesHouses = 10,
    SolarSignHouses = 11,
    Sun1stHouse = 12,
    Mon1stHouse = 13,
    Mer1stHouse = 14,
    Ven1stHouse = 15,
    Mar1stHouse = 16,
    Jup1stHouse = 17,
    Sat1stHouse = 18,
    Ura1stHouse = 19,
    Nep1stHouse = 20,
    Plu1stHouse = 21,
    Nod1stHouse = 22,
    Vtx7thHouse = 23,
    EP1stHouse = 24,
    MC10thHouse = 25,
    WholeSignHouses = 26,
    BhavaHouses = 27,
    AlcabitiusHouses = 28,
    PF1stHouse = 29,
    AscIn1stHouse = 30,
    CompositeHouses = 31,
    FirstHouseSystem = CampanusHouses,
    /// <summary>
    /// Both this and LastHouseSystemStorable equal 30 (AscIn1stHouse), so CompositeHouses at 31
    /// lies outside both.
    /// </summary>
    NumHouseSystems = 30,                       // count of house systems available
    LastHouseSystemStorable = 30,               // don't write new houses here, for backwards compatibility
    FirstEqualSystem = EqualHouses,
    LastEqualSystem = WholeSignHouses,
  };

  public enum TNodeApsideType
  {
    NodeAsc = 0,
    NodeDsc,
    ApsidePeri,
    ApsideApo
  };

  /// <summary>
  /// By default the bool fields here marshal as 4-byte values, not 1 byte, when the struct crosses
  /// to native code.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]     // define memory layout of structure precisely
  public struct TPlanetOptions
  {
    public ChartCoords Coords;                                  // Geocentric or heliocentric coordinates
    public TZodiacType Zodiac;                                  // Zodiac Default Tropical
    public double UserSVP1900;                                // User defined SVP as at 1900 (radix epoch)
    public THouseSystem HSystem;                              // Select House System
    public int HEqualCuspOffset;                              // Equal House only: 1-29 (degrees) offset of Cusp 1 (Asc)
    public bool UseTrueNode;                                  // Select Mean or True Node
    public bool UseVulcWeston;                                // Select Weston/Baker Vulcan
    public bool OldPartFortune;                               // VP 4 emulator

    public bool parallaxMoon;
    public bool UseTrueBlackMoon;                                // Select Mean or True Black Moon

    public bool MCAlwaysAbove;
    public bool applyDefaultZodiacOnOpen;		// apply the default zodiac when a chart is opened
    public bool applyDefaultHousesOnOpen;		// apply the default house system when a chart is opened
    public ProgAngType progAnglesType;
    public ProgDayType progDayType;

    public CompositeHousesAnchorType compositeAnchorType; // ignored if house system is not composite
  };

  [StructLayout(LayoutKind.Sequential)]     // define memory layout of structure precisely
  public struct TPointOrbitalInfo
  {
    public bool found;                    // information is available
    /// <summary>
    /// A perihelion of 0.5 AU and an aphelion of 1.5 AU store 2.0 here, which gives a semimajor
    /// axis of 1.0 AU.
    /// </summary>
    public double distance_semimajor,     // SUM of distance_perihelion and distance_aphelion, divide by two for semimajor axis length in AU
    distance_perihelion,
    distance_aphelion,
    travel_daily_avg,     // statistical average travel on sidereal cycle per day, deg/day
    eccentricity,         // measures eccentricity of orbit from 0.0 for circle to 1.0 for linear orbit pathway (comet)
    inclination,          // in degrees
    period_orbit_tropicalyears,   // orbital period in tropical years, 1.0 if Earth
    period_synodic_tropicalyears,      // synodic period in tropical years
    perihelionJDET;       // JD(ET) of perihelion, acccounting for mean/true motion
    public double distance_geomin,      // distance at quarter or half phases, any point with a statistical average speed
    distance_geomax,      // distance at opposition or conjunction, any point with a statistical average speed,
    distance_geotrue;     // true current geocentric distance, any point with a statistical average speed.
  };

  [StructLayout(LayoutKind.Sequential)]     // define memory layout of structure precisely
  public struct TPointSortOptions
  {
    public PointSortOrder sortOrder;      // see enum: current sort order
    public TPositionCoordinate sortCoordinate;    // current sort position coordinate
    public bool sortAscending;
    public double modulusDegs;
  }
  public enum TPositionCoordinate
  {
    PC_Long = 0,
    PC_Lat,
    PC_Radius,
    PC_RA,
    PC_Decl,
    PC_Azi,
    PC_Alt,
    PC_PVLong,
    PC_PVLat,
    PC_DiurnalArc,
    PC_LongHelio,
    PC_RadiusHelio,
    PC_RAlat,
    PC_DecSolstice
  }

  public enum TPrimRateMethod
  {
    PRM_DegYear = 0,        // as per Campbell
    PRM_Naibod,
    PRM_SunRate
  }

  public enum TProgMode
  {
    ProgMode_Mean = 0,
    ProgMode_TrueSpace,
    ProgMode_TrueTime
  }

  public enum TProgType
  {
    Prog_Secondary = 0, // 1 day per year
    Prog_Tertiary,
    Prog_Minor,
    Prog_User
  }

  public enum TStationMethod
  {
    station_time = 0,         // find speed at cycle of smallest time-based steps
    station_distance,         // find speed at cycle of smallest distance-based steps
    station_speed_abs,        // find speed at cycle of smallest speed-based steps
    station_speed_ratio       // find speed at cycle of smallest ratio of speed to mean speed-based steps
  }

  /// <summary>
  /// MaxZodiacs = zodLast - zodFirst + 1 = 9 - 0 + 1 = 10. NullZodiac (-99) falls outside
  /// zodFirst..zodLast, so range loops never visit it.
  /// </summary>
  public enum TZodiacType
  {
    zodTropical = 0,
    zodFaganBradley,
    zodLahiri,
    zodDeLuce,
    zodRaman,
    zodUshaShashi,
    zodKrishnamurti,
    zodDjwhalKhul,
    zodDraconic,
    zodUserDefined,
    NullZodiac = -99,
    zodFirst = zodTropical,
    zodLast = zodUserDefined,
    MaxZodiacs = zodLast - zodFirst + 1
  }

  public enum VulcanType
  {
    vulcWeston = 0,
    vulcBaker
  }
}
