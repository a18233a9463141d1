using System.Security.Cryptography;
using SolvaVia.Updater.Abstractions;
using SolvaVia.Updater.Models;

namespace SolvaVia.Updater.Infrastructure;

/// <summary>
/// Checks the package signature announced by the manifest: ECDSA P-256 / SHA-256, IEEE P1363 (64 bytes, Base64)
/// over the package bytes, against the release public key (SubjectPublicKeyInfo, Base64). The V1 manifest carries
/// no signature of its own: its check only confirms that a package signature of that form is announced.
/// </summary>
public sealed class EcdsaUpdateAuthenticityVerifier : IUpdateAuthenticityVerifier
{
    public const string Algorithm = "ECDSA-P256-SHA256";
    private readonly byte[] _publicKey;

    /// <summary>
    /// Malformed Base64 throws FormatException at construction. A key that is not a valid SPKI only
    /// fails later, at import.
    /// </summary>
    public EcdsaUpdateAuthenticityVerifier(string publicKeySpkiBase64) =>
        _publicKey = Convert.FromBase64String(publicKeySpkiBase64);

    /// <summary>
    /// Only checks that a package signature is announced in the expected form. No cryptographic
    /// check happens here.
    /// </summary>
    public Task<AuthenticityResult> VerifyManifestAsync(UpdateManifest manifest, CancellationToken cancellationToken = default) =>
        Task.FromResult(ReadSignature(manifest.Package, out _));

    public async Task<AuthenticityResult> VerifyPackageAsync(UpdateManifest manifest, string packagePath, CancellationToken cancellationToken = default)
    {
        var announced = ReadSignature(manifest.Package, out var signature);
        // NotPresent and Invalid announcements are returned as they are, without opening the
        // package file.
        if (announced.Status != AuthenticityStatus.Valid) return announced;
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(_publicKey, out _);
        await using var stream = File.OpenRead(packagePath);
        var valid = key.VerifyData(stream, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return new AuthenticityResult(valid ? AuthenticityStatus.Valid : AuthenticityStatus.Invalid, valid ? "PACKAGE_SIGNATURE_VALID" : "PACKAGE_SIGNATURE_INVALID");
    }

    private static AuthenticityResult ReadSignature(UpdatePackage package, out byte[] signature)
    {
        signature = Array.Empty<byte>();
        if (package.Signature is null) return AuthenticityResult.NotPresent("PACKAGE_SIGNATURE_ABSENT");
        // Undecodable Base64 leaves the signature empty, so the length check reports MALFORMED
        // instead of throwing.
        try { signature = Convert.FromBase64String(package.Signature); }
        catch (FormatException) { }
        // 64 bytes is the P1363 form for P-256: r and s as two 32-byte integers.
        return package.SignatureAlgorithm == Algorithm && signature.Length == 64
            ? new AuthenticityResult(AuthenticityStatus.Valid, "PACKAGE_SIGNATURE_ANNOUNCED")
            : new AuthenticityResult(AuthenticityStatus.Invalid, "PACKAGE_SIGNATURE_MALFORMED");
    }
}
