using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

/// <summary>
/// Individual, sanitized check for one component.  A check observes only the
/// component named by <see cref="Component"/> and must not repair it.
/// </summary>
public interface IHealthCheck
{
    string Component { get; }

    /// <summary>Whether a degraded/unverifiable result is fail-closed critical.</summary>
    bool IsCritical { get; }

    /// <summary>
    /// Observation only; any repair belongs to an IHealthRecoveryAction for the same Component.
    /// </summary>
    Task<ComponentHealthResult> CheckAsync(CancellationToken cancellationToken = default);
}
