/*
 * Disposable analytics contract: enablement flag, named events with optional string properties,
 * and asynchronous flush.
 */
namespace RalreVia.App;

internal interface IAnalyticsSink : IDisposable
{
    bool IsEnabled { get; }
    void TrackEvent(string eventName, IReadOnlyDictionary<string, string>? properties);
    Task FlushAsync(CancellationToken cancellationToken);
}
