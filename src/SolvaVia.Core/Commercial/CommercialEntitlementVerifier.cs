/*
 * Checks a signed entitlement envelope and turns it into a VerifiedCommercialEntitlement. The
 * steps run in order: the settings must be enabled, the input must fit the size limit, and the
 * envelope's key id must match. Then the payload signature is checked with ECDSA P-256 and SHA-256
 * over the decoded bytes, and only then are the claims parsed, checked for duplicate fields and
 * compared with the settings, the installation and the clock. Each failure throws
 * InvalidDataException with a code message, except disabled settings, which throw
 * InvalidOperationException. The returned state comes from now, not from the claimed state.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolvaVia.Core.Commercial;

public static class SignedEntitlement
{
    public static readonly TimeSpan GraceDuration = TimeSpan.FromDays(14);
    /// <summary>
    /// The envelope and the claims share these options: web naming, unknown members rejected, and
    /// nesting limited to depth 8.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 8,
    };

    public static VerifiedCommercialEntitlement Verify(
        string json,
        CommercialEntitlementConfiguration configuration,
        string installationId,
        DateTimeOffset now,
        DateTimeOffset minimumIssuedAt = default)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        if (!configuration.Enabled || configuration.PublicKeySpkiBase64 is null || configuration.KeyId is null)
            throw new InvalidOperationException("ENTITLEMENT_VERIFICATION_DISABLED");
        // Length counts UTF-16 characters, so the limit is 16384 characters, checked before any
        // parsing.
        if (json.Length > 16 * 1024)
            throw new InvalidDataException("ENTITLEMENT_TOO_LARGE");

        var envelope = JsonSerializer.Deserialize<EntitlementEnvelope>(json, Json)
            ?? throw new InvalidDataException("ENTITLEMENT_INVALID");
        // The comparison is ordinal and exact.
        if (envelope.KeyId != configuration.KeyId)
            throw new InvalidDataException("KEY_REJECTED");

        byte[] payloadBytes;
        byte[] signatureBytes;
        try
        {
            payloadBytes = Convert.FromBase64String(envelope.Payload);
            signatureBytes = Convert.FromBase64String(envelope.Signature);
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException("ENTITLEMENT_ENCODING_INVALID", exception);
        }

        using var ecdsa = ECDsa.Create();
        var publicKeyDer = Convert.FromBase64String(configuration.PublicKeySpkiBase64);
        ecdsa.ImportSubjectPublicKeyInfo(publicKeyDer, out var publicKeyBytesRead);
        // The settings key is checked again as in ValidatePublicKey. The signature must be exactly
        // 64 bytes, r and s as two fixed 32-byte fields, so DER-encoded signatures fail.
        if (publicKeyBytesRead != publicKeyDer.Length ||
            ecdsa.KeySize != 256 ||
            ecdsa.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7" ||
            signatureBytes.Length != 64 ||
            !ecdsa.VerifyData(
                payloadBytes,
                signatureBytes,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            throw new InvalidDataException("ENTITLEMENT_SIGNATURE_INVALID");

        using var document = JsonDocument.Parse(payloadBytes);
        var root = document.RootElement;
        // JsonDocument keeps repeated property names that the deserializer would collapse.
        // Comparing the distinct count with the total rejects, for example, two "state" fields at
        // the top level.
        var properties = root.EnumerateObject().ToArray();
        if (properties.Select(property => property.Name).Distinct(StringComparer.Ordinal).Count() !=
            properties.Length)
            throw new InvalidDataException("ENTITLEMENT_DUPLICATE_FIELD");
        var claims = JsonSerializer.Deserialize<EntitlementClaims>(payloadBytes, Json)
            ?? throw new InvalidDataException("ENTITLEMENT_INVALID");

        DateTimeOffset grace;
        try
        {
            // Add throws when PaidThrough lies within 14 days of DateTimeOffset.MaxValue; that
            // case is reported as a time-range failure.
            grace = claims.PaidThrough.Add(GraceDuration);
        }
        catch (ArgumentOutOfRangeException exception)
        {
            throw new InvalidDataException("ENTITLEMENT_TIME_RANGE_INVALID", exception);
        }

        // The claims must not grant unlock authority, and the account id must be non-blank and at
        // most 100 characters.
        if (claims.SchemaVersion != 1 ||
            claims.Product != "SolvaVia" ||
            claims.Environment != configuration.Environment ||
            claims.Source != configuration.Source ||
            string.IsNullOrWhiteSpace(claims.AccountId) ||
            claims.AccountId.Length > 100 ||
            claims.InstallationId != installationId ||
            claims.GrantsUnlockAuthority)
            throw new InvalidDataException("ENTITLEMENT_CLAIMS_REJECTED");
        if (claims.State is not ("ACTIVE" or "GRACE" or "EXPIRED"))
            throw new InvalidDataException("ENTITLEMENT_CLAIMS_REJECTED");
        // The default minimumIssuedAt sets no floor. IssuedAt may run up to 5 minutes ahead of
        // now, ValidatedAt may not be after IssuedAt, and GraceUntil must equal PaidThrough plus
        // 14 days as an instant.
        if (claims.IssuedAt < minimumIssuedAt ||
            claims.IssuedAt > now.AddMinutes(5) ||
            claims.ValidatedAt == default ||
            claims.PaidThrough == default ||
            claims.ValidatedAt > claims.IssuedAt ||
            claims.GracePolicy != "CONFIGURED" ||
            claims.GraceUntil != grace)
            throw new InvalidDataException("ENTITLEMENT_CLAIMS_REJECTED");

        // Both bounds are inclusive: 3 days after PaidThrough gives Grace, exactly 14 days after
        // still gives Grace, and 15 days after gives Expired.
        var state = now <= claims.PaidThrough
            ? CommercialEntitlementState.Active
            : now <= grace ? CommercialEntitlementState.Grace : CommercialEntitlementState.Expired;
        return new VerifiedCommercialEntitlement(
            claims.AccountId,
            state,
            claims.IssuedAt,
            claims.PaidThrough,
            grace);
    }
}
