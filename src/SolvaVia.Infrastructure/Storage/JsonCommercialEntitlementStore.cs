/*
 * Keeps an entitlement cache and a per-installation identifier as two JSON files in an Entitlement
 * folder. By default that folder sits under the SolvaVia folder in the user's local application
 * data.
 */
using SolvaVia.Core.Commercial;

namespace SolvaVia.Infrastructure.Storage;

public sealed class JsonCommercialEntitlementStore : ICommercialEntitlementStore
{
    private readonly string _cachePath;
    private readonly string _installationIdPath;

    public JsonCommercialEntitlementStore(string? rootFolder = null)
    {
        var folder = Path.Combine(rootFolder ?? AtomicJsonFile.DefaultRoot, "Entitlement");
        _cachePath = Path.Combine(folder, "entitlement-cache.json");
        _installationIdPath = Path.Combine(folder, "installation-id.json");
    }

    /// <summary>
    /// A missing cache reads as null; decode and I/O errors propagate to the caller.
    /// </summary>
    public Task<CommercialEntitlementCache?> LoadAsync(CancellationToken cancellationToken = default) =>
        AtomicJsonFile.ReadIfExistsAsync<CommercialEntitlementCache>(_cachePath, cancellationToken);

    /// <summary>
    /// Returns the stored identifier if its file exists. Otherwise it creates a GUID in D form (32
    /// hex digits in 8-4-4-4-12 groups joined by hyphens), saves it and returns it, so later calls
    /// get the same value.
    /// </summary>
    public async Task<string?> GetOrCreateInstallationIdAsync(CancellationToken cancellationToken = default)
    {
        var existing = await AtomicJsonFile.ReadIfExistsAsync<InstallationIdentity>(_installationIdPath, cancellationToken).ConfigureAwait(false);
        if (existing is not null)
        {
            return existing.InstallationId;
        }

        var created = new InstallationIdentity(Guid.NewGuid().ToString("D"));
        await AtomicJsonFile.WriteAsync(_installationIdPath, created, cancellationToken).ConfigureAwait(false);
        return created.InstallationId;
    }

    public Task SaveAsync(CommercialEntitlementCache cache, CancellationToken cancellationToken = default) =>
        AtomicJsonFile.WriteAsync(_cachePath, cache, cancellationToken);

    private sealed record InstallationIdentity(string InstallationId);
}
