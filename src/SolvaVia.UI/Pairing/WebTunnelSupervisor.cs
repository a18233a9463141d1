/*
 * Keeps a web companion tunnel alive by calling EnsureStartedAsync from a background loop at a set
 * interval and backing off after failures. StartAsync and StopAsync are serialized by a one-slot
 * semaphore and swap the cancellation source and loop task under it. Each round reads the origin
 * callback afresh. ConsecutiveFailures drives both the delay and IsDegraded, and a success resets
 * it to zero.
 */
using SolvaVia.Desktop.Pairing.Hosting;

namespace SolvaVia.UI.Pairing;

public sealed class WebTunnelSupervisor : IAsyncDisposable
{
    private readonly IWebCompanionTunnel _tunnel;
    private readonly Func<Uri?> _origin;
    private readonly TimeSpan _probeInterval;
    private readonly int _maximumConsecutiveFailures;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Action<Exception>? _onError;
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    private CancellationTokenSource? _cancellation;
    private Task _loop = Task.CompletedTask;
    private bool _disposed;

    public WebTunnelSupervisor(IWebCompanionTunnel tunnel, Func<Uri?> origin, TimeSpan? probeInterval = null, int maximumConsecutiveFailures = 5,
        Func<TimeSpan, CancellationToken, Task>? delay = null, Action<Exception>? onError = null)
    {
        _tunnel = tunnel ?? throw new ArgumentNullException(nameof(tunnel));
        _origin = origin ?? throw new ArgumentNullException(nameof(origin));
        _probeInterval = probeInterval ?? TimeSpan.FromSeconds(30);
        // This one value caps the back-off exponent and also sets the IsDegraded threshold.
        _maximumConsecutiveFailures = maximumConsecutiveFailures;
        // The injectable delay lets the timing be replaced; by default it is Task.Delay.
        _delay = delay ?? Task.Delay;
        _onError = onError;
    }

    public bool IsRunning => !_loop.IsCompleted;
    public int EnsureCount { get; private set; }
    public int ConsecutiveFailures { get; private set; }
    public bool IsDegraded => ConsecutiveFailures >= _maximumConsecutiveFailures;

    public async Task StartAsync()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Starting while the loop already runs does nothing and keeps the current failure
            // count.
            if (IsRunning) return;
            ConsecutiveFailures = 0;
            _cancellation?.Dispose();
            _cancellation = new CancellationTokenSource();
            _loop = RunAsync(_cancellation.Token);
        }
        finally { _lifecycleGate.Release(); }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // Yielding guarantees that RunAsync returns to StartAsync before any loop work runs, even
        // when the delay completes synchronously.
        await Task.Yield();
        while (!ct.IsCancellationRequested)
        {
            try { await _delay(CurrentDelay(), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            if (ct.IsCancellationRequested) break;
            var origin = _origin();
            // A null origin skips the round without counting a failure and waits again.
            if (origin is null) continue;
            try
            {
                EnsureCount++;
                await _tunnel.EnsureStartedAsync(origin, ct).ConfigureAwait(false);
                ConsecutiveFailures = 0;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // Any other exception, including a cancellation not caused by ct, counts as a
                // failure and is passed to onError.
                ConsecutiveFailures++;
                _onError?.Invoke(ex);
            }
        }
    }

    private TimeSpan CurrentDelay()
    {
        // Example: with a 30 s interval, a maximum of 5 and 3 failures, the delay is 30 × 8 = 240
        // s. At 4 failures, 480 s is capped at 5 minutes. The shift is limited to 10, so the
        // multiplier never exceeds 1024.
        if (_probeInterval <= TimeSpan.Zero || ConsecutiveFailures <= 0) return _probeInterval;
        var failures = Math.Min(ConsecutiveFailures, _maximumConsecutiveFailures);
        long multiplier = 1L << Math.Min(failures, 10);
        return TimeSpan.FromTicks(Math.Min(_probeInterval.Ticks * multiplier, TimeSpan.FromMinutes(5).Ticks));
    }

    public async Task StopAsync()
    {
        CancellationTokenSource? cancellation;
        Task loop;
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        // Taking the source and clearing it under the gate means a concurrent second StopAsync
        // finds null and returns.
        try { cancellation = _cancellation; loop = _loop; _cancellation = null; }
        finally { _lifecycleGate.Release(); }
        if (cancellation is null) return;
        try { await cancellation.CancelAsync().ConfigureAwait(false); await loop.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        finally { cancellation.Dispose(); }
    }

    public async ValueTask DisposeAsync()
    {
        // Repeated calls do nothing, and StartAsync afterwards throws ObjectDisposedException.
        if (_disposed) return;
        _disposed = true;
        await StopAsync().ConfigureAwait(false);
        _lifecycleGate.Dispose();
    }
}
