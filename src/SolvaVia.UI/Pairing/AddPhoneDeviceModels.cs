/*
 * Enumerations for the add-phone flow: the pairing mode, the screen states, the transport used,
 * and the reasons pairing can fail to start.
 */
namespace SolvaVia.UI.Pairing;

public enum AddDevicePairingMode
{
    WebCompanionTemporary,
    InstalledCompanionPermanent
}

public enum AddDeviceUiState
{
    Loading,
    ShowingInstallQr,
    WaitingForScan,
    WaitingForApproval,
    Approved,
    Denied,
    Expired,
    Error
}

public enum PairingTransportKind
{
    NativeLan,
    WebCompanion
}

public enum PairingStartFailureReason
{
    LanAddressUnavailable,
    LocalServerUnavailable,
    WebComponentMissing,
    WebComponentInvalid,
    WebTunnelUnavailable
}
