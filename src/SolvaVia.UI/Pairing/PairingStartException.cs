/*
 * Wraps a pairing start failure with the transport that failed and a reason, which the add-device
 * view model maps to a localized message.
 */
namespace SolvaVia.UI.Pairing;

public sealed class PairingStartException : InvalidOperationException
{
    public PairingStartException(
        PairingTransportKind transport,
        PairingStartFailureReason reason,
        Exception innerException)
        : base($"Pairing transport {transport} failed: {reason}.", innerException)
    {
        Transport = transport;
        Reason = reason;
    }

    public PairingTransportKind Transport { get; }
    public PairingStartFailureReason Reason { get; }
}
