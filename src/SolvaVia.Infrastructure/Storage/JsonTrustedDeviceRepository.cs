/*
 * Keeps the trusted device list in trusted-devices.json as a versioned collection record, mapping
 * each TrustedDevice to and from its record form. Loading a missing file gives an empty list.
 * Saving stamps CurrentVersion and replaces the whole file with the devices passed in.
 */
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Infrastructure.Storage;

public sealed class JsonTrustedDeviceRepository : ITrustedDeviceRepository
{
    public JsonTrustedDeviceRepository(string? rootFolder = null)
    {
        FilePath = Path.Combine(rootFolder ?? AtomicJsonFile.DefaultRoot, "trusted-devices.json");
    }

    public string FilePath { get; }

    public async Task<IReadOnlyList<TrustedDevice>> LoadAsync(CancellationToken cancellationToken = default)
    {
        // When no file exists, the empty collection is used instead, so the mapping below never
        // receives null.
        var collection = await AtomicJsonFile.ReadIfExistsAsync<TrustedDeviceCollectionRecord>(FilePath, cancellationToken).ConfigureAwait(false)
            ?? TrustedDeviceCollectionRecord.CreateEmpty();
        return collection.Devices.Select(TrustedDevice.FromRecord).ToArray();
    }

    public Task SaveAsync(IReadOnlyList<TrustedDevice> devices, CancellationToken cancellationToken = default) =>
        AtomicJsonFile.WriteAsync(
            FilePath,
            new TrustedDeviceCollectionRecord(
                TrustedDeviceCollectionRecord.CurrentVersion,
                devices.Select(device => device.ToRecord()).ToArray()),
            cancellationToken);
}
