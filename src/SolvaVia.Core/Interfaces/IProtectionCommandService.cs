/*
 * Exposes the current ProtectionRuntimeSnapshot, a StatusChanged event that carries snapshots, and
 * three cancellable async commands that each return a ProtectionCommandResult; implementers must
 * support asynchronous disposal.
 */
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface IProtectionCommandService : IAsyncDisposable
{
    ProtectionRuntimeSnapshot Snapshot { get; }

    event EventHandler<ProtectionRuntimeSnapshot>? StatusChanged;

    Task<ProtectionCommandResult> ActivateAsync(CancellationToken cancellationToken = default);

    Task<ProtectionCommandResult> SuspendAsync(CancellationToken cancellationToken = default);

    Task<ProtectionCommandResult> LockNowAsync(CancellationToken cancellationToken = default);
}
