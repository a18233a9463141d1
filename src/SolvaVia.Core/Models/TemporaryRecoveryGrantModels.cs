/*
 * Immutable records holding a recovery grant's fields and the result of creating one, with
 * factories that keep the success flag and grant consistent.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

/// <summary>
/// Nothing here links a null ExpiresAtUtc to NonExpiringUntilRevoked, so builders must keep the two
/// in agreement.
/// </summary>
public sealed record TemporaryRecoveryGrantArtifact(
    int FormatVersion,
    Guid GrantId,
    Guid InstallationId,
    Guid RecoveryMediaId,
    Guid RecoveryArtifactId,
    string MediaBindingHashBase64,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset ValidFromUtc,
    DateTimeOffset? ExpiresAtUtc,
    bool NonExpiringUntilRevoked,
    TemporaryRecoveryGrantScope Scope,
    string NonceBase64,
    string AuthenticationTagBase64);

public sealed record TemporaryRecoveryGrantCreationResult(
    bool Succeeded,
    string Message,
    TemporaryRecoveryGrantRecord? Grant)
{
    /// <summary>
    /// Pairs Succeeded set to true with the supplied grant.
    /// </summary>
    public static TemporaryRecoveryGrantCreationResult Success(
        TemporaryRecoveryGrantRecord grant,
        string message)
    {
        return new TemporaryRecoveryGrantCreationResult(
            true,
            message,
            grant);
    }

    /// <summary>
    /// Leaves Grant null, so callers check Succeeded before reading Grant.
    /// </summary>
    public static TemporaryRecoveryGrantCreationResult Failure(string message)
    {
        return new TemporaryRecoveryGrantCreationResult(
            false,
            message,
            null);
    }
}
