using SolreVan.SharedSecuritySDK.Sessions;

namespace SolvaVia.Desktop.Pairing.Hosting;

/// <summary>
/// A web resume awaiting desktop approval, holding the device, its session and an expiry.
/// </summary>
internal sealed record PendingWebResume(Guid DeviceId, SecureSession Session, DateTimeOffset ExpiresAt);
