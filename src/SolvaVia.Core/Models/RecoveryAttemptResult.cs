/*
 * Records one numbered recovery attempt for a component; GrantsUnlockAuthority is always false.
 */
namespace SolvaVia.Core.Models;

public sealed record RecoveryAttemptResult(
    string Component,
    RecoveryAttemptOutcome Outcome,
    int AttemptNumber,
    string Detail,
    DateTimeOffset AttemptedAtUtc)
{
    public bool GrantsUnlockAuthority => false;
}
