/*
 * Wraps the normal application lifetime so that a trusted update exit can take over shutdown.
 * CompleteAsync claims a single-use permission under the lock. It then stops protection, closes
 * windows, disposes the tray, marks the receipt, and shuts the application down, in that order.
 * While a permission is held, IsShuttingDown is true and exit requests report AlreadyInProgress.
 * Any failing step revokes the permission, logs the stage reached, and runs the failed-shutdown
 * callback.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;

namespace SolvaVia.UI.Updates;

internal sealed class TrustedUpdateShutdown : IApplicationLifetimeService
{
    private readonly IApplicationLifetimeService _normal;
    private readonly IApplicationShutdownAdapter _adapter;
    private readonly Func<Task> _finishFailedShutdown;
    private readonly SolvaVia.Updater.Bridge.BridgeLog _log;
    private readonly object _sync = new();
    /// <summary>
    /// This field is set once a permission is claimed and is not cleared in this class, even after
    /// a failed handoff.
    /// </summary>
    private UpdateBridgeController.TrustedExitPermission? _active;

    public TrustedUpdateShutdown(
        IApplicationLifetimeService normal,
        IApplicationShutdownAdapter adapter,
        Func<Task> finishFailedShutdown,
        SolvaVia.Updater.Bridge.BridgeLog log)
    {
        _normal = normal;
        _adapter = adapter;
        _finishFailedShutdown = finishFailedShutdown;
        _log = log;
    }

    public bool IsShuttingDown
    {
        get { lock (_sync) return _active is not null || _normal.IsShuttingDown; }
    }

    public Task<ApplicationExitResult> RequestExitAsync(CancellationToken cancellationToken = default)
    {
        lock (_sync)
            return _active is null
                ? _normal.RequestExitAsync(cancellationToken)
                : Task.FromResult(ApplicationExitResult.AlreadyInProgress);
    }

    /// <summary>
    /// Session ending is always passed to the normal lifetime, even while a trusted handoff is
    /// active.
    /// </summary>
    public Task<ApplicationExitResult> ShutdownForSessionEndingAsync(CancellationToken cancellationToken = default) =>
        _normal.ShutdownForSessionEndingAsync(cancellationToken);

    internal async Task<bool> CompleteAsync(
        UpdateBridgeController.TrustedExitPermission permission)
    {
        lock (_sync)
        {
            // The claim fails if another permission is active, a normal shutdown has started, or
            // the permission was already consumed. In that case none of the shutdown steps run.
            if (_active is not null || _normal.IsShuttingDown || !permission.TryConsume()) return false;
            _active = permission;
        }
        // The stage value names the step in progress, so the failure log shows where the handoff
        // stopped.
        string stage = "STOP_PROTECTION";
        try
        {
            await _adapter.StopProtectionAsync();
            stage = "CLOSE_WINDOWS";
            await _adapter.CloseWindowsAsync();
            stage = "DISPOSE_TRAY";
            await _adapter.DisposeTrayAsync();
            stage = "COMPLETE_RECEIPT";
            // A rejected receipt is turned into an exception so that it takes the same
            // revoke-and-log path as a failing step.
            if (!permission.MarkCleanupComplete())
                throw new InvalidOperationException("UPDATE_RECEIPT_REJECTED");
            stage = "APPLICATION_SHUTDOWN";
            await _adapter.ShutdownApplicationAsync();
            return true;
        }
        catch (Exception exception)
        {
            permission.Revoke();
            _log.Write("UPDATE_TRUSTED_HANDOFF_FAILED", $"stage={stage};type={exception.GetType().Name};hresult={exception.HResult}");
            // A failure of the fallback callback is logged separately and does not escape, so the
            // method still returns false.
            try { await _finishFailedShutdown(); }
            catch (Exception completion) { _log.Write("UPDATE_TRUSTED_EXIT_FAILED", $"type={completion.GetType().Name};hresult={completion.HResult}"); }
            return false;
        }
    }
}
