/*
 * Shows the unlock UI on one host at a time, moves it between hosts as the primary display
 * changes, and hides it on detach. ApplyAsync and DetachAsync each take a one-slot semaphore, so
 * transitions run one after another, and then run their work on the dispatcher thread. _activeHost
 * records which host holds the session. A new host is configured and a password session begins
 * only when the active host changes. The input gate leaves unlock interaction mode before a host
 * is hidden and enters it only after a host is shown.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.UI.Accessibility;
using System.Threading;
using System.Windows.Threading;

namespace SolvaVia.UI.Unlock;

public sealed class UnlockPresenter
{
    private readonly Dispatcher _dispatcher;
    private readonly UnlockViewModel _viewModel;
    private readonly UnlockAnimationController _animationController;
    private readonly IInputGate _inputGate;
    private readonly AccessibilityService _accessibility;
    private readonly ISoundEffectService? _soundEffectService;
    /// <summary>
    /// Initial and maximum count of 1 allow one transition at a time.
    /// </summary>
    private readonly SemaphoreSlim _transition = new(1, 1);
    private UnlockHost? _activeHost;

    public UnlockPresenter(
        Dispatcher dispatcher,
        UnlockViewModel viewModel,
        UnlockAnimationController animationController,
        IInputGate inputGate,
        AccessibilityService accessibility,
        ISoundEffectService? soundEffectService = null)
    {
        _dispatcher = dispatcher;
        _viewModel = viewModel;
        _animationController = animationController;
        _inputGate = inputGate;
        _accessibility = accessibility;
        _soundEffectService = soundEffectService;
    }

    public async Task ApplyAsync(
        UnlockHost host,
        bool isPrimaryDisplay,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(host);
        // The wait sits outside the try, so a cancelled wait never releases a slot it did not
        // acquire.
        await _transition.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await InvokeOnUiAsync(() => ApplyCoreAsync(host, isPrimaryDisplay, cancellationToken), cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _transition.Release();
        }
    }

    public async Task DetachAsync(UnlockHost host, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(host);
        await _transition.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await InvokeOnUiAsync(async () =>
            {
                // Only the active host tears the session down, in this order: gate teardown,
                // release input ownership, hide, then clear the host and end the session. Any
                // other host is only hidden.
                if (ReferenceEquals(_activeHost, host))
                {
                    _inputGate.BeginUnlockTeardown();
                    host.ReleaseInputOwnership();
                    await host.HideAsync(cancellationToken).ConfigureAwait(true);
                    _activeHost = null;
                    _viewModel.EndSession();
                }
                else
                {
                    await host.HideAsync(cancellationToken).ConfigureAwait(true);
                }
            }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _transition.Release();
        }
    }

    private async Task ApplyCoreAsync(UnlockHost host, bool isPrimaryDisplay, CancellationToken cancellationToken)
    {
        // On a non-primary display, an active host is hidden and its session ended; an inactive
        // host is left untouched.
        if (!isPrimaryDisplay)
        {
            if (ReferenceEquals(_activeHost, host))
            {
                _inputGate.SetUnlockInteractionMode(false);
                await host.HideAsync(cancellationToken).ConfigureAwait(true);
                _activeHost = null;
                _viewModel.EndSession();
            }
            return;
        }

        // Switching hosts hides the previous one, then configures the new host and starts a
        // password session with refreshed methods. Reapplying the same host skips this and only
        // shows it again.
        if (!ReferenceEquals(_activeHost, host))
        {
            _inputGate.SetUnlockInteractionMode(false);
            if (_activeHost is not null)
            {
                await _activeHost.HideAsync(cancellationToken).ConfigureAwait(true);
            }

            _activeHost = host;
            host.Configure(_viewModel, _animationController, _accessibility, _soundEffectService);
            _viewModel.BeginSession(AuthenticationProviderType.Password);
            await _viewModel.RefreshAuthenticationMethodsAsync(cancellationToken).ConfigureAwait(true);
        }

        await host.ShowAsync(cancellationToken).ConfigureAwait(true);
        _inputGate.SetUnlockInteractionMode(true);
    }

    /// <summary>
    /// When already on the dispatcher thread the action runs directly. Otherwise InvokeAsync at
    /// Send priority yields an operation wrapping a Task: the first await gets that Task, and the
    /// second waits for the async work to finish rather than merely start.
    /// </summary>
    private async Task InvokeOnUiAsync(Func<Task> action, CancellationToken cancellationToken)
    {
        if (_dispatcher.CheckAccess())
        {
            await action().ConfigureAwait(true);
            return;
        }

        await await _dispatcher.InvokeAsync(action, DispatcherPriority.Send, cancellationToken);
    }
}
