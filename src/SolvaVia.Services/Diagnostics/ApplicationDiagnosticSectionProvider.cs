/*
 * Builds the "application" section of a diagnostic report from the current state of the
 * protection, overlay, display, tray, settings, Windows Hello, recovery, credential, logger and
 * optional entitlement services. CollectAsync first reads the snapshots it needs and awaits the
 * credential status. It then counts the log files in the logger's directory and assembles a fixed
 * list of name/value entries. Entitlement entries and one entry per display are appended after
 * that list. Every value is turned into a string. Each entry carries a severity: Information by
 * default, and Warning for the states singled out below.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Services.Diagnostics;

public sealed class ApplicationDiagnosticSectionProvider : IDiagnosticSectionProvider
{
    private readonly IProtectionCommandService _protection;
    private readonly IOverlayEngine _overlay;
    private readonly IDisplayManager _displays;
    private readonly ISystemTrayService _tray;
    private readonly ISettingsService _settings;
    private readonly IWindowsHelloService _windowsHello;
    private readonly IRecoveryManager _recovery;
    private readonly ICredentialEngine _credentialEngine;
    private readonly IApplicationLogger _logger;
    /// <summary>
    /// Optional dependency: when it is null, the three entitlement entries are left out of the
    /// section.
    /// </summary>
    private readonly ILocalEntitlementService? _entitlement;

    public ApplicationDiagnosticSectionProvider(
        IProtectionCommandService protection,
        IOverlayEngine overlay,
        IDisplayManager displays,
        ISystemTrayService tray,
        ISettingsService settings,
        IWindowsHelloService windowsHello,
        IRecoveryManager recovery,
        ICredentialEngine credentialEngine,
        IApplicationLogger logger,
        ILocalEntitlementService? entitlement = null)
    {
        _protection = protection;
        _overlay = overlay;
        _displays = displays;
        _tray = tray;
        _settings = settings;
        _windowsHello = windowsHello;
        _recovery = recovery;
        _credentialEngine = credentialEngine;
        _logger = logger;
        _entitlement = entitlement;
    }

    public async Task<DiagnosticSection> CollectAsync(CancellationToken cancellationToken = default)
    {
        // The protection snapshot, display snapshot and last recovery state are read once into
        // locals, and every entry below uses those same values.
        var protection = _protection.Snapshot;
        var displaySnapshot = _displays.CurrentSnapshot;
        var recovery = _recovery.LastState;
        // This is the only awaited call, so the cancellation token affects nothing else in the
        // method.
        var credentialStatus = await _credentialEngine.GetStatusAsync(cancellationToken).ConfigureAwait(false);
        // A missing log directory gives an empty array, so logFileCount and logSizeBytes become 0.
        // Only files at the top level whose names start with "application" are counted, and
        // logSizeBytes is the sum of their lengths.
        var logFiles = Directory.Exists(_logger.LogDirectory)
            ? Directory.EnumerateFiles(_logger.LogDirectory, "application*", SearchOption.TopDirectoryOnly).Select(path => new FileInfo(path)).ToArray()
            : [];

        // Without an overlay session, overlayCount is 0 and presentationMode falls back to the
        // settings value. opaqueCoveredDisplayCount is the session's display count only when its
        // presentation is opaque. lastError prefers the protection error over the overlay error
        // and is a Warning unless both are null ("none"). recentRecovery is a Warning only when
        // incomplete, and trayState only when uninitialized. In monitoringState, running wins over
        // suspended. windowsHelloEnabled reads the Windows Hello service's settings, while
        // authenticationMethod reads the settings service. droppedLogEvents is a Warning when it
        // is non-zero.
        var entries = new List<DiagnosticEntry>
        {
            Entry("stateMachine", protection.OfficialState.ToString()),
            Entry("protectionRunning", protection.IsRunning.ToString()),
            Entry("protectionSuspended", protection.IsSuspended.ToString()),
            Entry("protectionTransitioning", protection.IsTransitioning.ToString()),
            Entry("overlayPresent", _overlay.IsVisible.ToString()),
            Entry("overlayCount", (_overlay.CurrentSession?.Displays.Count ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture)),
            Entry("presentationMode", (_overlay.CurrentSession?.Presentation.Mode
                ?? _settings.Current.ProtectionPresentationMode).ToString()),
            Entry("opaqueCoveredDisplayCount", (_overlay.CurrentSession?.Presentation.IsOpaque == true
                ? _overlay.CurrentSession.Displays.Count : 0).ToString(System.Globalization.CultureInfo.InvariantCulture)),
            Entry("authenticationInProgress", _windowsHello.IsVerificationInProgress.ToString()),
            Entry("lastError", protection.Error ?? _overlay.LastError ?? "none", protection.Error is null && _overlay.LastError is null ? DiagnosticSeverity.Information : DiagnosticSeverity.Warning),
            Entry("recentRecovery", recovery is null ? "none" : recovery.IsCoherent ? "succeeded" : "incomplete", recovery is not null && !recovery.IsCoherent ? DiagnosticSeverity.Warning : DiagnosticSeverity.Information),
            Entry("trayState", _tray.IsInitialized ? "ready" : "unavailable", _tray.IsInitialized ? DiagnosticSeverity.Information : DiagnosticSeverity.Warning),
            Entry("monitoringState", protection.IsRunning ? "running" : protection.IsSuspended ? "suspended" : "stopped"),
            Entry("settingsStorage", _settings.Status.ToString()),
            Entry("credentialEngine", credentialStatus.ToString()),
            Entry("windowsHello", _windowsHello.CurrentAvailability.Status.ToString()),
            Entry("windowsHelloEnabled", _windowsHello.CurrentSettings.WindowsHelloEnabled.ToString()),
            Entry("firstRun", _settings.Current.FirstRunCompleted ? "completed" : "required"),
            Entry("startWithWindows", _settings.Current.StartWithWindows.ToString()),
            Entry("inactivityDelay", _settings.Current.InactivityDelay.ToString("c", System.Globalization.CultureInfo.InvariantCulture)),
            Entry("authenticationMethod", _settings.Current.WindowsHelloEnabled
                ? "WindowsHelloWithPasswordFallback"
                : "Password"),
            Entry("monitorCount", (displaySnapshot?.Displays.Count ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture)),
            Entry("logFileCount", logFiles.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            Entry("logSizeBytes", logFiles.Sum(file => file.Length).ToString(System.Globalization.CultureInfo.InvariantCulture)),
            Entry("droppedLogEvents", _logger.DroppedEventCount.ToString(System.Globalization.CultureInfo.InvariantCulture), _logger.DroppedEventCount == 0 ? DiagnosticSeverity.Information : DiagnosticSeverity.Warning)
        };

        if (_entitlement is not null)
        {
            entries.Add(Entry(
                "entitlementStatus",
                _entitlement.Current.Status.ToString()));
            entries.Add(Entry(
                "entitlementPlan",
                _entitlement.Current.Plan.ToString()));
            entries.Add(Entry(
                "entitlementPaymentModel",
                _entitlement.Current.PaymentModel.ToString()));
        }

        // Display entries are numbered from 1, for example "display1" = "1920x1080; dpi=96x96;
        // orientation=…; primary=True".
        if (displaySnapshot is not null)
        {
            for (var index = 0; index < displaySnapshot.Displays.Count; index++)
            {
                var display = displaySnapshot.Displays[index];
                entries.Add(Entry(
                    $"display{index + 1}",
                    $"{display.Bounds.Width}x{display.Bounds.Height}; " +
                    $"dpi={display.DpiX:F0}x{display.DpiY:F0}; " +
                    $"orientation={display.Orientation}; primary={display.IsPrimary}"));
            }
        }

        return new DiagnosticSection("application", entries);
    }

    /// <summary>
    /// Severity defaults to Information, so callers pass it only for entries that can become a
    /// Warning.
    /// </summary>
    private static DiagnosticEntry Entry(
        string name,
        string value,
        DiagnosticSeverity severity = DiagnosticSeverity.Information) =>
        new(name, value, severity);
}
