/*
 * A settings store that exposes its FilePath; loading yields a SettingsRepositoryReadResult
 * wrapper rather than a bare record.
 */
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface ISettingsRepository
{
    string FilePath { get; }

    Task<SettingsRepositoryReadResult> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(SettingsRecord record, CancellationToken cancellationToken = default);
}
