/*
 * Persists the TrustedDevice list at an exposed FilePath; SaveAsync takes the whole list, not
 * single devices.
 */
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface ITrustedDeviceRepository
{
    string FilePath { get; }

    Task<IReadOnlyList<TrustedDevice>> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(IReadOnlyList<TrustedDevice> devices, CancellationToken cancellationToken = default);
}
