/*
 * Stores the Desktop's PKCS#8 private key in one file, encrypted with DPAPI for the current
 * Windows user. All operations run synchronously and return completed tasks.
 */
using System.Security.Cryptography;
using System.Runtime.Versioning;
using SolreVan.SharedSecuritySDK.Signatures;

namespace SolvaVia.Desktop.Pairing.Identity;

/// <summary>
/// Persists the Desktop identity with Windows DPAPI at CurrentUser scope.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiKeyStore : ISecureKeyStore
{
    private readonly string _filePath;

    public DpapiKeyStore(string? filePath = null)
    {
        // Without an explicit path, the file lives under the user's local application data, in
        // SolvaVia\Companion\pairing-identity.dat.
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SolvaVia", "Companion", "pairing-identity.dat");
    }

    public Task<byte[]?> LoadPrivateKeyAsync()
    {
        if (!File.Exists(_filePath))
        {
            // A missing file yields null, which callers treat as no identity stored yet.
            return Task.FromResult<byte[]?>(null);
        }

        var protectedBytes = File.ReadAllBytes(_filePath);
        // CurrentUser scope means only the same Windows user account can decrypt the bytes.
        var key = ProtectedData.Unprotect(protectedBytes, optionalEntropy: null, DataProtectionScope.CurrentUser);
        return Task.FromResult<byte[]?>(key);
    }

    public Task SavePrivateKeyAsync(byte[] pkcs8PrivateKey)
    {
        var directory = Path.GetDirectoryName(_filePath)!;
        // CreateDirectory has no effect when the folder already exists.
        Directory.CreateDirectory(directory);

        var protectedBytes = ProtectedData.Protect(pkcs8PrivateKey, optionalEntropy: null, DataProtectionScope.CurrentUser);
        // Overwrites any existing identity file in full.
        File.WriteAllBytes(_filePath, protectedBytes);
        return Task.CompletedTask;
    }

    public Task DeleteAsync()
    {
        if (File.Exists(_filePath))
        {
            File.Delete(_filePath);
        }

        return Task.CompletedTask;
    }
}
