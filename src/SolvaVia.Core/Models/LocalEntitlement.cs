/*
 * Snapshot of a license entitlement tagged with a schema version, with two factories for
 * placeholder states.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

public sealed record LocalEntitlement(
    int SchemaVersion,
    LicensePlan Plan,
    LicensePaymentModel PaymentModel,
    LocalEntitlementStatus Status,
    DateTimeOffset? PeriodEndsUtc,
    DateTimeOffset UpdatedUtc)
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Both factories fill in Personal and Monthly, leave the period end null and stamp the given
    /// time. They differ only in status.
    /// </summary>
    public static LocalEntitlement NotConfigured(DateTimeOffset now) =>
        new(CurrentSchemaVersion, LicensePlan.Personal, LicensePaymentModel.Monthly,
            LocalEntitlementStatus.NotConfigured, null, now);

    public static LocalEntitlement Unknown(DateTimeOffset now) =>
        new(CurrentSchemaVersion, LicensePlan.Personal, LicensePaymentModel.Monthly,
            LocalEntitlementStatus.Unknown, null, now);
}
