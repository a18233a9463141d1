namespace SolvaVia.UI.Pairing;

/// <summary>
/// The HTTPS transport that publishes the local pairing server for the browser companion.
/// </summary>
public interface IWebCompanionTunnel
{
    /// <summary>True when the owner configured a stable origin: its faults are shown, not replaced by the LAN.</summary>
    bool IsStableOriginConfigured { get; }

    /// <summary>
    /// Returns the public HTTPS address that forwards to originUri. QuickTunnelManager accepts only
    /// an HTTP loopback origin.
    /// </summary>
    Task<Uri> EnsureStartedAsync(Uri originUri, CancellationToken cancellationToken = default);
}
