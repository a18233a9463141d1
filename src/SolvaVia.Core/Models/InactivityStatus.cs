/*
 * Snapshot of one idle-time observation, its availability or error, and the protection state.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

public sealed record InactivityStatus(
    DateTimeOffset ObservedAt,
    TimeSpan IdleDuration,
    bool IsIdleTimeAvailable,
    string? Error,
    ProtectionState ProtectionState);
