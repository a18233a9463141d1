/*
 * Lets the pre-lock safety check be wired up before its real implementation exists. Until
 * SetImplementation is called, Evaluate reports Unknown at the Enhanced level; afterwards it
 * delegates to the supplied check.
 */
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Services.Unlock;

public sealed class DeferredPreLockSafetyCheck : IPreLockSafetyCheck
{
    /// <summary>
    /// The field is volatile so that threads calling Evaluate see the latest assignment. Evaluate
    /// reads it once into a local, so the null test and the call use the same instance.
    /// </summary>
    private volatile IPreLockSafetyCheck? _inner;

    public void SetImplementation(IPreLockSafetyCheck implementation)
    {
        ArgumentNullException.ThrowIfNull(implementation);
        _inner = implementation;
    }

    public PreLockSafetyResult Evaluate()
    {
        var inner = _inner;
        return inner is null
            ? PreLockSafetyResult.Unknown(SolvaVia.Core.Enums.TrustPolicyLevel.Enhanced)
            : inner.Evaluate();
    }
}
