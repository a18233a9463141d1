/*
 * Loads and saves the entitlement cache and supplies the installation id that Verify matches
 * against the payload's claims.
 */
namespace SolvaVia.Core.Commercial;

public interface ICommercialEntitlementStore
{
    Task<CommercialEntitlementCache?> LoadAsync(CancellationToken cancellationToken = default);

    Task<string?> GetOrCreateInstallationIdAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(CommercialEntitlementCache cache, CancellationToken cancellationToken = default);
}
