/*
 * Manages the registry of recovery media (removable drives carrying a secret artifact): it enrolls
 * new media, classifies connected drives, validates a presented drive to unlock, and revokes or
 * deletes entries. Records live in an in-memory list loaded once by InitializeAsync and then
 * changed only through MutateAsync, which copies the list, applies a change, saves it through the
 * repository and swaps it in under a single-entry semaphore. Each drive read goes through the
 * artifact store, and the secret bytes it returns are zeroed in a finally block once the
 * identifier or credential has been checked. An optional temporary-grant service adds a further
 * check during validation and has its grants invalidated when media are replaced, revoked or
 * deleted. MediaChanged fires after each load or saved mutation, and whenever the grant service
 * reports a change.
 */
using System.Security.Cryptography;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Localization;
using SolvaVia.Core.Models;
using SolvaVia.Infrastructure.RecoveryMedia;
using SolvaVia.Security;

namespace SolvaVia.Services.RecoveryMedia;

public sealed class RecoveryMediaService : IRecoveryMediaService
{
    /// <summary>
    /// PBKDF-style iteration count passed to RecoveryMediaCredentialHasher when a new record is
    /// created; each record stores its own count, so changing this affects only media enrolled
    /// afterwards.
    /// </summary>
    public const int DefaultIterations = 210000;
    private const string Component = nameof(RecoveryMediaService);
    internal const string LimitReachedMessage = "Vous avez atteint la limite de 3 supports de récupération.";

    private readonly IRecoveryMediaRepository _repository;
    private readonly IRecoveryMediaArtifactStore _artifactStore;
    private readonly IExternalStorageDetectionService _detectionService;
    private readonly IApplicationEventLogger? _applicationLogger;
    private readonly TimeProvider _timeProvider;
    private readonly ITemporaryRecoveryGrantService? _temporaryGrantService;
    /// <summary>
    /// Serializes InitializeAsync's load with every MutateAsync call, so two saves cannot
    /// interleave and overwrite each other's list.
    /// </summary>
    private readonly SemaphoreSlim _operationLock = new(1, 1);
    /// <summary>
    /// Never edited in place: MutateAsync builds a new list and assigns it here, so the Media
    /// property hands out a list reference that no later write changes.
    /// </summary>
    private List<RecoveryMediaRecord> _media = new();

    public RecoveryMediaService(
        IRecoveryMediaRepository repository,
        IRecoveryMediaArtifactStore artifactStore,
        IExternalStorageDetectionService detectionService,
        IApplicationEventLogger? applicationLogger = null,
        TimeProvider? timeProvider = null,
        ITemporaryRecoveryGrantService? temporaryGrantService = null)
    {
        _repository = repository;
        _artifactStore = artifactStore;
        _detectionService = detectionService;
        _applicationLogger = applicationLogger;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _temporaryGrantService = temporaryGrantService;
        if (_temporaryGrantService is not null)
        {
            // Forwards grant changes as MediaChanged so listeners refresh on a single event
            // whether records or grants changed.
            _temporaryGrantService.GrantsChanged += (_, _) => MediaChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? MediaChanged;

    public IReadOnlyList<RecoveryMediaRecord> Media => _media;

    /// <summary>
    /// Empty when no grant service was supplied, so callers never get null.
    /// </summary>
    public IReadOnlyList<TemporaryRecoveryGrantRecord> TemporaryGrants =>
        _temporaryGrantService?.Grants ?? Array.Empty<TemporaryRecoveryGrantRecord>();

    /// <summary>
    /// Must run before the other members are used, because classification, validation and creation
    /// all look records up in _media, which starts empty.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        if (_temporaryGrantService is not null)
        {
            // The grant service is initialized before the lock is taken, so its own loading does
            // not hold up mutations.
            await _temporaryGrantService.InitializeAsync(cancellationToken).ConfigureAwait(false);
        }

        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var loaded = await _repository.LoadAsync(cancellationToken).ConfigureAwait(false);
            _media = loaded.ToList();
        }
        finally
        {
            _operationLock.Release();
        }

        // Raised after the semaphore is released, so a handler that calls back into a mutating
        // method cannot block on the lock.
        MediaChanged?.Invoke(this, EventArgs.Empty);
    }

