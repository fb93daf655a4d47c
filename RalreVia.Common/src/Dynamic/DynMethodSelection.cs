/*
 * Holds one dynamic-chart method setting: the kind of moving chart on the "from" side, the kind on
 * the "to" side, the chart points each side uses, the events to look for, and an aspect set. The
 * reset methods rebuild both sides from fixed point-ID lists and set the aspect set to the shared
 * standard one. setDynamicSimpleType converts a simple menu choice into the two detailed TDynType
 * values, and dynamicMethodSimple maps them back. The static helpers build display names and
 * abbreviations by indexing PointTables with the enum values. Both dynamic types are read into a
 * local, changed, and written back through their property setters.
 */
using System.Collections.Generic;
using System.Linq;
using RalreVia.Common.Aspects;
using RalreVia.Common.Planets;

namespace RalreVia.Common.Dynamic;

public class DynMethodSelection
{
    /// <summary>
    /// Moving side of the method. Its dynamicType, together with dynTypeTo, decides which events
    /// eventTypeIsAllowed accepts.
    /// </summary>
    public TDynType dynTypeFrom { get; set; }
    /// <summary>
    /// Side being contacted. The reset methods and setDynamicSimpleType change only its dynamicType
    /// and prog/dirn sub-fields, so other settings such as converse carry over.
    /// </summary>
    public TDynType dynTypeTo { get; set; }
    /// <summary>
    /// Events requested for this method. The reset methods replace the set outright rather than
    /// adding to it.
    /// </summary>
    public HashSet<TDynEvent> dynEvents { get; set; } = new();
    /// <summary>
    /// Point definitions for the from side. The add-typical helpers append to this list without
    /// clearing it, so callers reset it first.
    /// </summary>
    public List<TChartPointDefinition> pointDefinitionsFrom { get; set; } = new();
    public List<TChartPointDefinition> pointDefinitionsTo { get; set; } = new();
    /// <summary>
    /// Computed points, which are not part of the copied selection: the copy constructor gives a
    /// copy fresh empty instances.
    /// </summary>
    public TChartPoints pointsFrom { get; set; } = new();
    public TChartPoints pointsTo { get; set; } = new();
    /// <summary>
    /// May be null. The copy constructor clones it only when present.
    /// </summary>
    public TAspectSet? aspectSet { get; set; }

    public DynMethodSelection()
    {
        // Sets the starting state of transits to radix: 7 transiting points, 13 display points, no
        // events and the standard aspect set.
        setDefaultMethodWithDynamicType(TDynamicType.Dyn_Transits);
        pointsFrom = new TChartPoints();
        pointsTo = new TChartPoints();
    }

    public DynMethodSelection(DynMethodSelection other)
    {
        dynTypeFrom = other.dynTypeFrom;
        dynTypeTo = other.dynTypeTo;
        // Makes a new set so that adding or removing events on the copy does not change the source
        // set.
        dynEvents = new HashSet<TDynEvent>(other.dynEvents);
        // Each definition is cloned one by one, so editing a definition in the copy does not
        // affect the source.
        pointDefinitionsFrom = other.pointDefinitionsFrom.Select(p => p.Clone()).ToList();
        pointDefinitionsTo = other.pointDefinitionsTo.Select(p => p.Clone()).ToList();
        aspectSet = other.aspectSet?.Clone();
        // Computed points are deliberately left behind; the copy starts with empty point
        // containers.
        pointsFrom = new TChartPoints();
        pointsTo = new TChartPoints();
    }

    public DynMethodSelection Clone()
    {
        return new DynMethodSelection(this);
    }

    private void addTypicalDisplayPoints()
    {
        // The loop visits IDs 0 to 50, but only the 13 IDs listed in the switch reach the Add
        // call. They are added in ascending order: 1, 3, 5 to 13, 22 and 23.
        for (var swID = 0; swID <= 50; swID++)
        {
            switch (swID)
            {
                case 1:
                case 3:
                case 5:
                case 6:
                case 7:
                case 8:
                case 9:
                case 10:
                case 11:
                case 12:
                case 13:
                case 22:
                case 23:
                    break;
                // Every ID not listed skips the Add below. ID 0, 2, 4 and IDs 14 to 21 and 24 to
                // 50 are all excluded.
                default:
                    continue;
            }

            var def = TChartPointDefinition.AsPoint(swID);
            pointDefinitionsTo.Add(def);
        }
    }

