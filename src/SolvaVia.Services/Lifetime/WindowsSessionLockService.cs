/*
 * Locks the Windows session from the application under a single-permit gate. It refuses while
 * protection is locked, suspends running protection, hides the overlay and asks the locker to
 * lock. Protection that was running beforehand is reactivated afterwards, whether or not the lock
 * succeeded.
 */
namespace SolvaVia.Services.Lifetime;

using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;

public sealed class WindowsSessionLockService : IWindowsSessionLockService
{
    private readonly IProtectionCommandService _protection;
    private readonly IOverlayEngine _overlay;
    private readonly IWindowsSessionLocker _windows;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public WindowsSessionLockService(
        IProtectionCommandService protection,
        IOverlayEngine overlay,
        IWindowsSessionLocker windows)
    {
        _protection = protection ?? throw new ArgumentNullException(nameof(protection));
        _overlay = overlay ?? throw new ArgumentNullException(nameof(overlay));
        _windows = windows ?? throw new ArgumentNullException(nameof(windows));
    }

    public async Task<bool> LockWindowsAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Snapshot taken once, so reactivation depends on the state before this call, not on
            // the state after suspending.
            var before = _protection.Snapshot;
            if (before.IsLocked) return false;
            if (before.IsRunning)
            {
                var suspend = await _protection.SuspendAsync(cancellationToken).ConfigureAwait(false);
                // A failed suspend returns false before the overlay or Windows is touched, and
                // nothing is reactivated.
                if (suspend.Status == ProtectionCommandStatus.Failed) return false;
            }
            try
            {
                await _overlay.HideAsync(CancellationToken.None).ConfigureAwait(false);
                return _windows.TryLock();
            }
            finally
            {
                // Runs even if hiding or TryLock throws. CancellationToken.None means the caller's
                // cancellation cannot keep protection from resuming.
                if (before.IsRunning) await _protection.ActivateAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }
        finally { _gate.Release(); }
    }
}
