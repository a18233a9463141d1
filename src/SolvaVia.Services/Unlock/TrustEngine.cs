/*
 * Accumulates the distinct factor families proven in the current session and checks them against
 * the policy level, which is read from the settings service on every evaluation. One lock guards
 * the session id, the family set and the official-unlock flag, so each result reflects one
 * consistent state. Reset starts a new session with a new id, so ids from earlier results stop
 * matching.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Services.Unlock;

/// <summary>
/// Collects the factor proofs of one authentication session against the owner's
/// trust policy and allows one official unlock per session.
/// </summary>
public sealed class TrustEngine : ITrustEngine
{
    private readonly ITrustPolicySettingsService _policy;
    private readonly object _sync = new();
    private readonly HashSet<AuthenticationFactorFamily> _families = [];
    private Guid _sessionId = Guid.NewGuid();
    private bool _officialUnlockBegun;

    public TrustEngine(ITrustPolicySettingsService policy)
    {
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
    }

    public TrustEvaluationResult SubmitFactorProof(AuthenticationFactorFamily family)
    {
        // Called before the lock and before the set changes, so anything it throws for a family
        // leaves the session untouched.
        _ = TrustWeights.For(family);
        lock (_sync)
        {
            _families.Add(family);
            return EvaluateCore();
        }
    }

    public TrustEvaluationResult SubmitFactorProof(VerifiedTrustedDeviceProof proof)
    {
        lock (_sync)
        {
            // The nested call re-enters the same lock. A proof bound to another session gets an
            // expired result carrying Guid.Empty, an id that IsCurrentSession never accepts.
            return proof.VerifiedSessionId == _sessionId
                ? SubmitFactorProof(AuthenticationFactorFamily.TrustedDevice)
                : TrustEvaluationResult.CreateExpired(Guid.Empty, TrustPolicyDefinition.For(_policy.CurrentLevel));
        }
    }

    public TrustEvaluationResult Evaluate()
    {
        lock (_sync) return EvaluateCore();
    }

    public void Reset()
    {
        lock (_sync)
        {
            _sessionId = Guid.NewGuid();
            _families.Clear();
            _officialUnlockBegun = false;
        }
    }

    public bool TryBeginOfficialUnlock(Guid sessionId)
    {
        lock (_sync)
        {
            // Refused for another session id, when an unlock has already begun, or while the
            // policy is unmet; AbandonOfficialUnlock clears the flag so a later call can succeed.
            if (sessionId != _sessionId || _officialUnlockBegun || !EvaluateCore().IsPolicySatisfied) return false;
            _officialUnlockBegun = true;
            return true;
        }
    }

    public void AbandonOfficialUnlock(Guid sessionId)
    {
        lock (_sync)
        {
            if (sessionId == _sessionId) _officialUnlockBegun = false;
        }
    }

    public bool IsCurrentSession(Guid sessionId)
    {
        lock (_sync) return sessionId != Guid.Empty && sessionId == _sessionId;
    }

    private TrustEvaluationResult EvaluateCore()
    {
        var policy = TrustPolicyDefinition.For(_policy.CurrentLevel);
        var trust = _families.Sum(TrustWeights.For);
        // Both conditions must hold: with a required trust of 100 and two families, one family
        // weighing 120 still stays Pending.
        var satisfied = trust >= policy.RequiredTrust && _families.Count >= policy.RequiredDistinctFamilies;
        return new TrustEvaluationResult(
            _sessionId,
            policy.Level,
            policy.RequiredTrust,
            policy.RequiredDistinctFamilies,
            trust,
            _families.ToArray(),
            satisfied ? AuthenticationSessionState.Satisfied : AuthenticationSessionState.Pending);
    }
}
