using System.Security.Cryptography;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;
using SolvaVia.Infrastructure.RecoveryMedia;
using SolvaVia.Security;

namespace SolvaVia.Services.RecoveryMedia;

/// <summary>
/// Manages the local state and transport artifacts of bounded recovery grants.
/// Interactive recovery must verify the PIN/passphrase separately.
/// </summary>
public sealed class TemporaryRecoveryGrantService : ITemporaryRecoveryGrantService
{
    private const int StateVersion = 1;
    private static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromMinutes(2);
    private readonly ITemporaryRecoveryGrantRepository _repository;
    private readonly ITemporaryRecoveryGrantArtifactStore _grantArtifactStore;
    private readonly IRecoveryMediaArtifactStore _classicArtifactStore;
    private readonly IExternalStorageDetectionService _detectionService;
    private readonly IRecoveryMediaBindingProvider _bindingProvider;
    private readonly IApplicationEventLogger? _logger;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// All state reads and writes go through this single-entry lock, so saves never interleave.
    /// </summary>
    private readonly SemaphoreSlim _operationLock = new(1, 1);
    private TemporaryRecoveryGrantState? _state;

    public TemporaryRecoveryGrantService(
        ITemporaryRecoveryGrantRepository repository,
        ITemporaryRecoveryGrantArtifactStore grantArtifactStore,
        IRecoveryMediaArtifactStore classicArtifactStore,
        IExternalStorageDetectionService detectionService,
        IRecoveryMediaBindingProvider bindingProvider,
        IApplicationEventLogger? logger = null,
        TimeProvider? timeProvider = null)
    {
        _repository = repository;
        _grantArtifactStore = grantArtifactStore;
        _classicArtifactStore = classicArtifactStore;
        _detectionService = detectionService;
        _bindingProvider = bindingProvider;
        _logger = logger;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public event EventHandler? GrantsChanged;

    /// <summary>
    /// This returns a snapshot copy, which is empty before InitializeAsync has run.
    /// </summary>
    public IReadOnlyList<TemporaryRecoveryGrantRecord> Grants =>
        _state?.Grants.ToArray() ?? [];

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // UTC normalization keeps comparisons with the stored timestamps independent of the
            // local offset.
            DateTimeOffset now = _timeProvider.GetUtcNow().ToUniversalTime();
            TemporaryRecoveryGrantState? loaded = await _repository.LoadAsync(cancellationToken).ConfigureAwait(false);
            if (loaded is null)
            {
                // The authentication key is created only when no state exists. Every artifact is
                // verified against this key, so losing the saved state makes all existing
                // artifacts fail with MalformedGrant.
                byte[] key = RandomNumberGenerator.GetBytes(TemporaryRecoveryGrantAuthenticator.AuthenticationKeySizeBytes);
                loaded = new TemporaryRecoveryGrantState(StateVersion, Guid.NewGuid(), key, now, []);
                await _repository.SaveAsync(loaded, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // This keeps only the newest grant per media by artifact creation time, which
                // enforces the same one-per-media rule that CreateAsync keeps. The state is
                // rewritten only when duplicates were dropped or the clock moved forward.
                TemporaryRecoveryGrantRecord[] active = loaded.Grants
                    .GroupBy(static grant => grant.RecoveryMediaId)
                    .Select(static group => group.OrderByDescending(static grant => grant.Artifact.CreatedAtUtc).First())
                    .ToArray();
                DateTimeOffset observed = now > loaded.LastObservedUtc ? now : loaded.LastObservedUtc;
                if (active.Length != loaded.Grants.Count || observed != loaded.LastObservedUtc)
                {
                    loaded = loaded with { LastObservedUtc = observed, Grants = active };
                    await _repository.SaveAsync(loaded, cancellationToken).ConfigureAwait(false);
                }
            }

            _state = loaded;
        }
        finally
        {
            _operationLock.Release();
        }

        // Listeners are notified only after the lock has been released.
        GrantsChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task<TemporaryRecoveryGrantCreationResult> CreateAsync(
        RecoveryMediaRecord media,
        TemporaryRecoveryGrantDuration duration,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(media);
        // An inactive media is refused before the lock is taken or the state is read.
        if (media.Status != RecoveryMediaStatus.Active)
        {
            return TemporaryRecoveryGrantCreationResult.Failure("Ce support de récupération n'est pas actif.");
        }

        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            TemporaryRecoveryGrantState state = RequireState();
            DateTimeOffset observedNow = _timeProvider.GetUtcNow();
            DateTimeOffset now = observedNow.ToUniversalTime();
            if (IsClockRollback(state, now))
            {
                await LogAsync("GrantValidationDenied", "ClockRollback", null).ConfigureAwait(false);
                return TemporaryRecoveryGrantCreationResult.Failure(
                    "L'heure du système doit être corrigée avant de créer un accès temporaire.");
            }

            string? driveLetter = await FindSingleMountedMediaAsync(media, cancellationToken).ConfigureAwait(false);
            if (driveLetter is null)
            {
                return TemporaryRecoveryGrantCreationResult.Failure(
                    "Branchez uniquement le support de récupération sélectionné puis réessayez.");
            }

            RecoveryMediaBinding? binding = await _bindingProvider.GetBindingAsync(driveLetter, cancellationToken)
                .ConfigureAwait(false);
            // Only binding version 1 with a non-blank hash is accepted, because the hash is stored
            // in the grant and compared on every validation.
            if (binding is null || binding.Version != 1
                || string.IsNullOrWhiteSpace(binding.HashBase64))
            {
                return TemporaryRecoveryGrantCreationResult.Failure(
                    "Ce support ne fournit pas une identité stable suffisante pour un accès temporaire.");
            }

            (DateTimeOffset? expiresAtUtc, bool nonExpiring) = ResolveValidity(now, duration);
            TemporaryRecoveryGrantArtifact artifact = TemporaryRecoveryGrantAuthenticator.CreateAuthenticated(
                Guid.NewGuid(),
                state.InstallationId,
                media.RecordId,
                media.ArtifactId,
                binding.HashBase64,
                now,
                now,
                expiresAtUtc,
                nonExpiring,
                TemporaryRecoveryGrantScope.RecoveryUnlock,
                state.AuthenticationKey);
            // Only one grant is kept per recovery media. A new grant replaces any earlier grant
            // for the same RecordId, whatever its status.
            TemporaryRecoveryGrantRecord[] grants = state.Grants
                .Where(existing => existing.RecoveryMediaId != media.RecordId)
                .Append(new TemporaryRecoveryGrantRecord(artifact, TemporaryRecoveryGrantStatus.Active, null, null))
                .ToArray();
            // LastObservedUtc only ever moves forward.
            TemporaryRecoveryGrantState updated = state with
            {
                LastObservedUtc = now > state.LastObservedUtc ? now : state.LastObservedUtc,
                Grants = grants
            };

            // The grant record is saved before anything is written to the media, so an artifact on
            // the media never exists without a local record. If the write or read-back fails, the
            // record is removed again.
            await _repository.SaveAsync(updated, cancellationToken).ConfigureAwait(false);
            _state = updated;
            try
            {
                await _grantArtifactStore.WriteAsync(driveLetter, artifact, cancellationToken).ConfigureAwait(false);
                TemporaryRecoveryGrantArtifact? verification =
                    await _grantArtifactStore.TryReadAsync(driveLetter, cancellationToken).ConfigureAwait(false);
                // The artifact read back must equal the one written and must verify with the state
                // key. A partial or altered write is treated the same as an I/O failure.
                if (verification is null || verification != artifact
                    || !TemporaryRecoveryGrantAuthenticator.Verify(verification, updated.AuthenticationKey))
                {
                    await RevokeAfterWriteFailureAsync(artifact.GrantId, now).ConfigureAwait(false);
                    // CancellationToken.None lets the cleanup finish even when the caller's token
                    // has already been cancelled.
                    await _grantArtifactStore.DeleteAsync(driveLetter, CancellationToken.None).ConfigureAwait(false);
                    return TemporaryRecoveryGrantCreationResult.Failure(
                        "L'accès temporaire n'a pas pu être vérifié sur le support.");
                }
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException)
            {
                await RevokeAfterWriteFailureAsync(artifact.GrantId, now).ConfigureAwait(false);
                await _grantArtifactStore.DeleteAsync(driveLetter, CancellationToken.None).ConfigureAwait(false);
                return TemporaryRecoveryGrantCreationResult.Failure(
                    "L'accès temporaire n'a pas pu être écrit sur le support.");
            }

            await LogAsync("GrantCreated", "Success", artifact.GrantId).ConfigureAwait(false);
            GrantsChanged?.Invoke(this, EventArgs.Empty);
            return TemporaryRecoveryGrantCreationResult.Success(
                Grants.Single(grant => grant.GrantId == artifact.GrantId),
                "L'accès de récupération a été créé.");
        }
        finally
        {
            _operationLock.Release();
        }
    }

