namespace SolvaVia.UI.Updates;

/// <summary>
/// Arme une seule fenêtre de maintenance à la fois, même si un capteur signale deux
/// états consécutifs. Ce coordinateur ne classe jamais l'installation comme terminée.
/// </summary>
public sealed class UpdateMaintenanceCoordinator
{
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _duration;
    private readonly SemaphoreSlim _rearmBarrier = new(1, 1);
    private UpdateMaintenanceLease? _active;
    /// <summary>
    /// ExitWithoutRestore sets this to 1 and nothing resets it. From then on it blocks new windows,
    /// settings changes and restorations.
    /// </summary>
    private int _exiting;

    public UpdateMaintenanceCoordinator(TimeProvider? timeProvider = null, TimeSpan? duration = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
        _duration = duration ?? TimeSpan.FromMinutes(2);
        // The duration must lie in (0, 2 min]. For example, zero or three minutes throws.
        if (_duration <= TimeSpan.Zero || _duration > TimeSpan.FromMinutes(2))
            throw new ArgumentOutOfRangeException(nameof(duration));
    }

    public bool IsPending
    {
        get
        {
            var active = Volatile.Read(ref _active);
            return active is not null && active.IsValid;
        }
    }

    public bool IsCurrent(UpdateMaintenanceLease lease)
        => Volatile.Read(ref _exiting) == 0
            && ReferenceEquals(Volatile.Read(ref _active), lease)
            && lease.IsValid;

    /// <summary>
    /// Applique un changement de réglages sous la barrière de remontage. Une fenêtre
    /// expirée mais pas encore close est d'abord attendue ; le drapeau transmis
    /// indique qu'aucune fenêtre n'est active.
    /// </summary>
    public async Task RunSettingsChangeAsync(Func<bool, Task> apply)
    {
        while (true)
        {
            Task? wait = null;
            await _rearmBarrier.WaitAsync();
            try
            {
                // Once exit has begun, apply is never called.
                if (Volatile.Read(ref _exiting) != 0) break;
                var current = _active;
                if (current is not null && !current.IsValid)
                {
                    // La fenêtre n'est plus valide mais n'est pas encore close :
                    // on en attend la clôture puis on réessaie.
                    wait = current.Released;
                }
                else
                {
                    // apply runs under the barrier, so no window can be armed or ended meanwhile.
                    await apply(_active is null);
                    break;
                }
            }
            finally { _rearmBarrier.Release(); }
            // This wait happens outside the barrier, because closing through EndAsync needs the
            // barrier. Waiting inside it would block that close.
            await wait;
        }
    }

    public async Task<UpdateMaintenanceLease?> BeginAsync(
        Func<CancellationToken, Task<bool>> prepare,
        Func<Task> restore,
        CancellationToken cancellationToken = default)
    {
        await _rearmBarrier.WaitAsync(cancellationToken);
        try
        {
            // Returns null instead of waiting when a window is active or exit has begun.
            if (Volatile.Read(ref _exiting) != 0 || _active is not null) return null;
            var lease = new UpdateMaintenanceLease(_timeProvider, _duration, restore);
            // The lease is published before prepare runs, so IsCurrent can match it and
            // ExitWithoutRestore can close it during preparation.
            _active = lease;
            using var preparation = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken, lease.Token);
            try
            {
                // IsCurrent is checked again because the window may expire, be cancelled, or be
                // closed by exit while prepare runs.
                if (await prepare(preparation.Token) && IsCurrent(lease)) return lease;
            }
            catch
            {
                // On failure or refusal, the window ends with a restore to undo the partial
                // preparation.
                await EndUnderBarrierAsync(lease, restore: true);
                throw;
            }
            await EndUnderBarrierAsync(lease, restore: true);
            return null;
        }
        finally
        {
            _rearmBarrier.Release();
        }
    }

    public async Task EndAsync(UpdateMaintenanceLease lease, bool restore)
    {
        await _rearmBarrier.WaitAsync();
        try { await EndUnderBarrierAsync(lease, restore); }
        finally { _rearmBarrier.Release(); }
    }

    /// <summary>
    /// Applique une restauration sous la barrière, uniquement lorsqu'aucune fenêtre
    /// n'est active et que la sortie n'a pas commencé.
    /// </summary>
    public async Task RunRestorationAsync(Func<Task> restore)
    {
        await _rearmBarrier.WaitAsync();
        try
        {
            if (_active is null && Volatile.Read(ref _exiting) == 0) await restore();
        }
        finally { _rearmBarrier.Release(); }
    }

    private async Task EndUnderBarrierAsync(UpdateMaintenanceLease lease, bool restore)
    {
        // Ending a lease that is no longer active does nothing, so a second end is harmless.
        if (!ReferenceEquals(_active, lease)) return;
        _active = null;
        lease.Close();
        // Close comes first, so the lease is already invalid when restore runs.
        if (restore && Volatile.Read(ref _exiting) == 0) await lease.RestoreAsync();
    }

    public void ExitWithoutRestore()
    {
        Interlocked.Exchange(ref _exiting, 1);
        // No barrier is taken, so exit can proceed while another operation holds it. The active
        // lease is closed without restore.
        Interlocked.Exchange(ref _active, null)?.Close();
    }
}

