using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;
using SolvaVia.Core.Localization;
using SolvaVia.Infrastructure.Diagnostics;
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
    private const string PrepareUninstallArgument = "--prepare-uninstall";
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
                3).ResolveAtStartupAsync(runningVersion).ConfigureAwait(true);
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

            var resilience = new UpdateResilienceCoordinator(
                new FileUpdateJournal(Path.Combine(updateRoot, "update.journal.json")),
                configurationLastKnownGood,
                configuration,
                healthCheck,
                new ProcessUpdateInstaller(),
                updateLogger,
                UpdateSignaturePolicy.DiagnosticSha256,
                3);
            await resilience.ResolvePendingUpdateAsync(runningVersion).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            _ = _applicationLogger?.WriteAsync(new ApplicationEvent(DateTimeOffset.UtcNow,
                ApplicationEventLevel.Warning, "UpdateRecoveryFailed", "App", exception.GetType().Name));
        }
    }

    private void ApplyAmbientResources(ApplicationSettings settings)
    {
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
        _accountSyncHost?.Dispose();
        _accountSyncHost = null;
        _commercialEntitlementMonitor?.Dispose();
        _commercialEntitlementMonitor = null;
        _recoveryMediaDriveWatcher?.Dispose();
        _recoveryMediaDriveWatcher = null;
        _keyboardShortcutManager?.Dispose();
        _keyboardShortcutManager = null;
        _updateController?.CommitOnExit();
        _updateController?.Dispose();
        _updateController = null;
        _accessibility?.Dispose();
        _accessibility = null;
        if (_pairingService is not null)
        {
            _pairingService.StopAsync();
            _pairingService = null;
        }

        _singleInstanceGuard?.Dispose();
        _singleInstanceGuard = null;
        base.OnExit(e);
    }

    protected override async void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        base.OnSessionEnding(e);
        if (_applicationLifetime is not null)
        {
            e.Cancel = false;
            await _applicationLifetime.ShutdownForSessionEndingAsync(CancellationToken.None);
        }
    }

    private async void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs eventArgs)
    {
        if (_recoveryManager is null || IsFatal(eventArgs.Exception))
            return;
        eventArgs.Handled = true;
        try
        {
            await _recoveryManager.RecoverAsync("WpfDispatcher", eventArgs.Exception);
        }
        catch (Exception recoveryException)
        {
            await WriteApplicationEventAsync(ApplicationEventLevel.Error, "RecoveryManagerFailed",
                "UserAttentionRequired", recoveryException.GetType());
            MessageBox.Show("SolvaVia a rencontré une erreur de récupération. Vérifiez immédiatement l'état de protection dans la zone de notification.",
                "SolvaVia — Erreur", MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private async Task WriteApplicationEventAsync(ApplicationEventLevel level, string eventName,
        string outcome, Type? exceptionType = null,
        string? correlationId = null,
        IReadOnlyDictionary<string, string>? technicalDetails = null,
        Exception? exception = null)
    {
        if (_applicationLogger is null) return;
        try
        {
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

    private static bool IsFatal(Exception exception) =>
        exception is OutOfMemoryException or AccessViolationException or AppDomainUnloadedException
            or BadImageFormatException or CannotUnloadAppDomainException or InvalidProgramException;
}
