using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Localization;
using SolvaVia.Core.Models;

namespace SolvaVia.Infrastructure.Diagnostics;

/// <summary>
/// Writes a local diagnostic ZIP to the chosen file: the report, its human summary, the (already redacted)
/// application logs and a SHA-256 manifest of those entries. Nothing is sent anywhere.
/// </summary>
public sealed class DiagnosticExportService : IDiagnosticExportService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly IDiagnosticCollector _collector;
    private readonly IApplicationLogger _logger;

    public DiagnosticExportService(IDiagnosticCollector collector, IApplicationLogger logger)
    {
        _collector = collector ?? throw new ArgumentNullException(nameof(collector));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<DiagnosticExportResult> ExportAsync(
        string destinationPath,
        DiagnosticReport report,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        ArgumentNullException.ThrowIfNull(report);
        // The ZIP is built at a sibling .tmp path and renamed at the end, so a failed or cancelled
        // export does not touch the destination.
        var temporaryPath = destinationPath + ".tmp";
        try
        {
            // Flushing first lets events still queued reach the log files before they are copied.
            await _logger.FlushAsync(cancellationToken).ConfigureAwait(false);
            // Ordinal sorting keeps the manifest order the same for the same names.
            var manifest = new SortedDictionary<string, string>(StringComparer.Ordinal);
            var logCount = 0;
            using (var archive = ZipFile.Open(temporaryPath, ZipArchiveMode.Create))
            {
                Add(archive, manifest, "report.json", JsonSerializer.SerializeToUtf8Bytes(report, JsonOptions));
                Add(archive, manifest, "summary.txt", Encoding.UTF8.GetBytes(_collector.CreateHumanReadableSummary(report)));
                if (Directory.Exists(_logger.LogDirectory))
                {
                    // Ordinal order gives the same entry order on every export.
                    foreach (var logFile in Directory.GetFiles(_logger.LogDirectory, "application*").Order(StringComparer.Ordinal))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // The sharing flags let the logger keep appending, and retention keep
                        // deleting, while a file is copied.
                        await using var stream = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                        using var content = new MemoryStream();
                        await stream.CopyToAsync(content, cancellationToken).ConfigureAwait(false);
                        // The whole file is buffered, so the manifest hash covers exactly the
                        // bytes stored.
                        Add(archive, manifest, "logs/" + Path.GetFileName(logFile), content.ToArray());
                        logCount++;
                    }
                }

                // Written last, after every entry's hash is known; the manifest does not list
                // itself.
                var manifestEntry = archive.CreateEntry("manifest.json");
                await using var manifestStream = manifestEntry.Open();
                await JsonSerializer.SerializeAsync(manifestStream, manifest, JsonOptions, cancellationToken).ConfigureAwait(false);
            }

            File.Move(temporaryPath, destinationPath, overwrite: true);
            await using var written = File.OpenRead(destinationPath);
            // Hash of the finished ZIP file as renamed, reported to the caller.
            var sha256 = Convert.ToHexString(await SHA256.HashDataAsync(written, cancellationToken).ConfigureAwait(false));
            return new DiagnosticExportResult(true, destinationPath, sha256, written.Length, logCount, UiStrings.Get("Diagnostic_ExportCreated"));
        }
        catch (OperationCanceledException)
        {
            TryDelete(temporaryPath);
            return DiagnosticExportResult.Cancelled(UiStrings.Get("Diagnostic_ExportCanceled"));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            TryDelete(temporaryPath);
            // Only the exception type name goes into the message.
            return new DiagnosticExportResult(false, null, null, 0, 0, UiStrings.Format("Diagnostic_ExportFailedFormat", exception.GetType().Name));
        }
    }

    private static void Add(ZipArchive archive, IDictionary<string, string> manifest, string name, byte[] content)
    {
        var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
        using (var stream = entry.Open())
        {
            stream.Write(content);
        }

        // The hash is taken over the uncompressed content.
        manifest[name] = Convert.ToHexString(SHA256.HashData(content));
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
