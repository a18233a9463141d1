// Working replacement for SolreVan's shared security SDK, which is not in the repository and cannot be had.
// It holds only the members that the trusted-device protocol (001) and desktop pairing (007) call, and computes
// the same bytes as the browser companion page (WebCrypto): ECDSA P-256/SHA-256 with 64-byte r||s signatures and
// base64 SPKI public keys, ECDH P-256 with the raw 32-byte secret, HKDF-SHA256 session keys, AES-256-GCM messages.
using System.Security.Cryptography;

namespace SolreVan.SharedSecuritySDK.Signatures;

public interface IDeviceSigningIdentity
{
    string ExportPublicKeyBase64();

    byte[] Sign(byte[] data);
}

public sealed class DeviceSigningKey : IDeviceSigningIdentity, IDisposable
{
    private readonly ECDsa _key;

    private DeviceSigningKey(ECDsa key) => _key = key;

    public static DeviceSigningKey Create() => new(ECDsa.Create(ECCurve.NamedCurves.nistP256));

    public static DeviceSigningKey Import(byte[] pkcs8)
    {
        var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(pkcs8, out _);
        return new DeviceSigningKey(key);
    }

    public byte[] ExportPrivateKey() => _key.ExportPkcs8PrivateKey();

    public string ExportPublicKeyBase64() => Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());

    public byte[] Sign(byte[] data) =>
        _key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    public static bool Verify(string publicKeyBase64, byte[] data, byte[] signature)
    {
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
        return key.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    public void Dispose() => _key.Dispose();
}
