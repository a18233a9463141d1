/*
 * Wraps a protection command service so an update handoff can take exclusive hold of it. Activate,
 * suspend and lock commands each run one at a time under a single semaphore slot, and a handoff
 * reservation takes that same slot. Sealing the reservation sets a closing flag. After that, every
 * command returns an immediate InvalidForState result instead of reaching the inner service. A
 * separate record gathers facts about this process, the updater process and the pipe between them.
 */
using System.Diagnostics;
using System.IO.Pipes;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Localization;
using SolvaVia.Updater.Bridge;

namespace SolvaVia.UI.Updates;

internal sealed record UpdateHandoffProcessFacts(
    int ParentPid,
    string? ParentPath,
    int UpdaterPid,
    string? UpdaterPath,
    bool UpdaterAlive,
    bool PipeConnected,
    bool ExpectedPipePeer)
{
    internal static UpdateHandoffProcessFacts Observe(Process updater, NamedPipeServerStream pipe) => new(
        Environment.ProcessId,
        Environment.ProcessPath,
        updater.Id,
        updater.HasExited ? null : updater.MainModule?.FileName,  // an exited process has no module to read
        !updater.HasExited,
        pipe.IsConnected,
        PipeIdentity.IsClient(pipe, updater.Id));
}

/// <summary>
/// Prend possession des commandes de protection avant tout arrêt de moteur.
/// Une fois la fermeture engagée, les commandes reçoivent un refus immédiat.
/// </summary>
internal sealed class UpdateHandoffProtectionCommands(IProtectionCommandService inner)
    : IProtectionCommandService, IAsyncDisposable
{
    private readonly IProtectionCommandService _inner = inner;
    /// <summary>
    /// The one slot is shared by commands and the reservation, so holding it blocks every command.
    /// </summary>
    private readonly SemaphoreSlim _commands = new(1, 1);
    /// <summary>
    /// These flags are ints so they can be set with Interlocked and read with Volatile; any nonzero
    /// value means set.
    /// </summary>
    private int _closing;
    private int _disposed;

    /// <summary>
    /// Snapshot and StatusChanged pass straight through, so handlers are attached to the inner
    /// service itself.
    /// </summary>
    public SolvaVia.Core.Models.ProtectionRuntimeSnapshot Snapshot => _inner.Snapshot;
    public event EventHandler<SolvaVia.Core.Models.ProtectionRuntimeSnapshot>? StatusChanged
    {
        add => _inner.StatusChanged += value;
        remove => _inner.StatusChanged -= value;
    }

    public Task<SolvaVia.Core.Models.ProtectionCommandResult> ActivateAsync(CancellationToken cancellationToken = default)
        => RunAsync(_inner.ActivateAsync, cancellationToken);

    public Task<SolvaVia.Core.Models.ProtectionCommandResult> SuspendAsync(CancellationToken cancellationToken = default)
        => RunAsync(_inner.SuspendAsync, cancellationToken);

    public Task<SolvaVia.Core.Models.ProtectionCommandResult> LockNowAsync(CancellationToken cancellationToken = default)
        => RunAsync(_inner.LockNowAsync, cancellationToken);

    private async Task<SolvaVia.Core.Models.ProtectionCommandResult> RunAsync(
        Func<CancellationToken, Task<SolvaVia.Core.Models.ProtectionCommandResult>> command,
        CancellationToken cancellationToken)
    {
        // This fast path refuses without queueing on the semaphore once closing or disposal has
        // begun.
        if (Volatile.Read(ref _closing) != 0 || Volatile.Read(ref _disposed) != 0)
            return Closing();
        // A cancelled token throws here before the slot is taken, so the finally block never
        // releases an unheld slot.
        await _commands.WaitAsync(cancellationToken);
        try
        {
            // La fermeture peut avoir été engagée pendant l'attente du verrou.
            return Volatile.Read(ref _closing) != 0 || Volatile.Read(ref _disposed) != 0
                ? Closing()
                : await command(cancellationToken);
        }
        finally { _commands.Release(); }
    }

    private static SolvaVia.Core.Models.ProtectionCommandResult Closing()
        => new(ProtectionCommandStatus.InvalidForState,
            UiStrings.Get("Bridge_Exiting", null));

    internal async Task<Reservation> HoldForHandoffAsync(CancellationToken token)
    {
        // This waits for any running command to finish. If the exit has already begun, it gives
        // the slot back and throws.
        await _commands.WaitAsync(token);
        if (Volatile.Read(ref _closing) != 0 || Volatile.Read(ref _disposed) != 0)
        {
            _commands.Release();
            throw new OperationCanceledException("UPDATE_EXIT_ALREADY_STARTED");
        }
        // The caller owns the slot until it disposes or seals the reservation.
        return new Reservation(this);
    }

    public async ValueTask DisposeAsync()
    {
        // Exchange lets disposal run only once. The cast throws if the inner service is not
        // IAsyncDisposable.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
            await ((IAsyncDisposable)_inner).DisposeAsync();
    }

    internal sealed class Reservation(UpdateHandoffProtectionCommands owner) : IDisposable
    {
        private readonly UpdateHandoffProtectionCommands _owner = owner;
        private int _released;
        private int _sealed;
        internal bool IsHeld => Volatile.Read(ref _released) == 0;
        internal bool IsSealed => Volatile.Read(ref _sealed) != 0;

        internal void Seal()
        {
            // Closing is set before the slot is released, so a command already waiting on the
            // semaphore sees it and is refused.
            Interlocked.Exchange(ref _owner._closing, 1);
            Interlocked.Exchange(ref _sealed, 1);
            Dispose();
        }

        public void Dispose()
        {
            // The slot is released at most once, so Seal followed by Dispose frees it a single
            // time.
            if (Interlocked.Exchange(ref _released, 1) == 0) _owner._commands.Release();
        }
    }
}
