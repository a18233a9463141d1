/*
 * Captures protection runtime flags and counts as locked while the official state is LockedVisible
 * or Authenticating.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

public sealed record ProtectionRuntimeSnapshot(
    ProtectionState OfficialState,
    bool IsRunning,
    bool IsSuspended,
    bool IsTransitioning,
    string? Error = null)
{
    public bool IsLocked => OfficialState is ProtectionState.LockedVisible
        or ProtectionState.Authenticating;
}
