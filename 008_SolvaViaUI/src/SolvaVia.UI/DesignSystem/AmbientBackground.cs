using System.Windows;
using System.Windows.Threading;

namespace SolvaVia.UI.DesignSystem;

public enum AmbientBackgroundProfile
{
    Dashboard,
    Settings,
    TrustedDevices,
    Authentication,
    Discreet
}

public enum AmbientReaction
{
    ProtectionActivated,
    AuthenticationSucceeded,
    AuthenticationFailed,
    TrustedDeviceDetected
}
