/*
 * Snapshot of one recovery attempt: protection, overlay, tray, settings and window state, whether
 * the state is coherent, and which actions succeeded or failed.
 */
using SolvaVia.Core.Enums;
using System.Collections.Generic;

namespace SolvaVia.Core.Models;

public sealed record ApplicationRecoveryState(
    bool RecoveryAttempted,
    ProtectionState ProtectionState,
    bool ProtectionRunning,
    bool ProtectionSuspended,
    bool OverlayVisible,
    bool TrayAvailable,
    SettingsServiceStatus SettingsStatus,
    bool WindowsReusable,
    bool IsCoherent,
    IReadOnlyList<string> CompletedActions,
    IReadOnlyList<string> FailedActions);