    private void addTypicalTransitingPoints()
    {
        // Adds 7 definitions to the from side: IDs 8 to 13 plus ID 20, in that order.
        for (var swID = 1; swID <= 50; swID++)
        {
            if ((swID >= 8 && swID <= 13) || swID == 20)
            {
                var def = TChartPointDefinition.AsPoint(swID);
                pointDefinitionsFrom.Add(def);
            }
        }
    }

    private void addTypicalProgOrDirnPoints()
    {
        // Uses the same 13 IDs as addTypicalDisplayPoints, but adds them to the from side for
        // progressed or directed charts.
        for (var swID = 0; swID <= 50; swID++)
        {
            switch (swID)
            {
                case 1:
                case 3:
                case 5:
                case 6:
                case 7:
                case 8:
                case 9:
                case 10:
                case 11:
                case 12:
                case 13:
                case 22:
                case 23:
                    break;
                default:
                    continue;
            }

            var def = TChartPointDefinition.AsPoint(swID);
            pointDefinitionsFrom.Add(def);
        }
    }

    public void setDefaultMethodWithDynamicType(TDynamicType dynamicType)
    {
        // Clears the events and rebuilds both point lists. The to side is always reset to radix
        // with the 13 display points, whatever dynamicType is passed.
        dynEvents = new HashSet<TDynEvent>();
        pointDefinitionsTo = new List<TChartPointDefinition>();
        addTypicalDisplayPoints();
        var to = dynTypeTo;
        to.dynamicType = TDynamicType.Dyn_Radix;
        dynTypeTo = to;

        pointDefinitionsFrom = new List<TChartPointDefinition>();
        // Only dynamicType is replaced here. Other fields of the from type, such as converse or
        // progType, keep their earlier values.
        var from = dynTypeFrom;
        from.dynamicType = dynamicType;
        dynTypeFrom = from;

        // Transits get 7 from-points, and progressions or directions get 13. Any other type, such
        // as Dyn_Radix, leaves the from list empty.
        if (dynamicType == TDynamicType.Dyn_Transits)
        {
            addTypicalTransitingPoints();
        }
        else if (dynamicType == TDynamicType.Dyn_Progs || dynamicType == TDynamicType.Dyn_Dirns)
        {
            addTypicalProgOrDirnPoints();
        }

        // The aspect set is reset on every call, so a custom aspect set chosen earlier is lost.
        aspectSet = Aspects.Aspects.shared.standardAspectSet;
    }

    /// <summary>
    /// Transits to transits, where both sides are transits. Only the from side gets the 7
    /// transiting points; the to point list is left empty.
    /// </summary>
    public void setDefaultMethodForTransitsMundane()
    {
        dynEvents = new HashSet<TDynEvent>();
        pointDefinitionsFrom = new List<TChartPointDefinition>();
        var from = dynTypeFrom;
        from.dynamicType = TDynamicType.Dyn_Transits;
        dynTypeFrom = from;
        addTypicalTransitingPoints();

        pointDefinitionsTo = new List<TChartPointDefinition>();
        var to = dynTypeTo;
        to.dynamicType = TDynamicType.Dyn_Transits;
        dynTypeTo = to;

        // The final event set is exactly stationary points and sign ingresses.
        dynEvents = new HashSet<TDynEvent> { TDynEvent.Evt_Stationary, TDynEvent.Evt_SignIngress };
        aspectSet = Aspects.Aspects.shared.standardAspectSet;
    }

    public bool dynamicTypeHasProgs()
    {
        // True when either side is progressed, for example transits to progressions.
        return dynTypeFrom.dynamicType == TDynamicType.Dyn_Progs
               || dynTypeTo.dynamicType == TDynamicType.Dyn_Progs;
    }

    public bool dynamicTypeHasDirns()
    {
        return dynTypeFrom.dynamicType == TDynamicType.Dyn_Dirns
               || dynTypeTo.dynamicType == TDynamicType.Dyn_Dirns;
    }

    public bool methodIsSameToSame()
    {
        // Compares only dynamicType. Secondary progressions against tertiary progressions
        // therefore still count as the same.
        return dynTypeFrom.dynamicType == dynTypeTo.dynamicType;
    }

