namespace SolvaVia.Desktop.Pairing.Identity;

/// <summary>
/// Where the Desktop identity's PKCS#8 private key is kept (DPAPI on Windows).
/// </summary>
public interface ISecureKeyStore
{
    /// <summary>
    /// Null means there is no stored key to load.
    /// </summary>
    Task<byte[]?> LoadPrivateKeyAsync();

    Task SavePrivateKeyAsync(byte[] pkcs8PrivateKey);

    Task DeleteAsync();
}
