/*
 * Writes a diagnostic report to a destination path and returns the export outcome.
 */
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface IDiagnosticExportService
{
    Task<DiagnosticExportResult> ExportAsync(
        string destinationPath,
        DiagnosticReport report,
        CancellationToken cancellationToken = default);
}
