/*
 * Holds the chart point indexes assigned to one node of an aspect pattern as a list without
 * duplicates, and compares nodes without regard to order.
 */
using System.Collections.Generic;

namespace RalreVia.Common.Aspects
{

    public class AspectPatternNode
    {
        public List<int> pointIndexes { get; set; } = new List<int>();

        /// <summary>
        /// Returns false and leaves the list unchanged when the index is already present.
        /// </summary>
        public bool addPointToNode(int pointIndex)
        {
            if (pointIndexes.Contains(pointIndex))
                return false;
            
            pointIndexes.Add(pointIndex);
            return true;
        }
        
        public bool isEqualTo(AspectPatternNode otherNode)
        {
            // Because addPointToNode keeps each list free of duplicates, the count check plus the
            // membership test amounts to set equality.
            if (pointIndexes.Count != otherNode.pointIndexes.Count)
                return false;
                
            foreach (int index in pointIndexes)
            {
                if (!otherNode.pointIndexes.Contains(index))
                    return false;
            }
            
            return true;
        }
        
        /// <summary>
        /// An empty node counts as a subset of every node.
        /// </summary>
        public bool isEqualToOrSubsetOf(AspectPatternNode otherNode)
        {
            foreach (int index in pointIndexes)
            {
                if (!otherNode.pointIndexes.Contains(index))
                    return false;
            }
            return true;
        }
    }
}
