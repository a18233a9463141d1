using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

/// <summary>
/// Dependency-free diagnostic collector. Callers provide only interfaces;
/// the collector aggregates already-redacted sections without knowing about
/// locks, WinUI, registry, COM, or any Windows API.
/// </summary>
public interface IDiagnosticCollector
{
    /// <summary>
    /// Sections must already be redacted when they reach the collector, since it knows nothing of
    /// their domains.
    /// </summary>
    Task<DiagnosticReport> CollectAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Synchronous; it works on a report already produced by CollectAsync.
    /// </summary>
    string CreateHumanReadableSummary(DiagnosticReport report);
}

/// <summary>
/// Section provider contract. An implementation should read one domain,
/// return sanitized diagnostic data, and never include motor-specific types.
/// </summary>
public interface IDiagnosticSectionProvider
{
    Task<DiagnosticSection> CollectAsync(CancellationToken cancellationToken = default);
}
