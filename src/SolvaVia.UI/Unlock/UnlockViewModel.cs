/*
 * Drives an unlock screen. It opens an unlock session, passes one credential or device attempt at
 * a time to the injected unlock controller, and turns each result into status text and raised
 * events. Every state change goes through SetField, which announces the property itself; setters
 * that feed computed gates or trust texts also announce those dependent names. Each session owns a
 * cancellation source, and any attempt in flight links to it, so ending or cancelling the session
 * also retires that attempt. Method availability is read from an optional coordinator, and without
 * one Windows Hello, the hardware key and recovery media all report unavailable.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;
using SolvaVia.Core.Localization;

namespace SolvaVia.UI.Unlock;

public sealed class UnlockViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Performs the real authentication work in SubmitCoreAsync; this class only wraps it with
    /// session, busy and cancellation handling.
    /// </summary>
    private readonly IUnlockController _controller;
    /// <summary>
    /// Supplies the timestamp each new UnlockSession is created with.
    /// </summary>
    private readonly IClock _clock;
    /// <summary>
    /// Optional. When null, UpdateAuthenticationMethodProperties forces every alternative method
    /// off and EnableWindowsHelloAsync returns a fixed NotSupported result.
    /// </summary>
    private readonly IAuthenticationMethodCoordinator? _methodCoordinator;
    /// <summary>
    /// Default status text, loaded once per type and restored by BeginSession and EndSession.
    /// </summary>
    private static readonly string Guidance = UiStrings.Get("Unlock_PasswordFallback");
    /// <summary>
    /// Owned by the current session and swapped with Interlocked.Exchange, so only the caller that
    /// takes the old source cancels and disposes it.
    /// </summary>
    private CancellationTokenSource? _sessionCancellation;
    private UnlockSession? _currentSession;
    private UnlockResultStatus? _lastResultStatus;
    private AuthenticationProviderType _activeProvider;
    private string _statusMessage = Guidance;
    private bool _windowsHelloEnabled;
    private bool _windowsHelloAvailable;
    private string _windowsHelloStatus = UiStrings.Get("Unlock_HelloNotChecked");
    private WindowsHelloAvailabilityStatus? _windowsHelloAvailabilityStatus;
    private bool _hardwareSecurityKeyAvailable;
    private bool _hardwareSecurityKeyAvailableNow;
    private string _hardwareSecurityKeyStatus = string.Empty;
    private bool _recoveryMediaAvailable;
    private bool _recoveryMediaAvailableNow;
    private string _recoveryMediaStatus = string.Empty;
    private bool _isBusy;
    /// <summary>
    /// 0 means free and 1 means an attempt holds the submit slot. It is claimed by CompareExchange
    /// and released in SubmitCoreAsync's finally block, so a second concurrent submit is refused
    /// instead of running in parallel.
    /// </summary>
    private int _submitReservation;
    private bool _discreetModeEnabled;
    /// <summary>
    /// Starts true, but BeginSession sets it to false, so each new session opens with the entry
    /// hidden when discreet mode is on.
    /// </summary>
    private bool _isEntryRevealed = true;
    private TrustEvaluationResult? _trustProgress;

    public UnlockViewModel(
        IUnlockController controller,
        IClock clock,
        IAuthenticationMethodCoordinator? methodCoordinator = null)
    {
        _controller = controller;
        _clock = clock;
        _methodCoordinator = methodCoordinator;
        // Fills the availability properties up front so bindings show coordinator state, or the
        // unavailable defaults, before any refresh.
        UpdateAuthenticationMethodProperties();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? PasswordFocusRequested;
    public event EventHandler? AuthenticationSucceeded;
    public event EventHandler? SafeLockedSelectionRequested;
    public event EventHandler<AuthenticationAttemptEventArgs>? AuthenticationStarted;
    public event EventHandler<AuthenticationResultEventArgs>? AuthenticationCompleted;

    public UnlockSession? CurrentSession
    {
        get => _currentSession;
        private set
        {
            // SetField returns true only on a real change, so the gates that read IsSessionActive
            // are re-announced only when the session object actually changes.
            if (SetField(ref _currentSession, value))
            {
                OnPropertyChanged(nameof(IsSessionActive));
                OnPropertyChanged(nameof(CanSubmit));
                OnPropertyChanged(nameof(CanUseWindowsHello));
                OnPropertyChanged(nameof(CanUseHardwareSecurityKey));
                OnPropertyChanged(nameof(CanUseRecoveryMedia));
                OnPropertyChanged(nameof(CanCancelAuthentication));
                OnPropertyChanged(nameof(IsMultiFactorSelectionActive));
            }
        }
    }

    public bool IsSessionActive => CurrentSession is not null;

    public AuthenticationProviderType ActiveProvider
    {
        get => _activeProvider;
        private set => SetField(ref _activeProvider, value);
    }

    public UnlockResultStatus? LastResultStatus
    {
        get => _lastResultStatus;
        private set => SetField(ref _lastResultStatus, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    public string WindowsHelloStatus
    {
        get => _windowsHelloStatus;
        private set => SetField(ref _windowsHelloStatus, value);
    }

    public bool WindowsHelloEnabled
    {
        get => _windowsHelloEnabled;
        private set
        {
            if (SetField(ref _windowsHelloEnabled, value))
            {
                OnPropertyChanged(nameof(CanUseWindowsHello));
                OnPropertyChanged(nameof(CanUseHardwareSecurityKey));
            }
        }
    }

    public bool WindowsHelloAvailable
    {
        get => _windowsHelloAvailable;
        private set
        {
            if (SetField(ref _windowsHelloAvailable, value))
            {
                OnPropertyChanged(nameof(CanUseWindowsHello));
                OnPropertyChanged(nameof(CanUseHardwareSecurityKey));
            }
        }
    }

    public WindowsHelloAvailabilityStatus? WindowsHelloAvailabilityStatus
    {
        get => _windowsHelloAvailabilityStatus;
        private set => SetField(ref _windowsHelloAvailabilityStatus, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetField(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(CanSubmit));
                OnPropertyChanged(nameof(CanUseWindowsHello));
                OnPropertyChanged(nameof(CanUseHardwareSecurityKey));
                OnPropertyChanged(nameof(CanUseRecoveryMedia));
                OnPropertyChanged(nameof(CanCancelAuthentication));
            }
        }
    }

    /// <summary>
    /// All three conditions must hold. For example, with a session present and IsBusy false but the
    /// reservation still at 1, the result is false.
    /// </summary>
    public bool CanSubmit => IsSessionActive && !IsBusy && Volatile.Read(ref _submitReservation) == 0;

    /// <summary>
    /// Windows Hello must be both enabled for the user and available right now, on top of the
    /// general submit gate.
    /// </summary>
    public bool CanUseWindowsHello => CanSubmit && WindowsHelloEnabled && WindowsHelloAvailable;

    public bool HardwareSecurityKeyAvailable
    {
        get => _hardwareSecurityKeyAvailable;
        private set
        {
            if (SetField(ref _hardwareSecurityKeyAvailable, value))
            {
                OnPropertyChanged(nameof(CanUseHardwareSecurityKey));
            }
        }
    }

    /// <summary>
    /// Only the "available now" flag gates use. The enabled flag from the coordinator does not
    /// enter this expression.
    /// </summary>
    public bool CanUseHardwareSecurityKey => CanSubmit && HardwareSecurityKeyAvailableNow;

    public bool HardwareSecurityKeyAvailableNow
    {
        get => _hardwareSecurityKeyAvailableNow;
        private set
        {
            if (SetField(ref _hardwareSecurityKeyAvailableNow, value))
            {
                OnPropertyChanged(nameof(CanUseHardwareSecurityKey));
            }
        }
    }

    public string HardwareSecurityKeyStatus
    {
        get => _hardwareSecurityKeyStatus;
        private set => SetField(ref _hardwareSecurityKeyStatus, value);
    }

    public bool RecoveryMediaAvailable
    {
        get => _recoveryMediaAvailable;
        private set
        {
            if (SetField(ref _recoveryMediaAvailable, value))
            {
                OnPropertyChanged(nameof(CanUseRecoveryMedia));
            }
        }
    }

    /// <summary>
    /// Same pattern as the hardware key: the submit gate plus current availability.
    /// </summary>
    public bool CanUseRecoveryMedia => CanSubmit && RecoveryMediaAvailableNow;

    public bool RecoveryMediaAvailableNow
    {
        get => _recoveryMediaAvailableNow;
        private set
        {
            if (SetField(ref _recoveryMediaAvailableNow, value))
            {
                OnPropertyChanged(nameof(CanUseRecoveryMedia));
            }
        }
    }

    public string RecoveryMediaStatus
    {
        get => _recoveryMediaStatus;
        private set => SetField(ref _recoveryMediaStatus, value);
    }

    /// <summary>
    /// Needs only a session, so cancelling stays possible while an attempt is busy, unlike
    /// CanSubmit.
    /// </summary>
    public bool CanCancelAuthentication => IsSessionActive;

    public bool DiscreetModeEnabled
    {
        get => _discreetModeEnabled;
        private set
        {
            if (SetField(ref _discreetModeEnabled, value))
            {
                OnPropertyChanged(nameof(IsEntryVisible));
                OnPropertyChanged(nameof(IsEntryHidden));
            }
        }
    }

    public bool IsEntryRevealed
    {
        get => _isEntryRevealed;
        private set
        {
            if (SetField(ref _isEntryRevealed, value))
            {
                OnPropertyChanged(nameof(IsEntryVisible));
                OnPropertyChanged(nameof(IsEntryHidden));
            }
        }
    }

    /// <summary>
    /// Visible when discreet mode is off or the user has revealed the entry. For example, with
    /// discreet mode on and the reveal flag false, the entry is hidden.
    /// </summary>
    public bool IsEntryVisible => !DiscreetModeEnabled || IsEntryRevealed;
    public bool IsEntryHidden => !IsEntryVisible;

    public void SetDiscreetMode(bool enabled)
    {
        DiscreetModeEnabled = enabled;
    }

    public void ToggleDiscreetReveal()
    {
        IsEntryRevealed = !IsEntryRevealed;
    }

    public TrustEvaluationResult? TrustProgress
    {
        get => _trustProgress;
        private set
        {
            if (SetField(ref _trustProgress, value))
            {
                OnPropertyChanged(nameof(IsAdditionalVerificationRequired));
                OnPropertyChanged(nameof(IsMultiFactorSelectionActive));
                OnPropertyChanged(nameof(SatisfiedFactorFamilies));
                OnPropertyChanged(nameof(TrustProgressHeadline));
                OnPropertyChanged(nameof(TrustProgressSatisfiedSummary));
                OnPropertyChanged(nameof(TrustProgressCaption));
                OnPropertyChanged(nameof(TrustProgressCount));
            }
        }
    }

    /// <summary>
    /// True once at least one factor family has passed but the policy still asks for more, which is
    /// the state after a first successful factor.
    /// </summary>
    public bool IsAdditionalVerificationRequired =>
        TrustProgress is { IsPolicySatisfied: false, SatisfiedFamilies.Count: > 0 };

    /// <summary>
    /// Active only while a session exists and an unsatisfied policy needs more than one distinct
    /// family. A single-family policy never shows the multi-factor UI.
    /// </summary>
    public bool IsMultiFactorSelectionActive =>
        IsSessionActive && TrustProgress is { IsPolicySatisfied: false, RequiredDistinctFamilies: > 1 };

    public IReadOnlyCollection<AuthenticationFactorFamily> SatisfiedFactorFamilies =>
        TrustProgress?.SatisfiedFamilies ?? Array.Empty<AuthenticationFactorFamily>();

    /// <summary>
    /// Gives a headline only for the Enhanced and Maximum levels while selection is active. A null
    /// TrustProgress falls through to the empty string.
    /// </summary>
    public string TrustProgressHeadline =>
        TrustProgress?.PolicyLevel switch
        {
            TrustPolicyLevel.Enhanced when IsMultiFactorSelectionActive => UiStrings.Get("Unlock_ProtectionEnhancedTitle"),
            TrustPolicyLevel.Maximum when IsMultiFactorSelectionActive => UiStrings.Get("Unlock_ProtectionMaximumTitle"),
            _ => string.Empty
        };

    /// <summary>
    /// Families are sorted by their numeric enum value, so the checklist order stays stable
    /// whatever order the evaluation used. Each family becomes one "✓ label" line.
    /// </summary>
    public string TrustProgressSatisfiedSummary =>
        TrustProgress is { SatisfiedFamilies.Count: > 0 }
            ? string.Join(
                Environment.NewLine,
                TrustProgress.SatisfiedFamilies
                    .OrderBy(family => (int)family)
                    .Select(family => "✓ " + AuthenticationFactorFamilyDisplay.GetLabel(family)))
            : string.Empty;

    public string TrustProgressCaption =>
        IsMultiFactorSelectionActive
            ? (IsAdditionalVerificationRequired
                ? UiStrings.Get("Unlock_AdditionalVerificationRequired")
                : UiStrings.Get("Unlock_ChooseAnyMethod"))
            : string.Empty;

    /// <summary>
    /// Fills the localized format with satisfied and required counts. For example, 1 satisfied
    /// family out of 2 required passes the arguments 1 and 2.
    /// </summary>
    public string TrustProgressCount =>
        IsMultiFactorSelectionActive && TrustProgress is not null
            ? string.Format(
                CultureInfo.CurrentCulture,
                UiStrings.Get("Unlock_ValidatedMethodsFormat"),
                TrustProgress.DistinctFamiliesCount,
                TrustProgress.RequiredDistinctFamilies)
            : string.Empty;

    /// <summary>
    /// Replaces the whole evaluation, and the TrustProgress setter re-announces every derived trust
    /// property.
    /// </summary>
    public void UpdateTrustProgress(TrustEvaluationResult evaluation)
    {
        TrustProgress = evaluation;
    }

    /// <summary>
    /// Returns the existing session unchanged when its provider matches, so repeated calls keep an
    /// attempt in flight. A different provider tears the old session down first.
    /// </summary>
    public UnlockSession BeginSession(AuthenticationProviderType providerType = AuthenticationProviderType.Password)
    {
        if (CurrentSession is not null
            && CurrentSession.ProviderType == providerType)
        {
            return CurrentSession;
        }

        // Must run before the new source is assigned, because EndSession swaps the field to null
        // and cancels whatever it holds; assigning first would cancel the new source.
        EndSession();
        _sessionCancellation = new CancellationTokenSource();
        CurrentSession = UnlockSession.Create(_clock.UtcNow, providerType);
        ActiveProvider = providerType;
        LastResultStatus = null;
        StatusMessage = Guidance;
        // Hides the entry at the start of every session, so discreet mode does not inherit an
        // earlier reveal.
        IsEntryRevealed = false;
        TrustProgress = null;
        return CurrentSession;
    }

    public void EndSession()
    {
        // Cancel comes before Dispose so that attempts linked through Register still see the
        // cancellation and stop.
        var previous = Interlocked.Exchange(ref _sessionCancellation, null);
        previous?.Cancel();
        previous?.Dispose();

        CurrentSession = null;
        ActiveProvider = AuthenticationProviderType.Password;
        LastResultStatus = null;
        StatusMessage = Guidance;
        // Cleared here even if an attempt is mid-flight. That attempt's finally block clears it
        // again when it unwinds.
        IsBusy = false;
        TrustProgress = null;
    }

    /// <summary>
    /// Unlike EndSession, keeps a session alive: it retires the current source and attempt, then
    /// starts a fresh password session so the user can pick another method at once.
    /// </summary>
    public void CancelAuthenticationAttempt()
    {
        if (CurrentSession is null)
        {
            return;
        }

        // Retire only the closed attempt cancellation source. The visible session allocation
        // can then become a new selection authority without racing the interactive provider.
        var replacement = new CancellationTokenSource();
        var previous = Interlocked.Exchange(ref _sessionCancellation, replacement);
        previous?.Cancel();
        previous?.Dispose();
        // A new session object means the retired attempt's ReferenceEquals check fails, so that
        // attempt requests no focus. Focus is requested here instead.
        CurrentSession = UnlockSession.Create(_clock.UtcNow, AuthenticationProviderType.Password);
        ActiveProvider = AuthenticationProviderType.Password;
        LastResultStatus = UnlockResultStatus.Cancelled;
        StatusMessage = UiStrings.Get("Unlock_SafeLockedSelection");
        TrustProgress = null;
        SafeLockedSelectionRequested?.Invoke(this, EventArgs.Empty);
        PasswordFocusRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// With a coordinator, its state is refreshed before the properties are re-read. Without one,
    /// only the unavailable defaults are reapplied.
    /// </summary>
    public async Task RefreshAuthenticationMethodsAsync(CancellationToken cancellationToken = default)
    {
        if (_methodCoordinator is null)
        {
            UpdateAuthenticationMethodProperties();
            return;
        }

        await _methodCoordinator.RefreshAsync(cancellationToken);
        UpdateAuthenticationMethodProperties();
    }

    public async Task<WindowsHelloActivationResult> EnableWindowsHelloAsync(CancellationToken cancellationToken = default)
    {
        if (_methodCoordinator is null)
        {
            // This branch leaves StatusMessage untouched and only reports through the returned
            // result.
            return new WindowsHelloActivationResult(
                false,
                WindowsHelloVerificationStatus.NotSupported,
                SolvaVia.Core.Enums.WindowsHelloAvailabilityStatus.NotConfiguredForUser,
                UiStrings.Get("Unlock_HelloNotConfigured"));
        }

        // The coordinator's message becomes the visible status, whether enabling succeeded or not.
        var result = await _methodCoordinator.EnableWindowsHelloAsync(cancellationToken);
        UpdateAuthenticationMethodProperties();
        StatusMessage = result.Message;
        return result;
    }

    public async Task DisableWindowsHelloAsync(CancellationToken cancellationToken = default)
    {
        if (_methodCoordinator is null)
        {
            return;
        }

        await _methodCoordinator.DisableWindowsHelloAsync(cancellationToken);
        UpdateAuthenticationMethodProperties();
        StatusMessage = UiStrings.Get("Unlock_HelloDisabled");
    }

    /// <summary>
    /// Runs synchronously and wraps its answer in a completed task. A cancelled token throws, while
    /// a missing session or a false authorization callback returns false without side effects.
    /// </summary>
    public Task<bool> ApplyOfficialUnlockAsync(
        string source,
        CancellationToken cancellationToken,
        Func<bool> isStillAuthorized)
    {
        ArgumentNullException.ThrowIfNull(isStillAuthorized);
        cancellationToken.ThrowIfCancellationRequested();
        if (CurrentSession is null || !isStillAuthorized())
        {
            return Task.FromResult(false);
        }

        LastResultStatus = UnlockResultStatus.Success;
        // Raised before EndSession so handlers still see the session and the Success status.
        // EndSession then resets LastResultStatus to null.
        AuthenticationSucceeded?.Invoke(this, EventArgs.Empty);
        EndSession();
        return Task.FromResult(true);
    }

    /// <summary>
    /// Password is the only path that carries a credential; the device-based submits pass an empty
    /// buffer.
    /// </summary>
    public Task<UnlockResult> SubmitAsync(ReadOnlyMemory<char> credential, CancellationToken cancellationToken = default)
    {
        return SubmitCoreAsync(AuthenticationProviderType.Password, credential, cancellationToken);
    }

    public Task<UnlockResult> SubmitWindowsHelloAsync(CancellationToken cancellationToken = default)
    {
        return SubmitCoreAsync(AuthenticationProviderType.WindowsHello, ReadOnlyMemory<char>.Empty, cancellationToken);
    }

    public Task<UnlockResult> SubmitHardwareSecurityKeyAsync(CancellationToken cancellationToken = default)
    {
        return SubmitCoreAsync(AuthenticationProviderType.YubiKey, ReadOnlyMemory<char>.Empty, cancellationToken);
    }

    public Task<UnlockResult> SubmitRecoveryMediaAsync(CancellationToken cancellationToken = default)
    {
        return SubmitCoreAsync(AuthenticationProviderType.RecoveryMedia, ReadOnlyMemory<char>.Empty, cancellationToken);
    }

    /// <summary>
    /// Claims the single submit slot, builds a request bound to the session, and calls the
    /// controller under a token that either the caller or the session can cancel. It raises
    /// AuthenticationStarted and then AuthenticationCompleted on every path that gets past the
    /// reservation.
    /// </summary>
    private async Task<UnlockResult> SubmitCoreAsync(
        AuthenticationProviderType providerType,
        ReadOnlyMemory<char> credential,
        CancellationToken cancellationToken)
    {
        var session = CurrentSession;
        if (session is null)
        {
            // Returns before the reservation is taken and without raising any event.
            return UnlockResult.Create(UnlockResultStatus.NotImplemented, providerType, "Aucune session de déverrouillage active.");
        }
        if (Interlocked.CompareExchange(ref _submitReservation, 1, 0) != 0)
        {
            // A concurrent submit gets a locked-out result rather than queuing behind the running
            // attempt.
            return UnlockResult.LockedOut(providerType, UiStrings.Get("Unlock_ProviderLocked"));
        }

        // Captured once, so a later swap of the field does not change which source this attempt
        // listens to.
        var sessionCancellation = _sessionCancellation;
        // Linked to the caller's token; the Register call below adds the session source as a
        // second trigger.
        using var attemptCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // A session cancellation retires this exact attempt. A later selection can allocate a new
        // source for the same visible session without letting the closed attempt observe it.
        using var sessionLink = sessionCancellation?.Token.Register(attemptCancellation.Cancel);
        var attemptCancellationToken = attemptCancellation.Token;
        // The request is disposed when the method exits, on every path.
        using var request = UnlockRequest.Create(session, providerType, credential.Span);
        var isStaleSelection = false;
        try
        {
            AuthenticationStarted?.Invoke(
                this,
                new AuthenticationAttemptEventArgs(session.Id, request.ProviderType));

            // Catches a cancellation that arrived before the controller was called.
            // isStaleSelection tells a retired session, which shows the safe-locked selection
            // text, apart from a cancelled caller token.
            if (attemptCancellationToken.IsCancellationRequested)
            {
                isStaleSelection = sessionCancellation?.IsCancellationRequested ?? false;
                var cancelledResult = isStaleSelection
                    ? UnlockResult.Create(
                        UnlockResultStatus.Cancelled,
                        request.ProviderType,
                        UiStrings.Get("Unlock_SafeLockedSelection"))
                    : UnlockResult.Cancelled(request.ProviderType, "Demande de déverrouillage annulée.");
                AuthenticationCompleted?.Invoke(
                    this,
                    new AuthenticationResultEventArgs(session.Id, cancelledResult));
                return cancelledResult;
            }

            // Busy is set only after the early-cancel check, so that path never flips the busy
            // gates on.
            IsBusy = true;
            LastResultStatus = null;
            StatusMessage = UiStrings.Get("Unlock_Verifying");
            var result = await _controller.AuthenticateAsync(request, attemptCancellationToken);
            // A cancellation observed after the controller returns overrides its result. For
            // example, a Success that comes back after the user cancelled is reported as
            // Cancelled, and LastResultStatus is left as it was.
            if (attemptCancellationToken.IsCancellationRequested)
            {
                isStaleSelection = sessionCancellation?.IsCancellationRequested ?? false;
                var cancelledResult = isStaleSelection
                    ? UnlockResult.Create(
                        UnlockResultStatus.Cancelled,
                        result.ProviderType,
                        UiStrings.Get("Unlock_SafeLockedSelection"))
                    : UnlockResult.Cancelled(result.ProviderType, "Demande de déverrouillage annulée.");
                AuthenticationCompleted?.Invoke(
                    this,
                    new AuthenticationResultEventArgs(session.Id, cancelledResult));
                return cancelledResult;
            }
            LastResultStatus = result.Status;
            StatusMessage = ToUserMessage(result);
            AuthenticationCompleted?.Invoke(
                this,
                new AuthenticationResultEventArgs(session.Id, result));
            return result;
        }
        finally
        {
            IsBusy = false;  // also when a cancel replaced the session: the new one must be able to submit
            // Focus returns to the entry only if this attempt's session is still current and was
            // not retired by a cancel.
            if (ReferenceEquals(session, CurrentSession) && !isStaleSelection)
            {
                PasswordFocusRequested?.Invoke(this, EventArgs.Empty);
            }
            // The slot is released only after IsBusy is cleared. CanSubmit is announced by hand
            // because the reservation field has no setter to do it.
            Volatile.Write(ref _submitReservation, 0);
            OnPropertyChanged(nameof(CanSubmit));
        }
    }

    /// <summary>
    /// Queries the coordinator once per method. IsEnabled feeds the enabled flags
    /// (WindowsHelloEnabled and the plain Available properties), and IsAvailable feeds the "now"
    /// flags.
    /// </summary>
    private void UpdateAuthenticationMethodProperties()
    {
        if (_methodCoordinator is null)
        {
            WindowsHelloEnabled = false;
            WindowsHelloAvailable = false;
            WindowsHelloStatus = UiStrings.Get("Unlock_HelloNotConfigured");
            WindowsHelloAvailabilityStatus = SolvaVia.Core.Enums.WindowsHelloAvailabilityStatus.NotConfiguredForUser;
            HardwareSecurityKeyAvailable = false;
            HardwareSecurityKeyAvailableNow = false;
            HardwareSecurityKeyStatus = UiStrings.Get("Unlock_MethodUnavailable");
            RecoveryMediaAvailable = false;
            RecoveryMediaAvailableNow = false;
            RecoveryMediaStatus = UiStrings.Get("Unlock_MethodUnavailable");
            return;
        }

        var helloAvailability = _methodCoordinator.GetAvailability(AuthenticationProviderType.WindowsHello);
        WindowsHelloEnabled = helloAvailability.IsEnabled;
        WindowsHelloAvailable = helloAvailability.IsAvailable;
        WindowsHelloStatus = helloAvailability.Message;
        WindowsHelloAvailabilityStatus = helloAvailability.WindowsHelloStatus;
        var hardwareKeyAvailability = _methodCoordinator.GetAvailability(AuthenticationProviderType.YubiKey);
        HardwareSecurityKeyAvailable = hardwareKeyAvailability.IsEnabled;
        HardwareSecurityKeyAvailableNow = hardwareKeyAvailability.IsAvailable;
        HardwareSecurityKeyStatus = hardwareKeyAvailability.Message;
        var recoveryAvailability = _methodCoordinator.GetAvailability(AuthenticationProviderType.RecoveryMedia);
        RecoveryMediaAvailable = recoveryAvailability.IsEnabled;
        RecoveryMediaAvailableNow = recoveryAvailability.IsAvailable;
        RecoveryMediaStatus = recoveryAvailability.Message;
    }

    /// <summary>
    /// Successful Windows Hello, hardware key and password attempts get fixed localized texts,
    /// while recovery media passes its own message through. Failures show the provider's message
    /// for hardware keys and recovery media, and a generic denial otherwise. Unlisted statuses fall
    /// back to the result's message.
    /// </summary>
    private static string ToUserMessage(UnlockResult result)
    {
        return result.Status switch
        {
            UnlockResultStatus.Success => result.ProviderType switch
            {
                AuthenticationProviderType.WindowsHello => UiStrings.Get("Unlock_HelloSuccess"),
                AuthenticationProviderType.YubiKey => UiStrings.Get("Unlock_SecurityKeySuccess"),
                AuthenticationProviderType.RecoveryMedia => result.Message,
                _ => UiStrings.Get("Unlock_PasswordSuccess")
            },
            UnlockResultStatus.Failure => result.ProviderType switch
            {
                AuthenticationProviderType.YubiKey => result.Message,
                AuthenticationProviderType.RecoveryMedia => result.Message,
                _ => UiStrings.Get("Unlock_RequestDenied")
            },
            UnlockResultStatus.Cancelled => UiStrings.Get("Unlock_RequestCancelled"),
            UnlockResultStatus.NotImplemented => "Authentification non implémentée dans la Mission 102.",
            UnlockResultStatus.LockedOut => UiStrings.Get("Unlock_ProviderLocked"),
            UnlockResultStatus.ProviderUnavailable => UiStrings.Get("Unlock_MethodUnavailable"),
            _ => result.Message
        };
    }

    /// <summary>
    /// Uses the default equality comparer and raises PropertyChanged only on a change. For example,
    /// setting IsBusy to false when it is already false raises nothing, and the setter skips its
    /// dependents too.
    /// </summary>
    private bool SetField<T>(
        ref T field,
        T value,
        [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
