/*
 * Whether Windows Hello can be used and, if not, the reason, with Unknown and PlatformError kept
 * distinct.
 */
namespace SolvaVia.Core.Enums
{
    public enum WindowsHelloAvailabilityStatus
    {
        Available = 0,
        DeviceBusy,
        DeviceNotPresent,
        DisabledByPolicy,
        NotConfiguredForUser,
        NotSupported,
        Unknown,
        PlatformError
    }
}
