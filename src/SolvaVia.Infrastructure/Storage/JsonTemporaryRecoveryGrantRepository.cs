/*
 * Stores the temporary recovery grant state in recovery-grants.json through AtomicJsonFile. The
 * authentication key is wrapped before writing and unwrapped after reading, so the file never
 * holds the raw key on Windows; all other fields are stored as given. Loading and saving must
 * pair, because a key written by Protect can only be read back through Unprotect.
 */
using System.Security.Cryptography;
using System.Text;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Infrastructure.Storage;

// The grant authentication key is kept under DPAPI (current user) on Windows.
public sealed class JsonTemporaryRecoveryGrantRepository : ITemporaryRecoveryGrantRepository
{
    /// <summary>
    /// The same entropy must be passed to both Protect and Unprotect. If it changes, keys in
    /// existing files can no longer be unprotected.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SolvaVia.TemporaryRecoveryGrant");
    private readonly string _filePath;

    public JsonTemporaryRecoveryGrantRepository(string? rootFolder = null)
    {
        _filePath = Path.Combine(rootFolder ?? AtomicJsonFile.DefaultRoot, "recovery-grants.json");
    }

    public async Task<TemporaryRecoveryGrantState?> LoadAsync(CancellationToken cancellationToken = default)
    {
        var stored = await AtomicJsonFile.ReadIfExistsAsync<TemporaryRecoveryGrantState>(_filePath, cancellationToken).ConfigureAwait(false);
        // A missing file gives null. Otherwise the record is copied with 'with', so only the key
        // is replaced by its unprotected form.
        return stored is null
            ? null
            : stored with { AuthenticationKey = Unprotect(stored.AuthenticationKey) };
    }

    public Task SaveAsync(TemporaryRecoveryGrantState state, CancellationToken cancellationToken = default) =>
        AtomicJsonFile.WriteAsync(_filePath, state with { AuthenticationKey = Protect(state.AuthenticationKey) }, cancellationToken);

    /// <summary>
    /// On other systems the key passes through unchanged, so it is written to the file as is.
    /// </summary>
    private static byte[] Protect(byte[] key) => OperatingSystem.IsWindows()
        ? ProtectedData.Protect(key, Entropy, DataProtectionScope.CurrentUser)
        : key;

    private static byte[] Unprotect(byte[] key) => OperatingSystem.IsWindows()
        ? ProtectedData.Unprotect(key, Entropy, DataProtectionScope.CurrentUser)
        : key;
}
