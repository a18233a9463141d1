/*
 * Issues and checks HMAC-SHA256 tags over temporary recovery grant artifacts. CreateAuthenticated
 * builds an artifact with a fresh random nonce and an empty tag, then returns a copy carrying the
 * tag computed over SerializeCanonical's bytes. Verify recomputes the tag from the same
 * serialization and compares it in fixed time with the stored Base64 tag. Both paths reject a key
 * that is not exactly 32 bytes before doing any other work.
 */
using System.Security.Cryptography;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Models;

namespace SolvaVia.Security;

public static class TemporaryRecoveryGrantAuthenticator
{
    public const int CurrentFormatVersion = 1;
    public const int AuthenticationKeySizeBytes = 32;
    public const int NonceSizeBytes = 32;
    public const int TagSizeBytes = 32;

    public static TemporaryRecoveryGrantArtifact CreateAuthenticated(
        Guid grantId,
        Guid installationId,
        Guid recoveryMediaId,
        Guid recoveryArtifactId,
        string mediaBindingHashBase64,
        DateTimeOffset createdAtUtc,
        DateTimeOffset validFromUtc,
        DateTimeOffset? expiresAtUtc,
        bool nonExpiringUntilRevoked,
        TemporaryRecoveryGrantScope scope,
        ReadOnlySpan<byte> authenticationKey)
    {
        ValidateKey(authenticationKey);
        // The 32 random bytes are stored as Base64 and included in the canonical input, so two
        // grants with identical fields still get different tags.
        var nonce = RandomNumberGenerator.GetBytes(NonceSizeBytes);

        try
        {
            var artifact = new TemporaryRecoveryGrantArtifact(
                FormatVersion: CurrentFormatVersion,
                GrantId: grantId,
                InstallationId: installationId,
                RecoveryMediaId: recoveryMediaId,
                RecoveryArtifactId: recoveryArtifactId,
                MediaBindingHashBase64: mediaBindingHashBase64,
                CreatedAtUtc: createdAtUtc.ToUniversalTime(),
                ValidFromUtc: validFromUtc.ToUniversalTime(),
                ExpiresAtUtc: expiresAtUtc?.ToUniversalTime(),
                NonExpiringUntilRevoked: nonExpiringUntilRevoked,
                Scope: scope,
                NonceBase64: Convert.ToBase64String(nonce),
                AuthenticationTagBase64: string.Empty);

            // The tag is computed while the artifact's tag is empty, which does not matter because
            // the serialization never writes the tag field.
            return artifact with
            {
                AuthenticationTagBase64 = ComputeTagBase64(artifact, authenticationKey)
            };
        }
        finally
        {
            // This wipes only the local buffer; the artifact keeps its Base64 copy of the nonce.
            CryptographicOperations.ZeroMemory(nonce);
        }
    }

    public static bool Verify(
        TemporaryRecoveryGrantArtifact artifact,
        ReadOnlySpan<byte> authenticationKey)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        ValidateKey(authenticationKey);

        byte[] expectedTag;
        try
        {
            expectedTag = Convert.FromBase64String(artifact.AuthenticationTagBase64);
        }
        catch (FormatException)
        {
            // A malformed tag string counts as a failed verification and does not throw.
            return false;
        }

        // A decoded tag of any other length, for example 16 bytes, is rejected before the HMAC is
        // computed.
        if (expectedTag.Length != TagSizeBytes)
        {
            CryptographicOperations.ZeroMemory(expectedTag);
            return false;
        }

        var actualTag = HMACSHA256.HashData(
            authenticationKey,
            SerializeCanonical(artifact));

        try
        {
            return CryptographicOperations.FixedTimeEquals(actualTag, expectedTag);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(actualTag);
            CryptographicOperations.ZeroMemory(expectedTag);
        }
    }

    private static string ComputeTagBase64(
        TemporaryRecoveryGrantArtifact artifact,
        ReadOnlySpan<byte> authenticationKey)
    {
        var canonical = SerializeCanonical(artifact);
        var tag = HMACSHA256.HashData(authenticationKey, canonical);

        try
        {
            return Convert.ToBase64String(tag);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(tag);
        }
    }

    /// <summary>
    /// Canonical authentication input.
    /// This intentionally excludes AuthenticationTagBase64.
    /// It includes all authority-relevant fields, so downgrade/tampering breaks the HMAC.
    /// </summary>
    private static byte[] SerializeCanonical(TemporaryRecoveryGrantArtifact artifact)
    {
        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms, System.Text.Encoding.UTF8, leaveOpen: true);

        // Field order and encoding are fixed: an int version, 16-byte GUIDs, length-prefixed UTF-8
        // strings and 8-byte tick counts. Changing any of these invalidates every tag already
        // issued.
        writer.Write(artifact.FormatVersion);
        writer.Write(artifact.GrantId.ToByteArray());
        writer.Write(artifact.InstallationId.ToByteArray());
        writer.Write(artifact.RecoveryMediaId.ToByteArray());
        writer.Write(artifact.RecoveryArtifactId.ToByteArray());
        // A null hash serializes exactly like an empty string, so the tag cannot tell the two
        // apart.
        writer.Write(artifact.MediaBindingHashBase64 ?? string.Empty);
        // Ticks are taken after converting to UTC, so the same instant written with different
        // offsets produces the same bytes.
        writer.Write(artifact.CreatedAtUtc.ToUniversalTime().Ticks);
        writer.Write(artifact.ValidFromUtc.ToUniversalTime().Ticks);

        // The presence flag comes first, so an absent expiry cannot be confused with the bytes of
        // the fields that follow.
        writer.Write(artifact.ExpiresAtUtc.HasValue);
        if (artifact.ExpiresAtUtc is { } expiresAtUtc)
        {
            writer.Write(expiresAtUtc.ToUniversalTime().Ticks);
        }

        writer.Write(artifact.NonExpiringUntilRevoked);
        // Scope is written as its integer value, so renumbering the enum changes tags.
        writer.Write((int)artifact.Scope);
        writer.Write(artifact.NonceBase64 ?? string.Empty);

        writer.Flush();
        return ms.ToArray();
    }

    /// <summary>
    /// A wrong key length throws an exception rather than returning false, so callers see a bad key
    /// as a configuration error, not as a failed check.
    /// </summary>
    private static void ValidateKey(ReadOnlySpan<byte> authenticationKey)
    {
        if (authenticationKey.Length != AuthenticationKeySizeBytes)
        {
            throw new ArgumentException(
                "Temporary Recovery Grant authentication key must be 32 bytes.",
                nameof(authenticationKey));
        }
    }
}
