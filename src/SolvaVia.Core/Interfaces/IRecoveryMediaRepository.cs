/*
 * Loads and saves the recovery media records as one read-only list; SaveAsync takes the whole
 * list, not single records.
 */
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface IRecoveryMediaRepository
{
    Task<IReadOnlyList<RecoveryMediaRecord>> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(IReadOnlyList<RecoveryMediaRecord> records, CancellationToken cancellationToken = default);
}
