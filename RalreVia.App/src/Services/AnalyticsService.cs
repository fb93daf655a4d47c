// STAND-IN: RalreVia names no analytics server anywhere, so this service sends nothing over the network.
// It hands each event to an IAnalyticsSink; the only sink, DebugAnalyticsSink, writes it to the debug output.

namespace RalreVia.App.Services;

internal sealed class AnalyticsService
{
    public static AnalyticsService shared { get; } = new(new DebugAnalyticsSink());

    private readonly IAnalyticsSink _sink;

    private AnalyticsService(IAnalyticsSink sink) => _sink = sink;

    public void trackAnalyticsEvent(string eventName)
    {
        if (_sink.IsEnabled)
            _sink.TrackEvent(eventName, null);
    }

    public void TrackFirstRegistration() => trackAnalyticsEvent("First Registration");
}
