/*
 * Answers every companion command with a refusal or an empty result: unlock and lock report false,
 * status reports an unlocked desktop with a fixed display name stamped with the current UTC time,
 * and the device list is empty.
 */
namespace SolvaVia.UI.Pairing;

using SolreVan.TrustedDeviceProtocol.SecureChannel;
using SolvaVia.Desktop.Pairing.Hosting;
using SolvaVia.Core.Models;

public sealed class DisabledCompanionCommandHandler : ICompanionCommandHandler
{
    public Task<bool> UnlockAsync(Guid deviceId, VerifiedTrustedDeviceProof proof, CancellationToken cancellationToken) =>
        Task.FromResult(false);

    public Task<bool> LockAsync(Guid deviceId, CancellationToken cancellationToken) => Task.FromResult(false);

    /// <summary>
    /// AsOf is taken at each call, so successive snapshots differ only in their timestamp.
    /// </summary>
    public Task<StatusSnapshot> GetStatusAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new StatusSnapshot { Locked = false, DesktopDisplayName = "SolvaVia", AsOf = DateTimeOffset.UtcNow });

    public Task<IReadOnlyList<DeviceSummary>> GetDevicesAsync(Guid requestingDeviceId, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<DeviceSummary>>([]);
}
