/*
 * Holds where the credential store file lives and which credential policy applies, validating the
 * path and filling in a default policy when none is given.
 */
using System.IO;
namespace SolvaVia.Core.Models;

public sealed record CredentialConfiguration
{
    public CredentialConfiguration(string filePath, CredentialPolicy? policy = null)
    {
        // Empty or whitespace-only paths are rejected before any path resolution.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("Le chemin du stockage est obligatoire.", nameof(filePath));
        }

        // A relative path is resolved against the current directory now, so FilePath stays
        // absolute.
        FilePath = Path.GetFullPath(filePath);
        // A null policy becomes the default lengths, iteration count and free attempts, with both
        // remaining settings null.
        Policy = policy ?? new CredentialPolicy(
            CredentialPolicy.DefaultMinimumLength,
            CredentialPolicy.DefaultMaximumLength,
            CredentialPolicy.DefaultPbkdf2Iterations,
            CredentialPolicy.DefaultFreeAttempts,
            null,
            null);
    }

    public string FilePath { get; }

    public CredentialPolicy Policy { get; }

    public static CredentialConfiguration CreateDefault()
    {
        var appDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Stored per user under local application data, in a SolvaVia folder as credential.dat.
        var filePath = Path.Combine(appDataDirectory, "SolvaVia", "credential.dat");

        return new CredentialConfiguration(filePath);
    }
}
