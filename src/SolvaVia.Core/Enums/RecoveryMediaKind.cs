namespace SolvaVia.Core.Enums;

/// <summary>
/// The storage family exposed by the operating system for a recovery volume.
/// USB flash and external SSD/HDD are the only supported kinds; internal disks,
/// network drives, optical media, SD cards, virtual disks, and unknown removable
/// devices are rejected for recovery-module use.
/// </summary>
public enum RecoveryMediaKind
{
    /// <summary>
    /// Unknown is zero, so an unset kind is none of the three supported kinds.
    /// </summary>
    Unknown = 0,
    UsbFlash,
    ExternalSsd,
    ExternalHdd
}
