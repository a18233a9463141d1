/*
 * Healthy is 0, so an unassigned HealthStatus defaults to Healthy, not Unknown.
 */
namespace SolvaVia.Core.Models;

public enum HealthStatus
{
    Healthy = 0,
    Degraded = 1,
    Unhealthy = 2,
    Unknown = 3
}
