namespace SolvaVia.Desktop.Pairing.Hosting;

/// <summary>
/// Completion of a web pairing: the trusted device identity and its trust token, pushed to the
/// browser.
/// </summary>
internal sealed record WebPairingApproved(
    Guid DeviceId,
    string Token,
    string DesktopDisplayName);
