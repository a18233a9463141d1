/*
 * Runs the application's exit sequence for one request at a time. The first request starts
 * ExitCoreAsync and stores its task, and later requests either share that task or follow it. An
 * owner exit first asks the adapter to confirm and authorize; a session-ending exit skips both
 * steps. The adapter then stops protection, closes windows, disposes the tray and shuts the
 * application down, in that order. An aborted exit clears the stored task and the shutting-down
 * flag so a new request can start, and every outcome is logged through an optional logger whose
 * failures never reach the caller.
 */
namespace SolvaVia.Services.Lifetime;

using System.Diagnostics;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

public sealed partial class ShutdownCoordinator : IApplicationShutdownCoordinator
{
    private readonly IApplicationShutdownAdapter _adapter;
    private readonly IApplicationEventLogger? _logger;
    private readonly IClock? _clock;
    private readonly object _sync = new();
    /// <summary>
    /// Non-null while an exit is in progress. It stays set after Completed, so later requests
    /// receive the finished task, and it is cleared on Cancelled, AuthenticationFailed or Failed.
    /// </summary>
    private Task<ApplicationExitResult>? _activeExit;
    private bool _isShuttingDown;

    public ShutdownCoordinator(
        IApplicationShutdownAdapter adapter,
        IApplicationEventLogger? logger = null,
        IClock? clock = null)
    {
        _adapter = adapter;
        _logger = logger;
        _clock = clock;
    }

    public bool IsShuttingDown
    {
        get
        {
            lock (_sync) return _isShuttingDown;
        }
    }

    public Task<ApplicationExitResult> RequestExitAsync(CancellationToken cancellationToken = default) =>
        GetOrStartExitAsync(requiresUserAuthorization: true, cancellationToken);

    public Task<ApplicationExitResult> ShutdownForSessionEndingAsync(CancellationToken cancellationToken = default) =>
        GetOrStartExitAsync(requiresUserAuthorization: false, cancellationToken);

    private Task<ApplicationExitResult> GetOrStartExitAsync(
        bool requiresUserAuthorization,
        CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            // A session ending waits on a pending owner exit, and exits anyway if the owner cancels it or fails to authenticate.
            if (_activeExit is not null) return requiresUserAuthorization ? _activeExit : ExitAfterAsync(_activeExit, cancellationToken);

            // Set under the lock before the work starts, so IsShuttingDown is true as soon as a
            // request returns.
            _isShuttingDown = true;
            _activeExit = ExitCoreAsync(requiresUserAuthorization, cancellationToken);
            return _activeExit;
        }
    }

    private async Task<ApplicationExitResult> ExitAfterAsync(
        Task<ApplicationExitResult> pendingExit,
        CancellationToken cancellationToken)
    {
        var result = await pendingExit.ConfigureAwait(false);
        // Cancelled or AuthenticationFailed from the earlier attempt leads to a new exit without
        // authorization. Completed and Failed are passed through, so a failed owner exit is not
        // retried.
        return result is ApplicationExitResult.Cancelled or ApplicationExitResult.AuthenticationFailed
            ? await GetOrStartExitAsync(requiresUserAuthorization: false, cancellationToken).ConfigureAwait(false)
            : result;
    }

    private async Task<ApplicationExitResult> ExitCoreAsync(
        bool requiresUserAuthorization,
        CancellationToken cancellationToken)
    {
        // Makes ExitCoreAsync return before any adapter call runs. The adapter is never called
        // while _sync is held, and _activeExit is assigned before EndAbortedExitAsync can clear
        // it.
        await Task.Yield();
        try
        {
            if (requiresUserAuthorization)
            {
                if (!await _adapter.ConfirmExitAsync(cancellationToken).ConfigureAwait(false))
                {
                    return await EndAbortedExitAsync(ApplicationExitResult.Cancelled).ConfigureAwait(false);
                }

                var authorization = await _adapter.AuthorizeExitAsync(cancellationToken).ConfigureAwait(false);
                // Any result that is neither Authorized nor Cancelled counts as
                // AuthenticationFailed.
                if (authorization != ShutdownAuthorizationResult.Authorized)
                {
                    return await EndAbortedExitAsync(authorization == ShutdownAuthorizationResult.Cancelled
                        ? ApplicationExitResult.Cancelled
                        : ApplicationExitResult.AuthenticationFailed).ConfigureAwait(false);
                }
            }

            // The steps run in order with the caller's token. If one throws, the later steps are
            // skipped, the steps already done stay done, and the exit ends as Cancelled or Failed.
            await _adapter.StopProtectionAsync(cancellationToken).ConfigureAwait(false);
            await _adapter.CloseWindowsAsync(cancellationToken).ConfigureAwait(false);
            await _adapter.DisposeTrayAsync(cancellationToken).ConfigureAwait(false);
            await _adapter.ShutdownApplicationAsync(cancellationToken).ConfigureAwait(false);
            await SafeLogAsync(ApplicationEventLevel.Information, "ApplicationExit", nameof(ApplicationExitResult.Completed)).ConfigureAwait(false);
            return ApplicationExitResult.Completed;
        }
        catch (OperationCanceledException)
        {
            return await EndAbortedExitAsync(ApplicationExitResult.Cancelled).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Only the exception type is logged, not its message.
            await SafeLogAsync(ApplicationEventLevel.Error, "ApplicationExit", nameof(ApplicationExitResult.Failed), exception.GetType()).ConfigureAwait(false);
            return await EndAbortedExitAsync(ApplicationExitResult.Failed).ConfigureAwait(false);
        }
    }

    private async Task<ApplicationExitResult> EndAbortedExitAsync(ApplicationExitResult result)
    {
        lock (_sync)
        {
            // Clearing under the lock lets the next exit request start fresh and turns
            // IsShuttingDown false again.
            _activeExit = null;
            _isShuttingDown = false;
        }

        await SafeLogAsync(ApplicationEventLevel.Information, "ApplicationExit", result.ToString()).ConfigureAwait(false);
        return result;
    }

    private async Task SafeLogAsync(
        ApplicationEventLevel level,
        string eventName,
        string outcome,
        Type? exceptionType = null)
    {
        if (_logger is null) return;

        try
        {
            await _logger.WriteAsync(new ApplicationEvent(
                _clock?.UtcNow ?? System.TimeProvider.System.GetUtcNow(),
                level,
                eventName,
                "ShutdownCoordinator",
                outcome,
                exceptionType?.FullName,
                null,
                null,
                null),
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Logging failures are traced and swallowed, so they never change the exit result.
            Trace.TraceWarning("Shutdown logging unavailable: {0}", exception.GetType().Name);
        }
    }
}
