/*
 * Validates an authenticated entitlement, applies it to the shared access policy under a
 * single-slot lock, and, when the applied state is Expired, runs the safety release at most once
 * until a non-expired state is applied again. The preserve methods report the current state
 * without changing it. Every result snapshots the policy's current view.
 */
using SolvaVia.Core.Commercial;

namespace SolvaVia.Services.Entitlement;

/// <summary>
/// Serializes commercial-state changes and owns the one-time safety release
/// that follows an authenticated post-grace cancellation.
/// </summary>
public sealed class CommercialEntitlementController
{
    private readonly CommercialAccessPolicy _access;
    private readonly ICommercialSafetyRelease _safetyRelease;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set only after a release reports completion; cleared by any non-expired application so a
    /// later expiry releases again.
    /// </summary>
    private bool _safetyReleaseCompleted;

    public CommercialEntitlementController(
        CommercialAccessPolicy access,
        ICommercialSafetyRelease safetyRelease)
    {
        _access = access ?? throw new ArgumentNullException(nameof(access));
        _safetyRelease = safetyRelease
            ?? throw new ArgumentNullException(nameof(safetyRelease));
    }

    /// <summary>Read-only view handed to capability-specific services.</summary>
    public ICommercialAccessPolicy Access => _access;

    /// <summary>
    /// Applies a signature-verified, authenticated service resolution. Callers
    /// must not invoke this for WinTrust, transport, 400, 403, 413, or 5xx
    /// failures.
    /// </summary>
    public async Task<CommercialEntitlementApplicationResult> ApplyAsync(
        VerifiedCommercialEntitlement entitlement,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entitlement);
        // Rejected before the lock is taken, so invalid input never reaches the policy.
        if (!entitlement.IsLocallyAuthenticated || entitlement.GrantsUnlockAuthority)
            throw new InvalidDataException("COMMERCIAL_ENTITLEMENT_NOT_LOCALLY_AUTHENTICATED");
        // An Expired entitlement must be issued at or after GraceUntil; equal timestamps pass
        // because the test is strictly less-than.
        if (entitlement.State == CommercialEntitlementState.Expired
            && entitlement.IssuedAt < entitlement.GraceUntil)
        {
            throw new InvalidDataException(
                "EXPIRED_ENTITLEMENT_REQUIRES_POST_GRACE_AUTHENTICATED_ISSUE");
        }

        // Serializes whole applications, including the awaited release, so two expirations cannot
        // both start a release.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The policy is updated before the release runs, so a failed release still leaves the
            // Expired state applied.
            _access.Apply(entitlement);
            if (entitlement.State != CommercialEntitlementState.Expired)
            {
                _safetyReleaseCompleted = false;
                return Result(
                    CommercialEntitlementApplicationStatus.Applied,
                    false,
                    false,
                    "AUTHENTICATED_ENTITLEMENT_APPLIED");
            }
            // A repeated Expired application after a successful release skips the call and reports
            // attempted false, completed true.
            if (_safetyReleaseCompleted)
            {
                return Result(
                    CommercialEntitlementApplicationStatus.Applied,
                    false,
                    true,
                    "COMMERCIAL_SAFETY_RELEASE_ALREADY_COMPLETE");
            }

            var release = await _safetyRelease
                .ReleaseAsync(entitlement, cancellationToken)
                .ConfigureAwait(false);
            // A failed release leaves the flag false, so the next Expired application retries it.
            _safetyReleaseCompleted = release.Completed;
            return Result(
                release.Completed
                    ? CommercialEntitlementApplicationStatus.Applied
                    : CommercialEntitlementApplicationStatus.SafetyReleaseFailed,
                true,
                release.Completed,
                release.Reason);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Preserves the current state only after a secure non-authentication outcome.</summary>
    public CommercialEntitlementApplicationResult PreserveOnUnavailable(string reason)
        => Result(
            CommercialEntitlementApplicationStatus.UnavailablePreserved,
            false,
            _safetyReleaseCompleted,
            reason);

    /// <summary>Preserves the current state for transport, WinTrust and HTTP 4xx.</summary>
    public CommercialEntitlementApplicationResult PreserveOnRejected(string reason)
        => Result(
            CommercialEntitlementApplicationStatus.RejectedPreserved,
            false,
            _safetyReleaseCompleted,
            reason);

    /// <summary>
    /// Reads the policy's Current when the result is built; for ApplyAsync that is after Apply,
    /// inside the lock.
    /// </summary>
    private CommercialEntitlementApplicationResult Result(
        CommercialEntitlementApplicationStatus status,
        bool attempted,
        bool completed,
        string reason)
        => new(
            status,
            _access.Current,
            attempted,
            completed,
            reason);
}
