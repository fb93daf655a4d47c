/*
 * Describes an aspect pattern as a set of elements, each requiring a given aspect between two of
 * the pattern's nodes. The definition lists the required elements and the extra elements.
 * matchingAspectInGrid reads the aspect found for two chart points from an aspect grid and applies
 * the element's direction requirement.
 */
using System.Numerics;
using RalreVia.Common.Planets;
using RalreVia.Common.Aspects;


namespace RalreVia.Common.Aspects
{

    public class AspectPatternElement
    {
        public TAspectID aspectID { get; set; }
        /// <summary>
        /// Selects which side of the pair the second point must lie on. It applies only to aspects
        /// other than conjunction and opposition.
        /// </summary>
        public bool p2IsBehind { get; set; }
        public int node1Index { get; set; }
        public int node2Index { get; set; }

        public AspectPatternElement()
        {
        }
        public AspectPatternElement(
            TAspectID aspectID, 
            int node1Index, 
            int node2Index)
        {
            this.aspectID = aspectID;
            this.node1Index = node1Index;
            this.node2Index = node2Index;
            p2IsBehind = false;
        }


        public TFoundAspectWithPoints? matchingAspectInGrid(
            TAspectInfoGrid aspectInfoGrid,
            int pointIndex1, int pointIndex2)
        {
            var aspInfo = aspectInfoGrid.foundAspectForPointIndex1(pointIndex1, pointIndex2);
            if (aspInfo is {anAspectWasFound: true})
            {
                switch (aspInfo.aspectID)
                {
                    case TAspectID.Conjunction:
                    case TAspectID.Opposition:
                        break;

                    default:
                        // Conjunction and opposition have no direction. For other aspects, an
                        // angle under 180 counts as found only when p2IsBehind is false, and an
                        // angle of 180 or more only when it is true.
                        if (aspInfo.angle < 180)
                            aspInfo.anAspectWasFound = !p2IsBehind;
                        else
                            aspInfo.anAspectWasFound = p2IsBehind;
                        break;
                }
            }

            return aspInfo;
        }
    }

    public class AspectPatternDefinition
    {
        public int patternID { get; set; }
        public string name { get; set; } = "Unnamed";
        public string abbr { get; set; } = "?";
        public bool isEnabled { get; set; } = true;
        public bool isClosedPattern { get; set; } = true;
        public List<AspectPatternElement> elements { get; set; } = new List<AspectPatternElement>();
        public List<AspectPatternElement> extraElements { get; set; } = new List<AspectPatternElement>();
        public int hasRotationalSymmetryHarmonic { get; set; }
        public int isStelliumWithMinPointCount { get; set; }

        public int numNodes
        {
            get
            {
                // A closed pattern's elements form a loop, so a three-element triangle has three
                // nodes. An open chain of two elements links three nodes.
                if (isClosedPattern)
                    return (int)elements.Count;
                else
                    return (int)(elements.Count + 1);
                
            }
        }
    }
}