    public int ActiveMediaCount => _media.Count(record => record.Status == RecoveryMediaStatus.Active);

    public Task<IReadOnlyList<RecoveryMediaDeviceCandidate>> DiscoverCandidatesAsync(
        CancellationToken cancellationToken = default) =>
        _detectionService.DiscoverCandidatesAsync(cancellationToken);

    /// <summary>
    /// Reads each discovered drive's artifact in turn and pairs the device with its classification,
    /// in the detection service's order.
    /// </summary>
    public async Task<IReadOnlyList<RecoveryMediaEnrollmentCandidate>> DiscoverEnrollmentCandidatesAsync(
        CancellationToken cancellationToken = default)
    {
        var devices = await _detectionService.DiscoverCandidatesAsync(cancellationToken).ConfigureAwait(false);
        var classified = new List<RecoveryMediaEnrollmentCandidate>(devices.Count);

        foreach (var device in devices)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var state = await ClassifyAsync(device, cancellationToken).ConfigureAwait(false);
            classified.Add(new RecoveryMediaEnrollmentCandidate(device, state));
        }

        return classified;
    }

    /// <summary>
    /// Maps a device to a state: no artifact is Blank, an unreadable or unparsable one is
    /// UnreadableArtifact, an artifact ID absent from _media is UnrecognizedArtifact, and a
    /// matching record is ActiveEnrollment or RevokedEnrollment by its status.
    /// </summary>
    private async Task<RecoveryMediaCandidateState> ClassifyAsync(RecoveryMediaDeviceCandidate device, CancellationToken cancellationToken)
    {
        if (!device.HasExistingArtifact)
        {
            return RecoveryMediaCandidateState.Blank;
        }

        RecoveryMediaArtifact? artifact;
        try
        {
            artifact = await _artifactStore.TryReadAsync(device.DriveLetter, cancellationToken).ConfigureAwait(false);
        }
        catch (RecoveryMediaIoException)
        {
            return RecoveryMediaCandidateState.UnreadableArtifact;
        }

        if (artifact is null)
        {
            return RecoveryMediaCandidateState.UnreadableArtifact;
        }

        // The try starts only after the null check, so the finally below always has a non-null
        // artifact whose secret it can zero, including on the early return for an unknown ID.
        try
        {
            var record = _media.FirstOrDefault(candidate => candidate.ArtifactId == artifact.ArtifactId);
            if (record is null)
            {
                return RecoveryMediaCandidateState.UnrecognizedArtifact;
            }

            return record.Status == RecoveryMediaStatus.Active
                ? RecoveryMediaCandidateState.ActiveEnrollment
                : RecoveryMediaCandidateState.RevokedEnrollment;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(artifact.Secret);
        }
    }

    /// <summary>
    /// Enrollment writes a fresh artifact to the drive, reads it back, stores only a salted
    /// verifier of the secret, and adds the record. If the drive already holds an artifact known to
    /// the registry, that record is replaced rather than counted against the limit.
    /// </summary>
    public async Task<RecoveryMediaCreationResult> CreateAsync(
        string driveLetter,
        string friendlyName,
        CancellationToken cancellationToken = default)
    {
        var normalized = NormalizeDriveLetter(driveLetter);
        // Null when the drive has no readable artifact; comparing a Guid with a null Guid? is
        // false, so replaced then stays null.
        var previousArtifactId = await TryReadArtifactIdAsync(normalized, cancellationToken).ConfigureAwait(false);
        var replaced = _media.FirstOrDefault(record => record.ArtifactId == previousArtifactId);
        // Early check that avoids writing to the drive at all when the limit is already reached;
        // the same check is repeated under the lock below because _media may change in between.
        if (CountActiveExcept(_media, replaced) >= RecoveryMediaPolicy.MaxActiveMedia)
        {
            return RecoveryMediaCreationResult.Failure(LimitReachedMessage);
        }

        var artifactId = Guid.NewGuid();
        // 32 random bytes form the credential; this array is zeroed in the finally whichever path
        // is taken.
        var secret = RandomNumberGenerator.GetBytes(32);
        try
        {
            await _artifactStore.WriteAsync(
                normalized,
                new RecoveryMediaArtifact(1, artifactId, secret),
                cancellationToken).ConfigureAwait(false);
            // Read-back confirms the drive really holds this ID and secret before anything is
            // saved; a mismatch or unreadable drive returns the write-failed message.
            if (!await VerifyJustWrittenArtifactAsync(normalized, artifactId, secret, cancellationToken).ConfigureAwait(false))
            {
                return RecoveryMediaCreationResult.Failure(UiStrings.Get("RecoveryMedia_WriteFailed"));
            }

            // Only the salt and verifier reach the record, never the secret itself, so validation
            // later has to re-derive the verifier from the bytes on the drive.
            var (salt, verifier) = RecoveryMediaCredentialHasher.Create(secret, DefaultIterations);
            var record = RecoveryMediaRecord.CreateNew(artifactId, friendlyName, _timeProvider.GetUtcNow(), salt, verifier, DefaultIterations);
            await MutateAsync(working =>
            {
                // Runs on the copied list inside the lock; throwing here leaves _media and the
                // saved data unchanged, and the exception becomes the failure result caught below.
                if (CountActiveExcept(working, replaced) >= RecoveryMediaPolicy.MaxActiveMedia)
                {
                    throw new RecoveryMediaLimitReachedException(LimitReachedMessage);
                }

                if (replaced is not null)
                {
                    // Removal matches on RecordId, so the old record is dropped even if it was
                    // changed since it was looked up before the write.
                    working.RemoveAll(existing => existing.RecordId == replaced.RecordId);
                }

                working.Add(record);
            }, cancellationToken).ConfigureAwait(false);

            if (replaced is not null && _temporaryGrantService is not null)
            {
                // Grants tied to the replaced record are invalidated so they cannot outlive the
                // record.
                await _temporaryGrantService.InvalidateMediaAsync(replaced.RecordId, cancellationToken).ConfigureAwait(false);
            }

            await TryLogAsync(DiagnosticEventId.RecoveryMediaCreated, ApplicationEventLevel.Information, "Success", cancellationToken, record.RecordId.ToString("N")).ConfigureAwait(false);
            return RecoveryMediaCreationResult.Success(record, UiStrings.Get("RecoveryMedia_Created"));
        }
        catch (RecoveryMediaLimitReachedException exception)
        {
            return RecoveryMediaCreationResult.Failure(exception.Message);
        }
        catch (IOException)
        {
            return RecoveryMediaCreationResult.Failure(UiStrings.Get("RecoveryMedia_WriteFailed"));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secret);
        }
    }

    /// <summary>
    /// Counts active records but leaves out the record being replaced; for example, three active
    /// records where one is replaced count as 2.
    /// </summary>
    private static int CountActiveExcept(IEnumerable<RecoveryMediaRecord> media, RecoveryMediaRecord? replaced) =>
        media.Count(record => record.Status == RecoveryMediaStatus.Active && record.RecordId != replaced?.RecordId);

    /// <summary>
    /// Tries every drive that appears to carry an artifact and returns the first success, recording
    /// usage. If none succeeds, the most significant denial across drives is logged and returned.
    /// </summary>
    public async Task<RecoveryMediaValidationResult> ValidateAnyAsync(CancellationToken cancellationToken = default)
    {
        var driveLetters = await _detectionService.ScanForArtifactDriveLettersAsync(cancellationToken).ConfigureAwait(false);
        if (driveLetters.Count == 0)
        {
            return RecoveryMediaValidationResult.Denied(RecoveryMediaValidationOutcome.NoMediaDetected, "Branchez votre support de récupération.");
        }

        // Logged once per call, before any drive is checked, whatever the outcome turns out to be.
        await TryLogAsync(DiagnosticEventId.RecoveryMediaUsed, ApplicationEventLevel.Information, "Presented", cancellationToken).ConfigureAwait(false);

        var bestOutcome = RecoveryMediaValidationOutcome.NoMediaDetected;
        foreach (var driveLetter in driveLetters)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (outcome, success) = await TryValidateCandidateAsync(driveLetter, recordUsage: true, cancellationToken).ConfigureAwait(false);
            if (success is not null)
            {
                return success;
            }

            // For example, drives yielding IoError then UnknownMedia give UnknownMedia, because
            // priority 3 outranks 2.
            bestOutcome = CombineOutcomes(bestOutcome, outcome);
        }

        await TryLogAsync(DiagnosticEventId.RecoveryMediaUnlockFailed, ApplicationEventLevel.Warning, bestOutcome.ToString(), cancellationToken).ConfigureAwait(false);
        return RecoveryMediaValidationResult.Denied(bestOutcome, MessageFor(bestOutcome));
    }

    /// <summary>
    /// Read-only check: recordUsage is false, so no last-use time is saved, grants are probed
    /// rather than validated, and nothing is logged.
    /// </summary>
    public async Task<bool> HasValidatedMediaPresentAsync(CancellationToken cancellationToken = default)
    {
        var driveLetters = await _detectionService.ScanForArtifactDriveLettersAsync(cancellationToken).ConfigureAwait(false);
        foreach (var driveLetter in driveLetters)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (_, success) = await TryValidateCandidateAsync(driveLetter, recordUsage: false, cancellationToken).ConfigureAwait(false);
            // Success is only ever set by a successful validation, so the Succeeded test here is
            // extra.
            if (success is not null && success.Succeeded)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only throws for a null or blank letter; no other state is touched.
    /// </summary>
    public void NotifyDriveArrived(string driveLetter)
    {
        NormalizeDriveLetter(driveLetter);
    }

    public void NotifyDriveRemoved(string driveLetter)
    {
        NormalizeDriveLetter(driveLetter);
    }

    /// <summary>
    /// Validates one drive, typically right after an insertion, but first confirms the letter is
    /// still among the present drives, so a drive already removed is reported as no media.
    /// </summary>
    public async Task<RecoveryMediaValidationResult> TryUnlockFromInsertionAsync(string driveLetter, CancellationToken cancellationToken = default)
    {
        var normalized = NormalizeDriveLetter(driveLetter);

        var present = await _detectionService.ScanPresentDriveLettersAsync(cancellationToken).ConfigureAwait(false);
        // Both sides are normalized and compared case-insensitively, so "e:\" from the scan
        // matches an argument of "E:".
        if (!present.Select(NormalizeDriveLetter).Contains(normalized, StringComparer.OrdinalIgnoreCase))
        {
            return RecoveryMediaValidationResult.Denied(RecoveryMediaValidationOutcome.NoMediaDetected, "Branchez votre support de récupération.");
        }

        var (outcome, success) = await TryValidateCandidateAsync(normalized, recordUsage: true, cancellationToken).ConfigureAwait(false);
        if (success is not null && success.Succeeded)
        {
            return success;
        }

        await TryLogAsync(DiagnosticEventId.RecoveryMediaUnlockFailed, ApplicationEventLevel.Warning, outcome.ToString(), cancellationToken).ConfigureAwait(false);
        return RecoveryMediaValidationResult.Denied(outcome, MessageFor(outcome));
    }

    /// <summary>
    /// UnknownMedia, CredentialMismatch and TemporaryGrantDenied all fall to the default message.
    /// InsertionAlreadyConsumed has its own text even though TryValidateCandidateAsync never
    /// produces it.
    /// </summary>
    private static string MessageFor(RecoveryMediaValidationOutcome outcome) => outcome switch
    {
        RecoveryMediaValidationOutcome.RevokedMedia => "Ce support n'est plus autorisé.",
        RecoveryMediaValidationOutcome.IoError => "Impossible de lire ce support.",
        RecoveryMediaValidationOutcome.CorruptedArtifact => "Impossible de lire ce support.",
        RecoveryMediaValidationOutcome.InsertionAlreadyConsumed => "Ce support a déjà été utilisé. Retirez-le puis rebranchez-le pour réessayer.",
        RecoveryMediaValidationOutcome.NoMediaDetected => "Branchez votre support de récupération.",
        _ => "Ce support n'est pas un support de récupération autorisé."
    };

    /// <summary>
    /// Throws ArgumentException for null, empty or whitespace; otherwise trims spaces then trailing
    /// backslashes, so " E:\ " becomes "E:".
    /// </summary>
    private static string NormalizeDriveLetter(string driveLetter)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(driveLetter);
        return driveLetter.Trim().TrimEnd('\\');
    }

    /// <summary>
    /// Keeps the record but marks it Revoked, so a drive carrying its artifact is later classified
    /// as RevokedEnrollment and denied as RevokedMedia rather than UnknownMedia.
    /// </summary>
    public async Task RevokeAsync(Guid recordId, CancellationToken cancellationToken = default)
    {
        await ReplaceAsync(
            recordId,
            record => record.With(null, null, RecoveryMediaStatus.Revoked),
            DiagnosticEventId.RecoveryMediaRevoked,
            cancellationToken).ConfigureAwait(false);

        if (_temporaryGrantService is not null)
        {
            await _temporaryGrantService.InvalidateMediaAsync(recordId, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Throws InvalidOperationException when the ID is unknown, both here and again inside the lock
    /// in case the record disappeared between the two steps.
    /// </summary>
    public async Task DeleteAsync(Guid recordId, CancellationToken cancellationToken = default)
    {
        var record = _media.FirstOrDefault(record => record.RecordId == recordId)
            ?? throw new InvalidOperationException("Ce support de récupération est introuvable.");

        // Drives holding this record's artifact are found before the record is removed; their
        // artifacts are erased only after the registry save and grant invalidation succeed.
        var mountedDriveLetters = await FindMountedDriveLettersAsync(record.ArtifactId, cancellationToken).ConfigureAwait(false);

        await MutateAsync(working =>
        {
            if (working.RemoveAll(existing => existing.RecordId == recordId) == 0)
            {
                throw new InvalidOperationException("Ce support de récupération est introuvable.");
            }
        }, cancellationToken).ConfigureAwait(false);

        if (_temporaryGrantService is not null)
        {
            await _temporaryGrantService.InvalidateMediaAsync(recordId, cancellationToken).ConfigureAwait(false);
        }

        foreach (var driveLetter in mountedDriveLetters)
        {
            await _artifactStore.DeleteArtifactAsync(driveLetter, cancellationToken).ConfigureAwait(false);
        }

        await TryLogAsync(DiagnosticEventId.RecoveryMediaDeleted, ApplicationEventLevel.Information, "Success", cancellationToken, recordId.ToString("N")).ConfigureAwait(false);
    }

    /// <summary>
    /// Failures come back as results rather than exceptions: no grant service, or an ID missing
    /// from _media.
    /// </summary>
    public Task<TemporaryRecoveryGrantCreationResult> CreateTemporaryGrantAsync(
        Guid recordId,
        TemporaryRecoveryGrantDuration duration,
        CancellationToken cancellationToken = default)
    {
        if (_temporaryGrantService is null)
        {
            return Task.FromResult(TemporaryRecoveryGrantCreationResult.Failure(
                "Reconnectez votre support de récupération pour démarrer cette session."));
        }

        var record = _media.FirstOrDefault(record => record.RecordId == recordId);
        return record is null
            ? Task.FromResult(TemporaryRecoveryGrantCreationResult.Failure(
                "Choisissez un support de récupération valide."))
            : _temporaryGrantService.CreateAsync(record, duration, cancellationToken);
    }

    /// <summary>
    /// With no grant service this returns an already-faulted task, so the exception is thrown when
    /// the caller awaits.
    /// </summary>
    public Task RevokeTemporaryGrantAsync(Guid grantId, CancellationToken cancellationToken = default)
    {
        if (_temporaryGrantService is null)
        {
            return Task.FromException(new InvalidOperationException());
        }

        return _temporaryGrantService.RevokeAsync(grantId, cancellationToken);
    }

    /// <summary>
    /// Returns every discovered drive whose artifact has this ID, which can be more than one;
    /// drives that fail to read or have no artifact are skipped.
    /// </summary>
    private async Task<IReadOnlyList<string>> FindMountedDriveLettersAsync(Guid artifactId, CancellationToken cancellationToken)
    {
        var candidates = await _detectionService.DiscoverCandidatesAsync(cancellationToken).ConfigureAwait(false);
        var matches = new List<string>();
        foreach (var candidate in candidates)
        {
            RecoveryMediaArtifact? artifact;
            try
            {
                artifact = await _artifactStore.TryReadAsync(candidate.DriveLetter, cancellationToken).ConfigureAwait(false);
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
                if (artifact.ArtifactId == artifactId)
                {
                    matches.Add(candidate.DriveLetter);
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(artifact.Secret);
            }
        }

        return matches;
    }

    /// <summary>
    /// Returns the artifact ID on the drive, or null when reading fails or no artifact is present;
    /// the secret is zeroed before returning.
    /// </summary>
    private async Task<Guid?> TryReadArtifactIdAsync(string driveLetter, CancellationToken cancellationToken)
    {
        RecoveryMediaArtifact? artifact;
        try
        {
            artifact = await _artifactStore.TryReadAsync(driveLetter, cancellationToken).ConfigureAwait(false);
        }
        catch (RecoveryMediaIoException)
        {
            return null;
        }

        if (artifact is null)
        {
            return null;
        }

        try
        {
            return artifact.ArtifactId;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(artifact.Secret);
        }
    }

    /// <summary>
    /// Compares the secret with FixedTimeEquals, whose timing does not depend on where the bytes
    /// first differ.
    /// </summary>
    private async Task<bool> VerifyJustWrittenArtifactAsync(
        string driveLetter,
        Guid expectedArtifactId,
        byte[] expectedSecret,
        CancellationToken cancellationToken)
    {
        RecoveryMediaArtifact? artifact;
        try
        {
            artifact = await _artifactStore.TryReadAsync(driveLetter, cancellationToken).ConfigureAwait(false);
        }
        catch (RecoveryMediaIoException)
        {
            return false;
        }

        if (artifact is null)
        {
            return false;
        }

        try
        {
            return artifact.ArtifactId == expectedArtifactId
                && CryptographicOperations.FixedTimeEquals(artifact.Secret, expectedSecret);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(artifact.Secret);
        }
    }

    /// <summary>
    /// Returns a pair: the outcome, and a success result that is non-null only when the outcome is
    /// Success. Checks run in a fixed order: read failure, missing artifact, unknown ID, non-active
    /// status, credential, then grant, with the first failure returned.
    /// </summary>
    private async Task<(RecoveryMediaValidationOutcome Outcome, RecoveryMediaValidationResult? Success)> TryValidateCandidateAsync(
        string driveLetter,
        bool recordUsage,
        CancellationToken cancellationToken)
    {
        RecoveryMediaArtifact? artifact;
        try
        {
            artifact = await _artifactStore.TryReadAsync(driveLetter, cancellationToken).ConfigureAwait(false);
        }
        catch (RecoveryMediaIoException)
        {
            return (RecoveryMediaValidationOutcome.IoError, null);
        }

        if (artifact is null)
        {
            return (RecoveryMediaValidationOutcome.CorruptedArtifact, null);
        }

        try
        {
            var record = _media.FirstOrDefault(candidate => candidate.ArtifactId == artifact.ArtifactId);
            if (record is null)
            {
                return (RecoveryMediaValidationOutcome.UnknownMedia, null);
            }

            if (record.Status != RecoveryMediaStatus.Active)
            {
                return (RecoveryMediaValidationOutcome.RevokedMedia, null);
            }

            // Re-derives the verifier from the drive's secret using the record's own salt and
            // iteration count.
            if (!RecoveryMediaCredentialHasher.Verify(artifact.Secret, record.SaltBase64, record.VerifierHashBase64, record.Iterations))
            {
                return (RecoveryMediaValidationOutcome.CredentialMismatch, null);
            }

            // The grant check applies only when the drive carries a grant artifact or some grant
            // refers to this record; other media pass straight through.
            if (_temporaryGrantService is not null
                && (await _temporaryGrantService.HasMediaArtifactAsync(driveLetter, cancellationToken).ConfigureAwait(false)
                    || _temporaryGrantService.Grants.Any(grant => grant.RecoveryMediaId == record.RecordId)))
            {
                // Actual unlocks call ValidateAsync, while presence checks call ProbeAsync.
                var grantResult = recordUsage
                    ? await _temporaryGrantService.ValidateAsync(record, driveLetter, cancellationToken).ConfigureAwait(false)
                    : await _temporaryGrantService.ProbeAsync(record, driveLetter, cancellationToken).ConfigureAwait(false);

                if (!grantResult.Succeeded)
                {
                    return (RecoveryMediaValidationOutcome.TemporaryGrantDenied, null);
                }
            }

            if (recordUsage)
            {
                // Stores the unlock time through MarkUsedAsync, which saves the whole list and
                // raises MediaChanged.
                await MarkUsedAsync(record.RecordId, cancellationToken).ConfigureAwait(false);
                await TryLogAsync(DiagnosticEventId.RecoveryMediaUnlockSucceeded, ApplicationEventLevel.Information, "Success", cancellationToken, record.RecordId.ToString("N")).ConfigureAwait(false);
            }

            return (RecoveryMediaValidationOutcome.Success, RecoveryMediaValidationResult.Success(record.RecordId, "Support reconnu."));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(artifact.Secret);
        }
    }

    /// <summary>
    /// Keeps whichever outcome has the higher priority; on a tie the newer candidate wins because
    /// of &gt;=. NoMediaDetected, the starting value, and Success both have priority 1.
    /// </summary>
    private static RecoveryMediaValidationOutcome CombineOutcomes(RecoveryMediaValidationOutcome current, RecoveryMediaValidationOutcome candidate)
    {
        // A grant/revocation condition outranks every other denial.
        static int Priority(RecoveryMediaValidationOutcome outcome) => outcome switch
        {
            RecoveryMediaValidationOutcome.TemporaryGrantDenied => 5,
            RecoveryMediaValidationOutcome.RevokedMedia => 4,
            RecoveryMediaValidationOutcome.UnknownMedia => 3,
            RecoveryMediaValidationOutcome.CredentialMismatch => 3,
            RecoveryMediaValidationOutcome.IoError => 2,
            RecoveryMediaValidationOutcome.CorruptedArtifact => 2,
            _ => 1
        };

        return Priority(candidate) >= Priority(current) ? candidate : current;
    }

    /// <summary>
    /// Passes the current time as the second argument to With, leaving the other two null, and logs
    /// no event.
    /// </summary>
    private Task MarkUsedAsync(Guid recordId, CancellationToken cancellationToken) =>
        ReplaceAsync(recordId, record => record.With(null, _timeProvider.GetUtcNow(), null), null, cancellationToken);

    /// <summary>
    /// Replaces one record in place via MutateAsync; throws InvalidOperationException when the ID
    /// is absent, and writes the given event only after the save succeeds.
    /// </summary>
    private async Task ReplaceAsync(
        Guid recordId,
        Func<RecoveryMediaRecord, RecoveryMediaRecord> transform,
        DiagnosticEventId? eventId,
        CancellationToken cancellationToken)
    {
        await MutateAsync(working =>
        {
            var index = working.FindIndex(record => record.RecordId == recordId);
            if (index < 0)
            {
                throw new InvalidOperationException("Ce support de récupération est introuvable.");
            }

            working[index] = transform(working[index]);
        }, cancellationToken).ConfigureAwait(false);

        if (eventId is not null)
        {
            await TryLogAsync(eventId.Value, ApplicationEventLevel.Information, "Success", cancellationToken, recordId.ToString("N")).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Copy, change, save, then swap: if the mutation or SaveAsync throws, _media keeps its
    /// previous list, the lock is still released, and MediaChanged is not raised.
    /// </summary>
    private async Task MutateAsync(Action<List<RecoveryMediaRecord>> mutation, CancellationToken cancellationToken)
    {
        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var working = new List<RecoveryMediaRecord>(_media);
            mutation(working);
            await _repository.SaveAsync(working, cancellationToken).ConfigureAwait(false);
            _media = working;
        }
        finally
        {
            _operationLock.Release();
        }

        MediaChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Does nothing without a logger.
    /// </summary>
    private async Task TryLogAsync(DiagnosticEventId eventId, ApplicationEventLevel level, string outcome, CancellationToken cancellationToken, string? correlationId = null)
    {
        if (_applicationLogger is null)
        {
            return;
        }

        try
        {
            // CancellationToken.None lets the log entry be written even when the caller's
            // operation is being cancelled.
            await _applicationLogger.WriteAsync(new ApplicationEvent(
                _timeProvider.GetUtcNow(),
                level,
                eventId.ToString(),
                Component,
                outcome,
                null,
                correlationId), CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
            // Journaliser ne doit jamais casser une action utilisateur.
        }
    }
}
