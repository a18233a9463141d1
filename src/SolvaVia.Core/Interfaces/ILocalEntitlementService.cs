using System;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

/// <summary>
/// Foundation for future local subscription/license state.  It manages only
/// the local plan state and never contacts a remote entitlement authority.
/// </summary>
public interface ILocalEntitlementService
{
    LocalEntitlement Current { get; }

    /// <summary>
    /// The event carries the same LocalEntitlement type that every mutating method returns.
    /// </summary>
    event EventHandler<LocalEntitlement> EntitlementChanged;

    Task<LocalEntitlement> InitializeAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// A monthly plan needs an explicit period end in UTC.
    /// </summary>
    Task<LocalEntitlement> ConfigureMonthlyAsync(LicensePlan plan, DateTimeOffset periodEndsUtc, CancellationToken cancellationToken = default);
    Task<LocalEntitlement> CancelMonthlyAsync(CancellationToken cancellationToken = default);
    Task<LocalEntitlement> ReactivateMonthlyAsync(CancellationToken cancellationToken = default);
    Task<LocalEntitlement> ConvertToPermanentAsync(CancellationToken cancellationToken = default);
    Task<LocalEntitlement> EvaluateTimeAsync(CancellationToken cancellationToken = default);
}
