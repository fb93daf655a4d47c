/*
 * Declares the enums, column-definition structs and progress-callback interface used by dynamic
 * runs and by their event and pattern lists. The enums cover run states, progression kinds, event
 * and report-event kinds, list column contents, sort keys and time units. Each column struct pairs
 * a column type with alignment, location and width ratio. Most members take implicit sequential
 * values from 0, so inserting or reordering a member renumbers every later one.
 */
using RalreVia.SwissEph;
using System.Runtime.InteropServices;

namespace RalreVia.Common.Dynamic
{
  public enum DynamicProgsTypeSimple
  {
    DynamicProgs_Secondary = 0,
    DynamicProgs_TertiaryMean = DynamicProgs_Secondary + 1,
    DynamicProgs_TertiaryTrue = DynamicProgs_Secondary + 2,
    DynamicProgs_MinorMean = DynamicProgs_Secondary + 3,
    DynamicProgs_MinorTrue = DynamicProgs_Secondary + 4,
    /// <summary>
    /// First and Last alias the ends of the 0 to 4 range, so a loop from DynamicProgs_First to
    /// DynamicProgs_Last inclusive visits all five kinds; a member added after MinorTrue falls
    /// outside that loop unless Last is moved as well.
    /// </summary>
    DynamicProgs_First = DynamicProgs_Secondary,
    DynamicProgs_Last = DynamicProgs_MinorTrue
  };

  public enum DynamicRunStatus
  {
    DynamicRun_Unstarted = 0,
    /// <summary>
    /// Each status is Unstarted plus an offset, giving 0 to 5, so TerminatedEphemerisOutOfBounds
    /// (5) is a value distinct from both Aborted (3) and Complete (4).
    /// </summary>
    DynamicRun_Requested = DynamicRun_Unstarted + 1,
    DynamicRun_Running = DynamicRun_Unstarted + 2,
    DynamicRun_Aborted = DynamicRun_Unstarted + 3,
    DynamicRun_Complete = DynamicRun_Unstarted + 4,
    DynamicRun_TerminatedEphemerisOutOfBounds = DynamicRun_Unstarted + 5
  };

  public enum GEphemEventType
  {
    GEphemEvent_Point = 0,
    GEphemEvent_AxisCrossLeft,
    GEphemEvent_AxisCrossRight,
    GEphemEvent_AxisCrossRising,
    GEphemEvent_AxisCrossFalling,
    GEphemEvent_SignIngress,
    GEphemEvent_Lunation
  };

  /// <summary>
  /// Progress arrives as a method name, a status text and two float counts, so an implementer can
  /// derive the share done, e.g. itemsDone 25 of itemsToDo 100 gives 0.25; dividing floats by an
  /// itemsToDo of 0 yields Infinity or NaN rather than throwing.
  /// </summary>
  public interface IDynamicRunProgressUpdateProtocol
  {
    void dynamicRunProgressUpdate(string methodName, string status, float itemsToDo, float itemsDone);
    void runFinished();
    bool abortRun();
  }

  public enum JobELEventsStatus
  {
    JobELEvents_AllOff = 0,
    JobELEvents_AllOn,
    JobELEvents_Mixed
  };

  public enum LunPhaseObjectType
  {
    LunPhaseObject_Phases = 0,
    LunPhaseObject_Eclipses,
    LunPhaseObject_Ingresses
  };

  public enum NSTextAlignment { Left, Center, Right }; // text alignment within a list column


  public enum TDurationUnits
  {
    DU_Years = 0,
    DU_Months,
    DU_Days,
    DU_Hours,
    DU_Minutes,
    DU_Seconds
  };

  public enum TDynEvent
  {
    Evt_HouseIngress = 0,
    Evt_SignIngress,
    Evt_Stationary,
    Evt_ParallelsDec,
    Evt_ParallelsLat,
    Evt_Eclipse,
    Evt_EnterLeave,
    Evt_PeriApo,
    Evt_Pattern,
    Evt_HousesAtStartEnd,
    Evt_SignsAtStartEnd
  };

  /// <summary>
  /// All five fields are 4 bytes, since both enums keep the default int underlying type, so in
  /// sequential order they pack without padding into 20 bytes; changing a field's type or order
  /// changes that layout.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]     // define memory layout of structure precisely
  public struct TEventListColumnDef
  {
    public TEventListColumnType columnType;    // what is displayed in this column
    public NSTextAlignment columnAlignment;    // Text alignment within column
    public int PID;                            // Only used where required to identify a specific point, house or event group
    public int LocationID;                     // used by Event Lists and Event View
    public float WidthRatio;                   // Proportion of the assigned column width this column should occupy, default 1.0 (all columns equal width)
  };

  public enum TEventListColumnType
  {
    elct_PointName = 0,
    elct_PointAbbr,
    elct_PointGlyph,
    elct_House,
    elct_SignGlyph,
    elct_AspectName,
    elct_AspectAbbr,
    elct_AspectGlyph,
    elct_ReportEventName,
    elct_ReportEventAbbr,
    elct_MethodFromTypeName,
    elct_MethodFromTypeAbbr,
    elct_MethodFromToTypeName,
    elct_MethodFromToTypeAbbr,
    elct_Age,
    elct_Date,
    elct_Day,
    elct_Month,
    elct_Year,
    elct_DayAbbr,
    elct_Time,
    elct_Hour,
    elct_Minute,
    elct_Second,
    elct_ZoneHrs,
    elct_ZoneAbbr,
    elct_ZoneString,
    elct_PositionMins,
    elct_PositionSecs,
    elct_Direction,
    elct_OrbMins,
    elct_OrbSecs,
    elct_Speed,
    elct_Imminence,
    elct_ChartName,
    elct_ChartID,
    elct_Weighting,
    elct_TimeMap,
    elct_Blank
  };

