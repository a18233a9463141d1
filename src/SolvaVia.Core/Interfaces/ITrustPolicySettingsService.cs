/*
 * Holds the current TrustPolicyLevel; TrySaveAsync reports success as a bool, and PolicyChanged
 * carries a level.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Interfaces;

public interface ITrustPolicySettingsService
{
    event EventHandler<TrustPolicyLevel>? PolicyChanged;

    TrustPolicyLevel CurrentLevel { get; }

    Task InitializeAsync(CancellationToken cancellationToken = default);

    Task<bool> TrySaveAsync(TrustPolicyLevel level, CancellationToken cancellationToken = default);
}
