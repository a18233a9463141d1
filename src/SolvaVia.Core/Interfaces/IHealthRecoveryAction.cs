using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

/// <summary>Recovery action bound to one observed component.</summary>
public interface IHealthRecoveryAction
{
    /// <summary>
    /// Pairs this action with a check of the same Component; RecoverAsync receives that check's
    /// observation.
    /// </summary>
    string Component { get; }

    Task RecoverAsync(ComponentHealthResult observation, CancellationToken cancellationToken = default);
}
