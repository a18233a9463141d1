/*
 * Bit flags for the actions a trusted device may perform; Unlock | Lock is 1 + 4 = 5, and None
 * grants nothing.
 */
using System;

namespace SolvaVia.Core.Enums
{
    [Flags]
    public enum TrustedDevicePermissions
    {
        None = 0,
        Unlock = 1 << 0,
        ViewProtectionStatus = 1 << 1,
        Lock = 1 << 2,
        ViewDevices = 1 << 3,
    }
}
