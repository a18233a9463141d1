/*
 * Holds the stored verifier of one recovery medium: its identifiers, display name, timestamps,
 * status, a base64 salt and hash, and an iteration count. The constructor validates every field.
 * CreateNew, With and FromDto all build through that constructor, so they can only yield valid
 * records. ToDto and FromDto convert to and from the DTO, and With returns an updated copy rather
 * than changing the record.
 */
using System;
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

public sealed record RecoveryMediaRecord
{
    public const string AlgorithmId = "PBKDF2-SHA256";

    public RecoveryMediaRecord(
        Guid recordId,
        Guid artifactId,
        string friendlyName,
        DateTimeOffset createdAt,
        DateTimeOffset? lastUsedAt,
        RecoveryMediaStatus status,
        string saltBase64,
        string verifierHashBase64,
        int iterations)
    {
        // Both identifiers must be non-empty, and Guid.Empty throws for either one.
        if (recordId == Guid.Empty)
        {
            throw new ArgumentException("L'identifiant du support est obligatoire.", nameof(recordId));
        }

        if (artifactId == Guid.Empty)
        {
            throw new ArgumentException("L'identifiant de l'artefact est obligatoire.", nameof(artifactId));
        }

        if (string.IsNullOrWhiteSpace(friendlyName))
        {
            throw new ArgumentException("Le nom convivial du support est obligatoire.", nameof(friendlyName));
        }

        // Salt and hash are only checked for being non-blank, not for valid base64 or length.
        if (string.IsNullOrWhiteSpace(saltBase64) || string.IsNullOrWhiteSpace(verifierHashBase64))
        {
            throw new ArgumentException("Le vérificateur du support est incomplet.");
        }

        // Iteration counts below 100,000 are refused, and exactly 100,000 passes.
        if (iterations < 100_000)
        {
            throw new ArgumentOutOfRangeException(nameof(iterations));
        }

        RecordId = recordId;
        ArtifactId = artifactId;
        // Only the name is trimmed. Whitespace-only names were already rejected above, so the
        // trimmed value is never empty.
        FriendlyName = friendlyName.Trim();
        CreatedAt = createdAt;
        LastUsedAt = lastUsedAt;
        Status = status;
        SaltBase64 = saltBase64;
        VerifierHashBase64 = verifierHashBase64;
        Iterations = iterations;
    }

    public Guid RecordId
    {
        get;
    }

    public Guid ArtifactId
    {
        get;
    }

    public string FriendlyName
    {
        get;
    }

    public DateTimeOffset CreatedAt
    {
        get;
    }

    public DateTimeOffset? LastUsedAt
    {
        get;
    }

    public RecoveryMediaStatus Status
    {
        get;
    }

    public string SaltBase64
    {
        get;
    }

    public string VerifierHashBase64
    {
        get;
    }

    public int Iterations
    {
        get;
    }

    /// <summary>
    /// A null argument keeps the current value, so With cannot reset LastUsedAt to null. The
    /// identifiers, creation time and verifier are always carried over unchanged.
    /// </summary>
    public RecoveryMediaRecord With(
        string? friendlyName = null,
        DateTimeOffset? lastUsedAt = null,
        RecoveryMediaStatus? status = null)
        => new(
            RecordId,
            ArtifactId,
            friendlyName ?? FriendlyName,
            CreatedAt,
            lastUsedAt ?? LastUsedAt,
            status ?? Status,
            SaltBase64,
            VerifierHashBase64,
            Iterations);

    /// <summary>
    /// Assigns a fresh record id, no last use and Active status.
    /// </summary>
    public static RecoveryMediaRecord CreateNew(
        Guid artifactId,
        string friendlyName,
        DateTimeOffset createdAt,
        string saltBase64,
        string verifierHashBase64,
        int iterations)
        => new(
            Guid.NewGuid(),
            artifactId,
            friendlyName,
            createdAt,
            null,
            RecoveryMediaStatus.Active,
            saltBase64,
            verifierHashBase64,
            iterations);

    public RecoveryMediaRecordDto ToDto()
        => new(
            RecordId,
            ArtifactId,
            FriendlyName,
            CreatedAt,
            LastUsedAt,
            Status,
            SaltBase64,
            VerifierHashBase64,
            Iterations);

    /// <summary>
    /// Rebuilding through the constructor reapplies all validation, so a stored DTO with an empty
    /// id or too few iterations throws instead of loading.
    /// </summary>
    public static RecoveryMediaRecord FromDto(RecoveryMediaRecordDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);

        return new RecoveryMediaRecord(
            dto.RecordId,
            dto.ArtifactId,
            dto.FriendlyName,
            dto.CreatedAt,
            dto.LastUsedAt,
            dto.Status,
            dto.SaltBase64,
            dto.VerifierHashBase64,
            dto.Iterations);
    }
}
