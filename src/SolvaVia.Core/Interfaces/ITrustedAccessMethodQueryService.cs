/*
 * Reads TrustedAccessMethodStatus either as a read-only list in one call or for a single
 * TrustedAccessMethodKind.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface ITrustedAccessMethodQueryService
{
    Task<IReadOnlyList<TrustedAccessMethodStatus>> GetStatusesAsync(
        CancellationToken cancellationToken = default);

    Task<TrustedAccessMethodStatus> GetStatusAsync(
        TrustedAccessMethodKind kind,
        CancellationToken cancellationToken = default);
}