    public bool eventTypeIsAllowed(TDynEvent dynEvent)
    {
        // House ingress needs a radix to side. Eclipses need a transiting from side.
        // Perihelion/aphelion events are blocked only when the from side is directed. Every other
        // event is always allowed.
        return dynEvent switch
        {
            TDynEvent.Evt_HouseIngress => dynTypeTo.dynamicType == TDynamicType.Dyn_Radix,
            TDynEvent.Evt_Eclipse => dynTypeFrom.dynamicType == TDynamicType.Dyn_Transits,
            TDynEvent.Evt_PeriApo => dynTypeFrom.dynamicType != TDynamicType.Dyn_Dirns,
            _ => true
        };
    }

    public List<TDynEvent> eventTypesSelectable()
    {
        // Builds the list in a fixed order and drops events that eventTypeIsAllowed rejects.
        // Transits to radix keeps all six. Transits to transits drops house ingress and keeps
        // five. Directions to radix drops eclipse and perihelion/aphelion and keeps four.
        var list = new List<TDynEvent>();

        void AddIfAllowed(TDynEvent dynEvent)
        {
            if (eventTypeIsAllowed(dynEvent))
                list.Add(dynEvent);
        }

        AddIfAllowed(TDynEvent.Evt_EnterLeave);
        AddIfAllowed(TDynEvent.Evt_HouseIngress);
        AddIfAllowed(TDynEvent.Evt_SignIngress);
        AddIfAllowed(TDynEvent.Evt_Stationary);
        AddIfAllowed(TDynEvent.Evt_Eclipse);
        AddIfAllowed(TDynEvent.Evt_PeriApo);

        return list;
    }

    /// <summary>
    /// Sets both sides from one simple method choice. The prog or dirn sub-type is applied only to
    /// a side that becomes progressed or directed. Point lists, events and the aspect set are not
    /// touched.
    /// </summary>
    public void setDynamicSimpleType(DynamicMethodSimple methodSimple,
        DynamicProgsTypeSimple progTypeSimple,
        DynamicDirnsTypeSimple dirnTypeSimple)
    {
        var to = dynTypeTo;
        // A method value with no case here leaves the to side's type unchanged.
        switch (methodSimple)
        {
            case DynamicMethodSimple.DynamicMethod_TransToRadix:
            case DynamicMethodSimple.DynamicMethod_ProgsToRadix:
            case DynamicMethodSimple.DynamicMethod_DirnsToRadix:
                to.dynamicType = TDynamicType.Dyn_Radix;
                break;
            case DynamicMethodSimple.DynamicMethod_TransToTrans:
                to.dynamicType = TDynamicType.Dyn_Transits;
                break;
            case DynamicMethodSimple.DynamicMethod_ProgsToProgs:
            case DynamicMethodSimple.DynamicMethod_TransToProgs:
                to.dynamicType = TDynamicType.Dyn_Progs;
                // to is passed by ref so the helper changes this local before it is written back
                // below.
                setProgTypeAndMode(ref to, progTypeSimple);
                break;
            case DynamicMethodSimple.DynamicMethod_TransToDirns:
                to.dynamicType = TDynamicType.Dyn_Dirns;
                setDirnTypeAndMode(ref to, dirnTypeSimple);
                break;
        }

        dynTypeTo = to;

        var from = dynTypeFrom;
        // The same choice is read again for the from side. Progressions to progressions gives both
        // sides Dyn_Progs with the same progTypeSimple.
        switch (methodSimple)
        {
            case DynamicMethodSimple.DynamicMethod_TransToRadix:
            case DynamicMethodSimple.DynamicMethod_TransToTrans:
            case DynamicMethodSimple.DynamicMethod_TransToProgs:
            case DynamicMethodSimple.DynamicMethod_TransToDirns:
                from.dynamicType = TDynamicType.Dyn_Transits;
                break;
            case DynamicMethodSimple.DynamicMethod_ProgsToRadix:
            case DynamicMethodSimple.DynamicMethod_ProgsToProgs:
                from.dynamicType = TDynamicType.Dyn_Progs;
                setProgTypeAndMode(ref from, progTypeSimple);
                break;
            case DynamicMethodSimple.DynamicMethod_DirnsToRadix:
                from.dynamicType = TDynamicType.Dyn_Dirns;
                setDirnTypeAndMode(ref from, dirnTypeSimple);
                break;
        }

        dynTypeFrom = from;
    }

