/*
 * Exception type that signals a recovery media limit was reached; it carries only a message.
 */
using System;

namespace SolvaVia.Services.RecoveryMedia;

public sealed class RecoveryMediaLimitReachedException : InvalidOperationException
{
    public RecoveryMediaLimitReachedException(string message) : base(message)
    {
    }
}
