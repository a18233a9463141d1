using SolvaVia.Core.Enums;
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

/// <summary>
/// Extension contract for a future unlock provider. This intentionally does
/// not prescribe the underlying biometric, PIN, or external key protocol.
/// </summary>
public interface IAuthenticationProvider
{
    AuthenticationProviderType ProviderType { get; }
    bool IsAvailable { get; }

    /// <summary>
    /// The outcome is an UnlockResult; UnlockResultStatus has Cancelled, NotImplemented, LockedOut
    /// and ProviderUnavailable besides Success and Failure.
    /// </summary>
    Task<UnlockResult> AuthenticateAsync(UnlockRequest request, CancellationToken cancellationToken = default);
}
