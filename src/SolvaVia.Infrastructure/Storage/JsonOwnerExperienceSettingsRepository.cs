using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Infrastructure.Storage;

public sealed class JsonOwnerExperienceSettingsRepository : IOwnerExperienceSettingsRepository
{
    public JsonOwnerExperienceSettingsRepository(string? rootFolder = null)
    {
        FilePath = Path.Combine(rootFolder ?? AtomicJsonFile.DefaultRoot, "owner-experience.json");
    }

    public string FilePath { get; }

    /// <summary>
    /// A missing file gives the defaults without saving them. Unreadable content throws to the
    /// caller.
    /// </summary>
    public async Task<OwnerExperienceSettings> LoadAsync(CancellationToken cancellationToken = default) =>
        await AtomicJsonFile.ReadIfExistsAsync<OwnerExperienceSettings>(FilePath, cancellationToken).ConfigureAwait(false)
            ?? OwnerExperienceSettings.CreateDefault();

    public Task SaveAsync(OwnerExperienceSettings settings, CancellationToken cancellationToken = default) =>
        AtomicJsonFile.WriteAsync(FilePath, settings, cancellationToken);
}
