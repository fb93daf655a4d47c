/*
 * Fixed display-name arrays for triplicity, term, rulership, profection-base and
 * zodiacal-releasing options. Each label is identified only by its position, so the order of
 * entries matters to anything that indexes them.
 */
namespace RalreVia.Common.Dignities;

public static class DignityNames
{       
    public static readonly string[] DignityTripTypeNames = { "Ptolemy", "Lilly", "Dorothean"};
    public static readonly string[] DignityTermTypeNames = { "Ptolemy", "Egyptian", "User Defined" };
    public static readonly string[] RulershipTypeName = { "Modern", "Traditional", "Esoteric", "Hierarchical" };
    public static readonly string[] ProfectionBaseTypeNames = { "Ascendant", "Midheaven", "Sun", "Moon", "Lot of Fortune" };
    public static readonly string[] ZodiacalReleasingTypeNames = { "Lot of Spirit", "Lot of Fortune", "Lot of Eros" };

}
