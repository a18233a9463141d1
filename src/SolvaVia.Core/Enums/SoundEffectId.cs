/*
 * Sound effect identifiers for protection, authentication, trusted device, notification and UI
 * events; the nine members take the values 0 through 8.
 */
namespace SolvaVia.Core.Enums
{
    public enum SoundEffectId
    {
        ProtectionActivated = 0,
        ProtectionReleased,
        AuthenticationSucceeded,
        AuthenticationFailed,
        TrustedDeviceConnected,
        TrustedDeviceRevoked,
        Notification,
        UiClick,
        AuthenticationReveal,
    }
}
