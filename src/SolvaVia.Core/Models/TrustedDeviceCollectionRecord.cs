/*
 * Wraps the stored trusted-device list with a schema version; CreateEmpty starts a device-free
 * collection at CurrentVersion.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

public sealed record TrustedDeviceCollectionRecord(
    int Version,
    IReadOnlyList<TrustedDeviceRecord> Devices)
{
    public const int CurrentVersion = 5;

    public static TrustedDeviceCollectionRecord CreateEmpty()
    {
        return new TrustedDeviceCollectionRecord(CurrentVersion, Array.Empty<TrustedDeviceRecord>());
    }
}