    // Class functions
    public static string getDynTypeName(TDynType dynType, bool activeTense)
    {
        // Starts from the active or plain display name for the dynamic type. Radix returns that
        // bare name, and other types get suffixes after it.
        var result = activeTense
            ? PointTables.DynamicTypeActiveName[(int)dynType.dynamicType]
            : PointTables.DynamicTypeName[(int)dynType.dynamicType];

        if (dynType.dynamicType == TDynamicType.Dyn_Radix)
            return result;

        // Adds "(Converse)", "(Precessed)" or "(Converse, Precessed)" after the base name.
        if (dynType.converse || dynType.precessed)
        {
            var list = new List<string>();
            if (dynType.converse) list.Add("Converse");
            if (dynType.precessed) list.Add("Precessed");
            result += " (" + string.Join(", ", list) + ")";
        }

        if (dynType.dynamicType == TDynamicType.Dyn_Progs)
        {
            result += " " + PointTables.ProgTypeName[(int)dynType.progType];
            // Secondary and tertiary add the day type, and tertiary and minor add the mode, so a
            // tertiary name gets both. User-rate progressions instead add the rate with 8
            // decimals.
            if (dynType.progType is TProgType.Prog_Secondary or TProgType.Prog_Tertiary)
                result += " " + PointTables.ProgDayTypeName[(int)dynType.progDayType];
            if (dynType.progType is TProgType.Prog_Tertiary or TProgType.Prog_Minor)
                result += " " + PointTables.ProgModeName[(int)dynType.progMode];
            else if (dynType.progType == TProgType.Prog_User)
                result += $" {dynType.progUserRate:F8}";
        }
        else if (dynType.dynamicType == TDynamicType.Dyn_Dirns)
        {
            result += " " + DirTypeName(dynType.dirType);
            // Only primary mundane directions add the rate method name.
            if (dynType.dirType == TDirType.Dir_PrimMundane)
                result += " " + PointTables.PrimRateName[(int)dynType.primRateMethod];
        }

        return result;
    }

    public static string getDynTypeAbbr(TDynType dynType)
    {
        // The abbreviation is the optional prefix letters ("c" for converse, then "p" for
        // precessed) followed by a code. Radix returns its table abbreviation with no prefix.
        var result = PointTables.DynamicTypeAbbr[(int)dynType.dynamicType];
        var prefix = "";

        if (dynType.dynamicType == TDynamicType.Dyn_Radix)
            return prefix + result;

        if (dynType.converse) prefix += "c";
        if (dynType.precessed) prefix += "p";

        switch (dynType.dynamicType)
        {
            case TDynamicType.Dyn_Progs:
                // Prog types with no listed code keep the table abbreviation.
                result = dynType.progType switch
                {
                    TProgType.Prog_Secondary => "Sp",
                    TProgType.Prog_Tertiary => "Tp",
                    TProgType.Prog_Minor => "Mp",
                    TProgType.Prog_User => "Up",
                    _ => result
                };
                break;
            case TDynamicType.Dyn_Dirns:
                // Some codes are shared: user rate and user arc both give "Ua", and both annual
                // profection types give "Pfa". A converse, precessed solar arc with no multiplier
                // gives "cpSa".
                result = dynType.dirType switch
                {
                    TDirType.Dir_SolArc => "Sa",
                    TDirType.Dir_AscArc => "Aa",
                    TDirType.Dir_VtxArc => "Va",
                    TDirType.Dir_UserRate => "Ua",
                    TDirType.Dir_UserArc => "Ua",
                    TDirType.Dir_PrimMundane => "Pm",
                    TDirType.Dir_ProfectionsAnnual => "Pfa",
                    TDirType.Dir_ProfectionsAnnualWholesign => "Pfa",
                    TDirType.Dir_PrimaryVD => "Pv",
                    TDirType.Dir_Firdaria1 => "F1",
                    TDirType.Dir_Firdaria2 => "F2",
                    _ => result
                };
                // The arc multiplier abbreviation is appended only for directions and only when a
                // multiplier is set.
                if (dynType.dirArcMultiplier != TDirectionArcMultiplier.mult_None)
                    result += PointTables.DirectionArcMultiplierAbbr[(int)dynType.dirArcMultiplier];
                break;
        }

        return prefix + result;
    }

    public static string getDynTypeNameSimple(TDynType dynType)
    {
        return PointTables.DynamicTypeSimpleName[(int)dynType.dynamicType];
    }

    public static TPositionCoordinate getPositionCoordinateFromDynType(TDynType dynType)
    {
        // Only primary mundane directions work in diurnal arc. Every other type, directed or not,
        // uses longitude.
        if (dynType.dynamicType == TDynamicType.Dyn_Dirns)
        {
            return dynType.dirType == TDirType.Dir_PrimMundane
                ? TPositionCoordinate.PC_DiurnalArc
                : TPositionCoordinate.PC_Long;
        }

        return TPositionCoordinate.PC_Long;
    }

