/*
 * Keeps at most one standalone Interpretations window. A new window is created the first time one
 * is requested, and the same window is reused and refilled with new charts after that. The static
 * field is cleared when that window closes. The file also declares a place-setting callback
 * interface whose members have empty default bodies.
 */
using System.Collections.Generic;
using System.Windows;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;

namespace RalreVia.App.Windows;

/// <summary>
/// The default bodies make every callback optional, so an implementer overrides only the ones it
/// needs.
/// </summary>
public interface ISetPlaceProtocol
{
    void optionWasSetTo(LocationOption option, RalreVia.Common.ChartFiles.ETPlace place) { }
    void buttonClickedForPlace(RalreVia.Common.ChartFiles.ETPlace place) { }
    void optionWasSetForUseUT(bool useUT) { }
}

internal static class InterpsWindowService
{
    /// <summary>One standalone Interpretations window.</summary>
    private static InterpsController? _standaloneController;

    // Use one standalone window.
    public static InterpsController ShowForCharts(Window? owner, IEnumerable<CalculatedChart> charts, CalculatedChart? radixChart, TAspectSet? aspectSet)
    {
        InterpsController controller = GetOrCreate(owner);
        controller.SetCalculatedCharts(charts, radixChart, aspectSet);
        WindowActivation.RestoreAndActivate(controller);
        return controller;
    }

    /// <summary>
    /// Returns the single shared window whatever owner is passed.
    /// </summary>
    public static InterpsController? FindExisting(Window? owner)
    {
        return _standaloneController;
    }

    private static InterpsController GetOrCreate(Window? owner)
    {
        InterpsController? existing = FindExisting(owner);
        if (existing != null)
        {
            return existing;
        }

        InterpsController controller = new InterpsController();
        _standaloneController = controller;
        // The reference check clears the field only if it still points at this window.
        controller.Closed += (_, _) =>
        {
            if (ReferenceEquals(_standaloneController, controller))
            {
                _standaloneController = null;
            }
        };
        return controller;
    }
}
