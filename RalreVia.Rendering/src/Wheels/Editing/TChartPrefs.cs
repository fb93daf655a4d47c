/*
 * Defines the choices for editing wheel rings: ring kinds, point-ring labelling, cusp and glyph
 * styles, special division intervals and position ratio items. RingType_Count is 13 and counts
 * RingType_Uncreated. TCuspStyle and TGlyphType start at 1, so their default value 0 matches no
 * named member. TDivIntervalSpecial uses explicit, non-contiguous values.
 */
using RalreVia.Common;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Planets;

namespace RalreVia.Rendering.Wheels.Editing
{
    public enum RingType
    {
        RingType_Points = 0,
        RingType_ZodiacDial,
        RingType_HouseCuspLines,
        RingType_HouseCuspAnnotation,
        RingType_HouseNumbers,
        RingType_Aspects,
        RingType_RulersSigns,
        RingType_RulersDecanates,
        RingType_RulersTermsPtolemaic,
        RingType_RulersTermsEgyptian,
        RingType_RulersTriplicities,
        RingType_LunarMansions,
        RingType_Uncreated,
        RingType_Count
    }

    public enum PointsRingType
    {
        PointsRingType_PointsOnly = 0,
        PointsRingType_PointsDegrees,
        PointsRingType_PointsDegreesMinutes,
        PointsRingType_PointsDegreesMinutesRetros,
        PointsRingType_PointsDegreesRetros,
        PointsRingType_PointsRetros
    }

    public enum TCuspStyle
    {
        /// <summary>
        /// Numbering starts at 1, so an unassigned field of this type holds 0, which has no name.
        /// </summary>
        CuspStyleNone = 1,
        CuspStyleCrystal,
        CuspStyleTeardrop,
        CuspStyleLotus
    }

    public enum TGlyphType
    {
        /// <summary>
        /// Also starts at 1, running to 11 for GlyphTypeRulerRotatedAbbr.
        /// </summary>
        GlyphTypeNone = 1,
        GlyphTypeVertical,
        GlyphTypeRotated,
        GlyphTypeNumbers,
        GlyphTypeVerticalAbbr,
        GlyphTypeRotatedAbbr,
        GlyphTypeRotatedNumbers,
        GlyphTypeRulerVertical,
        GlyphTypeRulerRotated,
        GlyphTypeRulerVerticalAbbr,
        GlyphTypeRulerRotatedAbbr
    }

    public enum TDivIntervalSpecial
    {
        divDecanates = 10,
        divSigns = 30,
        divTermsPtolemaic = 351,
        divTermsEgyptian = 352,
        divTriplicities = 353,
        divLunarMansions = 354
    }

    public enum TPosRatioItem
    {
        posGlyph = 0,
        posDegs,
        posSign,
        posMins,
        posRetro
    }
}