    public static bool dynType(TDynType type, TDynType isSameAsDynType)
    {
        // Equality is judged by abbreviation only. Day type, prog mode, user rate and primary rate
        // method are ignored, and user-rate directions match user-arc directions.
        return getDynTypeAbbr(type) == getDynTypeAbbr(isSameAsDynType);
    }

    public static DynamicMethodSimple dynamicMethodSimple(DynMethodSelection dms)
    {
        // The reverse of setDynamicSimpleType. A pair with no simple form falls back: progressions
        // to transits gives ProgsToRadix, any directed from side gives DirnsToRadix, and a radix
        // from side gives TransToRadix.
        return (dms.dynTypeFrom.dynamicType) switch
        {
            TDynamicType.Dyn_Transits => dms.dynTypeTo.dynamicType switch
            {
                TDynamicType.Dyn_Radix => DynamicMethodSimple.DynamicMethod_TransToRadix,
                TDynamicType.Dyn_Transits => DynamicMethodSimple.DynamicMethod_TransToTrans,
                TDynamicType.Dyn_Progs => DynamicMethodSimple.DynamicMethod_TransToProgs,
                TDynamicType.Dyn_Dirns => DynamicMethodSimple.DynamicMethod_TransToDirns,
                _ => DynamicMethodSimple.DynamicMethod_TransToRadix
            },
            TDynamicType.Dyn_Progs => dms.dynTypeTo.dynamicType == TDynamicType.Dyn_Progs
                ? DynamicMethodSimple.DynamicMethod_ProgsToProgs
                : DynamicMethodSimple.DynamicMethod_ProgsToRadix,
            TDynamicType.Dyn_Dirns => DynamicMethodSimple.DynamicMethod_DirnsToRadix,
            _ => DynamicMethodSimple.DynamicMethod_TransToRadix
        };
    }

    public static string dynamicMethodSimpleName(DynMethodSelection dms)
    {
        // The enum value is cast and used as a list index, so dynamicMethodSimpleNames must stay
        // in the same order as the numeric values of DynamicMethodSimple.
        var main = dynamicMethodSimpleNames()[(int)dynamicMethodSimple(dms)];
        // Only a converse from side adds the "c"; converse on the to side is not shown.
        return dms.dynTypeFrom.converse ? "c" + main : main;
    }

    public static void setProgTypeAndMode(ref TDynType dynType, DynamicProgsTypeSimple progTypeSimple)
    {
        // Secondary progressions are always set to mean mode. A value with no case leaves both
        // fields as they were, and progDayType is never touched here.
        switch (progTypeSimple)
        {
            case DynamicProgsTypeSimple.DynamicProgs_Secondary:
                dynType.progType = TProgType.Prog_Secondary;
                dynType.progMode = TProgMode.ProgMode_Mean;
                break;
            case DynamicProgsTypeSimple.DynamicProgs_TertiaryMean:
                dynType.progType = TProgType.Prog_Tertiary;
                dynType.progMode = TProgMode.ProgMode_Mean;
                break;
            case DynamicProgsTypeSimple.DynamicProgs_TertiaryTrue:
                dynType.progType = TProgType.Prog_Tertiary;
                dynType.progMode = TProgMode.ProgMode_TrueSpace;
                break;
            case DynamicProgsTypeSimple.DynamicProgs_MinorMean:
                dynType.progType = TProgType.Prog_Minor;
                dynType.progMode = TProgMode.ProgMode_Mean;
                break;
            case DynamicProgsTypeSimple.DynamicProgs_MinorTrue:
                dynType.progType = TProgType.Prog_Minor;
                dynType.progMode = TProgMode.ProgMode_TrueSpace;
                break;
        }
    }

