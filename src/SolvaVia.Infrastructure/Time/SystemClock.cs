/*
 * Implements IClock over an injected TimeProvider, using the system provider when none is given.
 * Wall time, timestamps, elapsed time and delays therefore all come from one source.
 */
using SolvaVia.Core.Interfaces;

namespace SolvaVia.Infrastructure.Time;

public sealed class SystemClock : IClock
{
    private readonly TimeProvider _timeProvider;

    public SystemClock(TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public DateTimeOffset UtcNow => _timeProvider.GetUtcNow();

    public long Timestamp => _timeProvider.GetTimestamp();

    public TimeSpan GetElapsedTime(long startingTimestamp)
    {
        var elapsed = _timeProvider.GetElapsedTime(startingTimestamp);
        // A negative span, for example when the starting timestamp lies after now, is clamped to
        // zero.
        return elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed;
    }

    public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken = default) =>
        Task.Delay(delay, _timeProvider, cancellationToken);
}
