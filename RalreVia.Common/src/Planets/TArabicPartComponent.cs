/*
 * Describes one operand of an Arabic part formula: a chart point, the ruler of a chart point,
 * another part nested inside, or a prenatal new moon or syzygy marker. The static factories set
 * componentType and the matching field; the ruler factories build a point component and then
 * overwrite its type. isSameComponent compares two operands by type and payload, recursing into
 * TArabicPartDefinition.isSamePart for nested parts. textDescription gives the short label that
 * the definition's own textDescription joins into a formula.
 */
namespace RalreVia.Common.Planets;

using System;

/// <summary>
/// Component of an Arabic Part
/// </summary>
public class TArabicPartComponent
{
    /// <summary>
    /// Decides which of pointDefinition and nestedPart is meaningful; the other stays null, and
    /// both stay null for the lunar phase types.
    /// </summary>
    public ArabicPartComponentType componentType { get; set; }
    public TChartPointDefinition? pointDefinition { get; set; }
    public TArabicPartDefinition? nestedPart { get; set; }

    public TArabicPartComponent()
    {
    }

    /// <summary>
    /// Accepts only points, fixed points, house cusps and sign boundaries. Any other point type
    /// throws ArgumentException, so the factories built on this constructor throw too.
    /// </summary>
    public TArabicPartComponent(TChartPointDefinition pointDefinition)
    {
        switch (pointDefinition.pointType)
        {
            case TChartPointType.CP_Point:
            case TChartPointType.CP_FixedPoint:
            case TChartPointType.CP_HouseCusp:
            case TChartPointType.CP_SignBoundary:
                this.componentType = ArabicPartComponentType.ArabicPartComponent_Point;
                this.pointDefinition = pointDefinition;
                break;
            default:
                throw new ArgumentException($"Invalid pointDefinition type for arabic part component: {pointDefinition.pointType}", nameof(pointDefinition));
        }
    }

    public TArabicPartComponent(TArabicPartDefinition part)
    {
        this.componentType = ArabicPartComponentType.ArabicPartComponent_NestedArabicPart;
        this.nestedPart = part;
    }

    public static TArabicPartComponent componentWithPointID(int pointID)
    {
        var pointDef = TChartPointDefinition.AsPoint(pointID);
        return new TArabicPartComponent(pointDef);
    }

    /// <summary>
    /// Keeps the point definition but marks the component as that point's ruler, so isSameComponent
    /// and textDescription treat it as a ruler.
    /// </summary>
    public static TArabicPartComponent componentWithPointIDRuler(int pointID)
    {
        var pointDef = TChartPointDefinition.AsPoint(pointID);
        var result = new TArabicPartComponent(pointDef);
        result.componentType = ArabicPartComponentType.ArabicPartComponent_PointsRuler;
        return result;
    }

    public static TArabicPartComponent componentWithHouseCusp(int cusp)
    {
        var pointDef = TChartPointDefinition.AsHouseCusp(cusp);
        return new TArabicPartComponent(pointDef);
    }

    /// <summary>
    /// Same as componentWithHouseCusp, but the component stands for the ruler of that cusp.
    /// </summary>
    public static TArabicPartComponent componentWithHouseCuspRuler(int cusp)
    {
        var pointDef = TChartPointDefinition.AsHouseCusp(cusp);
        var result = new TArabicPartComponent(pointDef);
        result.componentType = ArabicPartComponentType.ArabicPartComponent_PointsRuler;
        return result;
    }

    public static TArabicPartComponent componentWithPart(TArabicPartDefinition part)
    {
        return new TArabicPartComponent(part);
    }

    public static TArabicPartComponent componentWithPrenatalNewMoon()
    {
        var result = new TArabicPartComponent();
        result.componentType = ArabicPartComponentType.ArabicPartComponent_PrenatalLunarPhaseNew;
        return result;
    }

    public static TArabicPartComponent componentWithPrenatalSyzygy()
    {
        var result = new TArabicPartComponent();
        result.componentType = ArabicPartComponentType.ArabicPartComponent_PrenatalLunarPhaseSyzygy;
        return result;
    }

    public bool isSameComponent(TArabicPartComponent? other)
    {
        if (other == null)
        {
            return false;
        }

        if (this.componentType != other.componentType)
        {
            return false;
        }

        // The lunar phase types carry no payload, so two components of the same such type are
        // equal once the type check passes.
        switch (this.componentType)
        {
            case ArabicPartComponentType.ArabicPartComponent_Point:
            case ArabicPartComponentType.ArabicPartComponent_PointsRuler:
                // A null point or part on this side makes the result false, even when the other
                // side is also null.
                if (this.pointDefinition == null || !this.pointDefinition.isSamePoint(other.pointDefinition))
                {
                    return false;
                }
                break;
            case ArabicPartComponentType.ArabicPartComponent_NestedArabicPart:
                if (this.nestedPart == null || !this.nestedPart.isSamePart(other.nestedPart))
                {
                    return false;
                }
                break;
        }

        return true;
    }

    /// <summary>
    /// Missing payloads render as empty text instead of throwing; a ruler of a point whose abbrFull
    /// is X renders as "Ruler X".
    /// </summary>
    public string textDescription()
    {
        switch (this.componentType)
        {
            case ArabicPartComponentType.ArabicPartComponent_Point:
                return this.pointDefinition?.abbrFull ?? "";
            case ArabicPartComponentType.ArabicPartComponent_PointsRuler:
                return "Ruler " + (this.pointDefinition?.abbrFull ?? "");
            case ArabicPartComponentType.ArabicPartComponent_PrenatalLunarPhaseNew:
                return "NewMoon";
            case ArabicPartComponentType.ArabicPartComponent_PrenatalLunarPhaseSyzygy:
                return "Syzygy";
            case ArabicPartComponentType.ArabicPartComponent_NestedArabicPart:
                return this.nestedPart?.nameWithoutPrefix ?? "";
            default:
                return "";
        }
    }
}