    public static void setDirnTypeAndMode(ref TDynType dynType, DynamicDirnsTypeSimple dirnTypeSimple)
    {
        // A value with no arm keeps the current dirType. The arc multiplier and primary rate
        // method are left alone.
        dynType.dirType = dirnTypeSimple switch
        {
            DynamicDirnsTypeSimple.DynamicDirns_SolarArc => TDirType.Dir_SolArc,
            DynamicDirnsTypeSimple.DynamicDirns_AscArc => TDirType.Dir_AscArc,
            DynamicDirnsTypeSimple.DynamicDirns_VtxArc => TDirType.Dir_VtxArc,
            DynamicDirnsTypeSimple.DynamicDirns_ProfectionsAnnual => TDirType.Dir_ProfectionsAnnual,
            DynamicDirnsTypeSimple.DynamicDirns_ProfectionsAnnualWholesign => TDirType.Dir_ProfectionsAnnualWholesign,
            DynamicDirnsTypeSimple.DynamicDirns_PrimaryVanDam => TDirType.Dir_PrimaryVD,
            _ => dynType.dirType
        };
    }

    public static DynamicProgsTypeSimple progsTypeSimple(TDynType dynTypeToOrFrom)
    {
        // For tertiary and minor progressions, any mode other than mean maps to the True variant.
        // User progressions and any other type map to Secondary, so mapping a type to its simple
        // form and back can lose information.
        return dynTypeToOrFrom.progType switch
        {
            TProgType.Prog_Secondary => DynamicProgsTypeSimple.DynamicProgs_Secondary,
            TProgType.Prog_Tertiary => dynTypeToOrFrom.progMode == TProgMode.ProgMode_Mean
                ? DynamicProgsTypeSimple.DynamicProgs_TertiaryMean
                : DynamicProgsTypeSimple.DynamicProgs_TertiaryTrue,
            TProgType.Prog_Minor => dynTypeToOrFrom.progMode == TProgMode.ProgMode_Mean
                ? DynamicProgsTypeSimple.DynamicProgs_MinorMean
                : DynamicProgsTypeSimple.DynamicProgs_MinorTrue,
            _ => DynamicProgsTypeSimple.DynamicProgs_Secondary
        };
    }

    public static DynamicDirnsTypeSimple dirnsTypeSimple(TDynType dynTypeToOrFrom)
    {
        // Direction types with no simple form, such as user rate, primary mundane or firdaria, map
        // to Solar Arc.
        return dynTypeToOrFrom.dirType switch
        {
            TDirType.Dir_SolArc => DynamicDirnsTypeSimple.DynamicDirns_SolarArc,
            TDirType.Dir_AscArc => DynamicDirnsTypeSimple.DynamicDirns_AscArc,
            TDirType.Dir_VtxArc => DynamicDirnsTypeSimple.DynamicDirns_VtxArc,
            TDirType.Dir_ProfectionsAnnual => DynamicDirnsTypeSimple.DynamicDirns_ProfectionsAnnual,
            TDirType.Dir_ProfectionsAnnualWholesign => DynamicDirnsTypeSimple.DynamicDirns_ProfectionsAnnualWholesign,
            TDirType.Dir_PrimaryVD => DynamicDirnsTypeSimple.DynamicDirns_PrimaryVanDam,
            _ => DynamicDirnsTypeSimple.DynamicDirns_SolarArc
        };
    }

    public static List<string> dynamicMethodSimpleNames()
    {
        // Returns a new list on each call. The order must match DynamicMethodSimple because
        // dynamicMethodSimpleName indexes it.
        return new List<string>
        {
            "Transits to Radix",
            "Progressions to Radix",
            "Directions to Radix",
            "Transits to Transits",
            "Progressions to Progressions",
            "Transits to Progressions",
            "Transits to Directions"
        };
    }

    public static List<string> dynamicProgsTypeNames()
    {
        // Listed in the same order as the cases handled in setProgTypeAndMode.
        return new List<string>
        {
            "Secondary",
            "Tertiary (Mean)",
            "Tertiary (True)",
            "Minor (Mean)",
            "Minor (True)"
        };
    }

    public static List<string> dynamicDirnsTypeNames()
    {
        // Listed in the same order as the arms in setDirnTypeAndMode.
        return new List<string>
        {
            "Solar Arc",
            "Ascendant Arc",
            "Vertex Arc",
            "Prof. Sign/yr",
            "Prof. Wholesign/yr",
            "Primary van Dam"
        };
    }

    private static string DirTypeName(TDirType dirType)
    {
        // The index is checked against the table length before use. A value past the table's end
        // falls back to fixed text for whole-sign profections, or otherwise to the enum member's
        // name.
        var index = (int)dirType;
        if (index >= 0 && index < PointTables.DirTypeName.Length)
            return PointTables.DirTypeName[index];

        if (dirType == TDirType.Dir_ProfectionsAnnualWholesign)
            return "Profections Whole Sign";

        return dirType.ToString();
    }
}
