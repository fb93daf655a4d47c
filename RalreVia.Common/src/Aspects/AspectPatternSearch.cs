/*
 * Finds every occurrence of one aspect pattern definition among a chart's points, taking all
 * knowledge of which pairs are in aspect from the aspect grid. The constructor stores the
 * definition, grid and points and runs findPatternInstances at once, so patternInstances is
 * complete when construction returns. The search starts a depth-first walk from each point in
 * turn, adding one point per ring element until the ring closes, then checks the extra elements
 * and widens each node with points conjunct to it. Duplicate instances are then dropped, each
 * node's points are ordered by longitude, and orb statistics are totalled per instance. Stellia
 * take a separate path that groups mutually conjunct points.
 */
using RalreVia.Common.Planets;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalreVia.Common.Aspects
{
    public class AspectPatternSearch
    {
        /// <summary>
        /// Set once by the constructor; every step of the search reads it.
        /// </summary>
        public AspectPatternDefinition? patternDefinition {get; private set;}

        /// <summary>
        /// Each instance holds one node per definition node, in node order. A node can hold several
        /// conjunct points once it has been widened.
        /// </summary>
        public List<AspectPatternInstance> patternInstances { get; private set; } = new List<AspectPatternInstance>();

        /// <summary>
        /// Every aspect test goes through foundAspectExForPointIndex1 on this grid. It may return
        /// null, and each caller treats null as no aspect.
        /// </summary>
        private TAspectInfoGridSingleChart _aspectInfoGrid;
        private TChartPoints _chartPoints;

        /// <summary>
        /// When false, the search stops after the first recorded instance. findPatternInstances
        /// sets it to true before searching, so every starting point is tried.
        /// </summary>
        private bool _allowMultiple;
        /// <summary>
        /// Counts instances recorded by the recursive search; only the stop check for
        /// _allowMultiple reads it.
        /// </summary>
        private int _numPatterns;
        /// <summary>
        /// Number of points the walk must collect before it tries to close the ring.
        /// </summary>
        private int _requiredPoints;

        public AspectPatternSearch(AspectPatternDefinition definition, TAspectInfoGridSingleChart aspectInfoGrid, TChartPoints chartPoints)
        {
            patternDefinition = definition;
            _aspectInfoGrid = aspectInfoGrid;
            _chartPoints = chartPoints;
            findPatternInstances();
        }

        /// <summary>
        /// Returns true when at least one instance survives. Neither patternInstances nor
        /// _numPatterns is reset here, so a repeat call appends to the instances found by the
        /// constructor's call.
        /// </summary>
        public bool findPatternInstances()
        {
            _allowMultiple = true;
            _requiredPoints = patternDefinition.numNodes;

            // Each chart point is tried as node 0. The recursion returns at its first complete
            // match, so a starting point adds at most one ring instance. The same ring reached
            // from another starting point, or the same stellium found on every pass, is removed
            // below.
            for (int x = 0; x < _chartPoints.points.Count; x++)
            {
                List<int> points = new List<int> { x };
                findPatternInstanceRecursive(points);
                if (!_allowMultiple && patternInstances.Count >= 1)
                    break;
            }
            // Scans backwards and compares each instance only with earlier ones, so the first copy
            // is kept and removing at x never shifts the entries still to be compared. With two
            // instances, x starts at 1 and one comparison is made.
            if (patternInstances.Count > 1) // remove duplicates
            {
                int x = patternInstances.Count - 1;
                do
                {
                    for (int y = 0; y < x; y++)
                    {
                        if (patternInstances[x].isEqualTo(patternInstances[y]))
                        {
                            patternInstances.RemoveAt(x);
                            break;
                        }
                    }
                    x--;
                }
                while (x > 0);
            }
            if (patternInstances.Count > 1) // remove duplicates
            {
                int x = patternInstances.Count - 1;
                do
                {
                    for (int y = 0; y < x; y++)
                    {
                        if (patternInstances[x].isEqualTo(patternInstances[y]))
                        {
                            patternInstances.RemoveAt(x);
                            break;
                        }
                    }
                    x--;
                }
                while (x > 0);
            }

            //sort node points, most westerly first
            foreach (AspectPatternInstance instance in patternInstances)
            {
                foreach (AspectPatternNode node in instance.patternNodes)
                {
                    // Both sentinels lie outside 0 to 360, so the first point replaces both of
                    // them.
                    double mostWesterly = 360 + 1;
                    double mostEasterly = -1;

                    foreach (int pointIndex in node.pointIndexes)
                    {
                        double lon = _chartPoints.points[pointIndex].positionCelestial.longitude;
                        if (lon < mostWesterly)
                            mostWesterly = lon;
                        if (lon > mostEasterly)
                            mostEasterly = lon;
                    }

                    // The node is ordered by each point's range180 offset from this ShortArcMP
                    // value of the extreme longitudes, not by raw longitude. A single-point node
                    // is left as it is.
                    double mean = AngleMath.ShortArcMP(mostWesterly, mostEasterly);
                    node.pointIndexes.Sort((a, b) => AngleMath.range180(_chartPoints.points[a].positionCelestial.longitude - mean).CompareTo(AngleMath.range180(_chartPoints.points[b].positionCelestial.longitude - mean)));
                }
            }

            //assess pattern orbs
            foreach (AspectPatternInstance instance in patternInstances)
            {
                double maxOrb = 0;
                double totOrb = 0;

                double maxNormalisedOrb = 0;
                double totNormalisedOrb = 0;
                double totSquaredNormalisedOrb = 0;

                // A stellium has one node, so every unordered pair in it is scored, and only
                // conjunctions count. Example: four points give six pairs.
                if (instance.patternDefinition.isStelliumWithMinPointCount > 0)
                {
                    AspectPatternNode node = instance.patternNodes[0];
                    for (int ix = 0; ix < node.pointIndexes.Count; ++ix)
                    {
                        int index1 = node.pointIndexes[ix];
                        for (int iy = ix + 1; iy < node.pointIndexes.Count; ++iy)
                        {
                            int index2 = node.pointIndexes[iy];
                            if (index1 != index2)
                            {
                                TFoundAspectWithPoints aspectEx = _aspectInfoGrid.foundAspectExForPointIndex1(index1, index2);
                                if (aspectEx != null)
                                    if (aspectEx.anAspectWasFound && aspectEx.aspectID == TAspectID.Conjunction)
                                    {
                                        ++instance.patternOrbData.numAspects;

                                        double orb = Math.Abs(aspectEx.orbDegs);
                                        if (orb > maxOrb)
                                            maxOrb = orb;
                                        totOrb += orb;

                                        if (aspectEx.orbProportionOfMax > maxNormalisedOrb)
                                            maxNormalisedOrb = aspectEx.orbProportionOfMax;
                                        totNormalisedOrb += aspectEx.orbProportionOfMax;
                                        totSquaredNormalisedOrb += aspectEx.orbProportionOfMax * aspectEx.orbProportionOfMax;
                                    }
                            }
                        }
                    }
                }
                else
                {
                    // For other patterns, every pair of points across the two nodes of each
                    // element is scored. A node widened to two points doubles the pairs for each
                    // element touching it, and any found aspect is counted here whatever its type.
                    foreach (AspectPatternElement element in instance.patternDefinition.elements)
                    {
                        if (element.aspectID != TAspectID.NoAspect)
                        {
                            foreach (int index1 in instance.patternNodes[element.node1Index].pointIndexes)
                            {
                                foreach (int index2 in instance.patternNodes[element.node2Index].pointIndexes)
                                {
                                    TFoundAspectWithPoints aspectEx = _aspectInfoGrid.foundAspectExForPointIndex1(index1, index2);
                                    if (aspectEx != null)
                                        if (aspectEx.anAspectWasFound)
                                        {
                                            ++instance.patternOrbData.numAspects;

                                            double orb = Math.Abs(aspectEx.orbDegs);
                                            if (orb > maxOrb)
                                                maxOrb = orb;
                                            totOrb += orb;

                                            if (aspectEx.orbProportionOfMax > maxNormalisedOrb)
                                                maxNormalisedOrb = aspectEx.orbProportionOfMax;
                                            totNormalisedOrb += aspectEx.orbProportionOfMax;
                                            totSquaredNormalisedOrb += aspectEx.orbProportionOfMax * aspectEx.orbProportionOfMax;
                                        }
                                }
                            }
                        }
                    }
                    // Extra elements are scored the same way, so their aspects also feed the
                    // averages below.
                    foreach (AspectPatternElement element in instance.patternDefinition.extraElements)
                    {
                        if (element.aspectID != TAspectID.NoAspect)
                        {
                            foreach (int index1 in instance.patternNodes[element.node1Index].pointIndexes)
                            {
                                foreach (int index2 in instance.patternNodes[element.node2Index].pointIndexes)
                                {
                                    TFoundAspectWithPoints aspectEx = _aspectInfoGrid.foundAspectExForPointIndex1(index1, index2);
                                    if (aspectEx != null)
                                        if (aspectEx.anAspectWasFound)
                                        {
                                            ++instance.patternOrbData.numAspects;

                                            double orb = Math.Abs(aspectEx.orbDegs);
                                            if (orb > maxOrb)
                                                maxOrb = orb;
                                            totOrb += orb;
                                            if (aspectEx.orbProportionOfMax > maxNormalisedOrb)
                                                maxNormalisedOrb = aspectEx.orbProportionOfMax;
                                            totNormalisedOrb += aspectEx.orbProportionOfMax;
                                            totSquaredNormalisedOrb += aspectEx.orbProportionOfMax * aspectEx.orbProportionOfMax;
                                        }
                                }
                            }
                        }
                    }
                }
                // The averages divide by the number of aspects counted. Example: normalised orbs
                // of 0.2 and 0.4 give a mean of 0.3, an RMS of sqrt((0.04 + 0.16) / 2) ≈ 0.316 and
                // a max of 0.4, so the RMS weights the wider orb more than the mean does.
                instance.patternOrbData.orbMeanDeg = totOrb / instance.patternOrbData.numAspects;
                instance.patternOrbData.orbMaxDeg = maxOrb;

                instance.patternOrbData.orbNormalisedRatioMean = totNormalisedOrb / instance.patternOrbData.numAspects;
                instance.patternOrbData.orbNormalisedRatioRMS = Math.Sqrt(totSquaredNormalisedOrb / instance.patternOrbData.numAspects);
                instance.patternOrbData.orbNormalisedRatioMax = maxNormalisedOrb;
            }
            return patternInstances.Count > 0;
        }


        /// <summary>
        /// Extends the chain in pointsSoFar by one point per call, keeping pointsSoFar[i] as the
        /// point for node i. It returns true as soon as one complete instance is recorded, and on
        /// every false path it leaves the caller's list as it found it.
        /// </summary>
        private bool findPatternInstanceRecursive(List<int> pointsSoFar)
        {
            if (!_allowMultiple && _numPatterns >= 1)
                return false;

            //stellium
            if (patternDefinition.isStelliumWithMinPointCount > 0)
            {
                // pointsSoFar is not used here. Every chart point seeds a group in turn, so one
                // call records every stellium, and the call from each outer starting point records
                // them all again.
                bool found = false;

                for (int x = 0; x < _chartPoints.points.Count; x++)
                {
                    AspectPatternNode node = new AspectPatternNode();
                    node.addPointToNode(x);
                    // A candidate joins only if it is conjunct with every point already in the
                    // group. The group is therefore built greedily and depends on the order in
                    // which points are tried.
                    for (int y = 0; y < _chartPoints.points.Count; y++)
                    {
                        if (y != x)
                        {
                            bool isMatching = true;
                            foreach (int index in node.pointIndexes)
                            {
                                TFoundAspectWithPoints aspectEx = _aspectInfoGrid.foundAspectExForPointIndex1(y, index);
                                if (aspectEx == null || !aspectEx.anAspectWasFound || aspectEx.aspectID != TAspectID.Conjunction)
                                {
                                    isMatching = false;
                                    break;
                                }
                            }
                            if (isMatching)
                            {
                                node.addPointToNode(y);
                            }
                        }
                    }
                    // Example: with a minimum of 3, a seed conjunct with two points that are also
                    // conjunct with each other makes a three-point group and an instance. A seed
                    // with only one conjunction does not.
                    if (node.pointIndexes.Count >= patternDefinition.isStelliumWithMinPointCount)
                    {
                        _numPatterns++;
                        AspectPatternInstance instance = new AspectPatternInstance(patternDefinition);
                        instance.patternNodes.Add(node);
                        patternInstances.Add(instance);
                        found = true;
                    }
                }
                if (found)
                    return true;
                return false;
            }
            //all other patterns
            else
            {
                // For an open pattern the chain is complete once it holds one point per node, and
                // no closing aspect is required.
                if (!patternDefinition.isClosedPattern && pointsSoFar.Count == _requiredPoints)
                {
                    if (extraElementsAllFound(pointsSoFar))
                    {
                        _numPatterns++;
                        AspectPatternInstance instance = new AspectPatternInstance(patternDefinition);
                        foreach (int idx in pointsSoFar)
                        {
                            AspectPatternNode patternNode = new AspectPatternNode();
                            patternNode.addPointToNode(idx);
                            instance.patternNodes.Add(patternNode);
                        }
                        addFurtherValidNodePoints(instance);
                        patternInstances.Add(instance);
                        return true;
                    }
                    return false;
                }

                // Element i links point i to point i + 1, so the element to test is the one
                // leaving the last chosen point. Example: with pointsSoFar [5, 8], element 1 is
                // tested from point 8 to each candidate.
                int index = pointsSoFar.Count - 1;
                AspectPatternElement element = patternDefinition.elements[index];

                int lastIndex = pointsSoFar[pointsSoFar.Count - 1];

                for (int y = 0; y < _chartPoints.points.Count; y++)
                {
                    if (y != lastIndex)
                    {
                        if (aspectInfoMatchesElement(element, lastIndex, y))
                        {
                            if (pointsSoFar.Count == _requiredPoints)
                            {
                                // With every node chosen, a closed pattern needs the last element
                                // to lead back to the first point, while an open pattern needs a
                                // different point.
                                bool isTheSame = pointsSoFar[0] == y;

                                if ((patternDefinition.isClosedPattern && isTheSame) || (!patternDefinition.isClosedPattern && !isTheSame))
                                {
                                    if (extraElementsAllFound(pointsSoFar))
                                    {
                                        _numPatterns++;
                                        AspectPatternInstance instance = new AspectPatternInstance(patternDefinition);
                                        foreach (int idx in pointsSoFar)
                                        {
                                            AspectPatternNode node = new AspectPatternNode();
                                            node.addPointToNode(idx);
                                            instance.patternNodes.Add(node);
                                        }
                                        addFurtherValidNodePoints(instance);
                                        patternInstances.Add(instance);
                                        return true;
                                    }
                                    // The extras depend only on pointsSoFar and not on y, so once
                                    // they fail no other candidate can succeed.
                                    return false;
                                }
                            }
                            else
                            {
                                pointsSoFar.Add(y);
                                if(findPatternInstanceRecursive(pointsSoFar))
                                    return true;
                                // Backtracks when the deeper walk finds nothing, so pointsSoFar
                                // again holds only the current chain for the next candidate.
                                pointsSoFar.RemoveAt(pointsSoFar.Count - 1);
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Widens the node at the start of each non-conjunction element, so a conjunct group can
        /// stand in one node. A candidate joins only if it is conjunct with every point already
        /// there and matches the element against every point of the element's second node. It must
        /// also match the previous element from every point of that element's first node, and each
        /// extra element touching the node.
        /// </summary>
        private void addFurtherValidNodePoints(AspectPatternInstance instance)
        {
            for (int index = 0; index < instance.patternDefinition.elements.Count; index++)
            {
                AspectPatternElement element = instance.patternDefinition.elements[index];
                if (element.aspectID != TAspectID.Conjunction)
                {
                    AspectPatternNode node1 = instance.patternNodes[element.node1Index];
                    AspectPatternNode node2 = instance.patternNodes[element.node2Index];

                    // The node grows as candidates are accepted, so a later candidate must also be
                    // conjunct with points added earlier in this loop.
                    for (int y = 0; y < _chartPoints.points.Count; y++)
                    {
                        if (!node1.pointIndexes.Contains(y))
                        {
                            //check if conjunct with all node1 points
                            bool isMatching = true;
                            foreach (int index1 in node1.pointIndexes)
                            {
                                TFoundAspectWithPoints aspectEx = _aspectInfoGrid.foundAspectExForPointIndex1(y, index1);
                                if (aspectEx == null || !aspectEx.anAspectWasFound || aspectEx.aspectID != TAspectID.Conjunction)
                                {
                                    isMatching = false;
                                    break;
                                }
                            }
                            if (isMatching)
                            {
                                //check node2 points
                                isMatching = true;
                                foreach (int index2 in node2.pointIndexes)
                                {
                                    if (!aspectInfoMatchesElement(element, y, index2))
                                    {
                                        isMatching = false;
                                        break;
                                    }
                                }
                                if (isMatching)
                                {
                                    //check previous element
                                    int index2 = (index + instance.patternDefinition.elements.Count - 1) % instance.patternDefinition.elements.Count;
                                    AspectPatternElement element2 = instance.patternDefinition.elements[index2];
                                    AspectPatternNode node1_2 = instance.patternNodes[element2.node1Index];
                                    isMatching = true;
                                    foreach (int index1 in node1_2.pointIndexes)
                                    {
                                        if (!aspectInfoMatchesElement(element2, index1, y))
                                        {
                                            isMatching = false;
                                            break;
                                        }
                                    }
                                    if (isMatching)
                                    {
                                        //check extra pairs
                                        bool isMatch = true;
                                        // Each extra element is checked with y on whichever side
                                        // names the node being widened. y keeps its place as first
                                        // or second point, so the direction rule in
                                        // aspectInfoMatchesElement still applies.
                                        foreach (AspectPatternElement elementExtra in instance.patternDefinition.extraElements)
                                        {
                                            if (elementExtra.node1Index == element.node1Index)
                                            {
                                                AspectPatternNode node1Extra1 = instance.patternNodes[elementExtra.node1Index];
                                                AspectPatternNode node1Extra2 = instance.patternNodes[elementExtra.node2Index];
                                                if (node1Extra1.pointIndexes.Contains(y))
                                                    continue;
                                                foreach (int index1 in node1Extra2.pointIndexes)
                                                {
                                                    if (!aspectInfoMatchesElement(elementExtra, y, index1))
                                                    {
                                                        isMatch = false;
                                                        break;
                                                    }
                                                }
                                            }
                                            else if (elementExtra.node2Index == element.node1Index)
                                            {
                                                AspectPatternNode node1Extra1 = instance.patternNodes[elementExtra.node1Index];
                                                AspectPatternNode node1Extra2 = instance.patternNodes[elementExtra.node2Index];
                                                if (node1Extra2.pointIndexes.Contains(y))
                                                    continue;
                                                foreach (int index1 in node1Extra1.pointIndexes)
                                                {
                                                    if (!aspectInfoMatchesElement(elementExtra, index1, y))
                                                    {
                                                        isMatch = false;
                                                        break;
                                                    }
                                                }
                                            }
                                            if (!isMatch)
                                                break;
                                        }
                                        if (isMatch)
                                            node1.addPointToNode(y);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Node i of the chain is pointsSoFar[i], so each extra element is looked up by its node
        /// indexes. A definition with no extras always passes.
        /// </summary>
        private bool extraElementsAllFound(List<int> pointsSoFar)
        {
            foreach (AspectPatternElement element in patternDefinition.extraElements)
            {
                int pointIndex1 = pointsSoFar[element.node1Index];
                int pointIndex2 = pointsSoFar[element.node2Index];

                if (!aspectInfoMatchesElement(element, pointIndex1, pointIndex2))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The aspect types must be equal. Conjunction and opposition match in either direction;
        /// any other type matches only when isDexter equals the element's p2IsBehind, so swapping
        /// the two points can turn a match into a miss. A NoAspect element matches when the grid
        /// reports no aspect or returns null.
        /// </summary>
        private bool aspectInfoMatchesElement(AspectPatternElement element, int p1Index, int p2Index)
        {
                TFoundAspectWithPoints aspectEx = _aspectInfoGrid.foundAspectExForPointIndex1(p1Index, p2Index);

            if (aspectEx != null && aspectEx.anAspectWasFound)
            {
                if (aspectEx.aspectID == element.aspectID)
                {
                    switch (element.aspectID)
                    {
                        case TAspectID.Conjunction:
                        case TAspectID.Opposition:
                            {
                                return true;
                            }
                        default:
                            {
                                if (aspectEx.isDexter)
                                {
                                    if (element.p2IsBehind)
                                        return true;
                                }
                                else
                                {
                                    if (!element.p2IsBehind)
                                        return true;
                                }
                                return false;
                            }
                    }
                }
                return false;
            }
            else
            {
                if (element.aspectID == TAspectID.NoAspect)
                    return true;
            }
            return false;
        }
    }
}
