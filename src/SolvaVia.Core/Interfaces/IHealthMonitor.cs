using System;
using System.Threading.Tasks;
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

/// <summary>
/// Pure coordinator for polling, degraded state, and registered recovery.
/// UI/service adapters consume the report; this contract has no WinUI or
/// tray dependency.
/// </summary>
public interface IHealthMonitor
{
    HealthReport LastReport { get; }

    Task<HealthReport> EvaluateAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// A plain EventHandler, so handlers run synchronously on the raising thread.
    /// </summary>
    event EventHandler<HealthReport> HealthChanged;
}