public sealed class UpdateMaintenanceLease
{
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _duration;
    private readonly long _started;
    private readonly CancellationTokenSource _deadline;
    private readonly Func<Task> _restore;
    private readonly object _sync = new();
    /// <summary>
    /// Waiters resume asynchronously instead of running inside Close's lock.
    /// </summary>
    private readonly TaskCompletionSource _released = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _ended;
    private string? _reason;
    private bool _committed;
    private int _restorePermitted = 1;

    internal UpdateMaintenanceLease(TimeProvider timeProvider, TimeSpan duration, Func<Task> restore)
    {
        _timeProvider = timeProvider;
        _duration = duration;
        _restore = restore;
        _started = timeProvider.GetTimestamp();
        _deadline = new CancellationTokenSource(duration, timeProvider);
        Token = _deadline.Token;
    }

    public CancellationToken Token { get; }
    public bool IsEnded => Volatile.Read(ref _ended) != 0;

    public bool IsCommitted { get { lock (_sync) return _committed; } }
    public Task Released => _released.Task;

    public bool IsValid
    {
        get
        {
            if (IsEnded || Token.IsCancellationRequested) return false;
            // Elapsed time is checked directly because the deadline timer may not have fired yet.
            return _timeProvider.GetElapsedTime(_started) < _duration;
        }
    }

    public string CancellationReason => Volatile.Read(ref _reason) ?? "EXPIRED";

    /// <summary>
    /// Faux lorsque le propriétaire a demandé une pause que la clôture de la
    /// fenêtre ne doit pas lever automatiquement.
    /// </summary>
    public bool RestorePermitted => Volatile.Read(ref _restorePermitted) != 0;

    public void PreserveUserPause() => Interlocked.Exchange(ref _restorePermitted, 0);

    public void Cancel(string reason, bool restore = true)
    {
        lock (_sync)
        {
            if (IsEnded || _committed) return;
            if (!restore) PreserveUserPause();
            // Only the first reason is kept. With no reason recorded, CancellationReason reports
            // expiry.
            Interlocked.CompareExchange(ref _reason, reason, null);
            _deadline.Cancel();
        }
    }

    /// <summary>
    /// Valide la fenêtre sous le verrou si elle est encore valide et autorisée ;
    /// une fenêtre validée n'est plus restaurée.
    /// </summary>
    public bool TryCommit(Func<bool> allowed, Action commit)
    {
        lock (_sync)
        {
            // Validity is checked again after allowed(), since the window may have expired while
            // it ran. The lock keeps Cancel out until commit finishes.
            if (_committed || !IsValid || !allowed() || !IsValid) return false;
            _committed = true;
            commit();
            return true;
        }
    }

    internal Task RestoreAsync() => RestorePermitted && !IsCommitted ? _restore() : Task.CompletedTask;

    internal void Close()
    {
        lock (_sync)
        {
            // Only the first call cancels, disposes and signals Released. Later calls return
            // immediately.
            if (Interlocked.Exchange(ref _ended, 1) != 0) return;
            _deadline.Cancel();
            _deadline.Dispose();
            _released.TrySetResult();
        }
    }
}