  /// <summary>
  /// Same shape as TEventListColumnDef without PID: four 4-byte fields, 16 bytes in sequential
  /// order.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]     // define memory layout of structure precisely
  public struct TPatternListColumnDef
  {
    public TPatternListColumnType columnType;  // what is displayed in this column
    public NSTextAlignment columnAlignment;    // Text alignment within column
    public int LocationID;                     // used by Pattern Lists and Pattern Event View
    public float WidthRatio;                   // Proportion of the assigned column width this column should occupy, default 1.0 (all columns equal width)
  };

  public enum TPatternListColumnType
  {
    plct_PatternName = 0,
    plct_PatternAbbr,
    plct_PointName,
    plct_PointAbbr,
    plct_PointGlyph,
    plct_ReportEventName,
    plct_ReportEventAbbr,
    plct_MethodTypeName,
    plct_MethodTypeAbbr,
    plct_Date,
    plct_Day,
    plct_Month,
    plct_Year,
    plct_DayAbbr,
    plct_Time,
    plct_Hour,
    plct_Minute,
    plct_Second,
    plct_ZoneHrs,
    plct_ZoneAbbr,
    plct_ZoneString,
    plct_AvgOrbDeg,
    plct_RMSNormOrb,
    plct_MaxOrbDeg,
    plct_MaxNormOrb,
    plct_ChartName,
    plct_ChartID
  };

  public enum TPredefinedReportJobType
  {
    PRJ_TransitsOuters1Yr = 0, PRJ_TransitsInners1Mth, PRJ_TransitsLunar3Days, PRJ_TrPr1Yr, PRJ_TrPrDr1Yr, PRJ_Progs1Yr, PRJ_Dirns1Yr, PRJ_DirnsVanDam1Yr,
    PRJ_TransitsOutersMajorLifetime, PRJ_TrToTrOuters1Yr, PRJ_TrLunarPhases, PRJ_PrLunarPhases,
    /// <summary>
    /// PRJ_Count takes the next implicit value, 12, which equals the number of job kinds above it;
    /// PRJ_Count_Platform is an alias for the same 12, and both grow if a job is inserted before
    /// them.
    /// </summary>
    PRJ_Count,
    PRJ_Count_Platform = PRJ_Count
  };

  public enum TPredefinedReportJobType2
  {
    PRJ2_TransitsOuters1Yr = 0,
    PRJ2_TransitsInners2Mths,
    PRJ2_TransitsLunar4Days,
    PRJ2_NearByEvents1Yr,
    PRJ2_TrToTrOuters1Yr,
    PRJ2_TrToTrInners1Mth,
    PRJ2_TrToTrLunar3Days,
    PRJ2_TrToTrSyzygys,
    /// <summary>
    /// PRJ2_Count is 8, one past PRJ2_TrToTrSyzygys, so it counts the eight job kinds above it.
    /// </summary>
    PRJ2_Count
  };

  public enum TReportEvent
  {
    Hit_ExactAsp = 0,
    Hit_EnterAsp,
    Hit_LeaveAsp,
    Hit_InOrbAtStart,
    Hit_InOrbAtEnd,
    Hit_HouseIngress,
    Hit_SignIngress,
    Hit_HouseEgress,
    Hit_SignEgress,
    Hit_HouseAtStart,
    Hit_SignAtStart,
    Hit_HouseAtEnd,
    Hit_SignAtEnd,
    Hit_StationDirect,
    Hit_StationRetro,
    Hit_EclipseSolar,
    Hit_EclipseLunar,
    Hit_Peri,
    Hit_Apo,
    Hit_TightestPattern,
    Hit_EnterPattern,
    Hit_LeavePattern,
    Hit_PatternInOrbAtStart,
    Hit_PatternInOrbAtEnd
  };

  /// <summary>
  /// The first member has no explicit value but is still 0, so the seven groups run from 0 to 6.
  /// </summary>
  public enum TReportEventGroup
  {
    HitGroup_PointAspectPoint,
    HitGroup_HouseIngress,
    HitGroup_SignIngress,
    HitGroup_Station,
    HitGroup_Eclipse,
    HitGroup_PeriApo,
    HitGroup_Pattern
  };

  public enum TSensitiveRadixPointType
  {
    SRP_ChartPoint = 0,
    SRP_HouseCusp,
    SRP_SignCusp
  };


  /// <summary>
  /// Sort_None is 0, so a default-initialised TSortOrder is Sort_None; the other keys run from 1 to
  /// 17, with Sort_EXLGroupJD at 16 and Sort_Age at 17.
  /// </summary>
  public enum TSortOrder
  {
    Sort_None = 0,
    Sort_Date,
    Sort_EXLGroup,
    Sort_P1,
    Sort_P2,
    Sort_Pos1,
    Sort_Pos2,
    Sort_Aspect,
    Sort_H1,
    Sort_H2,
    Sort_Method,
    Sort_Chart,
    Sort_Orb,
    Sort_Speed,
    Sort_Imminence,
    Sort_Weighting,
    Sort_EXLGroupJD,
    Sort_Age
  };

  public enum TTimeAdjustUnits
  {
    TA_Years = 0,
    TA_Quarters,
    TA_Months,
    TA_Days
  };

  /// <summary>
  /// The first member is 0, so an unset TimeSpanBaseDateType is TimeSpanBaseDate_UseCurrentDate.
  /// </summary>
  public enum TimeSpanBaseDateType
  {
    TimeSpanBaseDate_UseCurrentDate = 0,
    TimeSpanBaseDate_UseSpecifiedDate,
    TimeSpanBaseDate_UseRadixChartDate
  }
}
