/*
 * Plain records for a cached entitlement receipt, the outcome of applying an entitlement, and the
 * outcome of a commercial safety release.
 */
namespace SolvaVia.Core.Commercial
{
    public sealed record CommercialEntitlementCache(
        int SchemaVersion,
        string Receipt,
        DateTimeOffset LastSeenUtc,
        DateTimeOffset LatestIssuedUtc,
        bool ExpiryLocallyConfirmed)
    {
        /// <summary>
        /// This is the only cache schema version defined here.
        /// </summary>
        public const int CurrentSchemaVersion = 1;
    }

    public sealed record CommercialEntitlementApplicationResult(
        CommercialEntitlementApplicationStatus Status,
        CommercialAccessSnapshot Access,
        bool CommercialSafetyReleaseAttempted,
        bool CommercialSafetyReleaseCompleted,
        string? Reason);

    public sealed record CommercialSafetyReleaseResult(
        bool Completed,
        bool ProtectionWasActive,
        bool NormalWindowsAccessRestored,
        string Reason);
}
