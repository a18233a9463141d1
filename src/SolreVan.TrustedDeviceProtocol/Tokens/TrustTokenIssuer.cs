using SolreVan.SharedSecuritySDK.Signatures;
using SolreVan.TrustedDeviceProtocol.DeviceIdentity;

namespace SolreVan.TrustedDeviceProtocol.Tokens;

/// <summary>
/// Turns a pairing ceremony into a signed <see cref="TrustToken"/>.
/// </summary>
public static class TrustTokenIssuer
{
    /// <summary>
    /// Single-session pairings receive this token lifetime. The SAS check happens once at
    /// pair time; afterwards the device is trusted until the trust is revoked or expires.
    /// </summary>
    public static readonly TimeSpan SingleSessionTokenLifetime = TimeSpan.FromHours(12);

    public static TrustToken Issue(
        DeviceSigningKey desktopIdentity,
        Guid deviceId,
        TrustDuration duration,
        DateTimeOffset issuedAt,
        TrustTokenScope scope = TrustTokenScope.All)
    {
        // SingleSession always gets the fixed 12 hours, for example issued 08:00 and expiring
        // 20:00. Other durations add ToTimeSpan. A null span means the token has no expiry.
        var expiresAt = duration == TrustDuration.SingleSession
            ? issuedAt + SingleSessionTokenLifetime
            : duration.ToTimeSpan() is { } span ? issuedAt + span : (DateTimeOffset?)null;

        return TrustToken.Issue(desktopIdentity, deviceId, scope, issuedAt, expiresAt);
    }
}

public static class TrustTokenValidator
{
    /// <summary>
    /// Checks run in this order and the first failure wins, so an expired token that is also
    /// revoked reports Expired. The revocation store is consulted only for tokens with a valid
    /// signature that have not expired.
    /// </summary>
    public static async Task<TrustTokenValidationResult> ValidateAsync(
        TrustToken token,
        string desktopIdentityPublicKeyBase64,
        Revocation.IRevocationStore revocationStore,
        DateTimeOffset now)
    {
        if (!token.VerifySignature(desktopIdentityPublicKeyBase64))
        {
            return TrustTokenValidationResult.InvalidSignature;
        }

        if (token.IsExpired(now))
        {
            return TrustTokenValidationResult.Expired;
        }

        if (await revocationStore.IsRevokedAsync(token.DeviceId))
        {
            return TrustTokenValidationResult.Revoked;
        }

        return TrustTokenValidationResult.Valid;
    }
}
