using SolreVan.SharedSecuritySDK.Signatures;

namespace SolvaVia.Desktop.Pairing.Identity;

/// <summary>
/// The Desktop's long-term identity, generated once on first use and reused thereafter.
///
/// Only the private key is stored; the public key is derived from it, so there is no
/// possibility of the two drifting apart on disk.
/// </summary>
public sealed class DesktopIdentityProvider
{
    private readonly ISecureKeyStore _keyStore;
    private DeviceSigningKey? _cached;

    public DesktopIdentityProvider(ISecureKeyStore keyStore)
    {
        _keyStore = keyStore;
    }

    public async Task<DeviceSigningKey> GetOrCreateAsync()
    {
        if (_cached is not null)
        {
            return _cached;
        }

        // A stored key always wins; a new key is created only when the store reports none.
        var stored = await _keyStore.LoadPrivateKeyAsync();
        if (stored is not null)
        {
            _cached = DeviceSigningKey.Import(stored);
            return _cached;
        }

        var created = DeviceSigningKey.Create();
        // Saved before it is cached, so if saving throws, nothing is cached and the next call
        // generates a key again.
        await _keyStore.SavePrivateKeyAsync(created.ExportPrivateKey());
        _cached = created;
        return created;
    }
}
