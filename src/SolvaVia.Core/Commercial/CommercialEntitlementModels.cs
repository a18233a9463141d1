/*
 * Data types for entitlement checks: profile, state, outcome and receipt-origin enums, the raw
 * claims read from a signed payload, and the checked result. VerifiedCommercialEntitlement has an
 * internal constructor, so only code in this assembly, such as SignedEntitlement.Verify, can
 * create one.
 */
using System.Text.Json.Serialization;

namespace SolvaVia.Core.Commercial;

public enum CommercialEntitlementProfile
{
    Test,
    Production,
}

public enum CommercialEntitlementApplicationStatus
{
    Applied,
    UnavailablePreserved,
    RejectedPreserved,
    SafetyReleaseFailed,
}

public enum CommercialEntitlementState
{
    Unknown,
    Active,
    Grace,
    Expired,
}

public enum CommercialReceiptSource
{
    Cached,
    FreshlyReceived,
}

/// <summary>
/// Claim names are bound through the web JSON defaults in SignedEntitlement.Json, and any unknown
/// field fails. State stays a string here; Verify only checks that it is allowed.
/// </summary>
public sealed record EntitlementClaims(
    int SchemaVersion,
    string Product,
    string Environment,
    string Source,
    string AccountId,
    string InstallationId,
    DateTimeOffset IssuedAt,
    DateTimeOffset ValidatedAt,
    DateTimeOffset PaidThrough,
    string State,
    DateTimeOffset? GraceUntil,
    string GracePolicy,
    bool GrantsUnlockAuthority);

public sealed class VerifiedCommercialEntitlement
{
    internal VerifiedCommercialEntitlement(
        string accountId,
        CommercialEntitlementState state,
        DateTimeOffset issuedAt,
        DateTimeOffset paidThrough,
        DateTimeOffset graceUntil)
    {
        AccountId = accountId;
        State = state;
        IssuedAt = issuedAt;
        PaidThrough = paidThrough;
        GraceUntil = graceUntil;
    }

    public string AccountId { get; }

    public CommercialEntitlementState State { get; }

    public DateTimeOffset IssuedAt { get; }

    public DateTimeOffset PaidThrough { get; }

    /// <summary>
    /// Verify sets this to PaidThrough plus the 14-day grace period.
    /// </summary>
    public DateTimeOffset GraceUntil { get; }

    /// <summary>
    /// Both flags are constants and do not depend on the claims.
    /// </summary>
    public bool IsLocallyAuthenticated => true;

    public bool GrantsUnlockAuthority => false;
}
