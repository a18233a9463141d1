/*
 * Repository for owner experience settings kept at FilePath, loaded and saved as one object with
 * cancellation.
 */
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface IOwnerExperienceSettingsRepository
{
    string FilePath { get; }
    Task<OwnerExperienceSettings> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(OwnerExperienceSettings settings, CancellationToken cancellationToken = default);
}
