using RalreVia.Common.Planets;

namespace RalreVia.App.Windows;

/// <summary>What the graphic ephemeris draws besides the moving points.</summary>
public sealed class GEphemSettings
{
    /// <summary>
    /// Each flag mirrors a check box in the graphic ephemeris window and the matching saved
    /// default.
    /// </summary>
    public bool showRadixPositions { get; set; }
    public bool showRadixAspects { get; set; }
    public bool showLunations { get; set; }
}

/// <summary>A new or full moon in the graphic ephemeris (calcResult.dataFlag 0 = new, 1 = full).</summary>
public sealed record GEphemLunationPoint(TPointCalcResult calcResult);
