/*
 * Describes one table column, with its header, type id, relative width, alignment and divider and
 * padding flags, and turns a set of relative widths into fractions of their total.
 * normalisedColumns works on clones, so the caller's columns keep their own normalisedWidthRatio.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace RalreVia.Rendering.Pages;

public class AGPageObjectColumn : System.ICloneable
{
    public string columnHeader { get; set; } = "";
    public int columnTypeId { get; set; }
    public double relativeWidth { get; set; }
    public TextAlignment alignment { get; set; } = TextAlignment.Center;
    public bool addEdgePaddingLeftRight { get; set; } = true;
    public bool drawRHColumnDivider { get; set; } = true;

    public double normalisedWidthRatio { get; set; }
    public bool allowTextOverflow { get; set; }
    public ColumnSortIndicatorType sortIndicatorType { get; set; }

    public static AGPageObjectColumn columnOfType(int columnTypeId, double width, string header) =>
        new()
        {
            columnTypeId = columnTypeId,
            relativeWidth = width,
            columnHeader = header,
        };

    public static AGPageObjectColumn columnOfType(
        int columnTypeId,
        double width,
        string header,
        TextAlignment alignment) =>
        new()
        {
            columnTypeId = columnTypeId,
            relativeWidth = width,
            columnHeader = header,
            alignment = alignment,
        };

    /// <summary>
    /// Negative widths count as zero. For example, widths 2, 1 and 1 give ratios 0.5, 0.25 and
    /// 0.25. When no width is positive or the list is empty, the total falls back to at least one,
    /// so nothing is divided by zero and every ratio comes out zero.
    /// </summary>
    public static List<AGPageObjectColumn> normalisedColumns(IEnumerable<AGPageObjectColumn> columns)
    {
        var copies = columns.Select(c => (AGPageObjectColumn)c.Clone()).ToList();
        var total = copies.Sum(c => System.Math.Max(0, c.relativeWidth));
        if (total <= 0) total = System.Math.Max(1, copies.Count);
        foreach (var column in copies)
        {
            column.normalisedWidthRatio = System.Math.Max(0, column.relativeWidth) / total;
        }
        return copies;
    }

    /// <summary>
    /// Shallow copy; the header string is shared, but strings are immutable.
    /// </summary>
    public object Clone() => MemberwiseClone();
}
