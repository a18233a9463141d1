/*
 * Carries out the consequence of an authenticated expiry by running the protection teardown inside
 * the command barrier's safety-release call. Teardown runs when protection is active or when
 * normal Windows access is not yet restored. The result reports the restoration state read
 * afterwards.
 */
using SolvaVia.Core.Commercial;

namespace SolvaVia.Services.Entitlement;

/// <summary>
/// Adapts authenticated expiry to the existing unconditional teardown witness.
/// It is never a user unlock command and has no authenticated corrective path.
/// </summary>
public sealed class CommercialSafetyReleaseService : ICommercialSafetyRelease
{
    private readonly ICommercialProtectionCommandBarrier _commands;
    private readonly ICommercialProtectionTeardown _teardown;

    public CommercialSafetyReleaseService(
        ICommercialProtectionCommandBarrier commands,
        ICommercialProtectionTeardown teardown)
    {
        _commands = commands ?? throw new ArgumentNullException(nameof(commands));
        _teardown = teardown ?? throw new ArgumentNullException(nameof(teardown));
    }

    public Task<CommercialSafetyReleaseResult> ReleaseAsync(
        VerifiedCommercialEntitlement entitlement,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entitlement);
        // Any entitlement that is not locally authenticated, still grants unlock authority, or is
        // not expired is refused with an exception before any command runs.
        if (!entitlement.IsLocallyAuthenticated ||
            entitlement.GrantsUnlockAuthority ||
            entitlement.State != CommercialEntitlementState.Expired)
        {
            throw new InvalidOperationException(
                "COMMERCIAL_SAFETY_RELEASE_REQUIRES_AUTHENTICATED_EXPIRY");
        }

        return _commands.RunSafetyReleaseAsync(async token =>
        {
            var wasActive = _teardown.IsProtectionActive;
            // Also disengages when protection is already inactive but normal access is still
            // reported as not restored.
            if (wasActive || !_teardown.IsNormalWindowsAccessRestored)
            {
                await _teardown.DisengageAsync(token).ConfigureAwait(false);
            }

            // Read after disengaging: this flag fills both the first and third result fields,
            // while wasActive records the state before teardown.
            var restored = _teardown.IsNormalWindowsAccessRestored;
            return new CommercialSafetyReleaseResult(
                restored,
                wasActive,
                restored,
                restored ? "COMMERCIAL_SAFETY_RELEASE_COMPLETE" : "COMMERCIAL_SAFETY_RELEASE_INCOMPLETE");
        }, cancellationToken);
    }
}
