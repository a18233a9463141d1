/*
 * Keeps the owner's Windows Hello preference and passes availability checks and verification
 * prompts to the platform adapter. The stored preference is read once, on the first availability
 * refresh, and rewritten on enable or disable; until one of these happens CurrentSettings holds
 * the defaults, and those are what VerifyAsync consults. Enabling needs the platform to report
 * availability and a successful prompt before the preference is saved. Every prompt goes through
 * RequestAsync, which lets only one verification run at a time.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Localization;
using SolvaVia.Core.Models;

namespace SolvaVia.Services.Unlock;

/// <summary>
/// Windows Hello for unlocking: the owner's choice kept in the settings store, availability and verification
/// asked of the platform adapter; one verification at a time.
/// </summary>
public sealed class WindowsHelloService : IWindowsHelloService
{
    private readonly IWindowsHelloPlatformAdapter _platform;
    private readonly IWindowsHelloSettingsStore _store;
    private readonly SemaphoreSlim _verificationLock = new(1, 1);
    /// <summary>
    /// Set by the first refresh or by any save; once set, refreshes stop reading the store.
    /// </summary>
    private bool _settingsLoaded;

    public WindowsHelloService(IWindowsHelloPlatformAdapter platform, IWindowsHelloSettingsStore store)
    {
        _platform = platform ?? throw new ArgumentNullException(nameof(platform));
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public WindowsHelloSettings CurrentSettings { get; private set; } = WindowsHelloSettings.CreateDefault();

    public WindowsHelloAvailability CurrentAvailability { get; private set; } =
        new(WindowsHelloAvailabilityStatus.Unknown, string.Empty);

    public bool IsVerificationInProgress { get; private set; }

    public async Task<WindowsHelloAvailability> RefreshAvailabilityAsync(CancellationToken cancellationToken = default)
    {
        if (!_settingsLoaded)
        {
            var read = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
            // A read that yields no settings falls back to the defaults.
            CurrentSettings = read.Settings ?? WindowsHelloSettings.CreateDefault();
            _settingsLoaded = true;
        }

        CurrentAvailability = await _platform.CheckAvailabilityAsync(cancellationToken).ConfigureAwait(false);
        return CurrentAvailability;
    }

    public async Task<WindowsHelloActivationResult> EnableAsync(CancellationToken cancellationToken = default)
    {
        var availability = await RefreshAvailabilityAsync(cancellationToken).ConfigureAwait(false);
        if (!availability.IsAvailable)
        {
            // Carries the availability status over to the verification status of the same name; a
            // status with no same-named counterpart becomes Unknown.
            var status = Enum.TryParse<WindowsHelloVerificationStatus>(availability.Status.ToString(), out var same)
                ? same
                : WindowsHelloVerificationStatus.Unknown;
            return new WindowsHelloActivationResult(false, status, availability.Status, availability.Message);
        }

        var verification = await RequestAsync(UiStrings.Get("WindowsHello_EnablePrompt"), cancellationToken).ConfigureAwait(false);
        if (!verification.IsVerified)
        {
            return new WindowsHelloActivationResult(false, verification.Status, availability.Status, verification.Message);
        }

        // Saved only after a successful prompt, so the preference turns on only when verification
        // worked.
        await SaveAsync(true, cancellationToken).ConfigureAwait(false);
        return new WindowsHelloActivationResult(true, verification.Status, availability.Status, UiStrings.Get("WindowsHello_Enabled"));
    }

    public Task DisableAsync(CancellationToken cancellationToken = default) => SaveAsync(false, cancellationToken);

    public Task<WindowsHelloVerificationResult> VerifyAsync(CancellationToken cancellationToken = default) =>
        CurrentSettings.WindowsHelloEnabled
            ? RequestAsync(UiStrings.Get("WindowsHello_UnlockPrompt"), cancellationToken)
            : Task.FromResult(new WindowsHelloVerificationResult(
                WindowsHelloVerificationStatus.NotConfiguredForUser,
                UiStrings.Get("Unlock_HelloDisabled")));

    public ValueTask DisposeAsync()
    {
        _verificationLock.Dispose();
        return ValueTask.CompletedTask;
    }

    private async Task<WindowsHelloVerificationResult> RequestAsync(string message, CancellationToken cancellationToken)
    {
        // A zero timeout tries the semaphore without waiting: a second prompt while one is showing
        // gets DeviceBusy at once instead of queuing.
        if (!await _verificationLock.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return new WindowsHelloVerificationResult(WindowsHelloVerificationStatus.DeviceBusy, UiStrings.Get("WindowsHello_Busy"));
        }

        IsVerificationInProgress = true;
        try
        {
            return await _platform.RequestVerificationAsync(message, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Cleared in finally so that a failed or cancelled prompt does not leave the service
            // marked as verifying.
            IsVerificationInProgress = false;
            _verificationLock.Release();
        }
    }

    private async Task SaveAsync(bool enabled, CancellationToken cancellationToken)
    {
        // The with-expression builds a new settings record; CurrentSettings is replaced only after
        // the store accepted it, so a failed save keeps the previous preference.
        var settings = CurrentSettings with { WindowsHelloEnabled = enabled };
        await _store.SaveAsync(settings, cancellationToken).ConfigureAwait(false);
        CurrentSettings = settings;
        _settingsLoaded = true;
    }
}
