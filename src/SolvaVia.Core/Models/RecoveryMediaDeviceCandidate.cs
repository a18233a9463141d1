/*
 * Describes a drive offered as recovery media, with its kind, capacity, writability and whether an
 * artifact already exists on it.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

public sealed record RecoveryMediaDeviceCandidate(
    string DriveLetter,
    string DisplayName,
    RecoveryMediaKind Kind,
    long CapacityBytes,
    bool IsWritable,
    bool HasExistingArtifact)
{
    /// <summary>
    /// Decimal units: 64,000,000,000 bytes gives "64 Go", 2,000,000,000,000 gives "2 To"; zero or
    /// negative gives empty.
    /// </summary>
    public string CapacityLabel => CapacityBytes switch
    {
        > 0 and < 1000L * 1000 * 1000 * 1000 => $"{CapacityBytes / 1_000_000_000.0:0.#} Go",
        > 0 => $"{CapacityBytes / 1_000_000_000_000.0:0.#} To",
        _ => string.Empty
    };
}
