using SolreVan.TrustedDeviceProtocol.SecureChannel;

namespace SolvaVia.Desktop.Pairing.Hosting;

/// <summary>
/// An unlock authorization that is pending until it expires.
/// </summary>
internal sealed record PendingUnlockAuthorization(TrustedDeviceUnlockAuthorization Authorization, DateTimeOffset ExpiresAt);
