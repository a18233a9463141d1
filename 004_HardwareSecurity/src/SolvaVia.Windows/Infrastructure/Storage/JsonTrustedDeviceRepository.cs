using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Infrastructure.Storage;

public sealed class JsonTrustedDeviceRepository : ITrustedDeviceRepository
{
    public JsonTrustedDeviceRepository(string? rootFolder = null)
    {
        FilePath = Path.Combine(rootFolder ?? JsonFile.DefaultRoot, "trusted-devices.json");
    }

    public string FilePath { get; }

    public async Task<IReadOnlyList<TrustedDevice>> LoadAsync(CancellationToken cancellationToken = default)
    {
        var collection = await JsonFile.ReadAsync<TrustedDeviceCollectionRecord>(FilePath, cancellationToken).ConfigureAwait(false)
            ?? TrustedDeviceCollectionRecord.CreateEmpty();
        return collection.Devices.Select(TrustedDevice.FromRecord).ToArray();
    }

    public Task SaveAsync(IReadOnlyList<TrustedDevice> devices, CancellationToken cancellationToken = default) =>
        JsonFile.WriteAsync(
            FilePath,
            new TrustedDeviceCollectionRecord(
                TrustedDeviceCollectionRecord.CurrentVersion,
                devices.Select(device => device.ToRecord()).ToArray()),
            cancellationToken);
}
