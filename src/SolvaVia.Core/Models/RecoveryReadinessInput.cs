/*
 * Immutable bundle of recovery family counts, media test results and flags; Warnings defaults to
 * null when omitted.
 */
namespace SolvaVia.Core.Models;

public sealed record RecoveryReadinessInput(
    int RequiredDistinctFamilies,
    int RegisteredDistinctFamilies,
    int CurrentlyAvailableDistinctFamilies,
    bool PasswordFallbackAvailable,
    int RecoveryMediaCount,
    int TestedRecoveryMediaCount,
    DateTimeOffset? LastSuccessfulRecoveryTestUtc,
    bool EvaluationSucceeded,
    IReadOnlyList<string>? Warnings = null);
