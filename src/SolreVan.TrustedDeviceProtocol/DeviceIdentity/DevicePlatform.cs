namespace SolreVan.TrustedDeviceProtocol.DeviceIdentity;

/// <summary>
/// Platform of a trusted device.
/// </summary>
public enum DevicePlatform
{
    /// <summary>
    /// Explicit values keep each platform's number fixed if members are reordered or added.
    /// </summary>
    Android = 0,

    iOS = 1
}
