/*
 * Builds the settings used to check signed commercial entitlements: a test or production profile,
 * fixed environment and source labels, a key id and a P-256 public key as base64 SPKI. Settings
 * come from the factory methods or from assembly metadata whose keys start with
 * "SolvaViaEntitlement", and LoadFromAssembly picks ForTest or ForProduction from the profile
 * value. Both factories pass through Create, which rejects disabled or incomplete input and checks
 * the key before construction. The one exception is a production build that is disabled and has a
 * blank key and key id: it gets Enabled false and null key data, so Verify later refuses it.
 */
using System.Reflection;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace SolvaVia.Core.Commercial;

public sealed class CommercialEntitlementConfiguration
{
    /// <summary>
    /// A key id has 1 to 64 characters, starts with a letter or digit, and then uses only letters,
    /// digits, dot, underscore or hyphen; \A and \z match the whole string, so a trailing newline
    /// fails; matching gives up after one second.
    /// </summary>
    private static readonly Regex KeyIdPattern = new(
        "\\A[A-Za-z0-9][A-Za-z0-9._-]{0,63}\\z",
        RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(1));

    private CommercialEntitlementConfiguration(
        CommercialEntitlementProfile profile,
        bool enabled,
        string environment,
        string source,
        string? keyId,
        string? publicKeySpkiBase64)
    {
        Profile = profile;
        Enabled = enabled;
        Environment = environment;
        Source = source;
        KeyId = keyId;
        PublicKeySpkiBase64 = publicKeySpkiBase64;
    }

    public CommercialEntitlementProfile Profile { get; }

    public bool Enabled { get; }

    public string Environment { get; }

    public string Source { get; }

    public string? KeyId { get; }

    public string? PublicKeySpkiBase64 { get; }

    public static CommercialEntitlementConfiguration ForTest(
        string publicKeySpkiBase64,
        string keyId = "ENTITLEMENT_TEST_R1") =>
        Create(
            CommercialEntitlementProfile.Test,
            enabled: true,
            environment: "TEST",
            source: "STRIPE_TEST",
            keyId,
            publicKeySpkiBase64);

    public static CommercialEntitlementConfiguration ForProduction(
        bool enabled,
        string publicKeySpkiBase64,
        string keyId)
    {
        // Disabled is accepted only when both values are blank; for example, enabled false with
        // key id "K1" and no key falls through to Create, which throws INCOMPLETE because enabled
        // is false.
        if (!enabled && string.IsNullOrWhiteSpace(publicKeySpkiBase64) && string.IsNullOrWhiteSpace(keyId))
        {
            return new CommercialEntitlementConfiguration(
                CommercialEntitlementProfile.Production,
                false,
                "LIVE",
                "STRIPE_LIVE",
                null,
                null);
        }

        return Create(
            CommercialEntitlementProfile.Production,
            enabled,
            "LIVE",
            "STRIPE_LIVE",
            keyId,
            publicKeySpkiBase64);
    }

    public static CommercialEntitlementConfiguration LoadFromAssembly(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        // Null metadata values become empty strings; two attributes with the same key make
        // ToDictionary throw ArgumentException.
        var values = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Where(attribute => attribute.Key.StartsWith(
                "SolvaViaEntitlement",
                StringComparison.Ordinal))
            .ToDictionary(
                attribute => attribute.Key,
                attribute => attribute.Value ?? string.Empty,
                StringComparer.Ordinal);
        // A missing key reads as an empty string, so a build with no profile entry reaches the
        // default branch and throws.
        string Read(string key) => values.TryGetValue(key, out var value) ? value : string.Empty;
        // The match is exact and ordinal, so "test" or "Production" is rejected as an invalid
        // profile.
        return Read("SolvaViaEntitlementProfile") switch
        {
            "TEST" => ForTest(
                Read("SolvaViaEntitlementPublicKeySpkiBase64"),
                Read("SolvaViaEntitlementKeyId")),
            "PRODUCTION" => ForProduction(
                ParseBoolean(Read("SolvaViaEntitlementProductionEnabled")),
                Read("SolvaViaEntitlementPublicKeySpkiBase64"),
                Read("SolvaViaEntitlementKeyId")),
            _ => throw new InvalidDataException("ENTITLEMENT_BUILD_PROFILE_INVALID"),
        };
    }

    private static CommercialEntitlementConfiguration Create(
        CommercialEntitlementProfile profile,
        bool enabled,
        string environment,
        string source,
        string? keyId,
        string? publicKeySpkiBase64)
    {
        // ForTest always passes enabled true, so only a production build can fail here on the
        // enabled flag.
        if (!enabled ||
            string.IsNullOrWhiteSpace(keyId) ||
            !KeyIdPattern.IsMatch(keyId) ||
            string.IsNullOrWhiteSpace(publicKeySpkiBase64))
            throw new InvalidDataException("ENTITLEMENT_VERIFICATION_CONFIGURATION_INCOMPLETE");

        ValidatePublicKey(publicKeySpkiBase64);
        return new CommercialEntitlementConfiguration(
            profile,
            enabled,
            environment,
            source,
            keyId,
            publicKeySpkiBase64);
    }

    /// <summary>
    /// Only lowercase "true" and "false" are accepted; "True" or a missing entry (read as empty)
    /// throws.
    /// </summary>
    private static bool ParseBoolean(string value) => value switch
    {
        "true" => true,
        "false" => false,
        _ => throw new InvalidDataException("ENTITLEMENT_PRODUCTION_ENABLED_INVALID"),
    };

    /// <summary>
    /// Decodes the key, imports it as SPKI, and requires every decoded byte to be used, a 256-bit
    /// size and the P-256 curve OID; decoding, import and check failures all become one
    /// InvalidDataException with the cause kept as inner exception.
    /// </summary>
    private static void ValidatePublicKey(string value)
    {
        try
        {
            var spki = Convert.FromBase64String(value);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(spki, out var bytesRead);
            if (bytesRead != spki.Length ||
                ecdsa.KeySize != 256 ||
                ecdsa.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7")
                throw new CryptographicException();
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException or ArgumentException)
        {
            throw new InvalidDataException("ENTITLEMENT_PUBLIC_KEY_INVALID", exception);
        }
    }
}
