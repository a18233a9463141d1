/*
 * Watches one receipt file in the commercial folder and, whenever it is created, written or
 * renamed into place, reads it and hands the trimmed text to the entitlement runtime. ImportAsync
 * can also be called directly; a file that cannot be read yields null rather than an exception.
 * Dispose stops the watcher raising events before unhooking them.
 */
using System.IO;
using SolvaVia.Core.Commercial;
using SolvaVia.Services.Entitlement;

namespace SolvaVia.UI.Commercial;

/// <summary>
/// Watches the commercial folder (where the account helper delivers the signed licence receipt) and imports a
/// new receipt through the entitlement runtime, which verifies it before anything changes.
/// </summary>
public sealed class CommercialEntitlementFileMonitor : IDisposable
{
    public const string ReceiptFileName = "entitlement.receipt";
    private readonly CommercialEntitlementRuntime _runtime;
    private readonly string _receiptPath;
    private readonly FileSystemWatcher _watcher;

    public CommercialEntitlementFileMonitor(string commercialDirectory, CommercialEntitlementRuntime runtime)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(commercialDirectory);
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        // Created first because FileSystemWatcher refuses a directory that does not exist.
        Directory.CreateDirectory(commercialDirectory);
        _receiptPath = Path.Combine(commercialDirectory, ReceiptFileName);
        // The filter names the receipt file exactly, so other files in the folder raise nothing.
        _watcher = new FileSystemWatcher(commercialDirectory, ReceiptFileName)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size
        };
        _watcher.Created += OnReceiptChanged;
        _watcher.Changed += OnReceiptChanged;
        // Renamed covers a receipt written elsewhere and moved into place; RenamedEventArgs
        // derives from FileSystemEventArgs, so one handler serves all three events.
        _watcher.Renamed += OnReceiptChanged;
        _watcher.EnableRaisingEvents = true;
    }

    public async Task<CommercialEntitlementApplicationResult?> ImportAsync(CancellationToken cancellationToken = default)
    {
        string receipt;
        try
        {
            receipt = await File.ReadAllTextAsync(_receiptPath, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Missing, locked or forbidden files return null, which tells callers that nothing was
            // imported.
            return null;
        }

        return await _runtime.ImportAsync(receipt.Trim(), cancellationToken).ConfigureAwait(false);
    }

    public void Dispose()
    {
        _watcher.EnableRaisingEvents = false;
        _watcher.Created -= OnReceiptChanged;
        _watcher.Changed -= OnReceiptChanged;
        _watcher.Renamed -= OnReceiptChanged;
        _watcher.Dispose();
    }

    /// <summary>
    /// Runs on a watcher thread and is not awaited; one write can raise several events, each
    /// starting its own import.
    /// </summary>
    private void OnReceiptChanged(object sender, FileSystemEventArgs eventArgs) => _ = ImportAsync();
}
