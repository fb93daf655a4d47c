/*
 * Records the aspect result for each pair of point indices in a 2D grid, and collects the found
 * aspects into two lists, split by whether their definition is an aspect of declination. Callers
 * fill the grid through setAspectFound and may then call sortIntoOrder, which reorders only the
 * longitude list. The index getter and the point filter read that list in its current order. Grid
 * lookups copy the stored result into a new object that carries the requested indices.
 */
using System;
using System.Collections.Generic;

namespace RalreVia.Common.Aspects;

public class TAspectInfoGrid
{
    /// <summary>
    /// Indexed [pointIndex1, pointIndex2]; cells never passed to setAspectFound stay null.
    /// </summary>
    protected TFoundAspect[,] aspectInfoGrid;
    protected int numPointsX;
    protected int numPointsY;

    public AspectSortOrder aspectSortOrder { get; private set; }
    private readonly List<TFoundAspectWithPoints> sortedAspectsOfLongitude = new();
    private readonly List<TFoundAspectWithPoints> sortedAspectsOfDeclination = new();

    public int numAspectsOfLongitude => sortedAspectsOfLongitude.Count;
    public int numAspectsOfDeclination => sortedAspectsOfDeclination.Count;

    public TAspectInfoGrid(int numPointsX, int numPointsY)
    {
        this.numPointsX = numPointsX;
        this.numPointsY = numPointsY;
        aspectInfoGrid = new TFoundAspect[numPointsX, numPointsY];
    }

    /// <summary>
    /// Every result is stored in the grid, but only found aspects are appended to a list. Calling
    /// twice for the same pair adds a second list entry, while the grid keeps only the latest
    /// result.
    /// </summary>
    public void setAspectFound(TFoundAspect aspectFound, int pointIndex1, int pointIndex2, TAspectSet aspectSet)
    {
        aspectInfoGrid[pointIndex1, pointIndex2] = aspectFound;

        if (!aspectFound.anAspectWasFound)
            return;

        TFoundAspectWithPoints aspectWithPoints = new TFoundAspectWithPoints
        {
            pointIndex1 = pointIndex1,
            pointIndex2 = pointIndex2
        };
        aspectWithPoints.setFromFoundAspect(aspectFound);

        // Declination aspects go to their own list, which sortIntoOrder never reorders.
        if (aspectWithPoints.aspectDefn.isAspectOfDeclination)
            sortedAspectsOfDeclination.Add(aspectWithPoints);
        else
            sortedAspectsOfLongitude.Add(aspectWithPoints);
    }

    public TFoundAspectWithPoints foundAspectForPointIndex1(int pointIndex1, int pointIndex2)
    {
        TFoundAspectWithPoints result = new TFoundAspectWithPoints
        {
            pointIndex1 = pointIndex1,
            pointIndex2 = pointIndex2
        };

        // Out-of-range indices return the new object without reading the grid, so no array index
        // exception is thrown.
        if (pointIndex1 < 0 || pointIndex1 >= numPointsX ||
            pointIndex2 < 0 || pointIndex2 >= numPointsY)
            return result;

        TFoundAspect found = aspectInfoGrid[pointIndex1, pointIndex2];
        if (found == null)
        {
            result.anAspectWasFound = false;
        }
        else
        {
            result.setFromFoundAspect(found);
            // The indices are set again after copying, so the result carries the requested pair
            // whatever setFromFoundAspect assigned.
            result.pointIndex1 = pointIndex1;
            result.pointIndex2 = pointIndex2;
        }

        return result;
    }

    public TFoundAspectWithPoints foundAspectInArray(IReadOnlyList<TFoundAspectWithPoints> aspects, int itemIndex)
    {
        return aspects[itemIndex];
    }

    public TFoundAspectWithPoints foundSortedAspectOfLongitudeForIndex(int index)
    {
        // The backing List throws ArgumentOutOfRangeException for an index outside 0 to
        // numAspectsOfLongitude - 1.
        return foundAspectInArray(sortedAspectsOfLongitude, index);
    }

    public void sortIntoOrder(AspectSortOrder sortOrder)
    {
        // The order is recorded even for a value that no case handles, and then the list is left
        // unchanged.
        aspectSortOrder = sortOrder;
        switch (sortOrder)
        {
            case AspectSortOrder.AspectSort_ByOrb:
                // Absolute orbs are compared, so an orb of -2 sorts ahead of 3.
                StableSort((a, b) => Math.Abs(a.orbDegs).CompareTo(Math.Abs(b.orbDegs)));
                break;
            case AspectSortOrder.AspectSort_ByOrbAbsolute:
                StableSort((a, b) => Math.Abs(a.orbDegs).CompareTo(Math.Abs(b.orbDegs)));
                break;
            case AspectSortOrder.AspectSort_ByPoint1:
                // The key is pointIndex2*1000 + pointIndex1, so entries order by pointIndex2 and
                // then pointIndex1 while both stay below 1000: pair (3,5) gives 5003, which sorts
                // before (1,6) at 6001.
                StableSort((a, b) => (a.pointIndex2 * 1000 + a.pointIndex1)
                    .CompareTo(b.pointIndex2 * 1000 + b.pointIndex1));
                break;
            case AspectSortOrder.AspectSort_ByPoint2:
                StableSort((a, b) => (a.pointIndex1 * 1000 + a.pointIndex2)
                    .CompareTo(b.pointIndex1 * 1000 + b.pointIndex2));
                break;
        }
    }

    /// <summary>
    /// Performs a stable sort of the aspects of longitude.
    /// Uses index tiebreaker to preserve original order for equal elements.
    /// </summary>
    private void StableSort(Comparison<TFoundAspectWithPoints> comparison)
    {
        // Create indexed pairs to ensure stable sorting
        var indexed = new List<(TFoundAspectWithPoints item, int index)>(sortedAspectsOfLongitude.Count);
        for (int i = 0; i < sortedAspectsOfLongitude.Count; i++)
        {
            indexed.Add((sortedAspectsOfLongitude[i], i));
        }

        // Sort with index as tiebreaker for stability
        indexed.Sort((x, y) =>
        {
            int result = comparison(x.item, y.item);
            if (result == 0)
                return x.index.CompareTo(y.index);  // Preserve original order
            return result;
        });

        // Copy back rearranged items
        for (int i = 0; i < indexed.Count; i++)
        {
            // Writing back in place keeps the same list object, so views from
            // SortedAspectsOfLongitude see the new order.
            sortedAspectsOfLongitude[i] = indexed[i].item;
        }
    }

    public List<TFoundAspectWithPoints> aspectsOfLongitudeFilteredWithPointIndex(int index)
    {
        var filtered = new List<TFoundAspectWithPoints>();
        foreach (var aspect in sortedAspectsOfLongitude)
        {
            // Matches on pointIndex1 only. The result keeps the current sorted order and is a new
            // list, so changing it leaves the stored list untouched.
            if (aspect.pointIndex1 == index)
                filtered.Add(aspect);
        }
        return filtered;
    }

    /// <summary>
    /// These are views of the live lists, not copies, so later setAspectFound or sortIntoOrder
    /// calls show through them.
    /// </summary>
    protected internal IReadOnlyList<TFoundAspectWithPoints> SortedAspectsOfLongitude => sortedAspectsOfLongitude;
    protected internal IReadOnlyList<TFoundAspectWithPoints> SortedAspectsOfDeclination => sortedAspectsOfDeclination;
}
