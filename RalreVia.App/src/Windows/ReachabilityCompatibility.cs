/*
 * Tracks whether a remote host accepts TCP connections on port 443 and reports changes through
 * callbacks. startNotifier subscribes to OS network-change events and queues a refresh. Refreshes
 * are coalesced so only one probe runs at a time, and a pending flag schedules one more run
 * afterwards. Each probe updates the status under the lock and fires reachableBlock or
 * unreachableBlock, outside the lock, only when the status changes. A lazily created shared
 * instance watches the Mapbox API host.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace RalreVia.App.Windows;

internal sealed class Reachability
{
    private const int MapboxPort = 443;
    private static readonly TimeSpan ReachabilityTimeout = TimeSpan.FromSeconds(3);

    private readonly string _hostname;
    private readonly int _port;
    private NetworkStatus _currentReachabilityStatus;
    private bool _notifierStarted;
    private bool _refreshQueued;
    private bool _refreshPending;
    private readonly object _syncRoot = new();

    private Reachability(string hostname, int port)
    {
        _hostname = hostname;
        _port = port;
        // The starting status reflects only whether any network interface is up; no connection is
        // tried until a refresh runs.
        _currentReachabilityStatus = NetworkInterface.GetIsNetworkAvailable()
            ? NetworkStatus.ReachableViaWiFi
            : NetworkStatus.NotReachable;
    }

    public Action<Reachability>? reachableBlock { get; set; }

    public Action<Reachability>? unreachableBlock { get; set; }

    public bool reachableOnWWAN { get; set; }

    public static Reachability reachabilityWithHostname(string hostname) => new(hostname, MapboxPort);

    public bool startNotifier()
    {
        lock (_syncRoot)
        {
            // A repeat call returns true without subscribing the handlers a second time.
            if (_notifierStarted)
            {
                return true;
            }

            _notifierStarted = true;
        }

        NetworkChange.NetworkAvailabilityChanged += NetworkChange_ReachabilityChanged;
        NetworkChange.NetworkAddressChanged += NetworkChange_ReachabilityChanged;
        QueueReachabilityRefresh();
        return true;
    }

    public void stopNotifier()
    {
        lock (_syncRoot)
        {
            if (!_notifierStarted)
            {
                return;
            }

            _notifierStarted = false;
        }

        NetworkChange.NetworkAvailabilityChanged -= NetworkChange_ReachabilityChanged;
        NetworkChange.NetworkAddressChanged -= NetworkChange_ReachabilityChanged;
    }

    public bool isReachable => currentReachabilityStatus != NetworkStatus.NotReachable;

    public NetworkStatus currentReachabilityStatus
    {
        get
        {
            lock (_syncRoot)
            {
                return _currentReachabilityStatus;
            }
        }
    }

    private void NetworkChange_ReachabilityChanged(object? sender, EventArgs e) => QueueReachabilityRefresh();

    private void QueueReachabilityRefresh()
    {
        lock (_syncRoot)
        {
            // A probe is already in flight, so this only asks for one more run afterwards; a burst
            // of events collapses into at most one extra probe.
            if (_refreshQueued)
            {
                _refreshPending = true;
                return;
            }

            _refreshQueued = true;
        }

        _ = RefreshReachabilityAsync();
    }

    private async Task RefreshReachabilityAsync()
    {
        var nextStatus = await CanReachHostAsync(_hostname, _port).ConfigureAwait(false)
            ? NetworkStatus.ReachableViaWiFi
            : NetworkStatus.NotReachable;

        Action<Reachability>? callback = null;
        bool rerun;
        lock (_syncRoot)
        {
            rerun = _refreshPending;
            _refreshPending = false;
            // If a rerun was requested, _refreshQueued stays true so that events arriving before
            // it finishes are still coalesced.
            _refreshQueued = rerun;
            if (_currentReachabilityStatus != nextStatus)
            {
                _currentReachabilityStatus = nextStatus;
                // The status changes from NotReachable to ReachableViaWiFi, for example, so
                // reachableBlock is invoked once; an unchanged status fires nothing.
                callback = nextStatus == NetworkStatus.NotReachable ? unreachableBlock : reachableBlock;
            }
        }

        // The callback runs outside the lock, so it can read currentReachabilityStatus without
        // blocking on _syncRoot.
        callback?.Invoke(this);
        if (rerun)
        {
            _ = RefreshReachabilityAsync();
        }
    }

    private static async Task<bool> CanReachHostAsync(string hostname, int port)
    {
        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            return false;
        }

        try
        {
            using var cts = new CancellationTokenSource(ReachabilityTimeout);
            using var client = new TcpClient();
            // A timeout after three seconds throws, and so does a DNS or socket failure; the catch
            // turns each of these into unreachable.
            await client.ConnectAsync(hostname, port, cts.Token).ConfigureAwait(false);
            return client.Connected;
        }
        catch
        {
            return false;
        }
    }
}

internal static class ReachabilityMapBox
{
    /// <summary>
    /// Lazy's default mode is thread-safe, so the instance is created and its notifier started
    /// once, on the first access to shared.
    /// </summary>
    private static readonly Lazy<Reachability> reachabilityMapBox = new(() =>
    {
        var reachability = Reachability.reachabilityWithHostname("api.mapbox.com");
        reachability.startNotifier();
        return reachability;
    });

    public static Reachability shared => reachabilityMapBox.Value;
}
