namespace SolvaVia.Core.Commercial;

/// <summary>
/// Performs a safety release for a checked entitlement and returns the release result.
/// </summary>
public interface ICommercialSafetyRelease
{
    Task<CommercialSafetyReleaseResult> ReleaseAsync(
        VerifiedCommercialEntitlement entitlement,
        CancellationToken cancellationToken = default);
}
