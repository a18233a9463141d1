/*
 * Result of validating recovery media; Success is zero and each other member names a distinct
 * failure reason.
 */
namespace SolvaVia.Core.Enums;

public enum RecoveryMediaValidationOutcome
{
    Success = 0,
    NoMediaDetected,
    UnknownMedia,
    RevokedMedia,
    CorruptedArtifact,
    IoError,
    CredentialMismatch,
    InsertionAlreadyConsumed,
    TemporaryGrantDenied
}
