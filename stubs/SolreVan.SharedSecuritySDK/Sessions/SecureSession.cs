// Working replacement for SolreVan's shared security SDK, which is not in the repository and cannot be had.
// It holds only the members that the trusted-device protocol (001) and desktop pairing (007) call, and computes
// the same bytes as the browser companion page (WebCrypto): ECDSA P-256/SHA-256 with 64-byte r||s signatures and
// base64 SPKI public keys, ECDH P-256 with the raw 32-byte secret, HKDF-SHA256 session keys, AES-256-GCM messages.
using System.Buffers.Binary;
using System.Security.Cryptography;
using SolreVan.SharedSecuritySDK.Derivation;
using SolreVan.SharedSecuritySDK.Exceptions;

namespace SolreVan.SharedSecuritySDK.Sessions;

public sealed record SealedMessage(long Counter, byte[] Ciphertext);

public sealed class SecureSession
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private readonly byte[] _sendKey;
    private readonly byte[] _receiveKey;
    private readonly object _gate = new();
    private long _sendCounter;
    private long _receiveCounter;

    private SecureSession(byte[] sendKey, byte[] receiveKey)
    {
        _sendKey = sendKey;
        _receiveKey = receiveKey;
    }

    public static SecureSession ForDesktop(SessionKeyMaterial keys) => new(keys.DesktopToCompanionKey, keys.CompanionToDesktopKey);

    public static SecureSession ForCompanion(SessionKeyMaterial keys) => new(keys.CompanionToDesktopKey, keys.DesktopToCompanionKey);

    public SealedMessage Seal(byte[] plaintext)
    {
        long counter;
        lock (_gate)
        {
            counter = ++_sendCounter;
        }

        var blob = new byte[NonceSize + plaintext.Length + TagSize];
        var nonce = blob.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(_sendKey, TagSize);
        aes.Encrypt(nonce, plaintext, blob.AsSpan(NonceSize, plaintext.Length), blob.AsSpan(NonceSize + plaintext.Length), CounterBytes(counter));
        return new SealedMessage(counter, blob);
    }

    public byte[] Open(SealedMessage message)
    {
        lock (_gate)
        {
            if (message.Counter <= _receiveCounter)
            {
                throw new ReplayDetectedException(message.Counter);
            }

            var blob = message.Ciphertext;
            if (blob.Length < NonceSize + TagSize)
            {
                throw new CryptographicException("The sealed message is too short.");
            }

            var plaintext = new byte[blob.Length - NonceSize - TagSize];
            using var aes = new AesGcm(_receiveKey, TagSize);
            aes.Decrypt(blob.AsSpan(0, NonceSize), blob.AsSpan(NonceSize, plaintext.Length), blob.AsSpan(blob.Length - TagSize), plaintext, CounterBytes(message.Counter));
            _receiveCounter = message.Counter;
            return plaintext;
        }
    }

    private static byte[] CounterBytes(long counter)
    {
        var bytes = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(bytes, counter);
        return bytes;
    }
}
