/*
 * Stores recovery media records in recovery-media.json as an array of DTOs through AtomicJsonFile.
 * Each record is converted to its DTO when saving and back from it when loading.
 */
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Infrastructure.Storage;

public sealed class JsonRecoveryMediaRepository : IRecoveryMediaRepository
{
    private readonly string _filePath;

    public JsonRecoveryMediaRepository(string? rootFolder = null)
    {
        _filePath = Path.Combine(rootFolder ?? AtomicJsonFile.DefaultRoot, "recovery-media.json");
    }

    public async Task<IReadOnlyList<RecoveryMediaRecord>> LoadAsync(CancellationToken cancellationToken = default)
    {
        var records = await AtomicJsonFile.ReadIfExistsAsync<RecoveryMediaRecordDto[]>(_filePath, cancellationToken).ConfigureAwait(false);
        // A missing file loads as an empty list, not null, and the records keep the file's order.
        return (records ?? []).Select(RecoveryMediaRecord.FromDto).ToArray();
    }

    public Task SaveAsync(IReadOnlyList<RecoveryMediaRecord> records, CancellationToken cancellationToken = default) =>
        AtomicJsonFile.WriteAsync(_filePath, records.Select(record => record.ToDto()).ToArray(), cancellationToken);
}
