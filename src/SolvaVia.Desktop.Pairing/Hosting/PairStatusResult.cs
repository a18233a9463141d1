using SolreVan.TrustedDeviceProtocol.Tokens;

namespace SolvaVia.Desktop.Pairing.Hosting;

/// <summary>
/// Outcome of polling a pending pair request, with the trust token and device identity when
/// the pairing has been bound.
/// </summary>
public sealed record PairStatusResult(PairStatusOutcome Outcome, TrustToken Token, Guid? DeviceId);
