using RalreVia.Common.Planets;
using System.Collections.Generic;
using System.Linq;

namespace RalreVia.Common.ChartSearch
{
    /// <summary>JSON form of a <see cref="TFixedStarDefinition"/> inside a <see cref="ChartPointDto"/>.</summary>
    internal class FixedStarDefinitionDto
    {
        public string TraditionalName { get; set; } = "";
        public string NomenclatureName { get; set; } = "";
        public float Magnitude { get; set; }

        /// <summary>
        /// A null star gives a null DTO, so a point without a star definition keeps that member
        /// null in the JSON.
        /// </summary>
        public static FixedStarDefinitionDto? FromFixedStarDefinition(TFixedStarDefinition? star) => star == null ? null : new()
        {
            TraditionalName = star.starTraditionalName,
            NomenclatureName = star.starNomenclatureName,
            Magnitude = star.magnitude,
        };

        public TFixedStarDefinition ToFixedStarDefinition() => new()
        {
            starTraditionalName = TraditionalName,
            starNomenclatureName = NomenclatureName,
            magnitude = Magnitude,
        };
    }

    /// <summary>JSON form of a <see cref="TArabicPartDefinition"/> inside a <see cref="ChartPointDto"/>.</summary>
    internal class ArabicPartDefinitionDto
    {
        public string Prefix { get; set; } = "";
        public string NameWithoutPrefix { get; set; } = "";
        public string Interpretation { get; set; } = "";
        /// <summary>
        /// Enums are stored as their int values, so renumbering DayNightType, PartRulershipType or
        /// ArabicPartComponentType changes the meaning of saved JSON.
        /// </summary>
        public int DayNightType { get; set; }
        public int RulershipType { get; set; }
        public List<ArabicPartComponentDto> Components { get; set; } = new();

        /// <summary>
        /// Nested parts are converted recursively with no depth limit, so a part must not contain
        /// itself, directly or through another part.
        /// </summary>
        public static ArabicPartDefinitionDto? FromArabicPartDefinition(TArabicPartDefinition? part) => part == null ? null : new()
        {
            Prefix = part.prefix,
            NameWithoutPrefix = part.nameWithoutPrefix,
            Interpretation = part.interpretation,
            DayNightType = (int)part.dayNightType,
            RulershipType = (int)part.rulershipType,
            Components = part.components.Select(c => new ArabicPartComponentDto
            {
                ComponentType = (int)c.componentType,
                Point = c.pointDefinition == null ? null : ChartPointDto.FromPoint(c.pointDefinition),
                NestedPart = FromArabicPartDefinition(c.nestedPart),
            }).ToList(),
        };

        /// <summary>
        /// The int-to-enum casts don't check range: a number with no matching member comes through
        /// as an undefined enum value, not as an error.
        /// </summary>
        public TArabicPartDefinition ToArabicPartDefinition() => new()
        {
            prefix = Prefix,
            nameWithoutPrefix = NameWithoutPrefix,
            interpretation = Interpretation,
            dayNightType = (DayNightType)DayNightType,
            rulershipType = (PartRulershipType)RulershipType,
            components = Components.Select(c => new TArabicPartComponent
            {
                componentType = (ArabicPartComponentType)c.ComponentType,
                pointDefinition = c.Point?.ToPoint(),
                nestedPart = c.NestedPart?.ToArabicPartDefinition(),
            }).ToList(),
        };
    }

    /// <summary>
    /// One term of a part's formula. Point and NestedPart are null when the source component has
    /// none, and ToArabicPartDefinition passes those nulls straight back.
    /// </summary>
    internal class ArabicPartComponentDto
    {
        public int ComponentType { get; set; }
        public ChartPointDto? Point { get; set; }
        public ArabicPartDefinitionDto? NestedPart { get; set; }
    }
}
