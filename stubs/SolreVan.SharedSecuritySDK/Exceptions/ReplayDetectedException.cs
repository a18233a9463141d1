// Working replacement for SolreVan's shared security SDK, which is not in the repository and cannot be had.
// It holds only the members that the trusted-device protocol (001) and desktop pairing (007) call, and computes
// the same bytes as the browser companion page (WebCrypto): ECDSA P-256/SHA-256 with 64-byte r||s signatures and
// base64 SPKI public keys, ECDH P-256 with the raw 32-byte secret, HKDF-SHA256 session keys, AES-256-GCM messages.
using System.Security.Cryptography;

namespace SolreVan.SharedSecuritySDK.Exceptions;

public sealed class ReplayDetectedException : CryptographicException
{
    public ReplayDetectedException(long counter)
        : base($"Message counter {counter} was already received.")
    {
    }
}
