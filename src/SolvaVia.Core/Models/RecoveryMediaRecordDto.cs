using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

/// <summary>
/// Enregistrement d'une clé de récupération, avec son sel et son empreinte de vérification.
/// </summary>
public sealed record RecoveryMediaRecordDto(
    Guid RecordId,
    Guid ArtifactId,
    string FriendlyName,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastUsedAt,
    RecoveryMediaStatus Status,
    string SaltBase64,
    string VerifierHashBase64,
    int Iterations);
