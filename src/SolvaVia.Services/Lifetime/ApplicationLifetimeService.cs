/*
 * A thin facade that passes exit requests, session-ending shutdowns and the shutting-down flag to
 * one shutdown coordinator, building a ShutdownCoordinator when given only an adapter.
 */
namespace SolvaVia.Services.Lifetime;

using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;

public sealed class ApplicationLifetimeService : IApplicationLifetimeService
{
    private readonly IApplicationShutdownCoordinator _coordinator;

    /// <summary>
    /// The coordinator built here has no logger or clock, so exits started through this instance
    /// write no log events.
    /// </summary>
    public ApplicationLifetimeService(IApplicationShutdownAdapter adapter)
        : this(new ShutdownCoordinator(adapter))
    {
    }

    public ApplicationLifetimeService(IApplicationShutdownCoordinator coordinator)
    {
        _coordinator = coordinator;
    }

    public bool IsShuttingDown => _coordinator.IsShuttingDown;

    public Task<ApplicationExitResult> RequestExitAsync(CancellationToken cancellationToken = default) =>
        _coordinator.RequestExitAsync(cancellationToken);

    public Task<ApplicationExitResult> ShutdownForSessionEndingAsync(CancellationToken cancellationToken = default) =>
        _coordinator.ShutdownForSessionEndingAsync(cancellationToken);
}
