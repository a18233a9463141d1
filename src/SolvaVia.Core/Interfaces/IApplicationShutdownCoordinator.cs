/*
 * Same surface as IApplicationLifetimeService: a shutting-down flag plus manual and session-ending
 * exit requests, both returning ApplicationExitResult.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Interfaces;

public interface IApplicationShutdownCoordinator
{
    bool IsShuttingDown { get; }

    Task<ApplicationExitResult> RequestExitAsync(CancellationToken cancellationToken = default);
    Task<ApplicationExitResult> ShutdownForSessionEndingAsync(CancellationToken cancellationToken = default);
}
