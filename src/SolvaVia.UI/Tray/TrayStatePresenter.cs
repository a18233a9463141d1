/*
 * Turns one ProtectionRuntimeSnapshot into the tray's icon, state text, menu labels and which
 * commands are enabled. Every string comes from UiStrings. Nothing is kept between calls.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Localization;
using SolvaVia.Core.Models;

namespace SolvaVia.UI.Tray;

/// <summary>The tray's icon, labels and enabled commands for a protection state.</summary>
public sealed class TrayStatePresenter : ITrayStatePresenter
{
    public TrayPresentation Present(ProtectionRuntimeSnapshot snapshot)
    {
        // Protecting means running and not paused. It selects both the Active icon and the Pause
        // label.
        bool protecting = snapshot.IsRunning && !snapshot.IsSuspended;
        (TrayIconKind icon, string state) = snapshot switch
        {
            { Error: not null } => (TrayIconKind.Attention, UiStrings.Get("Main_AdvancedCheckNeeded")),
            { IsLocked: true } => (TrayIconKind.Locking, UiStrings.Get("Main_ProtectionRunning")),
            _ when protecting => (TrayIconKind.Active, UiStrings.Get("Main_ProtectionProtected")),
            { IsSuspended: true } => (TrayIconKind.Suspended, UiStrings.Get("Main_ProtectionPaused")),
            _ => (TrayIconKind.Suspended, UiStrings.Get("Main_ProtectionStopped"))
        };
        string toggle = protecting ? UiStrings.Get("Tray_Pause")
            : snapshot.IsSuspended ? UiStrings.Get("Main_ResumeProtection")
            : UiStrings.Get("Main_ActivateProtection");
        // Toggling and locking now need the state to be neither locked nor transitioning. Open and
        // settings need only unlocked, and exit is always enabled.
        bool idle = !snapshot.IsLocked && !snapshot.IsTransitioning;
        return new TrayPresentation(icon, state, state,
            UiStrings.Get("Tray_Open"), toggle, UiStrings.Get("Main_ProtectNow"),
            UiStrings.Get("Tray_Settings"), UiStrings.Get("Tray_Exit"),
            CanOpen: !snapshot.IsLocked, CanToggleProtection: idle, CanLockNow: idle,
            CanOpenSettings: !snapshot.IsLocked, CanExit: true);
    }
}
