/*
 * Holds one Arabic part: its name, interpretation text, the operand components and how day and
 * night charts change it. The first three components form the formula that textDescription shows
 * as A + B - C. isSamePart compares two definitions by name, by those three components and by both
 * rule types.
 */
namespace RalreVia.Common.Planets;

using System.Collections.Generic;
using System.Text;

/// <summary>
/// Arabic part definition
/// </summary>
public class TArabicPartDefinition
{
    /// <summary>
    /// Used only by name; nameWithDayNightSuffix and TArabicPartComponent.textDescription use
    /// nameWithoutPrefix instead.
    /// </summary>
    public string prefix { get; set; } = "Lot of ";
    public string nameWithoutPrefix { get; set; } = "";
    public string interpretation { get; set; } = "";
    public IReadOnlyList<TArabicPartComponent> components { get; set; } = new List<TArabicPartComponent>();
    public DayNightType dayNightType { get; set; }
    public PartRulershipType rulershipType { get; set; }

    public TArabicPartDefinition()
    {
    }

    public TArabicPartDefinition(string nameWithoutPrefix, IReadOnlyList<TArabicPartComponent> components, DayNightType dayNight, PartRulershipType rulerships)
    {
        this.nameWithoutPrefix = nameWithoutPrefix;
        this.components = components;
        this.dayNightType = dayNight;
        this.rulershipType = rulerships;
    }

    /// <summary>
    /// With the default prefix, a nameWithoutPrefix of "Fortune" gives "Lot of Fortune".
    /// </summary>
    public string name => prefix + nameWithoutPrefix;

    /// <summary>
    /// Only the day-only and night-only types add a marker, and the prefix is never included.
    /// </summary>
    public string nameWithDayNightSuffix
    {
        get
        {
            switch (dayNightType)
            {
                case DayNightType.DayNight_DayOnly:
                    return nameWithoutPrefix + " [D]";
                case DayNightType.DayNight_NightOnly:
                    return nameWithoutPrefix + " [N]";
                default:
                    return nameWithoutPrefix;
            }
        }
    }

    /// <summary>
    /// Prefix and interpretation are ignored. Both sides need at least three components, and only
    /// the first three are compared, so extra components never change the result.
    /// </summary>
    public bool isSamePart(TArabicPartDefinition? other)
    {
        if (other == null)
        {
            return false;
        }

        if (this.nameWithoutPrefix != other.nameWithoutPrefix)
        {
            return false;
        }

        if (this.components.Count < 3 || other.components.Count < 3)
        {
            return false;
        }

        if (!this.components[0].isSameComponent(other.components[0]))
        {
            return false;
        }

        if (!this.components[1].isSameComponent(other.components[1]))
        {
            return false;
        }

        if (!this.components[2].isSameComponent(other.components[2]))
        {
            return false;
        }

        if (this.dayNightType != other.dayNightType)
        {
            return false;
        }

        if (this.rulershipType != other.rulershipType)
        {
            return false;
        }

        return true;
    }

    public string textDescription()
    {
        var sb = new StringBuilder();

        // Writes at most three components, adding the second and subtracting the third: labels X,
        // Y, Z give "X + Y - Z". With fewer components the formula is cut short, and with none
        // only the suffix remains.
        for (int i = 0; i < 3 && i < this.components.Count; i++)
        {
            if (i == 1)
            {
                sb.Append(" + ");
            }
            if (i == 2)
            {
                sb.Append(" - ");
            }

            sb.Append(this.components[i].textDescription());
        }

        // Every other day-night type adds nothing to the text.
        switch (this.dayNightType)
        {
            case DayNightType.DayNight_DayOnly:
                sb.Append(" (Daytime only)");
                break;
            case DayNightType.DayNight_NightOnly:
                sb.Append(" (Nighttime only)");
                break;
            case DayNightType.DayNight_ReverseArcAtNight:
                sb.Append(" (Reverse arc at night)");
                break;
            case DayNightType.DayNight_ShortestArc:
                sb.Append(" (Shortest arc)");
                break;
        }

        return sb.ToString();
    }
}
