/*
 * Immutable record pairing an automation identifier with display name and status text.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Localization;
using SolvaVia.UI.Pairing;

namespace SolvaVia.UI.OwnerExperience;

public sealed record AuthenticationMethodStatusViewModel(
    string AutomationId,
    string DisplayName,
    string Status);
