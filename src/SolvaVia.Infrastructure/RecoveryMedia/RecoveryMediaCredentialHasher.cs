/*
 * Derives and checks a PBKDF2-SHA256 verifier for a recovery secret. Create returns a fresh random
 * 32-byte salt and a 32-byte hash, both as Base64. Verify recomputes the hash from the secret, the
 * stored salt and the iteration count, so the caller must pass the same count both times.
 */
using System.Security.Cryptography;

namespace SolvaVia.Infrastructure.RecoveryMedia;

// PBKDF2-SHA256 verifier of a recovery medium's secret (RecoveryMediaRecord.AlgorithmId).
public static class RecoveryMediaCredentialHasher
{
    private const int SaltSize = 32;
    private const int HashSize = 32;

    public static (string SaltBase64, string VerifierHashBase64) Create(byte[] secret, int iterations)
    {
        ArgumentNullException.ThrowIfNull(secret);
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = Rfc2898DeriveBytes.Pbkdf2(secret, salt, iterations, HashAlgorithmName.SHA256, HashSize);
        return (Convert.ToBase64String(salt), Convert.ToBase64String(hash));
    }

    public static bool Verify(byte[] secret, string saltBase64, string verifierHashBase64, int iterations)
    {
        ArgumentNullException.ThrowIfNull(secret);
        byte[] salt;
        byte[] expected;
        try
        {
            salt = Convert.FromBase64String(saltBase64);
            expected = Convert.FromBase64String(verifierHashBase64);
        }
        catch (FormatException)
        {
            return false;
        }

        // An empty stored hash is refused before any derivation, so it can never match.
        if (expected.Length == 0)
        {
            return false;
        }

        // The output length follows the stored hash, so a 32-byte verifier derives 32 bytes.
        // FixedTimeEquals then compares without an early exit, and the derived bytes are wiped in
        // every case.
        var actual = Rfc2898DeriveBytes.Pbkdf2(secret, salt, iterations, HashAlgorithmName.SHA256, expected.Length);
        try
        {
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(actual);
        }
    }
}
