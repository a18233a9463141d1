/*
 * Stores the local entitlement as local-entitlement.json under the given root folder, or under
 * AtomicJsonFile.DefaultRoot when none is given, and reads and writes it through AtomicJsonFile.
 * When the file does not exist, the read returns a not-configured entitlement stamped with the
 * injected clock's current time.
 */
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Infrastructure.Storage;

public sealed class JsonLocalEntitlementRepository : ILocalEntitlementRepository
{
    private readonly string _filePath;
    private readonly TimeProvider _timeProvider;

    public JsonLocalEntitlementRepository(string? rootFolder = null, TimeProvider? timeProvider = null)
    {
        _filePath = Path.Combine(rootFolder ?? AtomicJsonFile.DefaultRoot, "local-entitlement.json");
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// A null from a missing file becomes NotConfigured at the moment of reading, so callers get an
    /// entitlement instead of null.
    /// </summary>
    public async Task<LocalEntitlement> ReadAsync(CancellationToken cancellationToken = default) =>
        await AtomicJsonFile.ReadIfExistsAsync<LocalEntitlement>(_filePath, cancellationToken).ConfigureAwait(false)
            ?? LocalEntitlement.NotConfigured(_timeProvider.GetUtcNow());

    public Task WriteAsync(LocalEntitlement entitlement, CancellationToken cancellationToken = default) =>
        AtomicJsonFile.WriteAsync(_filePath, entitlement, cancellationToken);
}
