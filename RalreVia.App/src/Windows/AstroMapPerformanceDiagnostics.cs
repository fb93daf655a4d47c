/*
 * Collects map performance counters and transition timings in process-wide static state that
 * callers on any thread update through Interlocked operations. Every recording method returns at
 * once unless the RALREVIA_MAP_PERF environment variable is exactly "1". Callers take a start
 * value from Timestamp, do the work, then pass it to RecordOverlayRender or RecordFeatureBuild,
 * which add the elapsed Stopwatch ticks to a total and a running maximum. Snapshot converts these
 * counters to milliseconds, and it reports each transition stage relative to the switch request.
 * Reset clears everything so a new measurement starts from zero.
 */
using System;
using System.Buffers.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using RalreVia.AcsAtlas;
using RalreVia.Common;
using RalreVia.Rendering;
using Microsoft.Web.WebView2.Core;

namespace RalreVia.App.Windows;

internal static class AstroMapPerformanceDiagnostics
{
    /// <summary>
    /// Read once when the type initializes, so changing the variable later in the process has no
    /// effect; the ordinal comparison means values such as " 1" or "true" leave diagnostics off.
    /// </summary>
    private static readonly bool DiagnosticsEnabled = string.Equals(
        Environment.GetEnvironmentVariable("RALREVIA_MAP_PERF"),
        "1",
        StringComparison.Ordinal);
    /// <summary>
    /// One slot per stage, indexed by the stage's integer value, so stage values must run from zero
    /// without gaps. A slot holding zero means that stage has not been recorded yet.
    /// </summary>
    private static readonly long[] TransitionStageTicks =
        new long[Enum.GetValues<AstroMapTransitionStage>().Length];

    private static long _mapUpdatesReceived;
    private static long _mapUpdatesProcessed;
    private static long _mapUpdatesCoalesced;
    private static long _idleMessages;
    private static long _resizeCommandsSent;
    private static long _overlayInvalidationRequests;
    private static long _overlayRenderCount;
    private static long _overlayRenderTicks;
    private static long _overlayRenderMaxTicks;
    private static long _featureBuildCount;
    private static long _featureBuildTicks;
    private static long _featureBuildMaxTicks;
    private static long _lastFeatureCount;

    public static bool Enabled => DiagnosticsEnabled;

    public static long Timestamp()
    {
        // Returns zero when disabled; the Record methods ignore startedAt in that case, so the
        // zero never becomes an elapsed time.
        return DiagnosticsEnabled ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
    }

    public static void Reset()
    {
        if (!DiagnosticsEnabled)
            return;

        // Each counter is cleared on its own, so a Snapshot taken during Reset can mix cleared and
        // uncleared values.
        Interlocked.Exchange(ref _mapUpdatesReceived, 0);
        Interlocked.Exchange(ref _mapUpdatesProcessed, 0);
        Interlocked.Exchange(ref _mapUpdatesCoalesced, 0);
        Interlocked.Exchange(ref _idleMessages, 0);
        Interlocked.Exchange(ref _resizeCommandsSent, 0);
        Interlocked.Exchange(ref _overlayInvalidationRequests, 0);
        Interlocked.Exchange(ref _overlayRenderCount, 0);
        Interlocked.Exchange(ref _overlayRenderTicks, 0);
        Interlocked.Exchange(ref _overlayRenderMaxTicks, 0);
        Interlocked.Exchange(ref _featureBuildCount, 0);
        Interlocked.Exchange(ref _featureBuildTicks, 0);
        Interlocked.Exchange(ref _featureBuildMaxTicks, 0);
        Interlocked.Exchange(ref _lastFeatureCount, 0);
        foreach (AstroMapTransitionStage stage in Enum.GetValues<AstroMapTransitionStage>())
            Interlocked.Exchange(ref TransitionStageTicks[(int)stage], 0);
    }

    public static void RecordTransitionStage(AstroMapTransitionStage stage)
    {
        if (!DiagnosticsEnabled)
            return;

        // The comparand of zero makes only the first call per stage after a Reset store its time;
        // later calls leave the slot unchanged, so repeated stages keep their earliest timestamp.
        Interlocked.CompareExchange(
            ref TransitionStageTicks[(int)stage],
            System.Diagnostics.Stopwatch.GetTimestamp(),
            0);
    }

    public static void RecordMapUpdateReceived()
    {
        if (DiagnosticsEnabled)
            Interlocked.Increment(ref _mapUpdatesReceived);
    }

    public static void RecordMapUpdateProcessed()
    {
        if (DiagnosticsEnabled)
            Interlocked.Increment(ref _mapUpdatesProcessed);
    }

    public static void RecordMapUpdateCoalesced()
    {
        if (DiagnosticsEnabled)
            Interlocked.Increment(ref _mapUpdatesCoalesced);
    }

    public static void RecordIdleMessage()
    {
        if (DiagnosticsEnabled)
            Interlocked.Increment(ref _idleMessages);
    }

    public static void RecordResizeCommandSent()
    {
        if (DiagnosticsEnabled)
            Interlocked.Increment(ref _resizeCommandsSent);
    }

    public static void RecordOverlayInvalidationRequest()
    {
        if (DiagnosticsEnabled)
            Interlocked.Increment(ref _overlayInvalidationRequests);
    }

