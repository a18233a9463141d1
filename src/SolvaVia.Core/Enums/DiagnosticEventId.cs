/*
 * Numeric identifiers attached to each diagnostic or log event. Blank lines split them into
 * groups: lifecycle, settings, monitoring and unlock, display and overlay, tray and recovery,
 * logging, security keys and companion commands, and recovery media. The groups are only visual;
 * the numbering runs straight through all of them.
 */
namespace SolvaVia.Core.Enums
{
    /// <summary>
    /// Stable product-owned events used for diagnostics and durable logging.
    /// </summary>
    public enum DiagnosticEventId
    {
        /// <summary>
        /// Only this member has an explicit value. Each later member is the previous value plus
        /// one, so AppReady is 1 and SettingsLoad is 4. Inserting or reordering a member shifts the
        /// number of every member after it. Appending at the end keeps existing numbers unchanged.
        /// </summary>
        AppStart = 0,
        AppReady,
        AppStop,
        AppRecovery,

        SettingsLoad,
        SettingsSave,
        SettingsMigration,
        SettingsCorruption,

        /// <summary>
        /// MonitoringStart is 8, and this group runs through PasswordAuthenticationFailed at 23.
        /// </summary>
        MonitoringStart,
        MonitoringStop,
        MonitoringSuspended,
        MonitoringResumed,
        ProtectionArmed,
        LockTriggered,
        LockVisible,
        UnlockStarted,
        UnlockSucceeded,
        UnlockFailed,
        AuthenticationCancelled,
        AuthenticationLateResultIgnored,
        AuthenticationThrottled,
        WindowsHelloAvailable,
        WindowsHelloFailed,
        PasswordAuthenticationFailed,

        DisplayAdded,
        DisplayRemoved,
        DisplayPrimaryChanged,
        DisplayTopologyChanged,
        DisplayDpiChanged,
        OverlayCreated,
        OverlayDestroyed,
        OverlayRebuilt,

        TrayStarted,
        TrayFailed,
        InstallationContextDetected,
        MissingPrerequisite,
        UnhandledException,
        RecoveryAttempted,
        RecoverySucceeded,
        RecoveryFailed,

        LoggingDegraded,
        LoggingRecovered,
        LogEventsDropped,
        DiagnosticModeEnabled,
        DiagnosticModeDisabled,
        DiagnosticExportCreated,
        DiagnosticExportFailed,
        LogsCleared,

        // Security key, mobile trust, and companion commands.
        HardwareKeyEnrollmentStarted,
        HardwareKeyEnrolled,
        HardwareKeyEnrollmentFailed,
        HardwareKeyAuthenticationSucceeded,
        HardwareKeyAuthenticationFailed,
        HardwareKeySuspended,
        HardwareKeyReactivated,
        HardwareKeyRevoked,
        CompanionCommandAccepted,
        CompanionCommandRejectedPermission,
        CompanionCommandFailed,
        CompanionCommandRejectedTrust,
        PairingLanStarted,
        PairingLanFailed,
        PairingWebStarted,
        PairingWebFailed,

        // Recovery media.
        RecoveryMediaCreated,
        RecoveryMediaCreationFailed,
        RecoveryMediaUsed,
        RecoveryMediaUnlockSucceeded,
        RecoveryMediaUnlockFailed,
        RecoveryMediaRevoked,
        RecoveryMediaDeleted,
    }
}
