/*
 * Loads and saves one TemporaryRecoveryGrantState; LoadAsync may return null, so callers must
 * handle a missing state.
 */
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface ITemporaryRecoveryGrantRepository
{
    Task<TemporaryRecoveryGrantState?> LoadAsync(
        CancellationToken cancellationToken = default);

    Task SaveAsync(
        TemporaryRecoveryGrantState state,
        CancellationToken cancellationToken = default);
}
