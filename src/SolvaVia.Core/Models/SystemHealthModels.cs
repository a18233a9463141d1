/*
 * Records per-component health results and rolls them into one report that never grants unlock
 * authority. Callers build results through the factory methods, then pass the list to
 * HealthReport.From, which picks the overall status.
 */
namespace SolvaVia.Core.Models;

/// <summary>
/// Component health result used to surface degraded protection without granting unlock authority.
/// </summary>
public sealed record ComponentHealthResult(
    string Component,
    HealthStatus Status,
    string Reason,
    DateTimeOffset ObservedAtUtc,
    RecoveryDisposition Recovery = RecoveryDisposition.NotNeeded,
    bool IsCritical = false)
{
    /// <summary>
    /// Healthy and Unknown always set Recovery to NotNeeded, while Degraded and Unhealthy default
    /// to Allowed and let the caller override it.
    /// </summary>
    public static ComponentHealthResult Healthy(string component, DateTimeOffset observedAtUtc, string reason = "OK", bool isCritical = false) =>
        new(component, HealthStatus.Healthy, reason, observedAtUtc, RecoveryDisposition.NotNeeded, isCritical);

    public static ComponentHealthResult Degraded(string component, DateTimeOffset observedAtUtc, string reason, RecoveryDisposition recovery = RecoveryDisposition.Allowed, bool isCritical = false) =>
        new(component, HealthStatus.Degraded, reason, observedAtUtc, recovery, isCritical);

    public static ComponentHealthResult Unhealthy(string component, DateTimeOffset observedAtUtc, string reason, RecoveryDisposition recovery = RecoveryDisposition.Allowed, bool isCritical = false) =>
        new(component, HealthStatus.Unhealthy, reason, observedAtUtc, recovery, isCritical);

    public static ComponentHealthResult Unknown(string component, DateTimeOffset observedAtUtc, string reason, bool isCritical = false) =>
        new(component, HealthStatus.Unknown, reason, observedAtUtc, RecoveryDisposition.NotNeeded, isCritical);
}

/// <summary>
/// Aggregate non-authoritative health report for UI/service observability.
/// </summary>
public sealed record HealthReport(
    HealthStatus Status,
    IReadOnlyList<ComponentHealthResult> Components,
    DateTimeOffset ObservedAtUtc)
{
    /// <summary>
    /// Constant false whatever the status, so no report can act as unlock permission.
    /// </summary>
    public bool GrantsUnlockAuthority => false;

    public static HealthReport From(
        IReadOnlyList<ComponentHealthResult> components,
        DateTimeOffset observedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(components);

        // With no components the result is Unknown rather than Healthy, so having no checks never
        // reads as healthy.
        if (components.Count == 0)
        {
            return new HealthReport(HealthStatus.Unknown, components, observedAtUtc);
        }

        var aggregate = HealthStatus.Healthy;
        foreach (var component in components)
        {
            // Healthy results fall through the switch untouched. A critical Unhealthy result
            // returns Unhealthy at once and skips the remaining components. A non-critical
            // Unhealthy only degrades the report, as Degraded and Unknown do. For example,
            // [Healthy, Unhealthy non-critical] gives Degraded, and [Degraded, Unhealthy critical]
            // gives Unhealthy.
            switch (component.Status)
            {
                case HealthStatus.Unhealthy when component.IsCritical:
                    return new HealthReport(HealthStatus.Unhealthy, components, observedAtUtc);
                case HealthStatus.Unhealthy:
                case HealthStatus.Degraded:
                case HealthStatus.Unknown:
                    aggregate = HealthStatus.Degraded;
                    break;
            }
        }

        return new HealthReport(aggregate, components, observedAtUtc);
    }
}
