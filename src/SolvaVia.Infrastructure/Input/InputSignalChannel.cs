using System.Threading.Channels;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Infrastructure.Input;

/// <summary>
/// Carries signals from the hook thread to the lock coordinator. Writing never blocks the hook:
/// when the bounded queue is full the write is refused.
/// </summary>
public sealed class InputSignalChannel : IInputSignalChannel
{
    /// <summary>
    /// With FullMode Wait, TryWrite returns false on a full queue instead of dropping a queued
    /// signal, so the hook sees the refusal at once. SingleReader assumes one consumer of
    /// ReadAllAsync.
    /// </summary>
    private readonly Channel<InputEngineSignal> _channel = Channel.CreateBounded<InputEngineSignal>(
        new BoundedChannelOptions(256) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });

    public bool TryWrite(InputEngineSignal signal) => _channel.Writer.TryWrite(signal);

    public IAsyncEnumerable<InputEngineSignal> ReadAllAsync(CancellationToken cancellationToken = default)
        => _channel.Reader.ReadAllAsync(cancellationToken);

    public void Complete() => _channel.Writer.TryComplete();
}
