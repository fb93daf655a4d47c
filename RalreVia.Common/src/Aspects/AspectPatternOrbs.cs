/*
 * Holds one candidate match of an aspect pattern: the definition it follows, one node of point
 * indexes per pattern node, and summary orb statistics in AspectPatternOrbData. The completion
 * checks read the node list against the definition. Equality compares instances node by node, and
 * tries rotations of the node order when the definition declares rotational symmetry.
 */
using System.Numerics;
using RalreVia.Common.Aspects;
using RalreVia.Common.Planets;


namespace RalreVia.Common.Aspects
{
    public class AspectPatternOrbData
    {
        public int numAspects { get; set; }
        public double orbMeanDeg { get; set; }
        public double orbMaxDeg { get; set; }
        public double orbNormalisedRatioMean { get; set; }
        public double orbNormalisedRatioRMS { get; set; }
        public double orbNormalisedRatioMax { get; set; }
    }
    
    public class AspectPatternInstance
    {
        public AspectPatternDefinition patternDefinition { get; private set; }
        public List<AspectPatternNode> patternNodes { get; set; } = new List<AspectPatternNode>();
        public AspectPatternOrbData patternOrbData { get; private set; } = new AspectPatternOrbData();
        public int patternElementsFulfilledCount { get; private set; }

        public AspectPatternInstance(AspectPatternDefinition definition)
        {
            patternDefinition = definition;
        }
        
        public bool primaryElementsComplete
        {
            get
            {
                // Requires patternNodes to hold at least numNodes entries already. A node with no
                // points means the pattern is not yet filled.
                for (int a = 0; a < patternDefinition.numNodes; a++)
                {
                    if (patternNodes[a].pointIndexes.Count == 0)
                        return false;
                }
                return true;
            }
        }

        public bool extraElementsComplete
        {
            get
            {
                return patternElementsFulfilledCount == patternDefinition.extraElements.Count;
            }
        }

        public bool isEqualTo(
            AspectPatternInstance otherInstance,
            int offset)
        {
            for (int a = 0; a < patternNodes.Count; a++)
            {
                // The offset rotates the comparison. With three nodes and offset 1, node 0 is
                // matched to the other's node 1, node 1 to node 2, and node 2 to node 0.
                int b = (a + offset) % patternNodes.Count;
                if (!patternNodes[a].isEqualTo(otherInstance.patternNodes[b]))
                    return false;
            }
            return true;
        }

        public bool isEqualTo(AspectPatternInstance otherInstance)
        {
            // Definitions are compared by reference, so instances that use separate definition
            // objects never match, even if the objects are equal.
            if (patternDefinition != otherInstance.patternDefinition)
                return false;
            // A symmetry value of 0 means only the unrotated node order is compared.
            if (patternDefinition.hasRotationalSymmetryHarmonic == 0)
                return isEqualTo(otherInstance, 0);

            // Try all offsets
            for (int a = 0; a < patternNodes.Count; a++)
            {
                if (isEqualTo(otherInstance, a))
                    return true;
            }
            return false;
        }
    }
}
