/*
 * Decides whether a found aspect between two chart points passes one test, chosen by filterType.
 * The factory methods build point filters, and other kinds are set up through the properties
 * before passesWithFoundAspect is called. Only the properties that match the current filterType
 * are read, so the others have no effect.
 */
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Planets;

namespace RalreVia.Common.Aspects;

public class AspectFilter
{
    public AspectFilterType filterType { get; set; }
    
    /// <summary>
    /// The found aspect's orb, as a proportion of its maximum orb, is compared against this value.
    /// The default of 1.0 admits any proportion up to 1.
    /// </summary>
    public float maxRatioOrb { get; set; } = 1.0f;  // 0 to 1
    public float maxOrbDegs { get; set; } = 100.0f;
    
    public int  harmonic { get; set; }

    public AspectFilterASFlag   appSepFlag { get; set; }
    
    public TAspectDefn? aspectDefn { get; set; }
    /// <summary>
    /// Read only when pointDefinitions is null or empty. In that case an aspect passes if either
    /// point matches.
    /// </summary>
    public TChartPointDefinition? pointDefinition { get; set; }
    /// <summary>
    /// A non-empty list takes precedence over pointDefinition and requires both points to match
    /// some entry.
    /// </summary>
    public IReadOnlyList<TChartPointDefinition>? pointDefinitions { get; set; }

    public static AspectFilter aspectFilterWithPoint(TChartPointDefinition pointDefinition)
    {
        return new AspectFilter
        {
            filterType = AspectFilterType.AFA_Point,
            pointDefinition = pointDefinition
        };
    }

    public static AspectFilter aspectFilterWithPoints(IReadOnlyList<TChartPointDefinition> pointDefinitions)
    {
        return new AspectFilter
        {
            filterType = AspectFilterType.AFA_Point,
            pointDefinitions = pointDefinitions
        };
    }

    public bool passesWithFoundAspect(TFoundAspect foundAspect, 
        TChartPoint point1, TChartPoint point2)
    {
        // An aspect that was not found fails every filter type, including AFA_None.
        if (!foundAspect.anAspectWasFound)
            return false;
            
        switch (filterType)
        {
            case AspectFilterType.AFA_None:
                return true;
                
            case AspectFilterType.AFA_Point:
                if (pointDefinitions != null && pointDefinitions.Count > 0)
                {
                    var point1Matches = false;
                    var point2Matches = false;
                    foreach (var def in pointDefinitions)
                    {
                        // Each point may match a different entry. An aspect between two listed
                        // points passes, but one between a listed and an unlisted point does not.
                        point1Matches = point1Matches || point1.isSamePoint(def);
                        point2Matches = point2Matches || point2.isSamePoint(def);
                    }
                    return point1Matches && point2Matches;
                }
                else if (pointDefinition != null)
                {
                    return point1.isSamePoint(pointDefinition) || point2.isSamePoint(pointDefinition);
                }
                return false;
                
            case AspectFilterType.AFA_AppSep:
                switch (appSepFlag)
                {
                    case AspectFilterASFlag.ASFlag_All:
                        return true;
                    case AspectFilterASFlag.ASFlag_AppOnly:
                        return foundAspect.isApplying;
                    case AspectFilterASFlag.ASFlag_SepOnly:
                        return !foundAspect.isApplying;
                    default:
                        return true;
                }
                
            case AspectFilterType.AFA_PercentOrb:
                return foundAspect.orbProportionOfMax <= maxRatioOrb;
                
            case AspectFilterType.AFA_AbsOrb:
                return foundAspect.orbDegs <= maxOrbDegs;
                
            // Passes when the aspect angle is a whole multiple of 360/harmonic. With harmonic 4
            // the step is 90, so a 180 opposition gives 2.0 and passes, while a 120 trine gives
            // 1.333 and fails.
            case AspectFilterType.AFA_Harmonic:
                // Get harmonic angle & remainder
                double harmAngle = 360.0 / harmonic;
                double remainder = foundAspect.aspectDefn.Angle / harmAngle;
                
                // Check aspect angle
                return Math.Abs(remainder - Math.Truncate(remainder)) < 0.001;

            case AspectFilterType.AFA_Aspect:
                // With no aspectDefn set, the target angle falls back to 0, so only aspects whose
                // angle is within 0.01 of zero pass.
                return Math.Abs(foundAspect.aspectDefn.Angle - (aspectDefn?.Angle ?? 0.0)) < 0.01;

            default:
                return false;
        }
    }
}
