/*
 * Returns the machine to normal use in a fixed order under a single-permit gate. It refuses while
 * protection is locked, suspends running protection, hides the overlay, and can turn autostart off
 * both in startup registration and in saved settings. A final check of live protection and overlay
 * state decides Completed or Failed. Every outcome, including an unexpected exception, comes back
 * as a SafeTransitionResult; only cancellation propagates.
 */
namespace SolvaVia.Services.Lifetime;

using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

public sealed class SafeExitCoordinator : ISafeExitCoordinator
{
    private readonly IProtectionCommandService _protection;
    private readonly IOverlayEngine _overlay;
    private readonly IStartupRegistrationService _startup;
    private readonly ISettingsService _settings;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SafeExitCoordinator(
        IProtectionCommandService protection,
        IOverlayEngine overlay,
        IStartupRegistrationService startup,
        ISettingsService settings)
    {
        _protection = protection ?? throw new ArgumentNullException(nameof(protection));
        _overlay = overlay ?? throw new ArgumentNullException(nameof(overlay));
        _startup = startup ?? throw new ArgumentNullException(nameof(startup));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    public async Task<SafeTransitionResult> RestoreNormalWindowsOperationAsync(
        bool disableAutostart,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A locked cycle must be authenticated first. Nothing is changed, and the result is
            // DeferredWhileLocked.
            if (_protection.Snapshot.IsLocked)
            {
                return Result(
                    SafeTransitionStatus.DeferredWhileLocked,
                    "Authentifiez d'abord le cycle de protection en cours.",
                    autostartDisabled: false);
            }
            if (_protection.Snapshot.IsRunning)
            {
                var suspend = await _protection.SuspendAsync(cancellationToken).ConfigureAwait(false);
                // Only an explicit Failed status stops here. Any other suspend status goes on, and
                // the final check judges it.
                if (suspend.Status == ProtectionCommandStatus.Failed) return Result(
                    SafeTransitionStatus.Failed,
                    "La protection n'a pas pu etre suspendue proprement.",
                    autostartDisabled: false);
            }
            // Hidden with CancellationToken.None, so once protection has been suspended the
            // caller's token cannot stop the overlay from being hidden.
            await _overlay.HideAsync(CancellationToken.None).ConfigureAwait(false);
            if (disableAutostart) await _startup.SetEnabledAsync(enabled: false, cancellationToken).ConfigureAwait(false);
            // The saved choice goes off too, or the next settings save and the next start would register it again.
            if (disableAutostart && _settings.Current.StartWithWindows)
                await _settings.SaveAsync(_settings.Current.With(startWithWindows: false), cancellationToken).ConfigureAwait(false);
            // Recomputed from live state, not from the earlier calls. autostartDisabled is
            // reported true only if it was requested and this check passed.
            var restored = !_protection.Snapshot.IsRunning && !_overlay.IsVisible;
            return Result(
                restored ? SafeTransitionStatus.Completed : SafeTransitionStatus.Failed,
                restored ? "Le fonctionnement normal de Windows est restaure."
                    : "La verification finale de sortie sure a echoue.",
                disableAutostart && restored);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Only the exception's type name goes into the message.
            return Result(
                SafeTransitionStatus.Failed,
                $"Sortie sure impossible : {exception.GetType().Name}.",
                autostartDisabled: false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The overlay and protection flags are read when the result is built, so even refusals and
    /// failures report the state at that moment. The same not-running value fills two fields.
    /// </summary>
    private SafeTransitionResult Result(SafeTransitionStatus status, string message, bool autostartDisabled) =>
        new(
            status,
            message,
            !_overlay.IsVisible,
            !_protection.Snapshot.IsRunning,
            !_protection.Snapshot.IsRunning,
            autostartDisabled);
}
