/*
 * Holds the outcome of checking an authentication session against a trust policy: the policy's
 * requirements, the trust and factor families gathered so far, and the resulting session state.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

public sealed record TrustEvaluationResult(
    Guid SessionId,
    TrustPolicyLevel PolicyLevel,
    int RequiredTrust,
    int RequiredDistinctFamilies,
    int AccumulatedTrust,
    IReadOnlyCollection<AuthenticationFactorFamily> SatisfiedFamilies,
    AuthenticationSessionState State)
{
    /// <summary>
    /// Satisfaction comes from State alone; trust totals and family counts are not rechecked here.
    /// </summary>
    public bool IsPolicySatisfied => State == AuthenticationSessionState.Satisfied;

    public int DistinctFamiliesCount => SatisfiedFamilies.Count;

    public static TrustEvaluationResult CreateExpired(Guid sessionId, TrustPolicyDefinition policy)
    {
        // An expired result reports zero trust and no families, but still carries the policy's
        // requirements.
        return new TrustEvaluationResult(
            sessionId,
            policy.Level,
            policy.RequiredTrust,
            policy.RequiredDistinctFamilies,
            0,
            Array.Empty<AuthenticationFactorFamily>(),
            AuthenticationSessionState.Expired);
    }
}
