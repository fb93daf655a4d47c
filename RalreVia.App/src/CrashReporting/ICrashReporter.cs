/*
 * Defines initialize, capture, timed flush and shutdown operations for crash reporting.
 */
namespace RalreVia.App.CrashReporting;

public interface ICrashReporter
{
    bool IsInitialized { get; }

    void Initialize();

    void Capture(CrashRecord record, Exception exception);

    void Flush(TimeSpan timeout);

    void Shutdown();
}
