/*
 * Reports whether one provider type is enabled and usable, with a message; the Windows Hello
 * status is optional.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

public sealed record AuthenticationMethodAvailability(
    AuthenticationProviderType ProviderType,
    bool IsEnabled,
    bool IsAvailable,
    string Message,
    WindowsHelloAvailabilityStatus? WindowsHelloStatus = null);
