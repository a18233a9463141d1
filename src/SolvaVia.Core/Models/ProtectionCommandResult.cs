/*
 * Wraps a command outcome that counts as successful when it completed or the requested state was
 * already in effect.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

public sealed record ProtectionCommandResult(ProtectionCommandStatus Status, string Message)
{
    public bool IsSuccess => Status is ProtectionCommandStatus.Completed
        or ProtectionCommandStatus.AlreadyInRequestedState;
}
