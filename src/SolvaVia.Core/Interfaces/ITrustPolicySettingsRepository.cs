/*
 * Loads and saves TrustPolicySettings at an exposed FilePath; LoadAsync returns a non-nullable
 * value.
 */
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface ITrustPolicySettingsRepository
{
    string FilePath { get; }

    Task<TrustPolicySettings> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(TrustPolicySettings settings, CancellationToken cancellationToken = default);
}
