/*
 * Starts the WPF desktop application and builds its whole service graph by hand in OnStartup.
 * Startup first handles launch arguments that end the process early, then takes the
 * single-instance guard, loads settings and requires credentials to exist before wiring the trust,
 * unlock, lock, overlay, pairing, tray and update services. Each service is awaited through its
 * initialization before anything that depends on it is created. Only the objects that OnExit,
 * OnSessionEnding and the dispatcher exception handler need later are kept in fields, and OnExit
 * releases them in a fixed order and sets each to null.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using SolvaVia.Core.Commercial;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;
using SolvaVia.Core.Localization;
using SolvaVia.Desktop.Pairing.Hosting;
using SolvaVia.Desktop.Pairing.Identity;
using SolvaVia.Infrastructure.Credentials;
using SolvaVia.Infrastructure.Diagnostics;
using SolvaVia.Infrastructure.Display;
using SolvaVia.Infrastructure.HardwareSecurity;
using SolvaVia.Infrastructure.Input;
using SolvaVia.Infrastructure.Lifetime;
using SolvaVia.Infrastructure.Monitoring;
using SolvaVia.Infrastructure.RecoveryMedia;
using SolvaVia.Infrastructure.Settings;
using SolvaVia.Infrastructure.Startup;
using SolvaVia.Infrastructure.Storage;
using SolvaVia.Infrastructure.Time;
using SolvaVia.Infrastructure.TrustPolicy;
using SolvaVia.Infrastructure.WindowsHello;
using SolvaVia.Services.Diagnostics;
using SolvaVia.Services.Display;
using SolvaVia.Services.Entitlement;
using SolvaVia.Services.HardwareSecurity;
using SolvaVia.Services.Lifetime;
using SolvaVia.Services.Monitoring;
using SolvaVia.Services.Notifications;
using SolvaVia.Services.Orchestration;
using SolvaVia.Services.OwnerExperience;
using SolvaVia.Services.Presentation;
using SolvaVia.Services.Recovery;
using SolvaVia.Services.RecoveryMedia;
using SolvaVia.Services.Settings;
using SolvaVia.Services.Unlock;
using SolvaVia.UI.Audio;
using SolvaVia.UI.Diagnostics;
using SolvaVia.UI.Overlay;
using SolvaVia.UI.Platform;
using SolvaVia.UI.Tray;
using SolvaVia.UI.Unlock;
using SolvaVia.Updater.Bridge;
using SolvaVia.UI.Accessibility;
using SolvaVia.UI.Shortcuts;
using SolvaVia.UI.Lifetime;
using SolvaVia.UI.Interop;
using SolvaVia.UI.Pairing;
using SolvaVia.UI.Commercial;
using SolvaVia.Updater.Infrastructure;
using SolvaVia.Updater.Models;
using SolvaVia.Updater.Resilience;
using SolvaVia.UI.Updates;

namespace SolvaVia.UI;

public partial class App : Application
{
    /// <summary>
    /// Launch switch that turns off both startup registrations and exits without taking the
    /// single-instance guard or opening any window.
    /// </summary>
    private const string PrepareUninstallArgument = "--prepare-uninstall";
    /// <summary>
    /// Each field stays null until OnStartup reaches its assignment, and startup can return early
    /// or throw first, so every later reader checks for null.
    /// </summary>
    private IApplicationLifetimeService? _applicationLifetime;
    private IRecoveryManager? _recoveryManager;
    private IApplicationLogger? _applicationLogger;
    private IDiagnosticRedactor? _diagnosticRedactor;
    private IClock? _clock;
    private AccessibilityService? _accessibility;
    private UpdateBridgeController? _updateController;
    private KeyboardShortcutManager? _keyboardShortcutManager;
    private SingleInstanceGuard? _singleInstanceGuard;
    private DesktopPairingService? _pairingService;
    private WindowsRemovableDriveWatcher? _recoveryMediaDriveWatcher;
    private CommercialEntitlementFileMonitor? _commercialEntitlementMonitor;
    private AccountSyncHost? _accountSyncHost;

    /// <summary>
    /// The body runs in a fixed order: test probe, uninstall switch, single-instance guard,
    /// settings, credentials, then the remaining services. Every early exit calls Shutdown, so no
    /// tray icon or window is left running.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        string[] args = e.Args;
        // The probe is checked before the guard, so a probe run never holds the single-instance
        // lock.
        if (BridgeTestEnvironment.HandleProbe(args))
        {
            Shutdown();
            return;
        }

        // Because this check comes before the guard, deregistration works even while another
        // instance holds it.
        if (args.Contains(PrepareUninstallArgument))
        {
            await new WindowsStartupRegistrationService().SetEnabledAsync(false);
            await new BridgeTestStartupRegistration().SetEnabledAsync(false);
            Shutdown();
            return;
        }

        _singleInstanceGuard = SingleInstanceGuard.TryAcquire();
        // A null guard means it could not be acquired, and the process exits before reading
        // settings or creating anything.
        if (_singleInstanceGuard is null)
        {
            Shutdown();
            return;
        }

        // autostart only suppresses opening the main window near the end of startup; everything
        // else is still built.
        bool autostart = ApplicationLaunchModeParser.Parse(args) == ApplicationLaunchMode.WindowsStartup;
        // All per-user data files are kept under this folder. ResolvePendingUpdateAtStartupAsync
        // builds the same base path again on its own.
        string dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolvaVia");

        // The clock and logger go into both a local and a field, so the exception handler and
        // WriteApplicationEventAsync can use them after startup.
        IClock clock = _clock = new SystemClock();
        _diagnosticRedactor = new DiagnosticRedactor();
        IApplicationLogger logger = _applicationLogger = new ApplicationLogger(DiagnosticSettings.CreateDefault(), _diagnosticRedactor);
        var settingsRepository = new JsonSettingsRepository(Path.Combine(dataRoot, "settings.json"));
        var settings = new SettingsService(settingsRepository);
        // Awaited first because the culture and ambient resources on the next two lines read
        // settings.Current.
        await settings.InitializeAsync();
        // Applied before any window exists, so the credential setup dialog already uses the chosen
        // culture.
        ApplyUiCulture(settings.Current.UiCultureName);
        ApplyAmbientResources(settings.Current);
        var ownerExperience = new OwnerExperienceSettingsService(new JsonOwnerExperienceSettingsRepository(dataRoot));
        await ownerExperience.InitializeAsync();

        AccessibilityService accessibility = _accessibility = new AccessibilityService();
        var credentials = new CredentialEngine(CredentialConfiguration.CreateDefault());
        // The && short-circuits, so the setup dialog appears only when no credential exists yet.
        // ShowDialog returns bool?, and both false and null (the window was closed) end startup.
        if (await credentials.GetStatusAsync() == CredentialStatus.NotInitialized
            && new CredentialSetupWindow(credentials, accessibility).ShowDialog() != true)
        {
            Shutdown();
            return;
        }

        var trustedDevices = new TrustedDeviceService(new JsonTrustedDeviceRepository(dataRoot), applicationLogger: logger);
        await trustedDevices.InitializeAsync();
        var windowHandles = new WindowHandleProvider();
        // The handle is read through a lambda at call time, because no window exists yet while
        // this line runs.
        var hardwareKeys = new HardwareSecurityKeyService(trustedDevices,
            [new WindowsWebAuthnHardwareSecurityKeyProvider(() => windowHandles.GetCurrentWindowHandle().Handle)], logger);
        var mediaArtifacts = new FileRecoveryMediaArtifactStore();
        var drives = new WindowsExternalStorageDetectionService(mediaArtifacts);
        var recoveryMedia = new RecoveryMediaService(new JsonRecoveryMediaRepository(dataRoot), mediaArtifacts, drives, logger,
            temporaryGrantService: new TemporaryRecoveryGrantService(new JsonTemporaryRecoveryGrantRepository(dataRoot),
                new FileTemporaryRecoveryGrantArtifactStore(), mediaArtifacts, drives, drives, logger));
        // Awaited before the authentication providers below are built around it.
        await recoveryMedia.InitializeAsync();
        var windowsHello = new WindowsHelloService(new WindowsHelloPlatformAdapter(),
            new WindowsHelloSettingsStore(WindowsHelloConfiguration.CreateDefault()));
        var trustPolicy = new TrustPolicySettingsService(new JsonTrustPolicySettingsRepository(Path.Combine(dataRoot, "trust-policy.json")));
        await trustPolicy.InitializeAsync();
        // The same provider array feeds both the method coordinator and the unlock controller, so
        // both work with the same set of four methods.
        IAuthenticationProvider[] providers =
        [
            new PasswordAuthenticationProvider(credentials), new WindowsHelloAuthenticationProvider(windowsHello),
            new HardwareSecurityKeyAuthenticationProvider(hardwareKeys, trustedDevices), new RecoveryMediaAuthenticationProvider(recoveryMedia)
        ];
        var methods = new AuthenticationMethodCoordinator(providers, windowsHello, hardwareKeys, recoveryMedia);
        var availability = new TrustPolicyAvailabilityService(methods, trustedDevices);
        var preLockSafety = new PreLockSafetyCheck(trustPolicy, availability);
        var unlockController = new UnlockController(providers);
        var unlockViewModel = new UnlockViewModel(unlockController, clock, methods);
        var trustEngine = new TrustEngine(trustPolicy);

        var stateMachine = new ProtectionStateMachine();
        var monitor = new InactivityMonitor(new WindowsIdleTimeProvider(), clock, stateMachine, preLockSafety);
        var inputGate = new InputGate();
        var inputSignals = new InputSignalChannel();
        // The coordinator and the low-level interceptor share one InputGate and one
        // InputSignalChannel, which links lock state to input handling.
        var lockCoordinator = new LockCoordinator(monitor, stateMachine, inputGate, inputSignals,
            new LowLevelInputInterceptor(inputGate, inputSignals), new InputEngineLogger(logger));
        var displays = new DisplayManager(new WindowsDisplayTopologyProvider(), new DisplayChangeDetector(), clock, logger);
        // The notifier is built only for its effect on the display manager, and its reference is
        // not stored.
        _ = new WindowsDisplayChangeNotifier(displays);
        var sounds = new SoundEffectService(settings);
        var unlockPresenter = new UnlockPresenter(Dispatcher, unlockViewModel, new UnlockAnimationController(), inputGate, accessibility, sounds);
        var overlay = new OverlayEngine(
            new OverlayManager(new OverlayWindowPresenterFactory(Dispatcher, unlockPresenter), logger: logger, clock: clock),
            displays, new SettingsOverlayPresentationOptionsProvider(settings), stateMachine, clock);
        var access = new CommercialAccessPolicy();
        // Most of the code below uses the UpdateHandoffProtectionCommands wrapper, while the
        // safety release service receives the raw command service twice.
        var commands = new ProtectionCommandService(lockCoordinator, stateMachine, overlay, settings, access, preLockSafety);
        var protection = new UpdateHandoffProtectionCommands(commands);
        var entitlement = new CommercialEntitlementRuntime(new JsonCommercialEntitlementStore(dataRoot),
            CommercialEntitlementConfiguration.LoadFromAssembly(typeof(App).Assembly),
            new CommercialEntitlementController(access, new CommercialSafetyReleaseService(commands, commands)), clock);
        // Entitlement is loaded once here, and the file monitor on the Commercial folder is then
        // handed the same runtime.
        await entitlement.InitializeAsync();
        string commercialDirectory = Path.Combine(dataRoot, "Commercial");
        _commercialEntitlementMonitor = new CommercialEntitlementFileMonitor(commercialDirectory, entitlement);

        var sessionLocker = new WindowsSessionLocker();
        // OnStartup runs on the WPF UI thread, where the dispatcher's synchronization context is
        // installed, so the null-forgiving operator relies on that. The lambda reads
        // access.Current each time it is called, so later entitlement changes are seen.
        var viewModel = new MainViewModel(monitor, lockCoordinator, overlay, trustEngine, unlockViewModel, windowsHello,
            ownerExperience, stateMachine, settings.Current.InactivityDelay, false, SynchronizationContext.Current!, sessionLocker,
            null, () => access.Current.NewProtectionAllowed, commands);
        var pairingCoordinator = new PairingCoordinator(new DesktopIdentityProvider(new DpapiKeyStore()), trustedDevices,
            new WpfOwnerApprovalPrompt(Dispatcher, accessibility));
        var pairingServer = new LocalPairingServer(pairingCoordinator,
            new CompanionCommandHandler(protection, viewModel, trustedDevices, logger), logger);
        IWebCompanionTunnel tunnel;
        // If the tunnel cannot be constructed, a faulted tunnel carrying the exception takes its
        // place, so the pairing service is still built and startup continues.
        try
        {
            tunnel = new QuickTunnelManager(Path.Combine(AppContext.BaseDirectory, "cloudflared.exe"),
                StableWebTunnelConfiguration.TryLoadDefault());
        }
        catch (Exception exception)
        {
            tunnel = new FaultedWebCompanionTunnel(exception);
        }

        DesktopPairingService pairing = _pairingService = new DesktopPairingService(pairingCoordinator, pairingServer, tunnel, applicationLogger: logger);
        // Only PairingStartException is caught here; any other exception leaves this async void
        // method unhandled.
        try
        {
            await pairing.StartAsync();
        }
        catch (PairingStartException)
        {
            // Logged by the pairing service; the app runs without the companion.
        }

        // A toggle driven by the snapshot. When IsRunning is true and IsSuspended is false it
        // suspends; in every other case, including stopped or already suspended, it activates.
        // Both the hotkey and the tray use it.
        Task ToggleProtectionAsync(CancellationToken cancellationToken) =>
            protection.Snapshot is { IsRunning: true, IsSuspended: false }
                ? protection.SuspendAsync(cancellationToken)
                : protection.ActivateAsync(cancellationToken);
        KeyboardShortcutManager shortcuts = _keyboardShortcutManager =
            new KeyboardShortcutManager(new NativeGlobalHotKey(), settings.Current.ProtectionShortcut);
        // The returned task is discarded, so failures are not observed by this handler.
        shortcuts.ShortcutInvoked += (_, _) => _ = ToggleProtectionAsync(CancellationToken.None);
        _recoveryMediaDriveWatcher = new WindowsRemovableDriveWatcher();
        // Each drive arrival or removal first updates recovery media, then refreshes the unlock
        // methods without awaiting, so the lock screen shows or hides the recovery option.
        _recoveryMediaDriveWatcher.DriveArrived += (_, drive) =>
            { recoveryMedia.NotifyDriveArrived(drive); _ = unlockViewModel.RefreshAuthenticationMethodsAsync(); };
        _recoveryMediaDriveWatcher.DriveRemoved += (_, drive) =>
            { recoveryMedia.NotifyDriveRemoved(drive); _ = unlockViewModel.RefreshAuthenticationMethodsAsync(); };
        _recoveryMediaDriveWatcher.Start();
        _accountSyncHost = new AccountSyncHost(commercialDirectory);

        var startup = new WindowsStartupRegistrationService();
        // Registration is synced with the stored setting once now, and again on every settings
        // change through the handler below.
        await startup.SetEnabledAsync(settings.Current.StartWithWindows);
        settings.SettingsChanged += (_, change) => _ = startup.SetEnabledAsync(change.Current.StartWithWindows);
        // The host is created without window factories; the main and diagnostic window factories
        // are attached further down, once their dependencies exist.
        var host = new WpfApplicationWindowHost(Dispatcher, overlay, protection, settings, windowsHello, credentials, ownerExperience,
            trustedDevices, hardwareKeys, recoveryMedia, trustPolicy, availability, pairing, () => shortcuts,
            viewModel.ApplySettingsAsync, viewModel.InitializeWindowsHelloAsync, viewModel.RefreshRuntimeState, accessibility,
            new WindowsSessionLockService(protection, overlay, sessionLocker), new SafeExitCoordinator(protection, overlay, startup, settings),
            new RecoveryReadinessEvaluator(clock), new ProtectionTestService(clock), access, CommercialPortalConfiguration.Default,
            _accountSyncHost, ReleaseCommercialStatus.Read);
        var windows = new ApplicationWindowCoordinator(host);
        // tray is still null when the shutdown adapter is built. The adapter reads it through a
        // lambda, so it sees the tray assigned a few lines later.
        SystemTrayService? tray = null;
        var shutdown = new WpfShutdownAdapter(Dispatcher,
            new WpfShutdownAuthorizationService(Dispatcher, unlockController, settings, logger, clock, accessibility, credentials),
            protection, windows, () => tray);
        var lifetime = new TrustedUpdateShutdown(new ApplicationLifetimeService(new ShutdownCoordinator(shutdown, logger, clock)),
            shutdown, () => shutdown.ShutdownApplicationAsync(),
            new BridgeLog(Path.Combine(BridgeTestEnvironment.Layout.Updates, "update.log.jsonl")));
        // Stored so OnSessionEnding can route a logoff or shutdown through the same lifetime
        // service.
        _applicationLifetime = lifetime;
        tray = new SystemTrayService(Dispatcher, protection, new TrayStatePresenter(), new SystemTrayCallbacks(
            cancellationToken => windows.OpenMainAsync(cancellationToken), ToggleProtectionAsync,
            cancellationToken => protection.LockNowAsync(cancellationToken),
            cancellationToken => windows.OpenSettingsAsync(cancellationToken),
            cancellationToken => lifetime.RequestExitAsync(cancellationToken)));
        await tray.InitializeAsync();
        // Until this field is set, the dispatcher exception handler leaves exceptions unhandled.
        IRecoveryManager recovery = _recoveryManager = new RecoveryManager(protection, overlay, tray, settings, windows,
            new WpfUserErrorNotifier(Dispatcher), logger, clock);
        // Runs only after the recovery manager exists, because the post-update health check wraps
        // it.
        await ResolvePendingUpdateAtStartupAsync(BridgeTestEnvironment.Version, settingsRepository, recovery, logger);
        var notifications = new LocalNotificationService(settings, new ToastNotificationAdapter());
        _updateController = new UpdateBridgeController(Dispatcher, protection, overlay, lifetime, settings, notifications, viewModel);
        _updateController.Start();
        // CreateFromEnvironment may return null, in which case no background update controller is
        // started.
        UpdateBackgroundController.CreateFromEnvironment(Dispatcher, notifications)?.Start();

        // The main window is created lazily through this factory, so on autostart it may not be
        // built at all during startup.
        host.AttachMainWindowFactory(() => new MainWindow(viewModel, settings, ownerExperience, windows,
            () => windows.OpenSettingsAsync(), tray, protection, lifetime, accessibility, sounds,
            page => host.ShowSecurityPageAsync(page), () => ownerExperience.Current.DiscreetModeEnabled));
        var diagnostics = new DiagnosticCollector(
            [new ApplicationDiagnosticSectionProvider(protection, overlay, displays, tray, settings, windowsHello, recovery, credentials, logger)],
            BridgeTestEnvironment.Version);
        host.AttachDiagnosticWindowFactory(() => new DiagnosticWindow(new DiagnosticViewModel(diagnostics, logger),
            new DiagnosticExportService(diagnostics, logger), logger, accessibility));
        await viewModel.InitializeWindowsHelloAsync();
        // On a Windows-startup launch the app stays in the tray without opening the main window.
        if (!autostart)
            await windows.OpenMainAsync();
        BridgeTestEnvironment.Ready(args);
    }

    /// <summary>
    /// Two phases share one update folder, last-known-good store, configuration snapshot and health
    /// check. The first resolves application version recovery; the second resolves any journaled
    /// pending install. Any exception is reduced to a warning with the exception type name, and
    /// startup continues.
    /// </summary>
    private async Task ResolvePendingUpdateAtStartupAsync(string runningVersion,
        ISettingsRepository settingsRepository,
        IRecoveryManager recoveryManager,
        IApplicationEventLogger? applicationLogger)
    {
        try
        {
            var updateRoot = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "SolvaVia", "Updates");
            var updateLogger = new JsonLineUpdateLogger(Path.Combine(updateRoot, "update.log.jsonl"));
            var configurationLastKnownGood = new FileLastKnownGoodStore(
                Path.Combine(updateRoot, "lastknowngood.json"));
            var configuration = new SettingsConfigurationSnapshotService(settingsRepository);
            var healthCheck = new RecoveryManagerPostUpdateHealthCheck(recoveryManager);
            var recovery = await new ApplicationUpdateRecoveryService(
                new ApplicationVersionStore(updateRoot),
                healthCheck,
                configurationLastKnownGood,
                configuration,
                updateLogger,
                ApplicationUpdateRecoveryService.DefaultMaximumHealthAttempts).ResolveAtStartupAsync(runningVersion).ConfigureAwait(true);
            // Only a non-None outcome is logged: RecoveryRequired is logged as Error and every
            // other action as Information, with the service message in technical details.
            if (recovery.Action != ApplicationRecoveryAction.None && applicationLogger is not null)
            {
                await applicationLogger.WriteAsync(new ApplicationEvent(DateTimeOffset.UtcNow,
                    recovery.Action == ApplicationRecoveryAction.RecoveryRequired
                        ? ApplicationEventLevel.Error
                        : ApplicationEventLevel.Information,
                    "UpdateApplicationRecovery", "App", recovery.Action.ToString(),
                    technicalDetails: new Dictionary<string, string>
                    {
                        ["message"] = recovery.Message
                    })).ConfigureAwait(true);
            }

            // Built after the first phase has finished, so the journaled update is resolved
            // against the configuration state that phase left.
            var resilience = new UpdateResilienceCoordinator(
                new FileUpdateJournal(Path.Combine(updateRoot, "update.journal.json")),
                configurationLastKnownGood,
                configuration,
                healthCheck,
                new ProcessUpdateInstaller(),
                updateLogger,
                UpdateSignaturePolicy.DiagnosticSha256,
                UpdateResilienceCoordinator.DefaultMaximumStartupAttempts);
            await resilience.ResolvePendingUpdateAsync(runningVersion).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            // Written fire-and-forget through the field, so nothing is logged when the logger was
            // never created.
            _ = _applicationLogger?.WriteAsync(new ApplicationEvent(DateTimeOffset.UtcNow,
                ApplicationEventLevel.Warning, "UpdateRecoveryFailed", "App", exception.GetType().Name));
        }
    }

    /// <summary>
    /// Copies the ambient and motion settings into application-wide resource keys for XAML to read.
    /// Here it is called once at startup, so later settings changes need another path to update
    /// these keys.
    /// </summary>
    private void ApplyAmbientResources(ApplicationSettings settings)
    {
        Resources["CyberReducedMotionEnabled"] = settings.ReducedMotionEnabled;
        Resources["CyberAmbientVisualPreset"] = settings.AmbientVisualPreset;
        Resources["CyberCustomAmbientEnabled"] = settings.CustomAmbientEnabled;
        Resources["CyberAmbientBackgroundVisibilityPercent"] =
            settings.AmbientBackgroundVisibilityPercent;
        Resources["CyberAmbientAnimationDensityPercent"] =
            settings.AmbientAnimationDensityPercent;
        Resources["CyberAmbientGlowIntensityPercent"] =
            settings.AmbientGlowIntensityPercent;
        Resources["CyberAmbientMotionIntensityPercent"] =
            settings.AmbientMotionIntensityPercent;
    }


    /// <summary>
    /// Setting both the current and default thread cultures makes threads created afterwards format
    /// and localize the same way as the UI thread.
    /// </summary>
    private static void ApplyUiCulture(string cultureName)
    {
        var culture = UiCulturePolicy.GetCulture(cultureName);
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Background watchers and the hotkey are released first, so no new work starts while the
        // update controller commits and the pairing service stops.
        _accountSyncHost?.Dispose();
        _accountSyncHost = null;
        _commercialEntitlementMonitor?.Dispose();
        _commercialEntitlementMonitor = null;
        _recoveryMediaDriveWatcher?.Dispose();
        _recoveryMediaDriveWatcher = null;
        _keyboardShortcutManager?.Dispose();
        _keyboardShortcutManager = null;
        // The commit happens before Dispose, while the controller is still usable.
        _updateController?.CommitOnExit();
        _updateController?.Dispose();
        _updateController = null;
        _accessibility?.Dispose();
        _accessibility = null;
        if (_pairingService is not null)
        {
            // This blocks the UI thread until the stop finishes. Running it on the thread pool
            // keeps its continuations from needing the blocked dispatcher.
            Task.Run(_pairingService.StopAsync).GetAwaiter().GetResult();  // the server and tunnel are down before the process ends
            _pairingService = null;
        }

        // Released last, so a new instance cannot start until everything above has been torn down.
        _singleInstanceGuard?.Dispose();
        _singleInstanceGuard = null;
        base.OnExit(e);
    }

    protected override async void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        base.OnSessionEnding(e);
        if (_applicationLifetime is not null)
        {
            // Set before the await, because WPF reads the event arguments when the handler returns
            // at its first await.
            e.Cancel = false;
            await _applicationLifetime.ShutdownForSessionEndingAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// Fatal exceptions, and any exception raised before the recovery manager exists, are left with
    /// Handled false, so WPF applies its default crash handling.
    /// </summary>
    private async void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs eventArgs)
    {
        if (_recoveryManager is null || IsFatal(eventArgs.Exception))
            return;
        // Set before awaiting, because WPF checks Handled when the handler yields at the await.
        eventArgs.Handled = true;
        try
        {
            await _recoveryManager.RecoverAsync("WpfDispatcher", eventArgs.Exception);
        }
        catch (Exception recoveryException)
        {
            await WriteApplicationEventAsync(ApplicationEventLevel.Error, "RecoveryManagerFailed",
                "UserAttentionRequired", recoveryException.GetType());
            // When recovery itself fails, the user is told in a modal dialog to check protection
            // status in the notification area.
            MessageBox.Show("SolvaVia a rencontré une erreur de récupération. Vérifiez immédiatement l'état de protection dans la zone de notification.",
                "SolvaVia — Erreur", MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Never throws: if the logger is missing nothing is written, and if writing fails only a trace
    /// warning with the exception type name is emitted.
    /// </summary>
    private async Task WriteApplicationEventAsync(ApplicationEventLevel level, string eventName,
        string outcome, Type? exceptionType = null,
        string? correlationId = null,
        IReadOnlyDictionary<string, string>? technicalDetails = null,
        Exception? exception = null)
    {
        if (_applicationLogger is null) return;
        try
        {
            // If the clock field is unset, system UTC time is used. A new redactor is created only
            // when the field is null and an exception must be normalized.
            await _applicationLogger.WriteAsync(new ApplicationEvent(
                (_clock?.UtcNow ?? TimeProvider.System.GetUtcNow()), level, eventName, "App", outcome,
                exceptionType?.FullName, correlationId, technicalDetails,
                exception is null ? null : (_diagnosticRedactor ?? new DiagnosticRedactor()).NormalizeException(exception)));
        }
        catch (Exception loggingException)
        {
            Trace.TraceWarning("Application logging unavailable: {0}", loggingException.GetType().Name);
        }
    }

    /// <summary>
    /// These exception types are treated as unrecoverable, and the dispatcher handler never tries
    /// to recover from them.
    /// </summary>
    private static bool IsFatal(Exception exception) =>
        exception is OutOfMemoryException or AccessViolationException or AppDomainUnloadedException
            or BadImageFormatException or CannotUnloadAppDomainException or InvalidProgramException;
}