    public static void RecordOverlayRender(long startedAt)
    {
        if (!DiagnosticsEnabled)
            return;

        // The result is in Stopwatch ticks; Snapshot converts ticks to milliseconds.
        long elapsed = System.Diagnostics.Stopwatch.GetTimestamp() - startedAt;
        Interlocked.Increment(ref _overlayRenderCount);
        Interlocked.Add(ref _overlayRenderTicks, elapsed);
        UpdateMaximum(ref _overlayRenderMaxTicks, elapsed);
    }

    public static void RecordFeatureBuild(long startedAt, int featureCount)
    {
        if (!DiagnosticsEnabled)
            return;

        long elapsed = System.Diagnostics.Stopwatch.GetTimestamp() - startedAt;
        Interlocked.Increment(ref _featureBuildCount);
        Interlocked.Add(ref _featureBuildTicks, elapsed);
        UpdateMaximum(ref _featureBuildMaxTicks, elapsed);
        // Overwrites rather than adds, so only the latest build's feature count survives; it is
        // stored as a long and cast back to int in Snapshot.
        Interlocked.Exchange(ref _lastFeatureCount, featureCount);
    }

    public static AstroMapPerformanceSnapshot Snapshot()
    {
        // Worked example: at a Frequency of 10,000,000 ticks per second this gives 0.0001 ms per
        // tick, so 50,000 accumulated ticks report as 5 ms.
        double millisecondsPerTick = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        // Not gated on DiagnosticsEnabled; with diagnostics off every counter reads as zero. Each
        // field is read separately, so the values need not come from a single instant.
        return new AstroMapPerformanceSnapshot(
            Interlocked.Read(ref _mapUpdatesReceived),
            Interlocked.Read(ref _mapUpdatesProcessed),
            Interlocked.Read(ref _mapUpdatesCoalesced),
            Interlocked.Read(ref _idleMessages),
            Interlocked.Read(ref _resizeCommandsSent),
            Interlocked.Read(ref _overlayInvalidationRequests),
            Interlocked.Read(ref _overlayRenderCount),
            Interlocked.Read(ref _overlayRenderTicks) * millisecondsPerTick,
            Interlocked.Read(ref _overlayRenderMaxTicks) * millisecondsPerTick,
            Interlocked.Read(ref _featureBuildCount),
            Interlocked.Read(ref _featureBuildTicks) * millisecondsPerTick,
            Interlocked.Read(ref _featureBuildMaxTicks) * millisecondsPerTick,
            (int)Interlocked.Read(ref _lastFeatureCount),
            TransitionSnapshot());
    }

    private static AstroMapTransitionSnapshot TransitionSnapshot()
    {
        // SwitchRequested is the origin, so that stage itself reports 0 ms once recorded, and a
        // stage recorded before it, such as MapWindowLoaded, reports a negative offset.
        long origin = Interlocked.Read(ref TransitionStageTicks[(int)AstroMapTransitionStage.SwitchRequested]);
        double? MillisecondsFromSwitch(AstroMapTransitionStage stage)
        {
            long value = Interlocked.Read(ref TransitionStageTicks[(int)stage]);
            // Null when either the origin or the stage is unrecorded. Example: origin 1,000,000,
            // stage 3,500,000, Frequency 10,000,000 gives 2,500,000 × 1000 / 10,000,000 = 250 ms.
            return origin == 0 || value == 0
                ? null
                : (value - origin) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        }

        return new AstroMapTransitionSnapshot(
            MillisecondsFromSwitch(AstroMapTransitionStage.MapWindowLoaded),
            MillisecondsFromSwitch(AstroMapTransitionStage.SwitchRequested),
            MillisecondsFromSwitch(AstroMapTransitionStage.WaitingCoverCaptured),
            MillisecondsFromSwitch(AstroMapTransitionStage.OverlayHostShown),
            MillisecondsFromSwitch(AstroMapTransitionStage.OfflineMapCollapsed),
            MillisecondsFromSwitch(AstroMapTransitionStage.WaitingCoverRendered),
            MillisecondsFromSwitch(AstroMapTransitionStage.BrowserInitializationStarted),
            MillisecondsFromSwitch(AstroMapTransitionStage.EnvironmentReady),
            MillisecondsFromSwitch(AstroMapTransitionStage.WebViewReady),
            MillisecondsFromSwitch(AstroMapTransitionStage.NavigationRequested),
            MillisecondsFromSwitch(AstroMapTransitionStage.NavigationCompleted),
            MillisecondsFromSwitch(AstroMapTransitionStage.MapLoaded),
            MillisecondsFromSwitch(AstroMapTransitionStage.MapFrameReady),
            MillisecondsFromSwitch(AstroMapTransitionStage.MapIdle),
            MillisecondsFromSwitch(AstroMapTransitionStage.FinalViewportReceived),
            MillisecondsFromSwitch(AstroMapTransitionStage.FeatureBuildCompleted),
            MillisecondsFromSwitch(AstroMapTransitionStage.OnlineStateCommitted),
            MillisecondsFromSwitch(AstroMapTransitionStage.OnlineOverlayRendered));
    }

    private static void UpdateMaximum(ref long target, long value)
    {
        long observed = Interlocked.Read(ref target);
        // Lock-free maximum: the loop ends once value is not greater than the stored maximum, or
        // once this thread's CompareExchange succeeds.
        while (value > observed)
        {
            long exchanged = Interlocked.CompareExchange(ref target, value, observed);
            if (exchanged == observed)
                return;
            // Another thread changed the target first, so the loop compares against that newer
            // value and retries only if value is still larger.
            observed = exchanged;
        }
    }
}
