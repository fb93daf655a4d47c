// STAND-IN: the analytics sink of RalreVia's stand-in AnalyticsService. No analytics server is named anywhere,
// so each event is written to the debug output and goes nowhere else.
using System.Diagnostics;

namespace RalreVia.App.Services;

internal sealed class DebugAnalyticsSink : IAnalyticsSink
{
    public bool IsEnabled => true;

    public void TrackEvent(string eventName, IReadOnlyDictionary<string, string>? properties)
        => Debug.WriteLine("Analytics event: " + eventName);

    public Task FlushAsync(CancellationToken cancellationToken)
    {
        Debug.Flush();
        return Task.CompletedTask;
    }

    public void Dispose() => Debug.Flush();
}
