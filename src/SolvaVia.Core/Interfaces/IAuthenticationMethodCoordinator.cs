using SolvaVia.Core.Enums;
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

/// <summary>
/// Desktop-neutral owner of the authentication methods available to the
/// running session. Providers perform hardware and credential work; this
/// service aggregates availability and coordinates setup/removal transitions.
/// </summary>
public interface IAuthenticationMethodCoordinator
{
    /// <summary>
    /// Synchronous lookup per provider type; RefreshAsync is a separate asynchronous call.
    /// </summary>
    AuthenticationMethodAvailability GetAvailability(AuthenticationProviderType providerType);

    Task RefreshAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Only enabling returns a result object; disabling completes without one.
    /// </summary>
    Task<WindowsHelloActivationResult> EnableWindowsHelloAsync(CancellationToken cancellationToken = default);
    Task DisableWindowsHelloAsync(CancellationToken cancellationToken = default);
}
