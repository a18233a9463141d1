/*
 * Exposes the grant list with a GrantsChanged event that carries no data. It creates a grant from
 * a RecoveryMediaRecord and a duration, and revokes grants by grant id. It works with per-drive
 * artifacts through presence, probe, validate and removal calls, and invalidates grants by media
 * id.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface ITemporaryRecoveryGrantService
{
    IReadOnlyList<TemporaryRecoveryGrantRecord> Grants { get; }

    event EventHandler? GrantsChanged;

    Task InitializeAsync(CancellationToken cancellationToken = default);

    Task<TemporaryRecoveryGrantCreationResult> CreateAsync(
        RecoveryMediaRecord media,
        TemporaryRecoveryGrantDuration duration,
        CancellationToken cancellationToken = default);

    Task RevokeAsync(Guid grantId, CancellationToken cancellationToken = default);

    Task<bool> HasMediaArtifactAsync(
        string driveLetter,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// ProbeAsync and ValidateAsync share parameters and a result type, so the compiler will not
    /// catch one used in place of the other.
    /// </summary>
    Task<TemporaryRecoveryGrantValidationResult> ProbeAsync(
        RecoveryMediaRecord media,
        string driveLetter,
        CancellationToken cancellationToken = default);

    Task<TemporaryRecoveryGrantValidationResult> ValidateAsync(
        RecoveryMediaRecord media,
        string driveLetter,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Keyed by the recovery media id, unlike RevokeAsync, which takes a grant id.
    /// </summary>
    Task InvalidateMediaAsync(
        Guid recoveryMediaId,
        CancellationToken cancellationToken = default);

    Task RemoveMediaArtifactAsync(
        string driveLetter,
        CancellationToken cancellationToken = default);
}
