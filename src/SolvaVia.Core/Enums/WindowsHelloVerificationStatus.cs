/*
 * Result of one Windows Hello verification; Verified is zero and every other value is a
 * non-success reason, including Timeout and RetriesExhausted.
 */
namespace SolvaVia.Core.Enums
{
    public enum WindowsHelloVerificationStatus
    {
        Verified = 0,
        Canceled,
        RetriesExhausted,
        DeviceBusy,
        DeviceNotPresent,
        DisabledByPolicy,
        NotConfiguredForUser,
        NotSupported,
        Timeout,
        PlatformError,
        Unknown
    }
}
