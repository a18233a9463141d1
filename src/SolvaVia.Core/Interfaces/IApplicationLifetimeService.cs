using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Interfaces;

/// <summary>
/// Technology-neutral exit service. Tray and WinUI adapters invoke this service
/// and never call Application.Exit directly.
/// </summary>
public interface IApplicationLifetimeService
{
    /// <summary>
    /// Shared with IApplicationShutdownCoordinator, which has the same three members.
    /// </summary>
    bool IsShuttingDown { get; }

    /// <summary>
    /// Manual exit request. The session-ending method below rules out authentication and modal
    /// prompts.
    /// </summary>
    Task<ApplicationExitResult> RequestExitAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Best-effort bounded response to a session-ending callback.  This method
    /// must never authenticate or request a modal decision.
    /// </summary>
    Task<ApplicationExitResult> ShutdownForSessionEndingAsync(CancellationToken cancellationToken = default);
}
