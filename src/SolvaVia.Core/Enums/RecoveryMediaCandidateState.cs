/*
 * State of a drive examined as recovery media; members have no explicit values and start at zero
 * with Blank.
 */
namespace SolvaVia.Core.Enums;

public enum RecoveryMediaCandidateState
{
    Blank,
    ActiveEnrollment,
    RevokedEnrollment,
    UnrecognizedArtifact,
    UnreadableArtifact
}
