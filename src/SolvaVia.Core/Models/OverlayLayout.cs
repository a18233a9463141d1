namespace SolvaVia.Core.Models;

/// <summary>Place d'un overlay sur un écran ; un seul écran héberge l'authentification.</summary>
public sealed record OverlayLayout(DisplayDescriptor Display, bool HostsAuthentication)
{
    /// <summary>
    /// Shortcut to the display's identity, the key that overlay presenters use.
    /// </summary>
    public MonitorIdentity Monitor => Display.Identity;
}
