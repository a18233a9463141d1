// Working replacement for SolreVan's shared security SDK, which is not in the repository and cannot be had.
// It holds only the members that the trusted-device protocol (001) and desktop pairing (007) call, and computes
// the same bytes as the browser companion page (WebCrypto): ECDSA P-256/SHA-256 with 64-byte r||s signatures and
// base64 SPKI public keys, ECDH P-256 with the raw 32-byte secret, HKDF-SHA256 session keys, AES-256-GCM messages.
using System.Security.Cryptography;
using System.Text;

namespace SolreVan.SharedSecuritySDK.Derivation;

public readonly record struct SessionKeyMaterial(byte[] DesktopToCompanionKey, byte[] CompanionToDesktopKey)
{
    private static readonly byte[] DesktopToCompanionInfo = Encoding.UTF8.GetBytes("SolreVan.SecureChannel.DesktopToCompanion.v1");
    private static readonly byte[] CompanionToDesktopInfo = Encoding.UTF8.GetBytes("SolreVan.SecureChannel.CompanionToDesktop.v1");

    public static SessionKeyMaterial Derive(byte[] sharedSecret, byte[] nonce) => new(
        HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret, 32, nonce, DesktopToCompanionInfo),
        HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret, 32, nonce, CompanionToDesktopInfo));
}
