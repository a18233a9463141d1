/*
 * Pairs a drive with its enrollment state and forwards the drive's display fields for direct
 * binding.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

public sealed record RecoveryMediaEnrollmentCandidate(
    RecoveryMediaDeviceCandidate Device,
    RecoveryMediaCandidateState State)
{
    public string DriveLetter => Device.DriveLetter;

    public string DisplayName => Device.DisplayName;

    public RecoveryMediaKind Kind => Device.Kind;

    public string CapacityLabel => Device.CapacityLabel;

    /// <summary>
    /// Only a drive in the ActiveEnrollment state is refused.
    /// </summary>
    public bool CanEnroll => State != RecoveryMediaCandidateState.ActiveEnrollment;

    /// <summary>
    /// Any state other than Blank counts as replacing an existing artifact.
    /// </summary>
    public bool ReplacesExistingArtifact => State != RecoveryMediaCandidateState.Blank;
}