    public async Task RevokeAsync(Guid grantId, CancellationToken cancellationToken = default)
    {
        TemporaryRecoveryGrantArtifact artifact;
        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            TemporaryRecoveryGrantState state = RequireState();
            DateTimeOffset now = _timeProvider.GetUtcNow().ToUniversalTime();
            TemporaryRecoveryGrantRecord? existing = state.Grants.FirstOrDefault(grant => grant.GrantId == grantId);
            if (existing is null)
            {
                // An unknown grant id throws instead of being ignored.
                throw new InvalidOperationException("Cet accès de récupération est introuvable.");
            }

            artifact = existing.Artifact;
            _state = state with
            {
                LastObservedUtc = now > state.LastObservedUtc ? now : state.LastObservedUtc,
                Grants = state.Grants.Select(grant => grant.GrantId == grantId
                    ? grant.With(TemporaryRecoveryGrantStatus.Revoked, now) : grant).ToArray()
            };
            await _repository.SaveAsync(_state, cancellationToken).ConfigureAwait(false);
            await LogAsync("GrantRevoked", "Success", grantId).ConfigureAwait(false);
        }
        finally
        {
            _operationLock.Release();
        }

        // Copies are removed after the lock is released, so disk scanning does not block other
        // operations. The revocation is already saved, so any copy left behind is refused and
        // deleted by validation as not Active.
        await RemoveMountedArtifactCopiesAsync(artifact, cancellationToken).ConfigureAwait(false);
        GrantsChanged?.Invoke(this, EventArgs.Empty);
    }

    public Task<bool> HasMediaArtifactAsync(string driveLetter, CancellationToken cancellationToken = default) =>
        _grantArtifactStore.HasArtifactAsync(driveLetter, cancellationToken);

    public Task<TemporaryRecoveryGrantValidationResult> ProbeAsync(
        RecoveryMediaRecord media,
        string driveLetter,
        CancellationToken cancellationToken = default) =>
        ValidateCoreAsync(media, driveLetter, recordUsage: false, cancellationToken);

    public Task<TemporaryRecoveryGrantValidationResult> ValidateAsync(
        RecoveryMediaRecord media,
        string driveLetter,
        CancellationToken cancellationToken = default) =>
        ValidateCoreAsync(media, driveLetter, recordUsage: true, cancellationToken);

    private async Task<TemporaryRecoveryGrantValidationResult> ValidateCoreAsync(
        RecoveryMediaRecord media,
        string driveLetter,
        bool recordUsage,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(media);
        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            TemporaryRecoveryGrantState state = RequireState();
            DateTimeOffset observedNow = _timeProvider.GetUtcNow();
            DateTimeOffset now = observedNow.ToUniversalTime();
            // The rollback test uses the stored high-water mark before it is advanced. Advancing
            // happens only when now is later, and in that case rollback is always false, so this
            // order never hides a rollback.
            bool rollback = IsClockRollback(state, now);
            // The mark is saved even for probes and for checks that are later denied, so every
            // validation moves the rollback reference forward.
            if (now > state.LastObservedUtc)
            {
                state = state with { LastObservedUtc = now };
                await _repository.SaveAsync(state, cancellationToken).ConfigureAwait(false);
                _state = state;
            }
            if (rollback)
            {
                return await DeniedAsync(TemporaryRecoveryGrantValidationOutcome.ClockRollback)
                    .ConfigureAwait(false);
            }

            TemporaryRecoveryGrantArtifact? artifact = await _grantArtifactStore.TryReadAsync(
                driveLetter,
                cancellationToken).ConfigureAwait(false);
            if (artifact is null)
            {
                return await DeniedAsync(TemporaryRecoveryGrantValidationOutcome.MissingGrant)
                    .ConfigureAwait(false);
            }

            // The format version and authentication tag are checked before any other field of the
            // artifact is trusted.
            if (artifact.FormatVersion != TemporaryRecoveryGrantAuthenticator.CurrentFormatVersion
                || !TemporaryRecoveryGrantAuthenticator.Verify(artifact, state.AuthenticationKey))
            {
                return await DeniedAsync(TemporaryRecoveryGrantValidationOutcome.MalformedGrant)
                    .ConfigureAwait(false);
            }
            if (artifact.InstallationId != state.InstallationId)
            {
                return await DeniedAsync(TemporaryRecoveryGrantValidationOutcome.WrongInstallation)
                    .ConfigureAwait(false);
            }
            // Both the media record id and its artifact id must match, so a grant made for an
            // earlier artifact on the same record is refused.
            if (artifact.RecoveryMediaId != media.RecordId || artifact.RecoveryArtifactId != media.ArtifactId)
            {
                return await DeniedAsync(TemporaryRecoveryGrantValidationOutcome.WrongMedia)
                    .ConfigureAwait(false);
            }
            if (artifact.Scope != TemporaryRecoveryGrantScope.RecoveryUnlock)
            {
                return await DeniedAsync(TemporaryRecoveryGrantValidationOutcome.InvalidScope)
                    .ConfigureAwait(false);
            }

            TemporaryRecoveryGrantRecord? local = state.Grants.FirstOrDefault(grant => grant.GrantId == artifact.GrantId);
            // An artifact that verifies but has no matching local record, or differs from the
            // stored one, is deleted from the media.
            if (local is null || local.Artifact != artifact)
            {
                await _grantArtifactStore.DeleteAsync(driveLetter, cancellationToken).ConfigureAwait(false);
                return await DeniedAsync(TemporaryRecoveryGrantValidationOutcome.UnknownGrant)
                    .ConfigureAwait(false);
            }
            if (local.Status != TemporaryRecoveryGrantStatus.Active)
            {
                await _grantArtifactStore.DeleteAsync(driveLetter, cancellationToken).ConfigureAwait(false);
                return await DeniedAsync(TemporaryRecoveryGrantValidationOutcome.Revoked, artifact.GrantId)
                    .ConfigureAwait(false);
            }

            RecoveryMediaBinding? binding = await _bindingProvider.GetBindingAsync(driveLetter, cancellationToken)
                .ConfigureAwait(false);
            if (binding is null)
            {
                return await DeniedAsync(TemporaryRecoveryGrantValidationOutcome.MediaBindingUnavailable, artifact.GrantId)
                    .ConfigureAwait(false);
            }
            // The binding hash ties the grant to the physical device, beyond the record and
            // artifact ids checked above. Base64 that cannot be decoded counts as a mismatch.
            if (!FixedTimeBase64Equals(binding.HashBase64, artifact.MediaBindingHashBase64))
            {
                return await DeniedAsync(TemporaryRecoveryGrantValidationOutcome.WrongMedia, artifact.GrantId)
                    .ConfigureAwait(false);
            }
            // ValidFromUtc is the creation time, so a clock set back within the tolerance can
            // still make a fresh grant NotYetValid.
            if (now < artifact.ValidFromUtc)
            {
                return await DeniedAsync(TemporaryRecoveryGrantValidationOutcome.NotYetValid, artifact.GrantId)
                    .ConfigureAwait(false);
            }
            // The expiry boundary is inclusive. A one-hour grant created at 10:00 is refused from
            // 11:00:00 on. Non-expiring grants skip this check entirely.
            if (!artifact.NonExpiringUntilRevoked && now >= artifact.ExpiresAtUtc)
            {
                await _grantArtifactStore.DeleteAsync(driveLetter, cancellationToken).ConfigureAwait(false);
                await LogAsync("GrantExpired", "Denied", artifact.GrantId).ConfigureAwait(false);
                GrantsChanged?.Invoke(this, EventArgs.Empty);
                return TemporaryRecoveryGrantValidationResult.Denied(TemporaryRecoveryGrantValidationOutcome.Expired);
            }

            // Only ValidateAsync records usage. ProbeAsync runs the same checks but leaves
            // LastUsedAtUtc and the log untouched.
            if (recordUsage)
            {
                TemporaryRecoveryGrantRecord[] grants = state.Grants
                    .Select(grant => grant.GrantId == artifact.GrantId ? grant.With(lastUsedAtUtc: now) : grant)
                    .ToArray();
                _state = state with { Grants = grants };
                await _repository.SaveAsync(_state, cancellationToken).ConfigureAwait(false);
                await LogAsync("GrantUsed", "Success", artifact.GrantId).ConfigureAwait(false);
                GrantsChanged?.Invoke(this, EventArgs.Empty);
            }

            return TemporaryRecoveryGrantValidationResult.Success(artifact.GrantId);
        }
        finally
        {
            _operationLock.Release();
        }
    }

    public async Task InvalidateMediaAsync(Guid recoveryMediaId, CancellationToken cancellationToken = default)
    {
        TemporaryRecoveryGrantArtifact[] invalidated;
        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            TemporaryRecoveryGrantState state = RequireState();
            DateTimeOffset now = _timeProvider.GetUtcNow().ToUniversalTime();
            // Grants for the media are removed outright rather than marked Revoked. Their
            // artifacts are then deleted from any mounted drive that carries the matching classic
            // artifact.
            invalidated = state.Grants.Where(grant => grant.RecoveryMediaId == recoveryMediaId)
                .Select(grant => grant.Artifact)
                .ToArray();
            _state = state with
            {
                LastObservedUtc = now > state.LastObservedUtc ? now : state.LastObservedUtc,
                Grants = state.Grants.Where(grant => grant.RecoveryMediaId != recoveryMediaId).ToArray()
            };
            await _repository.SaveAsync(_state, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _operationLock.Release();
        }

        foreach (TemporaryRecoveryGrantArtifact artifact in invalidated)
        {
            await RemoveMountedArtifactCopiesAsync(artifact, cancellationToken).ConfigureAwait(false);
        }

        GrantsChanged?.Invoke(this, EventArgs.Empty);
    }

    public Task RemoveMediaArtifactAsync(string driveLetter, CancellationToken cancellationToken = default) =>
        _grantArtifactStore.DeleteAsync(driveLetter, cancellationToken);

    private async Task<string?> FindSingleMountedMediaAsync(
        RecoveryMediaRecord media,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<RecoveryMediaDeviceCandidate> candidates =
            await _detectionService.DiscoverCandidatesAsync(cancellationToken).ConfigureAwait(false);
        List<string> matches = new();
        foreach (RecoveryMediaDeviceCandidate candidate in candidates)
        {
            RecoveryMediaArtifact? artifact;
            try
            {
                artifact = await _classicArtifactStore.TryReadAsync(
                    candidate.DriveLetter,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (RecoveryMediaIoException)
            {
                continue;
            }
            if (artifact is null)
            {
                continue;
            }
            try
            {
                if (artifact.ArtifactId == media.ArtifactId)
                {
                    matches.Add(candidate.DriveLetter);
                }
            }
            finally
            {
                // The classic artifact carries a secret that is not needed here, so it is wiped
                // once the id comparison is done.
                CryptographicOperations.ZeroMemory(artifact.Secret);
            }
        }

        // Exactly one mounted drive must carry the selected media's artifact. With zero matches or
        // several, null is returned and creation is refused.
        return matches.Count == 1 ? matches[0] : null;
    }

    private async Task RemoveMountedArtifactCopiesAsync(
        TemporaryRecoveryGrantArtifact grantArtifact,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<RecoveryMediaDeviceCandidate> candidates =
            await _detectionService.DiscoverCandidatesAsync(cancellationToken).ConfigureAwait(false);
        foreach (RecoveryMediaDeviceCandidate candidate in candidates)
        {
            RecoveryMediaArtifact? classicArtifact;
            try
            {
                classicArtifact = await _classicArtifactStore.TryReadAsync(
                    candidate.DriveLetter,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (RecoveryMediaIoException)
            {
                continue;
            }
            if (classicArtifact is null)
            {
                continue;
            }
            try
            {
                // Drives are matched by the classic artifact id, and the grant artifact file on a
                // matching drive is deleted whichever grant it holds.
                if (classicArtifact.ArtifactId == grantArtifact.RecoveryArtifactId)
                {
                    await _grantArtifactStore.DeleteAsync(candidate.DriveLetter, cancellationToken)
                        .ConfigureAwait(false);
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(classicArtifact.Secret);
            }
        }
    }

    private async Task RevokeAfterWriteFailureAsync(Guid grantId, DateTimeOffset now)
    {
        TemporaryRecoveryGrantState state = RequireState();
        _state = state with
        {
            LastObservedUtc = now > state.LastObservedUtc ? now : state.LastObservedUtc,
            Grants = state.Grants.Where(grant => grant.GrantId != grantId).ToArray()
        };
        // The grant is dropped from the list rather than marked Revoked, and the save ignores
        // cancellation so that a half-created grant is not kept.
        await _repository.SaveAsync(_state, CancellationToken.None).ConfigureAwait(false);
    }

    private async Task<TemporaryRecoveryGrantValidationResult> DeniedAsync(
        TemporaryRecoveryGrantValidationOutcome outcome,
        Guid? grantId = null)
    {
        await LogAsync("GrantValidationDenied", outcome.ToString(), grantId).ConfigureAwait(false);
        return TemporaryRecoveryGrantValidationResult.Denied(outcome);
    }

    private async Task LogAsync(string eventId, string outcome, Guid? grantId)
    {
        if (_logger is null)
        {
            return;
        }

        try
        {
            await _logger.WriteAsync(new ApplicationEvent(
                    _timeProvider.GetUtcNow(),
                    outcome == "Success" ? ApplicationEventLevel.Information : ApplicationEventLevel.Warning,
                    eventId,
                    nameof(TemporaryRecoveryGrantService),
                    outcome,
                    correlationId: grantId?.ToString("N")),
                CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
            // Temporary access telemetry must not weaken the recovery decision.
        }
    }

    /// <summary>
    /// Expiry is counted from the creation time. For example, EightHours from 10:00Z gives 18:00Z.
    /// UntilRevoked has no expiry, and an undefined enum value throws.
    /// </summary>
    private static (DateTimeOffset? ExpiresAtUtc, bool NonExpiring) ResolveValidity(
        DateTimeOffset now,
        TemporaryRecoveryGrantDuration duration) => duration switch
    {
        TemporaryRecoveryGrantDuration.OneHour => (now.AddHours(1), false),
        TemporaryRecoveryGrantDuration.TwoHours => (now.AddHours(2), false),
        TemporaryRecoveryGrantDuration.EightHours => (now.AddHours(8), false),
        TemporaryRecoveryGrantDuration.TwentyFourHours => (now.AddHours(24), false),
        TemporaryRecoveryGrantDuration.UntilRevoked => (null, true),
        _ => throw new ArgumentOutOfRangeException(nameof(duration))
    };

    /// <summary>
    /// LastObservedUtc is a high-water mark of the clock, and a clock counts as rolled back only
    /// when it is more than ClockRollbackTolerance behind it. With a last observed time of
    /// 10:00:00, a reading of 09:58:30 passes, but 09:57:59 fails because 09:59:59 is still earlier
    /// than 10:00:00.
    /// </summary>
    private static bool IsClockRollback(TemporaryRecoveryGrantState state, DateTimeOffset now) =>
        now + ClockRollbackTolerance < state.LastObservedUtc;

    private static bool FixedTimeBase64Equals(string left, string right)
    {
        try
        {
            byte[] leftBytes = Convert.FromBase64String(left);
            byte[] rightBytes = Convert.FromBase64String(right);
            try
            {
                // The decoded hashes are compared in constant time and then wiped in every case.
                return leftBytes.Length == rightBytes.Length && CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(leftBytes);
                CryptographicOperations.ZeroMemory(rightBytes);
            }
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Every public operation except the passthroughs requires InitializeAsync to have completed
    /// first.
    /// </summary>
    private TemporaryRecoveryGrantState RequireState() =>
        _state ?? throw new InvalidOperationException("Temporary Recovery Grant service must be initialized first.");
}
