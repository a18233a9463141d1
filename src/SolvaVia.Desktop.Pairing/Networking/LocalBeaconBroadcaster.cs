using System.Net;
using System.Net.Sockets;
using System.Text;
using SolreVan.SharedSecuritySDK.Signatures;
using SolreVan.TrustedDeviceProtocol.Discovery;

namespace SolvaVia.Desktop.Pairing.Networking;

/// <summary>
/// Announces the Desktop on its local network at a fixed interval so the Android companion can
/// find it without the owner typing an address.
///
/// HARD LIMIT: this works only on one layer-2 segment; broadcasts are commonly
/// isolated at the Wi‑Fi AP.
/// </summary>
public sealed class LocalBeaconBroadcaster : IAsyncDisposable
{
    public const int DefaultBeaconPort = 47292;
    private static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(5);

    private readonly Func<DeviceSigningKey> _identity;
    private readonly Func<(IPAddress Host, int Port)?> _currentEndpoint;
    private readonly string _desktopDisplayName;
    private readonly int _beaconPort;
    private readonly TimeSpan _interval;
    private readonly Action<Exception>? _onError;
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    private CancellationTokenSource? _cancellation;
    private Task _loop = Task.CompletedTask;
    private bool _disposed;

    public LocalBeaconBroadcaster(
        Func<DeviceSigningKey> identity,
        Func<(IPAddress Host, int Port)?> currentEndpoint,
        string? desktopDisplayName = null,
        int beaconPort = DefaultBeaconPort,
        TimeSpan? interval = null,
        Action<Exception>? onError = null)
    {
        _identity = identity ?? throw new ArgumentNullException(nameof(identity));
        _currentEndpoint = currentEndpoint ?? throw new ArgumentNullException(nameof(currentEndpoint));
        _desktopDisplayName = desktopDisplayName ?? Environment.MachineName;
        _beaconPort = beaconPort;
        _interval = interval ?? DefaultInterval;
        _onError = onError;
    }

    /// <summary>
    /// A broadcaster that was never started holds Task.CompletedTask, so this reads false until
    /// StartAsync runs.
    /// </summary>
    public bool IsRunning => !_loop.IsCompleted;

    /// <summary>Count of beacons actually sent.</summary>
    public int BroadcastCount { get; private set; }

    public async Task StartAsync()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A second start while the loop is still running leaves that loop alone.
            if (IsRunning)
            {
                return;
            }

            // This source is non-null only when the loop ended without StopAsync, for example when
            // the _onError callback threw; StopAsync disposes and clears its own source.
            _cancellation?.Dispose();
            _cancellation = new CancellationTokenSource();
            // RunAsync yields before its first send, so the gate is released without waiting on
            // the network.
            _loop = RunAsync(_cancellation.Token);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // Yield first so StartAsync returns before the first send, keeping the caller non-blocking.
        await Task.Yield();
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await BroadcastOnceAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // A send failure (interface vanished, no route) must not kill the loop —
                // the next interval may succeed.
                _onError?.Invoke(ex);
            }

            try
            {
                // Cancellation during the wait ends the loop without reporting an error.
                await Task.Delay(_interval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>Send a single beacon now. The loop calls this.</summary>
    public async Task BroadcastOnceAsync(CancellationToken ct = default)
    {
        // Read on every beacon, so a changed address or pairing port is advertised on the next
        // interval.
        var endpoint = _currentEndpoint();
        if (endpoint is null)
        {
            return; // no pairing-capable LAN endpoint yet — nothing to advertise
        }

        var (hostIp, pairingPort) = endpoint.Value;
        // The identity and the timestamp are read per beacon, so each beacon carries the time it
        // was sent.
        var beacon = LocalBeacon.Create(_identity(), _desktopDisplayName, hostIp.ToString(), pairingPort, DateTimeOffset.UtcNow);
        var payload = Encoding.UTF8.GetBytes(beacon.ToPayload());

        // A fresh socket per beacon binds to whatever address is current; it is disposed when this
        // method returns.
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        udp.EnableBroadcast = true;
        try
        {
            // Bind to the advertised interface address so the beacon leaves through it.
            udp.Client.Bind(new IPEndPoint(hostIp, 0));
        }
        catch (SocketException)
        {
            // Best-effort: if the chosen interface cannot be bound, skip this beacon.
            return;
        }

        // Send the limited broadcast, then the directed broadcast of the host's /24.
        try
        {
            await udp.SendAsync(payload, new IPEndPoint(IPAddress.Broadcast, _beaconPort), ct).ConfigureAwait(false);
        }
        catch (SocketException)
        {
            // As below: the directed broadcast is still tried.
        }
        foreach (var directed in DirectedBroadcastAddresses(hostIp))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                await udp.SendAsync(payload, new IPEndPoint(directed, _beaconPort), ct).ConfigureAwait(false);
            }
            catch (SocketException)
            {
                // Some AP/firewall paths permit only one of these destinations.
                // The other attempt remains best-effort and cannot weaken pairing.
            }
        }
        // Counted once for every call that got past binding, even if every send raised a
        // SocketException; not counted when there is no endpoint or the bind fails.
        BroadcastCount++;
    }

    private static IEnumerable<IPAddress> DirectedBroadcastAddresses(IPAddress host)
    {
        // IPv6 has no broadcast address, so no directed destination is produced.
        if (host.AddressFamily != AddressFamily.InterNetwork)
        {
            yield break;
        }

        var bytes = host.GetAddressBytes();
        bytes[3] = 255; // assumes a /24 prefix
        yield return new IPAddress(bytes);
    }

    /// <summary>
    /// Stop the loop. Only the OperationCanceledException expected from cancellation
    /// is swallowed; anything else propagates.
    /// </summary>
    public async Task StopAsync()
    {
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        CancellationTokenSource? cancellation;
        Task loop;
        try
        {
            // Snapshot and clear under the gate, then cancel and await outside it, so the gate is
            // not held while the loop finishes.
            cancellation = _cancellation;
            loop = _loop;
            _cancellation = null;
        }
        finally
        {
            _lifecycleGate.Release();
        }

        // Never started, or already stopped: there is nothing to cancel.
        if (cancellation is null)
        {
            return;
        }

        try
        {
            await cancellation.CancelAsync().ConfigureAwait(false);
            // Faults of the loop other than cancellation, such as an exception from _onError,
            // reach the caller here.
            await loop.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The expected outcome of cancellation only.
        }
        finally
        {
            cancellation.Dispose();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Set before stopping so StartAsync rejects new starts during shutdown; a second
        // DisposeAsync returns at once.
        _disposed = true;
        await StopAsync().ConfigureAwait(false);
        // Disposed only after StopAsync has released the gate for the last time.
        _lifecycleGate.Dispose();
    }
}
