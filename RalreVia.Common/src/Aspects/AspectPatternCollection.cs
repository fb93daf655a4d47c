/*
 * Builds the fixed list of aspect pattern definitions that pattern searches match against, and
 * offers a lookup by abbreviation. Each definition after the stellium describes a ring of nodes:
 * its elements name the aspect required between consecutive nodes, with the last element joining
 * back to node 0, and its extraElements name further aspects required between other node pairs.
 * The constructor fills patternDefinitions once, in a fixed order. The static lookup builds a
 * whole new collection on each call and returns the first definition whose abbreviation matches.
 */
using System;
using System.Collections.Generic;

namespace RalreVia.Common.Aspects
{
    public class AspectPatternCollection
    {
        /// <summary>
        /// Filled by the constructor. Only the setter is private; the list itself is handed out as
        /// is, so callers can still add, remove or edit definitions after construction.
        /// </summary>
        public List<AspectPatternDefinition> patternDefinitions { get; private set; } = new List<AspectPatternDefinition>();

        /// <summary>
        /// Definitions are added only here, so every new collection starts with the same built-in
        /// list in the same order.
        /// </summary>
        public AspectPatternCollection() {
            addBuiltInPatterns();
        }

        /// <summary>
        /// The search reads elements by position, so element i must join node i to node i + 1 and
        /// the last element must return to node 0; every ring definition below keeps that order.
        /// Extra element node indexes must stay below the node count, because the search looks them
        /// up in its list of chosen points.
        /// </summary>
        private void addBuiltInPatterns()
        {
            // The stellium has no elements. It is marked by a minimum point count instead, and the
            // search groups mutually conjunct points rather than walking a ring; here a group
            // needs at least three points.
            AspectPatternDefinition pattern = new AspectPatternDefinition();
            pattern.name = "Stellium";
            pattern.abbr = "Ste";
            pattern.patternID = 0;
            pattern.isClosedPattern = false;
            pattern.isStelliumWithMinPointCount = 3;
            patternDefinitions.Add(pattern);

            pattern = new AspectPatternDefinition();
            pattern.name = "T Square";
            pattern.abbr = "TSq";
            pattern.patternID = 1;
            // Three nodes: two squares in a row, then an opposition from node 2 back to node 0
            // that closes the triangle.
            pattern.elements.Add(new AspectPatternElement(TAspectID.Square, 0, 1));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Square, 1, 2));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Opposition, 2, 0));
            patternDefinitions.Add(pattern);

            pattern = new AspectPatternDefinition();
            pattern.name = "Grand Trine";
            pattern.abbr = "GTr";
            pattern.patternID = 2;
            // The harmonic equals the number of node rotations that map the elements and extras
            // onto themselves. All three elements here are trines, so shifting every node by one,
            // two or three places gives the same pattern, hence 3. The same count gives 4 for the
            // grand cross and 2 for the mystic rectangle, where sextile and trine alternate so
            // only a shift of two repeats it. It also gives 5 for the grand quintile and 6 for the
            // star of David.
            pattern.hasRotationalSymmetryHarmonic = 3;
            pattern.elements.Add(new AspectPatternElement(TAspectID.Trine, 0, 1));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Trine, 1, 2));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Trine, 2, 0));
            patternDefinitions.Add(pattern);

            pattern = new AspectPatternDefinition();
            pattern.name = "Yod";
            pattern.abbr = "Yod";
            pattern.patternID = 3;
            // Node 0 is quincunx to both other nodes, and those two are sextile to each other.
            pattern.elements.Add(new AspectPatternElement(TAspectID.Quincunx, 0, 1));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Sextile, 1, 2));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Quincunx, 2, 0));
            patternDefinitions.Add(pattern);

            pattern = new AspectPatternDefinition();
            pattern.name = "Thor's Hammer";
            pattern.abbr = "Tho";
            pattern.patternID = 4;
            // Nodes 0 and 1 are square, and node 2 is sesquisquare to both of them.
            pattern.elements.Add(new AspectPatternElement(TAspectID.Square, 0, 1));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Sesquisquare, 1, 2));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Sesquisquare, 2, 0));
            patternDefinitions.Add(pattern);

            pattern = new AspectPatternDefinition();
            pattern.name = "Grand Cross";
            pattern.abbr = "GCr";
            // Pattern IDs are not contiguous and do not equal list positions; this is the sixth
            // definition but has ID 9. Code that needs a given definition should compare patternID
            // or abbr rather than rely on its index.
            pattern.patternID = 9;
            pattern.hasRotationalSymmetryHarmonic = 4;
            // Four squares form the ring. The extra elements also demand oppositions across both
            // diagonals, so four points in a ring of squares that fail either opposition are not
            // reported.
            pattern.elements.Add(new AspectPatternElement(TAspectID.Square, 0, 1));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Square, 1, 2));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Square, 2, 3));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Square, 3, 0));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.Opposition, 0, 2));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.Opposition, 1, 3));
            patternDefinitions.Add(pattern);

            pattern = new AspectPatternDefinition();
            pattern.name = "Kite";
            pattern.abbr = "Kte";
            pattern.patternID = 10;
            // A ring of trine, sextile, sextile, trine. The extras require node 0 to oppose node 2
            // and nodes 1 and 3 to be trine, so nodes 0, 1 and 3 also form a closed triangle of
            // trines.
            pattern.elements.Add(new AspectPatternElement(TAspectID.Trine, 0, 1));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Sextile, 1, 2));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Sextile, 2, 3));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Trine, 3, 0));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.Opposition, 0, 2));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.Trine, 1, 3));
            patternDefinitions.Add(pattern);

            pattern = new AspectPatternDefinition();
            pattern.name = "Mystic Rectangle";
            pattern.abbr = "Mys";
            pattern.patternID = 13;
            pattern.hasRotationalSymmetryHarmonic = 2;
            // Sextiles and trines alternate around the ring, and both diagonals must be
            // oppositions.
            pattern.elements.Add(new AspectPatternElement(TAspectID.Sextile, 0, 1));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Trine, 1, 2));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Sextile, 2, 3));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Trine, 3, 0));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.Opposition, 0, 2));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.Opposition, 1, 3));
            patternDefinitions.Add(pattern);

            pattern = new AspectPatternDefinition();
            pattern.name = "Hard Rectangle";
            pattern.abbr = "HdR";
            pattern.patternID = 14;
            // Same shape as the mystic rectangle, built from semisquares and sesquisquares, with
            // both diagonals again required to be oppositions.
            pattern.elements.Add(new AspectPatternElement(TAspectID.Semisquare, 0, 1));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Sesquisquare, 1, 2));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Semisquare, 2, 3));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Sesquisquare, 3, 0));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.Opposition, 0, 2));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.Opposition, 1, 3));
            patternDefinitions.Add(pattern);

            pattern = new AspectPatternDefinition();
            pattern.name = "Focussed Yod";
            pattern.abbr = "FYd";
            pattern.patternID = 15;
            // Nodes 1 and 3 are each quincunx to node 0 and sextile to each other, as in the yod.
            // Node 2 sits between them by semisextiles and must oppose node 0.
            pattern.elements.Add(new AspectPatternElement(TAspectID.Quincunx, 0, 1));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Semisextile, 1, 2));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Semisextile, 2, 3));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Quincunx, 3, 0));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.Opposition, 0, 2));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.Sextile, 1, 3));
            patternDefinitions.Add(pattern);

            pattern = new AspectPatternDefinition();
            pattern.name = "Rosetta";
            pattern.abbr = "Ros";
            pattern.patternID = 16;
            // This definition and the next have no extra elements, so only their four ring aspects
            // are checked.
            pattern.elements.Add(new AspectPatternElement(TAspectID.Trine, 0, 1));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Square, 1, 2));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Sextile, 2, 3));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Square, 3, 0));
            patternDefinitions.Add(pattern);

            pattern = new AspectPatternDefinition();
            pattern.name = "Hele";
            pattern.abbr = "Hel";
            pattern.patternID = 17;
            pattern.elements.Add(new AspectPatternElement(TAspectID.Square, 0, 1));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Trine, 1, 2));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Semisextile, 2, 3));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Trine, 3, 0));
            patternDefinitions.Add(pattern);

            pattern = new AspectPatternDefinition();
            pattern.name = "Double Yod Key";
            pattern.abbr = "DYd";
            pattern.patternID = 18;
            // Two yods share nodes here. Node 0 is quincunx to nodes 1 and 2, which are sextile;
            // node 1 is quincunx to nodes 0 and 3, which are also sextile.
            pattern.elements.Add(new AspectPatternElement(TAspectID.Quincunx, 0, 1));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Sextile, 1, 2));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Square, 2, 3));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Sextile, 3, 0));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.Quincunx, 2, 0));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.Quincunx, 1, 3));
            patternDefinitions.Add(pattern);

            pattern = new AspectPatternDefinition();
            pattern.name = "Square Key";
            pattern.abbr = "SqK";
            pattern.patternID = 19;
            // Both extras are trines between opposite corners of the ring: node 2 to node 0, and
            // node 1 to node 3.
            pattern.elements.Add(new AspectPatternElement(TAspectID.Quincunx, 0, 1));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Square, 1, 2));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Semisextile, 2, 3));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Square, 3, 0));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.Trine, 2, 0));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.Trine, 1, 3));
            patternDefinitions.Add(pattern);

            pattern = new AspectPatternDefinition();
            pattern.name = "Quintile Kite";
            pattern.abbr = "QuK";
            pattern.patternID = 20;
            // Same shape as the kite, built from the quintile family: node 0 opposes node 2, and
            // nodes 1 and 3 are biquintile.
            pattern.elements.Add(new AspectPatternElement(TAspectID.SesquiQuintile, 0, 1));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Quintile, 1, 2));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Quintile, 2, 3));
            pattern.elements.Add(new AspectPatternElement(TAspectID.SesquiQuintile, 3, 0));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.Opposition, 0, 2));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.BiQuintile, 1, 3));
            patternDefinitions.Add(pattern);

            pattern = new AspectPatternDefinition();
            pattern.name = "Grand Quintile";
            pattern.abbr = "GrQ";
            pattern.patternID = 21;
            pattern.hasRotationalSymmetryHarmonic = 5;
            // Five quintiles form the ring. Each extra element joins a node to the one two steps
            // on by a biquintile, so all ten pairs of the five points are checked.
            pattern.elements.Add(new AspectPatternElement(TAspectID.Quintile, 0, 1));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Quintile, 1, 2));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Quintile, 2, 3));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Quintile, 3, 4));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Quintile, 4, 0));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.BiQuintile, 0, 2));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.BiQuintile, 1, 3));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.BiQuintile, 2, 4));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.BiQuintile, 3, 0));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.BiQuintile, 4, 1));
            patternDefinitions.Add(pattern);

            pattern = new AspectPatternDefinition();
            pattern.name = "Diamond";
            pattern.abbr = "Dmd";
            pattern.patternID = 22;
            // Five nodes with two squares and three sextiles in the ring. The five extras cover
            // every non-adjacent pair (0-2, 1-3, 2-4, 3-0, 4-1), so all ten pairs are constrained.
            pattern.elements.Add(new AspectPatternElement(TAspectID.Square, 0, 1));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Square, 1, 2));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Sextile, 2, 3));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Sextile, 3, 4));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Sextile, 4, 0));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.Opposition, 0, 2));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.Quincunx, 1, 3));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.Trine, 2, 4));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.Trine, 3, 0));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.Quincunx, 4, 1));
            patternDefinitions.Add(pattern);

            pattern = new AspectPatternDefinition();
            pattern.name = "Stretched Pentagram";
            pattern.abbr = "SPe";
            pattern.patternID = 23;
            // As in the diamond, the extras cover every non-adjacent pair of the five nodes, here
            // with four quincunxes and one trine.
            pattern.elements.Add(new AspectPatternElement(TAspectID.Square, 0, 1));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Sextile, 1, 2));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Square, 2, 3));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Sextile, 3, 4));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Sextile, 4, 0));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.Quincunx, 0, 2));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.Quincunx, 1, 3));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.Quincunx, 2, 4));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.Trine, 3, 0));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.Quincunx, 4, 1));
            patternDefinitions.Add(pattern);

            pattern = new AspectPatternDefinition();
            pattern.name = "Star of David";
            pattern.abbr = "StD";
            pattern.patternID = 101;
            pattern.hasRotationalSymmetryHarmonic = 6;
            // Six sextiles form the ring. Only the three long diagonals, between nodes three
            // apart, are checked, as oppositions; pairs two apart carry no requirement.
            pattern.elements.Add(new AspectPatternElement(TAspectID.Sextile, 0, 1));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Sextile, 1, 2));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Sextile, 2, 3));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Sextile, 3, 4));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Sextile, 4, 5));
            pattern.elements.Add(new AspectPatternElement(TAspectID.Sextile, 5, 0));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.Opposition, 0, 3));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.Opposition, 1, 4));
            pattern.extraElements.Add(new AspectPatternElement(TAspectID.Opposition, 2, 5));
            patternDefinitions.Add(pattern);
        }

        /// <summary>
        /// Builds a fresh collection on every call, so each call allocates and returns a new
        /// definition object. The comparison is exact and case-sensitive, and the first match in
        /// list order wins. An abbreviation that matches none, including null, gives null.
        /// </summary>
        static public AspectPatternDefinition? aspectPatternDefinitionByAbbr(string abbr)
        {
            AspectPatternCollection patternCollection = new AspectPatternCollection();

            foreach (var item in patternCollection.patternDefinitions)
            {
                if (item.abbr == abbr)
                    return item;
            }
            return null;
        }
    }
}
