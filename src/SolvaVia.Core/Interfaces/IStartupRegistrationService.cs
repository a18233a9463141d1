/*
 * A single async switch that turns startup registration on or off by a bool.
 */
namespace SolvaVia.Core.Interfaces;

public interface IStartupRegistrationService
{
    Task SetEnabledAsync(bool enabled, CancellationToken cancellationToken = default);
}
