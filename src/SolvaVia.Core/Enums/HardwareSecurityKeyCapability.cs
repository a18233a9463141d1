using System;

namespace SolvaVia.Core.Enums;

/// <summary>
/// Provider-reported capability, represented as an additive bit flag so a
/// future provider can expose NFC or BLE without changing the consumers.
/// This is not used as a runtime protocol selector in v2.
/// </summary>
[Flags]
public enum HardwareSecurityKeyCapability
{
    /// <summary>
    /// None is zero; a key reporting Fido2 and Usb carries 1 | 8 = 9, so test with a mask rather
    /// than equality.
    /// </summary>
    None = 0,
    Fido2 = 1 << 0,
    DiscoverableCredential = 1 << 1,
    UserVerification = 1 << 2,
    Usb = 1 << 3,
    Nfc = 1 << 4,
    Ble = 1 << 5
}
