using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

/// <summary>
/// UI-framework-agnostic tray presentation data and enabled state.
/// </summary>
public sealed record TrayPresentation(
	TrayIconKind Icon,
	string ToolTip,
	string StateLabel,
	string OpenLabel,
	string ToggleProtectionLabel,
	string LockNowLabel,
	string SettingsLabel,
	string ExitLabel,
	bool CanOpen,
	bool CanToggleProtection,
	bool CanLockNow,
	bool CanOpenSettings,
	bool CanExit);
