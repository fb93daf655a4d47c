/*
 * Holds one row of a dynamic listing as init-only values: the event, its text columns and the
 * brushes of six coloured columns.
 */
using System.Windows.Media;
using RalreVia.Common.Dynamic;

namespace RalreVia.App.Windows;

/// <summary>One line of a dynamic listing: the event, its column texts and the colours of its coloured columns.</summary>
public sealed class DynamicListingRow
{
    public TDynamicEvent? Event { get; init; }
    /// <summary>
    /// Every text column defaults to an empty string rather than null, so a row that sets only some
    /// columns still has text in all of them.
    /// </summary>
    public string H1 { get; init; } = "";
    public string P1 { get; init; } = "";
    public string Asp { get; init; } = "";
    public string P2 { get; init; } = "";
    public string H2 { get; init; } = "";
    public string Evt { get; init; } = "";
    public string Meth { get; init; } = "";
    public string Date { get; init; } = "";
    public string Time { get; init; } = "";
    public string Age { get; init; } = "";
    public string Pos1 { get; init; } = "";
    public string R1 { get; init; } = "";
    public string Pos2 { get; init; } = "";
    public string R2 { get; init; } = "";
    /// <summary>
    /// Colours default to black, and only the six columns that have a brush property can be
    /// coloured.
    /// </summary>
    public Brush P1Brush { get; init; } = Brushes.Black;
    public Brush AspBrush { get; init; } = Brushes.Black;
    public Brush P2Brush { get; init; } = Brushes.Black;
    public Brush MethBrush { get; init; } = Brushes.Black;
    public Brush Pos2Brush { get; init; } = Brushes.Black;
    public Brush R2Brush { get; init; } = Brushes.Black;
}
