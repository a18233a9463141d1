/*
 * Builds a DiagnosticReport by asking each provider, in registration order, for its section. The
 * report is then stamped with the current time, the application version, a fresh correlation id
 * and the localized privacy notice. CreateHumanReadableSummary turns such a report into plain
 * text: a header line, the notice, then one block per section.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Localization;
using SolvaVia.Core.Models;

namespace SolvaVia.Services.Diagnostics;

/// <summary>
/// Gathers the sections of every diagnostic section provider into one report; a provider that fails
/// gives a section that says so instead of stopping the report.
/// </summary>
public sealed class DiagnosticCollector : IDiagnosticCollector
{
    private readonly IReadOnlyList<IDiagnosticSectionProvider> _providers;
    private readonly TimeProvider _timeProvider;
    private readonly string _applicationVersion;

    public DiagnosticCollector(
        IEnumerable<IDiagnosticSectionProvider> providers,
        string? applicationVersion = null,
        TimeProvider? timeProvider = null)
    {
        // The providers are copied into an array once, so later changes to the source enumerable
        // do not affect collection.
        _providers = (providers ?? throw new ArgumentNullException(nameof(providers))).ToArray();
        _timeProvider = timeProvider ?? TimeProvider.System;
        // Falls back to the entry assembly's version, and to "unknown" when that is also
        // unavailable.
        _applicationVersion = applicationVersion
            ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString()
            ?? "unknown";
    }

    public async Task<DiagnosticReport> CollectAsync(CancellationToken cancellationToken = default)
    {
        var sections = new List<DiagnosticSection>();
        // Providers run one after another, not in parallel, so a slow provider delays all the ones
        // after it.
        foreach (var provider in _providers)
        {
            try
            {
                sections.Add(await provider.CollectAsync(cancellationToken).ConfigureAwait(false));
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Cancellation still aborts the whole report. Any other failure becomes a section
                // named after the provider's type, with a single error entry that holds only the
                // exception type name.
                sections.Add(new DiagnosticSection(
                    provider.GetType().Name,
                    [new DiagnosticEntry("collectionFailed", exception.GetType().Name, DiagnosticSeverity.Error)]));
            }
        }

        // The correlation id is a new GUID in "N" form (32 hex digits, no hyphens), so each
        // collected report gets its own id.
        return new DiagnosticReport(
            _timeProvider.GetUtcNow(),
            _applicationVersion,
            Guid.NewGuid().ToString("N"),
            sections,
            UiStrings.Get("Diagnostic_PrivacyNotice"));
    }

    public string CreateHumanReadableSummary(DiagnosticReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        // The header uses the invariant culture and the round-trip "O" time format, so it reads
        // the same on every machine.
        var summary = new StringBuilder()
            .AppendLine(CultureInfo.InvariantCulture, $"SolvaVia {report.ApplicationVersion} — {report.GeneratedAtUtc:O} — {report.ExportCorrelationId}")
            .AppendLine(report.PrivacyNotice);
        foreach (var section in report.Sections)
        {
            summary.AppendLine().AppendLine(CultureInfo.InvariantCulture, $"[{section.Name}]");
            foreach (var entry in section.Entries)
            {
                // Information entries print as "name: value". Any other severity is appended in
                // parentheses, for example "collectionFailed: IOException (Error)".
                summary.AppendLine(entry.Severity == DiagnosticSeverity.Information
                    ? $"{entry.Name}: {entry.Value}"
                    : $"{entry.Name}: {entry.Value} ({entry.Severity})");
            }
        }

        return summary.ToString();
    }
}
