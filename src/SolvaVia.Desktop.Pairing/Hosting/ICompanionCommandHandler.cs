/*
 * Defines the command surface the transport host calls for unlock, lock, status and device
 * listing.
 */
using SolreVan.TrustedDeviceProtocol.SecureChannel;
using SolvaVia.Core.Models;

namespace SolvaVia.Desktop.Pairing.Hosting;

/// <summary>
/// The seam between the transport host and the Desktop's control/trust services.
/// </summary>
public interface ICompanionCommandHandler
{
    Task<bool> UnlockAsync(Guid deviceId, VerifiedTrustedDeviceProof proof, CancellationToken cancellationToken);
    Task<bool> LockAsync(Guid deviceId, CancellationToken cancellationToken);
    Task<StatusSnapshot> GetStatusAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<DeviceSummary>> GetDevicesAsync(Guid requestingDeviceId, CancellationToken cancellationToken);

    /// <summary>
    /// These default members report no current session. An implementer that keeps them returns
    /// Guid.Empty and rejects every session id.
    /// </summary>
    public Guid CurrentAuthenticationSessionId => Guid.Empty;

    public bool IsCurrentAuthenticationSession(Guid sessionId) => false;
}
