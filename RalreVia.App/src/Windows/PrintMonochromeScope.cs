using RalreVia.Common.Settings;

namespace RalreVia.App.Windows;

/// <summary>
/// While it lives, charts are drawn in monochrome if the "Print charts in monochrome" preference is on;
/// disposing it gives the display back its own colours.
/// </summary>
public sealed class PrintMonochromeScope : IDisposable
{
    /// <summary>
    /// Records whether this instance turned the override on. Only then does Dispose turn it off, so
    /// an override already on, or one set by an enclosing scope, is left alone.
    /// </summary>
    private readonly bool _switchedOn;

    public PrintMonochromeScope()
    {
        AppDefaults defaults = AppDefaults.shared;
        // Does nothing unless the print preference is on and the override isn't already active.
        _switchedOn = defaults.printWithMonochrome && !defaults.monochromeOverrideIsOn;
        if (_switchedOn)
            defaults.monochromeOverrideIsOn = true;
    }

    public void Dispose()
    {
        if (_switchedOn)
            AppDefaults.shared.monochromeOverrideIsOn = false;
    }
}
