/*
 * Maps an aspect's orb ratio, from 0 for exact to 1 for the widest allowed, to a line-thickness
 * multiplier and an alpha value. Each mapping is enabled by its own option flag. One shared
 * instance holds the settings, seeded from the application defaults when it is first accessed.
 */
using System.Numerics;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;

namespace RalreVia.Common.Aspects
{
    public class AspectHighlighting
    {
        private static AspectHighlighting? _shared;
        public static AspectHighlighting shared =>
            _shared ??= new AspectHighlighting();
            
        /// <summary>
        /// Drops the shared instance, so the next access to shared builds a new one that re-reads
        /// the default flags.
        /// </summary>
        public static void Reset()
        {
            _shared = null;
        }

        public AspectHighlightingOptionFlags highlightingOptionFlags { get; set; } = AppDefaults.shared.defAspectHighlightingFlags;
        
        public AspectHighlightingAlgorithm algorithm { get; set; } = AspectHighlightingAlgorithm.AspectHighlightingAlgorithm_Square;
        
        public float minThicknessMultiplier { get; set; } = 1.0f;
        public float maxThicknessMultiplier { get; set; } = 10.0f;

        public float minTranparencyAlphaRatio { get; set; } = 0.3f;
        public float maxTranparencyAlphaRatio { get; set; } = 1.0f;

        public bool setsThickness => (highlightingOptionFlags & AspectHighlightingOptionFlags.AspectHighlighting_Thickness) == AspectHighlightingOptionFlags.AspectHighlighting_Thickness;
        public bool setsTransparency => (highlightingOptionFlags & AspectHighlightingOptionFlags.AspectHighlighting_Transparency) == AspectHighlightingOptionFlags.AspectHighlighting_Transparency;

        /// <summary>
        /// Tighter orbs give thicker lines. With the square algorithm, an orb ratio of 0.5 gives
        /// (1-0.5)^2 = 0.25, so 1 + 0.25 × 9 = 3.25. Ratio 0 gives the maximum of 10 and ratio 1
        /// the minimum of 1. Any other algorithm value leaves the mapping linear.
        /// </summary>
        public float thicknessMultiplierForOrbRatio(float orbRatio)
        {
            if (!setsThickness)
                return 1.0f;
            
            // Range 0-1 to 1-0
            float rOrb = 1f - orbRatio;
            
            switch (algorithm)
            {
                case AspectHighlightingAlgorithm.AspectHighlightingAlgorithm_Square:
                    rOrb = rOrb * rOrb;
                    break;
                
                case AspectHighlightingAlgorithm.AspectHighlightingAlgorithm_FourthPower:
                    rOrb = (float)Math.Pow(rOrb, 4);
                    break;
                    
                default:
                    break;
            }
            
            float result = minThicknessMultiplier + rOrb * (maxThicknessMultiplier - minThicknessMultiplier);
            
            return result;
        }

        /// <summary>
        /// Wider orbs give lower alpha. With the square algorithm, a ratio of 0.25 takes a square
        /// root to 0.5, giving 1 - 0.5 × 0.7 = 0.65. Ratio 0 yields the maximum alpha and ratio 1
        /// the minimum.
        /// </summary>
        public float alphasValueForOrbRatio(float orbRatio)
        {
            if (!setsTransparency)
                return 1.0f;

            float aRatio = orbRatio;
            switch (algorithm)
            {
                case AspectHighlightingAlgorithm.AspectHighlightingAlgorithm_Square:
                    aRatio = (float)Math.Pow(aRatio, 0.5f);
                    break;
                    
                case AspectHighlightingAlgorithm.AspectHighlightingAlgorithm_FourthPower:
                    aRatio = (float)Math.Pow((double)aRatio, 0.25);
                    break;
                    
                default:
                    break;
            }
            
            float result = maxTranparencyAlphaRatio - aRatio * (maxTranparencyAlphaRatio - minTranparencyAlphaRatio);
            
            return result;
        }
    }
}
