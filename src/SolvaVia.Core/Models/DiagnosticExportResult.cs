/*
 * Describes a diagnostic export; Cancelled builds a failed result with no file, hash, size or
 * logs, keeping only the message.
 */
namespace SolvaVia.Core.Models;

public sealed record DiagnosticExportResult(
    bool IsSuccess,
    string? FilePath,
    string? Sha256,
    long SizeBytes,
    int IncludedLogCount,
    string? Message)
{
    public static DiagnosticExportResult Cancelled(string message)
        => new(false, null, null, 0, 0, message);
}
