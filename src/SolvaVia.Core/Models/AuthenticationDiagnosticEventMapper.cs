/*
 * Turns an unlock result into the diagnostic event id to log, choosing first by status and, for
 * failures only, by the provider that failed.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

public static class AuthenticationDiagnosticEventMapper
{
    public static DiagnosticEventId Map(UnlockResult result)
    {
        // A null result throws before its status is read.
        ArgumentNullException.ThrowIfNull(result);

        // A failed YubiKey unlock, for example, yields HardwareKeyAuthenticationFailed; a lockout
        // is logged as throttling, and an unmatched status or failing provider falls back to the
        // generic UnlockFailed id.
        return result.Status switch
        {
            UnlockResultStatus.Success => DiagnosticEventId.UnlockSucceeded,
            UnlockResultStatus.Failure => result.ProviderType switch
            {
                AuthenticationProviderType.Password => DiagnosticEventId.PasswordAuthenticationFailed,
                AuthenticationProviderType.WindowsHello => DiagnosticEventId.WindowsHelloFailed,
                AuthenticationProviderType.YubiKey => DiagnosticEventId.HardwareKeyAuthenticationFailed,
                AuthenticationProviderType.RecoveryMedia => DiagnosticEventId.RecoveryMediaUnlockFailed,
                _ => DiagnosticEventId.UnlockFailed
            },
            UnlockResultStatus.Cancelled => DiagnosticEventId.AuthenticationCancelled,
            UnlockResultStatus.LockedOut => DiagnosticEventId.AuthenticationThrottled,
            _ => DiagnosticEventId.UnlockFailed
        };
    }
}
