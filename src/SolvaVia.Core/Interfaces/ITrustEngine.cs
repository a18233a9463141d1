/*
 * Accepts factor proofs, either a family or a device proof, returning a TrustEvaluationResult each
 * time, and tracks an official unlock by a Guid session id.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface ITrustEngine
{
    TrustEvaluationResult SubmitFactorProof(AuthenticationFactorFamily family);

    TrustEvaluationResult SubmitFactorProof(VerifiedTrustedDeviceProof proof);

    TrustEvaluationResult Evaluate();

    void Reset();

    bool TryBeginOfficialUnlock(Guid sessionId);

    void AbandonOfficialUnlock(Guid sessionId);

    bool IsCurrentSession(Guid sessionId);
}
