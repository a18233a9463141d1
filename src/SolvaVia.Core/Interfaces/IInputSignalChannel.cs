/*
 * Carries engine signals: TryWrite returns whether a signal was accepted, ReadAllAsync streams
 * signals, and Complete marks the end.
 */
using System.Threading;
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces
{
    public interface IInputSignalChannel
    {
        bool TryWrite(InputEngineSignal signal);
        IAsyncEnumerable<InputEngineSignal> ReadAllAsync(CancellationToken cancellationToken = default);
        void Complete();
    }
}
