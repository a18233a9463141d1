/*
 * Exposes the enrolled records, the temporary grants and an active count, and discovers candidate
 * drives. It creates media from a drive letter and a friendly name, validates present media and
 * reacts to drive arrival and removal. It handles revocation, deletion and temporary grants,
 * addressed by record or grant id. MediaChanged carries no data, so listeners must re-read Media
 * and TemporaryGrants to see what changed.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface IRecoveryMediaService
{
    IReadOnlyList<RecoveryMediaRecord> Media { get; }

    IReadOnlyList<TemporaryRecoveryGrantRecord> TemporaryGrants { get; }

    event EventHandler? MediaChanged;

    Task InitializeAsync(CancellationToken cancellationToken = default);

    int ActiveMediaCount { get; }

    Task<IReadOnlyList<RecoveryMediaDeviceCandidate>> DiscoverCandidatesAsync(
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<RecoveryMediaEnrollmentCandidate>> DiscoverEnrollmentCandidatesAsync(
        CancellationToken cancellationToken = default);

    Task<RecoveryMediaCreationResult> CreateAsync(
        string driveLetter,
        string friendlyName,
        CancellationToken cancellationToken = default);

    Task<RecoveryMediaValidationResult> ValidateAnyAsync(
        CancellationToken cancellationToken = default);

    Task<bool> HasValidatedMediaPresentAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Both notify methods are void and synchronous and take only the drive letter, so the caller
    /// cannot await or observe any work they trigger.
    /// </summary>
    void NotifyDriveArrived(string driveLetter);

    void NotifyDriveRemoved(string driveLetter);

    /// <summary>
    /// Unlike ValidateAnyAsync, this targets one drive letter and returns the same
    /// RecoveryMediaValidationResult type.
    /// </summary>
    Task<RecoveryMediaValidationResult> TryUnlockFromInsertionAsync(
        string driveLetter,
        CancellationToken cancellationToken = default);

    Task RevokeAsync(Guid recordId, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid recordId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a record id, whereas ITemporaryRecoveryGrantService.CreateAsync takes the
    /// RecoveryMediaRecord itself, so the id must be resolved to a record before delegating.
    /// </summary>
    Task<TemporaryRecoveryGrantCreationResult> CreateTemporaryGrantAsync(
        Guid recordId,
        TemporaryRecoveryGrantDuration duration,
        CancellationToken cancellationToken = default);

    Task RevokeTemporaryGrantAsync(
        Guid grantId,
        CancellationToken cancellationToken = default);
}
