/*
 * Drives the main window's protection view. It forwards start, stop and settings changes to the
 * lock coordinator, and turns events from the inactivity monitor, coordinator, overlay engine and
 * unlock view model into bindable properties and a capped technical log. Events can arrive on any
 * thread, so UI-facing updates are posted through the captured SynchronizationContext. A lock
 * signal starts at most one overlay cycle at a time; if showing the overlay throws, the
 * coordinator is stopped, the Windows session locker is asked to lock, and protection is restarted
 * through the same gate as a manual start. Each accepted factor, from a local provider or a
 * trusted device proof, is submitted to the trust engine; the unlock is applied only once the
 * policy is satisfied and the engine grants the official unlock for that session.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Commercial;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Localization;
using SolvaVia.Core.Models;
using SolvaVia.UI.Unlock;
using SolvaVia.UI.Updates;
using SolvaVia.Desktop.Pairing.Hosting;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;

namespace SolvaVia.UI.Diagnostics;

/// <summary>
/// Main window model. It exercises the same core coordinator,
/// overlay engine and unlock subsystem as the final product.
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged, IAsyncDisposable, ITrustedUnlockCompletion
{
    /// <summary>
    /// Cap on TechnicalLog. AddLog inserts the newest entry at index 0 and removes entries from the
    /// end until at most 30 remain.
    /// </summary>
    private const int MaximumLogEntries = 30;
    private const string ErrorDetailHint = "Le détail technique reste dans Paramètres → Avancé → Diagnostics.";
    private readonly IInactivityMonitor _monitor;
    private readonly ILockCoordinator _coordinator;
    private readonly IOverlayEngine _overlayEngine;
    private readonly ITrustEngine _trustEngine;
    private readonly UnlockViewModel _unlockViewModel;
    private readonly IWindowsHelloService _windowsHelloService;
    private readonly IOwnerExperienceSettingsService _ownerExperienceSettingsService;
    private readonly SynchronizationContext _uiContext;
    private readonly IWindowsSessionLocker? _windowsSessionLocker;
    private readonly Func<bool> _canStartProtection;
    private readonly ICommercialProtectionCommandBarrier? _commercialCommandBarrier;
    /// <summary>
    /// Cancellation source of the running overlay cycle. CancelOverlayCycle takes it and nulls the
    /// field before cancelling, so a given source is cancelled at most once through this path.
    /// </summary>
    private CancellationTokenSource? _overlayCycleCancellation;
    /// <summary>
    /// Both task fields start as completed tasks, so DrainProtectionTransitionsForUpdateAsync and
    /// DisposeAsync can await them before any lock or unlock has happened.
    /// </summary>
    private Task _overlayCycleTask = Task.CompletedTask;
    private Task _unlockCompletionTask = Task.CompletedTask;

    private TimeoutOption _selectedTimeout;
    private string _currentState;
    private string _idleDuration = "0,0 s";
    private bool _isRunning;
    private string _monitoringStatus = UiStrings.Get("Main_ProtectionPaused");
    private string _hooksStatus = UiStrings.Get("Main_Disabled");
    private string _overlayStatus = UiStrings.Get("Main_Disabled");
    /// <summary>
    /// "No error" is the localized Common_None string, not null. ProtectionMessage compares
    /// LastError against that same string, so any other value switches the message to the
    /// advanced-check hint.
    /// </summary>
    private string _lastError = UiStrings.Get("Common_None");
    /// <summary>
    /// Last refusal message from the monitor. OnStatusChanged falls back to it for LastError, and
    /// OnStateChanged clears it when the coordinator reaches ArmedHidden.
    /// </summary>
    private string? _automaticLockRefusal;
    private int _lockSignalCount;
    private int _overlayCount;
    /// <summary>
    /// 0/1 flag claimed with Interlocked.CompareExchange in OnLockTriggered, so only one overlay
    /// cycle runs at a time. RunOverlayCycleAsync writes it back to 0 in its finally block.
    /// </summary>
    private int _overlayCycleStarted;

    public event PropertyChangedEventHandler? PropertyChanged;

    public UpdateMaintenanceCoordinator UpdateMaintenance { get; }
    public ObservableCollection<string> TechnicalLog { get; } = new();
    public bool IsValidationMode { get; }

    public MainViewModel(
        IInactivityMonitor monitor,
        ILockCoordinator coordinator,
        IOverlayEngine overlayEngine,
        ITrustEngine trustEngine,
        UnlockViewModel unlockViewModel,
        IWindowsHelloService windowsHelloService,
        IOwnerExperienceSettingsService ownerExperienceSettingsService,
        IProtectionStateMachine stateMachine,
        TimeSpan configuredDelay,
        bool validationMode,
        SynchronizationContext uiContext,
        IWindowsSessionLocker? windowsSessionLocker = null,
        UpdateMaintenanceCoordinator? updateMaintenance = null,
        Func<bool>? canStartProtection = null,
        ICommercialProtectionCommandBarrier? commercialCommandBarrier = null)
    {
        _monitor = monitor;
        _coordinator = coordinator;
        _overlayEngine = overlayEngine;
        _trustEngine = trustEngine;
        _unlockViewModel = unlockViewModel;
        _windowsHelloService = windowsHelloService;
        _ownerExperienceSettingsService = ownerExperienceSettingsService;
        _uiContext = uiContext;
        _windowsSessionLocker = windowsSessionLocker;
        // Without a gate delegate, starting is always allowed. The delegate is read again on each
        // CanStart, StartAsync and fallback resume.
        _canStartProtection = canStartProtection ?? (() => true);
        _commercialCommandBarrier = commercialCommandBarrier;
        UpdateMaintenance = updateMaintenance ?? new UpdateMaintenanceCoordinator();
        IsValidationMode = validationMode;
        List<TimeoutOption> options = new()
        {
            new TimeoutOption(UiStrings.Get("Delay_30Seconds"), TimeSpan.FromSeconds(30)),
            new TimeoutOption(UiStrings.Get("Delay_1Minute"), TimeSpan.FromMinutes(1)),
            new TimeoutOption(UiStrings.Get("Delay_2Minutes"), TimeSpan.FromMinutes(2)),
            new TimeoutOption(UiStrings.Get("Delay_5Minutes"), TimeSpan.FromMinutes(5)),
            new TimeoutOption(UiStrings.Get("Delay_10Minutes"), TimeSpan.FromMinutes(10)),
            new TimeoutOption(UiStrings.Get("Delay_15Minutes"), TimeSpan.FromMinutes(15)),
            new TimeoutOption(UiStrings.Get("Delay_30Minutes"), TimeSpan.FromMinutes(30))
        };

        // In validation mode a 5-second option is inserted first and selected, whatever
        // configuredDelay is.
        if (validationMode)
        {
            options.Insert(0, new TimeoutOption("5 secondes — validation Mission 105", TimeSpan.FromSeconds(5)));
            _selectedTimeout = options[0];
        }
        else
        {
            // Picks the preset whose Duration equals configuredDelay exactly. Otherwise it builds
            // a custom option labelled in minutes with at most two decimals: 90 seconds gives 1.5,
            // printed with the current culture's decimal separator.
            _selectedTimeout = options.FirstOrDefault(option => option.Duration == configuredDelay)
                ?? new TimeoutOption(
                    $"{UiStrings.Get("Delay_Custom")} — {configuredDelay.TotalMinutes:0.##} minutes",
                    configuredDelay);
            // The custom option is appended so the selected item is also present in the bound
            // option list.
            if (!options.Contains(_selectedTimeout))
            {
                options.Add(_selectedTimeout);
            }
        }

        // TimeoutOptions keeps this List instance, which lets ApplySettingsCoreAsync append later
        // custom durations through a type test.
        TimeoutOptions = options;
        // The state machine supplies only the initial state. Later values come from coordinator
        // StateChanged events and RefreshRuntimeState.
        _currentState = stateMachine.CurrentState.ToString();

        // Every subscription made here is removed in DisposeAsync.
        _monitor.StatusChanged += OnStatusChanged;
        _monitor.AutomaticLockRefused += OnAutomaticLockRefused;
        _coordinator.StateChanged += OnStateChanged;
        _coordinator.LockTriggered += OnLockTriggered;
        _overlayEngine.SessionChanged += OnOverlaySessionChanged;
        _unlockViewModel.PropertyChanged += OnUnlockPropertyChanged;
        _unlockViewModel.AuthenticationStarted += OnAuthenticationStarted;
        _unlockViewModel.AuthenticationCompleted += OnAuthenticationCompleted;
        _unlockViewModel.SafeLockedSelectionRequested += OnSafeLockedSelectionRequested;
        // Discreet mode is read from the owner settings here and again at the end of each settings
        // apply.
        _unlockViewModel.SetDiscreetMode(_ownerExperienceSettingsService.Current.DiscreetModeEnabled);

        AddLog(validationMode
            ? "Validation Windows : délai temporaire de 5 secondes."
            : $"Protection prête avec un délai de {configuredDelay.TotalMinutes:0.##} minutes.");
        AddLog("Le panneau reste visible jusqu'à une authentification réelle réussie.");
    }

    public IReadOnlyList<TimeoutOption> TimeoutOptions { get; }
    public bool HasNoTechnicalLog => TechnicalLog.Count == 0;
    public bool HasTechnicalLog => TechnicalLog.Count > 0;

    public TimeoutOption SelectedTimeout
    {
        get => _selectedTimeout;
        // Changes are ignored while protection runs, so the coordinator never keeps a delay the UI
        // no longer shows; ApplySettingsCoreAsync stops first for this reason. The check is by
        // reference, so a different instance with the same duration still counts as a change.
        set
        {
            if (_isRunning || ReferenceEquals(_selectedTimeout, value))
            {
                return;
            }

            _selectedTimeout = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ConfiguredTimeout));
            OnPropertyChanged(nameof(AutomaticProtectionSummary));
        }
    }

    public string CurrentState
    {
        get => _currentState;
        private set
        {
            // Notifies the properties derived from CurrentState only when the string actually
            // changed.
            if (SetField(ref _currentState, value))
            {
                OnPropertyChanged(nameof(WindowTitle));
                OnPropertyChanged(nameof(ProtectionSummary));
                OnPropertyChanged(nameof(ProtectionMessage));
            }
        }
    }

    public string IdleDuration { get => _idleDuration; private set => SetField(ref _idleDuration, value); }
    public string ConfiguredTimeout => SelectedTimeout.Label;
    public string MonitoringStatus { get => _monitoringStatus; private set => SetField(ref _monitoringStatus, value); }
    public string HooksStatus { get => _hooksStatus; private set => SetField(ref _hooksStatus, value); }
    public string OverlayStatus { get => _overlayStatus; private set => SetField(ref _overlayStatus, value); }
    public int OverlayCount { get => _overlayCount; private set => SetField(ref _overlayCount, value); }

    public string LastError
    {
        get => _lastError;
        private set
        {
            if (SetField(ref _lastError, value))
            {
                OnPropertyChanged(nameof(ProtectionMessage));
            }
        }
    }

    public bool IsRunning
    {
        get => _isRunning;
        private set
        {
            // CanStart, CanStop and the summaries all depend on IsRunning, so they are
            // re-announced with it.
            if (SetField(ref _isRunning, value))
            {
                OnPropertyChanged(nameof(CanStart));
                OnPropertyChanged(nameof(CanStop));
                OnPropertyChanged(nameof(ProtectionSummary));
                OnPropertyChanged(nameof(AutomaticProtectionSummary));
                OnPropertyChanged(nameof(ProtectionMessage));
            }
        }
    }

    /// <summary>
    /// The gate delegate is evaluated on every read. RefreshCommercialAccessState raises CanStart
    /// so bindings re-read it when access changes.
    /// </summary>
    public bool CanStart => !IsRunning && _canStartProtection();
    public bool CanStop => IsRunning;
    public int LockSignalCount { get => _lockSignalCount; private set => SetField(ref _lockSignalCount, value); }
    public string UnlockProvider => _unlockViewModel.ActiveProvider.ToString();
    public string UnlockStatus => _unlockViewModel.StatusMessage;
    public string WindowsHelloStatus => _unlockViewModel.WindowsHelloStatus;
    public bool WindowsHelloEnabled => _unlockViewModel.WindowsHelloEnabled;
    public bool WindowsHelloAvailable => _unlockViewModel.WindowsHelloAvailable;

    /// <summary>
    /// Matches on the state's name string. LockedVisible and Authenticating report running even if
    /// IsRunning is false, because those arms are tested before the IsRunning arm.
    /// </summary>
    public string ProtectionSummary => CurrentState switch
    {
        nameof(ProtectionState.LockedVisible) or nameof(ProtectionState.Authenticating) => UiStrings.Get("Main_ProtectionRunning"),
        nameof(ProtectionState.Unlocking) => UiStrings.Get("Main_Unlock"),
        _ when IsRunning => UiStrings.Get("Common_Active"),
        _ => UiStrings.Get("Main_ProtectionPaused")
    };

    public string UnlockMethodSummary =>
        WindowsHelloEnabled ? UiStrings.Get("Main_HelloAndPassword") : UiStrings.Get("Main_Password");

    public string AutomaticProtectionSummary =>
        IsRunning ? UiStrings.Format("Main_AfterFormat", ConfiguredTimeout) : UiStrings.Get("Main_Disabled");

    /// <summary>
    /// Priority: any error first, then the not-running hint, then the working message.
    /// </summary>
    public string ProtectionMessage =>
        LastError != UiStrings.Get("Common_None") ? UiStrings.Get("Main_AdvancedCheckNeeded")
        : !IsRunning ? UiStrings.Get("Main_EnableProtectionHint") : UiStrings.Get("Main_BackgroundWorking");

    public string WindowsHelloStatusCode =>
        _unlockViewModel.WindowsHelloAvailabilityStatus?.ToString() ?? nameof(WindowsHelloAvailabilityStatus.Unknown);

    /// <summary>
    /// Reads live values from the coordinator, overlay engine and unlock view model, which do not
    /// raise this object's events. That is why many handlers raise WindowTitle explicitly after
    /// changing those sources.
    /// </summary>
    public string WindowTitle =>
        $"SolvaVia — Mission 108 — {CurrentState} — Hello:{WindowsHelloStatusCode} — HelloEnabled:{WindowsHelloEnabled} — Hooks:{(_coordinator.IsInterceptorInstalled ? "Installed" : "Released")} — Overlay:{(_overlayEngine.IsVisible ? "Visible" : "Hidden")} — Overlays:{OverlayCount} — Unlock:{(_unlockViewModel.IsSessionActive ? "Visible" : "Hidden")} — UnlockResult:{_unlockViewModel.LastResultStatus?.ToString() ?? "None"} — LockSignals:{LockSignalCount}";

    public void RefreshRuntimeState()
    {
        // Copies coordinator state on the UI thread. IsRunning is assigned first because
        // MonitoringStatus is derived from it.
        RunOnUiThread(() =>
        {
            IsRunning = _coordinator.IsRunning;
            MonitoringStatus = IsRunning ? "Active" : "Suspendue";
            HooksStatus = _coordinator.IsInterceptorInstalled ? "Souris + clavier installes" : "Non installes";
            CurrentState = _coordinator.CurrentState.ToString();
            OnPropertyChanged(nameof(WindowTitle));
        });
    }

    public Task ApplySettingsAsync(ApplicationSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // UpdateMaintenance decides whether automatic re-arming is allowed and passes that flag
        // into the core apply.
        return UpdateMaintenance.RunSettingsChangeAsync(
            allowAutomaticRearm => ApplySettingsCoreAsync(settings, allowAutomaticRearm));
    }

    public void RefreshCommercialAccessState()
    {
        RunOnUiThread(() => OnPropertyChanged(nameof(CanStart)));
    }

    private async Task ApplySettingsCoreAsync(
        ApplicationSettings settings,
        bool allowAutomaticRearm)
    {
        // Protection is stopped first because the SelectedTimeout setter ignores changes while
        // running. It is restarted only if it was running before and the caller allowed re-arming;
        // otherwise it stays stopped after the apply.
        bool wasRunning = IsRunning;
        if (wasRunning)
        {
            await StopAsync();
        }

        // Same exact-duration lookup as the constructor. A duration not found becomes a new custom
        // option that is kept in the list for later applies.
        TimeoutOption? selected = TimeoutOptions.FirstOrDefault(option => option.Duration == settings.InactivityDelay);
        if (selected is null)
        {
            selected = new TimeoutOption(
                $"Personnalisé — {settings.InactivityDelay.TotalMinutes:0.##} minutes",
                settings.InactivityDelay);
            if (TimeoutOptions is List<TimeoutOption> options)
            {
                options.Add(selected);
            }
        }

        SelectedTimeout = selected;
        if (wasRunning && allowAutomaticRearm)
        {
            await StartAsync();
        }
        _unlockViewModel.SetDiscreetMode(_ownerExperienceSettingsService.Current.DiscreetModeEnabled);

        AddLog($"Paramètres appliqués : délai {settings.InactivityDelay}.");
    }

    public async Task InitializeWindowsHelloAsync()
    {
        // After refreshing the available methods, every property derived from the unlock view
        // model is re-announced, because none of them are stored here.
        await _unlockViewModel.RefreshAuthenticationMethodsAsync();
        OnPropertyChanged(nameof(WindowsHelloStatus));
        OnPropertyChanged(nameof(WindowsHelloEnabled));
        OnPropertyChanged(nameof(WindowsHelloAvailable));
        OnPropertyChanged(nameof(WindowsHelloStatusCode));
        OnPropertyChanged(nameof(UnlockMethodSummary));
        OnPropertyChanged(nameof(WindowTitle));
        AddLog("Windows Hello : " + WindowsHelloStatus);
    }

    public async Task EnableWindowsHelloAsync()
    {
        WindowsHelloActivationResult result = await _unlockViewModel.EnableWindowsHelloAsync();
        OnPropertyChanged(nameof(WindowsHelloStatus));
        OnPropertyChanged(nameof(WindowsHelloEnabled));
        OnPropertyChanged(nameof(WindowsHelloAvailable));
        OnPropertyChanged(nameof(WindowsHelloStatusCode));
        OnPropertyChanged(nameof(UnlockMethodSummary));
        OnPropertyChanged(nameof(WindowTitle));
        AddLog($"Activation Windows Hello : {result.VerificationStatus}.");
    }

    public async Task DisableWindowsHelloAsync()
    {
        await _unlockViewModel.DisableWindowsHelloAsync();
        OnPropertyChanged(nameof(WindowsHelloStatus));
        OnPropertyChanged(nameof(WindowsHelloEnabled));
        OnPropertyChanged(nameof(WindowsHelloAvailable));
        OnPropertyChanged(nameof(WindowsHelloStatusCode));
        OnPropertyChanged(nameof(UnlockMethodSummary));
        OnPropertyChanged(nameof(WindowTitle));
        AddLog("Windows Hello désactivé; mot de passe conservé.");
    }

    public async Task StartAsync()
    {
        // No-op while running. With a barrier, the barrier decides whether StartCoreAsync runs and
        // the local gate delegate is not consulted here; without one, the gate delegate alone
        // decides.
        if (IsRunning)
        {
            return;
        }
        if (_commercialCommandBarrier is not null)
        {
            await _commercialCommandBarrier.RunNewProtectionStartAsync(
                StartCoreAsync,
                CancellationToken.None);
            return;
        }
        if (!_canStartProtection())
        {
            return;
        }

        await StartCoreAsync(CancellationToken.None);
    }

    private async Task StartCoreAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The coordinator is configured with the selected duration and the default polling
            // interval before Start. The trust engine is reset so the new run starts from a fresh
            // trust evaluation.
            _coordinator.Configure(new InactivitySettings(
                SelectedTimeout.Duration,
                InactivitySettings.CreateDefault().PollingInterval,
                isEnabled: true));
            _trustEngine.Reset();
            _coordinator.Start();
            // A successful start clears any earlier error. A failing start is recorded in
            // LastError and the log instead of being thrown to the caller.
            LastError = UiStrings.Get("Common_None");
            AddLog($"Protection démarrée avec un délai de {SelectedTimeout.Duration.TotalSeconds:0.#} secondes.");
        }
        catch (Exception exception)
        {
            LastError = exception.Message;
            AddLog("Impossible de démarrer la protection : " + exception.Message);
        }
    }

    public async Task StopAsync()
    {
        try
        {
            // Hides the overlay before stopping the coordinator. IsRunning is read back from the
            // coordinator rather than forced to false. Errors are logged, not rethrown, so
            // ApplySettingsCoreAsync continues after a failed stop.
            await _overlayEngine.HideAsync();
            _coordinator.Stop();
            IsRunning = _coordinator.IsRunning;
            _trustEngine.Reset();
            AddLog("Protection arrêtée pour modification.");
        }
        catch (Exception exception)
        {
            LastError = exception.Message;
            AddLog("Impossible d'arrêter la protection : " + exception.Message);
        }
    }

    internal async Task DrainProtectionTransitionsForUpdateAsync(CancellationToken token)
    {
        while (true)
        {
            Task overlayCycle = _overlayCycleTask;
            Task unlockCompletion = _unlockCompletionTask;
            // WaitAsync(token) only stops the caller from waiting. The awaited overlay and unlock
            // tasks themselves keep running.
            await Task.WhenAll(overlayCycle, unlockCompletion).WaitAsync(token);

            // A completed recovery cycle may have replacement work already in
            // flight; re-sample after this drain and wait until both tasks are
            // identical across one uninterrupted drain.
            if (ReferenceEquals(overlayCycle, _overlayCycleTask)
                && ReferenceEquals(unlockCompletion, _unlockCompletionTask))
            {
                break;
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Handlers are detached first, so no further lock signal can start a new overlay cycle.
        // The current cycle is then cancelled, and both tracked tasks are awaited.
        _monitor.StatusChanged -= OnStatusChanged;
        _monitor.AutomaticLockRefused -= OnAutomaticLockRefused;
        _coordinator.StateChanged -= OnStateChanged;
        _coordinator.LockTriggered -= OnLockTriggered;
        _overlayEngine.SessionChanged -= OnOverlaySessionChanged;
        _unlockViewModel.PropertyChanged -= OnUnlockPropertyChanged;
        _unlockViewModel.AuthenticationStarted -= OnAuthenticationStarted;
        _unlockViewModel.AuthenticationCompleted -= OnAuthenticationCompleted;
        _unlockViewModel.SafeLockedSelectionRequested -= OnSafeLockedSelectionRequested;
        CancelOverlayCycle();
        await Task.WhenAll(_overlayCycleTask, _unlockCompletionTask);
    }

    private void OnStatusChanged(object? sender, InactivityStatus status)
    {
        RunOnUiThread(() =>
        {
            // Idle time is shown with one decimal, e.g. 12.34 s gives 12.3 s in the current
            // culture.
            IdleDuration = $"{status.IdleDuration.TotalSeconds:0.0} s";
            IsRunning = _monitor.IsRunning;
            MonitoringStatus = IsRunning ? "Active" : "Arretee";
            HooksStatus = _coordinator.IsInterceptorInstalled ? "Souris + clavier installes" : "Non installes";
            // LastError precedence: the monitor's status error, then the overlay engine's error,
            // then the stored refusal, else none. A refusal therefore stays visible across status
            // ticks until ArmedHidden clears it.
            LastError = status.Error ?? _overlayEngine.LastError ?? _automaticLockRefusal ?? UiStrings.Get("Common_None");
            OnPropertyChanged(nameof(WindowTitle));

            if (!status.IsIdleTimeAvailable)
            {
                AddLog("La durée d'inactivité n'a pas pu être mesurée. Le détail technique reste dans Paramètres → Avancé → Diagnostics.");
            }
        });
    }

    private void OnAutomaticLockRefused(object? sender, PreLockSafetyResult refusal)
    {
        // Stores the refusal both for display now and for later status ticks.
        RunOnUiThread(() => LastError = _automaticLockRefusal = refusal.Message);
    }

    private void OnStateChanged(object? sender, ProtectionState state)
    {
        RunOnUiThread(() =>
        {
            // Reaching ArmedHidden means an automatic lock is armed again, so the earlier refusal
            // no longer applies.
            if (state == ProtectionState.ArmedHidden)
            {
                _automaticLockRefusal = null;
            }
            CurrentState = state.ToString();
            AddLog(DescribeState(state));
        });
    }

    private void OnLockTriggered(object? sender, EventArgs eventArgs)
    {
        // The trust engine is reset synchronously on the event's thread, before any UI work is
        // posted.
        _trustEngine.Reset();
        RunOnUiThread(() =>
        {
            LockSignalCount++;
            OnPropertyChanged(nameof(WindowTitle));
            AddLog("Demande de protection reçue.");
        });
        // Only the caller that moves the flag from 0 to 1 starts a cycle. A second signal during a
        // cycle only increments the counter and logs.
        if (Interlocked.CompareExchange(ref _overlayCycleStarted, 1, 0) == 0)
        {
            var cancellation = new CancellationTokenSource();
            _overlayCycleCancellation = cancellation;
            _overlayCycleTask = RunOverlayCycleAsync(cancellation);
        }
    }

    private void OnOverlaySessionChanged(object? sender, OverlaySessionChangedEventArgs eventArgs)
    {
        RunOnUiThread(() =>
        {
            OverlayStatus = eventArgs.IsVisible ? "Visible" : "Cache";
            // Count of displays in the current overlay session, or 0 when there is no session.
            OverlayCount = eventArgs.Session?.Displays.Count ?? 0;
            OnPropertyChanged(nameof(WindowTitle));
            AddLog(eventArgs.IsVisible ? $"{OverlayCount} overlay(s) affiche(s)." : "Tous les overlays sont caches.");
        });
    }

    private void OnUnlockPropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        RunOnUiThread(() =>
        {
            // Any unlock view model change re-announces all properties derived from it, since they
            // are read through rather than stored.
            OnPropertyChanged(nameof(WindowTitle));
            OnPropertyChanged(nameof(UnlockProvider));
            OnPropertyChanged(nameof(UnlockStatus));
            OnPropertyChanged(nameof(WindowsHelloStatus));
            OnPropertyChanged(nameof(WindowsHelloEnabled));
            OnPropertyChanged(nameof(WindowsHelloAvailable));
            OnPropertyChanged(nameof(WindowsHelloStatusCode));
            OnPropertyChanged(nameof(UnlockMethodSummary));
            // When a new session becomes active, its trust progress is seeded with the engine's
            // current evaluation.
            if (eventArgs.PropertyName == nameof(UnlockViewModel.CurrentSession)
                && _unlockViewModel.IsSessionActive)
            {
                _unlockViewModel.UpdateTrustProgress(_trustEngine.Evaluate());
            }
            if (eventArgs.PropertyName == nameof(UnlockViewModel.LastResultStatus)
                && _unlockViewModel.LastResultStatus is not null)
            {
                AddLog($"Resultat unlock : {_unlockViewModel.LastResultStatus}.");
            }
        });
    }

    private void OnSafeLockedSelectionRequested(object? sender, EventArgs eventArgs)
    {
        // Trust is reset and the coordinator leaves Authenticating before the refreshed, now
        // empty, progress is posted to the unlock view.
        _trustEngine.Reset();
        ReturnToLockedVisible();
        RunOnUiThread(() =>
        {
            _unlockViewModel.UpdateTrustProgress(_trustEngine.Evaluate());
            AddLog("Tentative annulee; retour a la selection verrouillee sure.");
        });
    }

    private void OnAuthenticationStarted(object? sender, AuthenticationAttemptEventArgs eventArgs)
    {
        try
        {
            // Moves the coordinator into Authenticating. If the coordinator refuses the
            // transition, the exception is recorded rather than propagated to the unlock view
            // model.
            _coordinator.BeginAuthenticationAttempt();
            AddLog($"Authentification {eventArgs.ProviderType} démarrée.");
        }
        catch (Exception exception)
        {
            LastError = exception.Message;
            AddLog("Transition Authenticating refusée : " + exception.Message);
        }
    }

    private void OnAuthenticationCompleted(object? sender, AuthenticationResultEventArgs eventArgs)
    {
        // Success is not an unlock by itself; it is only one factor proof for the trust engine.
        if (eventArgs.Result.Status == UnlockResultStatus.Success)
        {
            HandleFactorAccepted(eventArgs.Result.ProviderType);
            return;
        }

        try
        {
            // The attempt is cancelled only from Authenticating, so a failure reported in any
            // other state leaves the coordinator untouched.
            if (_coordinator.CurrentState == ProtectionState.Authenticating)
            {
                _coordinator.CancelAuthenticationAttempt();
            }
            AddLog($"Authentification {eventArgs.Result.ProviderType} terminée sans succès; protection conservée.");
        }
        catch (Exception exception)
        {
            LastError = exception.Message;
            AddLog("Retour LockedVisible refusé : " + exception.Message);
        }
    }

    private void HandleFactorAccepted(AuthenticationProviderType providerType)
    {
        TrustEvaluationResult evaluation;
        // The provider type is mapped to its factor family before submission. A rejected proof
        // sends the coordinator back to the locked state.
        try
        {
            evaluation = _trustEngine.SubmitFactorProof(
                AuthenticationFactorFamilyMapping.ToFamily(providerType));
        }
        catch (Exception exception)
        {
            LastError = exception.Message;
            AddLog($"Trust Engine : preuve {providerType} refusée ({exception.GetType().Name}).");
            ReturnToLockedVisible();
            return;
        }

        RunOnUiThread(() => _unlockViewModel.UpdateTrustProgress(evaluation));
        // With the policy satisfied, the coordinator is not returned to LockedVisible; it stays in
        // its current state while the official unlock runs. If TryBeginOfficialUnlock refuses, for
        // example because an unlock for the session has already started, nothing more happens.
        if (evaluation.IsPolicySatisfied)
        {
            if (_trustEngine.TryBeginOfficialUnlock(evaluation.SessionId))
            {
                AddLog($"Politique de confiance satisfaite ({evaluation.DistinctFamiliesCount} famille(s), {evaluation.AccumulatedTrust}/{evaluation.RequiredTrust}); déverrouillage officiel.");
                _unlockCompletionTask = PerformOfficialUnlockAsync(evaluation.SessionId, CancellationToken.None);
            }
            return;
        }
        // With the policy not yet satisfied, the attempt ends so another factor can be presented.
        // Example: 1 of 2 families and 50 of 100 trust gives "1/2 famille(s), 50/100".
        AddLog($"Preuve {providerType} acceptée ; vérification supplémentaire requise ({evaluation.DistinctFamiliesCount}/{evaluation.RequiredDistinctFamilies} famille(s), {evaluation.AccumulatedTrust}/{evaluation.RequiredTrust}).");
        ReturnToLockedVisible();
    }

    private void ReturnToLockedVisible()
    {
        try
        {
            // Only Authenticating is left. Any other state is kept as it is.
            if (_coordinator.CurrentState == ProtectionState.Authenticating)
            {
                _coordinator.CancelAuthenticationAttempt();
            }
        }
        catch (Exception exception)
        {
            LastError = exception.Message;
            AddLog("Retour LockedVisible refusé : " + exception.Message);
        }
    }

    private async Task RunOverlayCycleAsync(CancellationTokenSource cancellation)
    {
        try
        {
            // ConfigureAwait(false) lets the continuation run off the UI thread, which is why
            // failures below are posted through RunOnUiThread.
            await _overlayEngine.ShowAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            RunOnUiThread(() =>
            {
                LastError = exception.Message;
                AddLog("L'écran de protection n'a pas pu s'afficher. Le détail technique reste dans Paramètres → Avancé → Diagnostics.");
            });
            // Any other failure to show the overlay falls back to locking the Windows session.
            await FallbackToWindowsLockAsync().ConfigureAwait(false);
        }
        finally
        {
            // Always resets the flag, after the fallback too, so the next lock signal can start a
            // new cycle.
            Volatile.Write(ref _overlayCycleStarted, 0);
        }
    }

    private async Task FallbackToWindowsLockAsync()
    {
        // Without a session locker there is no fallback, and the failure is only logged.
        if (_windowsSessionLocker is null)
        {
            return;
        }

        bool resumed = false;
        try
        {
            // Stops monitoring, locks the session, then tries to restart through the same gate as
            // StartAsync. "resumed" reflects whether the coordinator actually runs afterwards, and
            // it selects which log message is written.
            _coordinator.Stop();
            _windowsSessionLocker.TryLock();
            await ResumeAfterWindowsFallbackAsync(CancellationToken.None).ConfigureAwait(false);
            resumed = _coordinator.IsRunning;
            RunOnUiThread(() => AddLog(resumed
                ? "Couverture confidentielle incomplete : verrouillage Windows active et surveillance reprise."
                : "Verrouillage Windows active; la surveillance SolvaVia n'a pas ete rearmee car l'acces commercial doit etre renouvele."));
        }
        catch (Exception exception)
        {
            RunOnUiThread(() =>
            {
                LastError = exception.Message;
                AddLog("Un incident a interrompu l'écran de protection. Le détail technique reste dans Paramètres → Avancé → Diagnostics.");
            });
        }
    }

    private async Task ResumeAfterWindowsFallbackAsync(CancellationToken cancellationToken)
    {
        // Same gating as StartAsync but without the IsRunning check, since the coordinator was
        // just stopped.
        if (_commercialCommandBarrier is not null)
        {
            await _commercialCommandBarrier.RunNewProtectionStartAsync(
                StartCoreAsync,
                cancellationToken).ConfigureAwait(false);
            return;
        }
        if (!_canStartProtection())
        {
            return;
        }

        await StartCoreAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs a fresh evaluation only to read its session id.
    /// </summary>
    public Guid CurrentAuthenticationSessionId => _trustEngine.Evaluate().SessionId;
    public bool IsCurrentAuthenticationSession(Guid sessionId) => _trustEngine.IsCurrentSession(sessionId);

    /// <summary>
    /// Completes a trusted device proof. It returns false when the proof throws, when the policy is
    /// not yet satisfied, when the official unlock was already started, or when applying the unlock
    /// fails.
    /// </summary>
    public async Task<bool> CompleteAsync(VerifiedTrustedDeviceProof proof, CancellationToken cancellationToken)
    {
        TrustEvaluationResult evaluation;
        try
        {
            evaluation = _trustEngine.SubmitFactorProof(proof);
        }
        catch (Exception exception)
        {
            RunOnUiThread(() =>
            {
                LastError = exception.Message;
                AddLog($"Trust Engine : preuve Appareil de confiance refusée ({exception.GetType().Name}).");
            });
            return false;
        }

        RunOnUiThread(() => _unlockViewModel.UpdateTrustProgress(evaluation));
        if (!evaluation.IsPolicySatisfied)
        {
            RunOnUiThread(() =>
                AddLog(evaluation.SessionId == Guid.Empty
                    ? "Preuve Appareil de confiance refusée ; protection conservée."
                    : $"Appareil de confiance accepté ; vérification supplémentaire requise ({evaluation.DistinctFamiliesCount}/{evaluation.RequiredDistinctFamilies} famille(s), {evaluation.AccumulatedTrust}/{evaluation.RequiredTrust})."));
            return false;
        }
        if (!_trustEngine.TryBeginOfficialUnlock(evaluation.SessionId))
        {
            RunOnUiThread(() => AddLog("Déverrouillage déjà en cours pour cette session; commande ignorée."));
            return false;
        }

        // The task is stored so that draining and disposal wait for it, then it is awaited for the
        // result.
        Task<bool> completion = PerformOfficialUnlockAsync(evaluation.SessionId, cancellationToken);
        _unlockCompletionTask = completion;
        return await completion.ConfigureAwait(false);
    }

    private async Task<bool> PerformOfficialUnlockAsync(
        Guid authorizedSessionId,
        CancellationToken cancellationToken)
    {
        try
        {
            // The guard delegate lets the unlock view model confirm that the authorized session is
            // still current, either in the trust engine or as the unlock view model's own session,
            // before it applies the unlock.
            bool unlocked = await _unlockViewModel.ApplyOfficialUnlockAsync(
                "Trusted Device",
                cancellationToken,
                () => _trustEngine.IsCurrentSession(authorizedSessionId)
                    || _unlockViewModel.CurrentSession?.Id == authorizedSessionId)
                    .ConfigureAwait(false);
            if (unlocked)
            {
                // The coordinator is told of the unlock only after the view model applied it. The
                // status fields are then set directly to their running values, and trust progress
                // is cleared.
                _coordinator.CompleteAuthenticatedUnlock();
                RunOnUiThread(() =>
                {
                    MonitoringStatus = "Active";
                    HooksStatus = "Souris + clavier installes";
                    OverlayStatus = "Cache";
                    OverlayCount = 0;
                    _unlockViewModel.UpdateTrustProgress(null);
                    OnPropertyChanged(nameof(WindowTitle));
                    AddLog("Authentification réussie; contrôle restauré et surveillance reprise.");
                });
                return true;
            }
            // A false result means the guard failed, so the unlock is abandoned without touching
            // the coordinator.
            RunOnUiThread(() => AddLog("Déverrouillage abandonné : la session d'authentification a changé."));
            return false;
        }
        catch (Exception exception)
        {
            RunOnUiThread(() =>
            {
                LastError = exception.Message;
                AddLog("Erreur de déverrouillage : " + exception.Message);
            });
            return false;
        }
    }

    private void CancelOverlayCycle()
    {
        // The field is cleared before cancelling, so later calls find nothing to cancel. A source
        // that was already disposed is traced and ignored.
        CancellationTokenSource? cancellation = _overlayCycleCancellation;
        _overlayCycleCancellation = null;
        if (cancellation is null)
        {
            return;
        }
        try
        {
            cancellation.Cancel();
        }
        catch (ObjectDisposedException exception)
        {
            Trace.TraceInformation("Overlay cycle disposal race: {0}", exception.GetType().Name);
        }
    }

    private void RunOnUiThread(Action action)
    {
        // Post queues the action and returns before it runs, even when already on the UI thread.
        // Values read inside the lambda are therefore read at run time, not at call time.
        _uiContext.Post(_ => action(), null);
    }

    private static string DescribeState(ProtectionState state)
    {
        // Maps each protection state to its user-facing log sentence; unknown states get a generic
        // message.
        return state switch
        {
            ProtectionState.Active => "Vous utilisez normalement l'ordinateur.",
            ProtectionState.Monitoring => "Surveillance de l'inactivité en cours.",
            ProtectionState.ArmedHidden => "Délai d'inactivité atteint : la protection est armée.",
            ProtectionState.LockedVisible => "Écran verrouillé.",
            ProtectionState.Authenticating => "Vérification de votre identité.",
            ProtectionState.Unlocking => "Déverrouillage en cours.",
            _ => "État de protection mis à jour."
        };
    }

    private void AddLog(string message)
    {
        // The timestamp is taken at call time, before the entry is posted to the UI thread.
        string entry = $"{DateTime.Now:HH:mm:ss} — {message}";
        RunOnUiThread(() =>
        {
            // The log only grows or is trimmed back to 30 entries, never emptied, so the two
            // presence properties change only on the first insert.
            bool wasEmpty = TechnicalLog.Count == 0;
            TechnicalLog.Insert(0, entry);
            while (TechnicalLog.Count > MaximumLogEntries)
            {
                TechnicalLog.RemoveAt(TechnicalLog.Count - 1);
            }
            if (wasEmpty)
            {
                OnPropertyChanged(nameof(HasNoTechnicalLog));
                OnPropertyChanged(nameof(HasTechnicalLog));
            }
        });
    }

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Uses the default equality for T. The return value tells callers whether to raise their
        // dependent notifications.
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
        // Raised on the calling thread. Setters reached from non-posted paths notify from that
        // thread.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
