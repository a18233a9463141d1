/*
 * Turns a UTF-8 JSON update manifest into a checked UpdateManifest, and gives file-based and
 * process-based versions of the updater's abstractions. UpdateManifestJson.Parse reads the JSON
 * into private records, checks each field in turn, and stores the package hash in upper case
 * before building the model. The deferral store keeps per-version "defer until" times in one JSON
 * file written through a temporary file. The logger appends one JSON object per line behind a
 * semaphore, the authenticity verifier reports that no signature is present, and the installer
 * opens a package through the shell.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolvaVia.Updater.Abstractions;
using SolvaVia.Updater.Models;

namespace SolvaVia.Updater.Infrastructure;

/// <summary>
/// Parse strictement les manifestes V1.
/// </summary>
public static class UpdateManifestJson
{
    /// <summary>
    /// Matches exactly 64 hexadecimal digits in either case; the one-second timeout limits how long
    /// a match may run.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Sha256Pattern =
        new("^[0-9A-Fa-f]{64}$", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    /// <summary>
    /// Property names must match camelCase exactly, and comments or trailing commas are refused.
    /// Any unknown property also makes deserialization throw JsonException, which Parse rethrows as
    /// FormatException.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = false,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        AllowTrailingCommas = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    /// Each failed rule throws FormatException. The checks run in a fixed order, so the message
    /// names the first bad field.
    /// </summary>
    public static UpdateManifest Parse(ReadOnlySpan<byte> utf8Json)
    {
        ManifestDocument document;
        // A JSON literal null deserializes to null and is reported as an empty manifest.
        try { document = JsonSerializer.Deserialize<ManifestDocument>(utf8Json, Options) ?? throw new FormatException("Le manifeste est vide."); }
        catch (JsonException error) { throw new FormatException("Le manifeste JSON est invalide.", error); }

        if (document.SchemaVersion != 1) throw new FormatException("schemaVersion doit valoir 1.");
        if (document.Product is not { Length: > 0 and <= 64 }) throw new FormatException("product est obligatoire.");
        if (!SemanticVersion.TryParse(document.Version, out var version)) throw new FormatException("version est invalide.");
        if (!Enum.TryParse<UpdateChannel>(document.Channel, true, out var channel)) throw new FormatException("channel est invalide.");
        if (!Enum.TryParse<UpdateEdition>(document.Edition, true, out var edition)) throw new FormatException("edition est invalide.");
        // Refuses the default value, which is what a missing field gives, and any non-zero offset:
        // a timestamp ending in "+02:00" fails, one ending in "Z" passes.
        if (document.PublishedAtUtc == default || document.PublishedAtUtc.Offset != TimeSpan.Zero) throw new FormatException("publishedAtUtc doit être une date UTC.");
        if (document.Package is null) throw new FormatException("package est obligatoire.");
        if (!TryHttps(document.Package.Url, out var packageUri)) throw new FormatException("package.url doit utiliser HTTPS.");
        if (document.Package.Size <= 0) throw new FormatException("package.size doit être positif.");
        if (!Sha256Pattern.IsMatch(document.Package.Sha256 ?? string.Empty)) throw new FormatException("package.sha256 est invalide.");
        // Only a bare file name of 1 to 128 characters passes. A name with a separator, or one
        // that Path.GetFileName would shorten, is refused, so "..\setup.exe" fails.
        if (document.Package.FileName is not { Length: > 0 and <= 128 } || document.Package.FileName.Contains('/') ||
            document.Package.FileName.Contains('\\') || Path.GetFileName(document.Package.FileName) != document.Package.FileName)
            throw new FormatException("package.fileName est invalide.");

        Uri? releaseNotes = null;
        // The release notes URL is optional, but when it is present it must pass the same HTTPS
        // rules as the package URL.
        if (document.ReleaseNotesUrl is not null && !TryHttps(document.ReleaseNotesUrl, out releaseNotes)) throw new FormatException("releaseNotesUrl doit utiliser HTTPS.");
        // Both signature fields must be present or both absent; only one of them fails.
        if ((document.Package.Signature is null) != (document.Package.SignatureAlgorithm is null)) throw new FormatException("signature et signatureAlgorithm doivent être fournis ensemble.");
        // The version is only checked here; the raw string, not a parsed SemanticVersion, goes
        // into the manifest.
        if (document.MinimumSupportedVersion is not null && !SemanticVersion.TryParse(document.MinimumSupportedVersion, out _))
            throw new FormatException("minimumSupportedVersion est invalide.");

        // Sha256 cannot be null here because the pattern check already refused null. It is stored
        // upper-cased, so "ab12…" becomes "AB12…".
        return new UpdateManifest(document.SchemaVersion, document.Product, version, channel, edition, document.PublishedAtUtc,
            new UpdatePackage(packageUri, document.Package.Size, document.Package.Sha256.ToUpperInvariant(), document.Package.FileName, document.Package.Signature, document.Package.SignatureAlgorithm),
            releaseNotes, document.MinimumSupportedVersion);
    }

    private static bool TryHttps(string value, out Uri uri) =>
        Uri.TryCreate(value, UriKind.Absolute, out uri!) && uri.Scheme == Uri.UriSchemeHttps && string.IsNullOrEmpty(uri.UserInfo) && !string.IsNullOrWhiteSpace(uri.Host);

    private sealed record ManifestDocument(int SchemaVersion, string Product, string Version, string Channel, string Edition, DateTimeOffset PublishedAtUtc, PackageDocument Package, string? ReleaseNotesUrl, string? MinimumSupportedVersion);
    private sealed record PackageDocument(string Url, long Size, string Sha256, string FileName, string? Signature, string? SignatureAlgorithm);
}

/// <summary>
/// Implémentation par défaut: aucune signature n'est vérifiée, le résultat indique son absence.
/// </summary>
public sealed class HashOnlyAuthenticityVerifier : IUpdateAuthenticityVerifier
{
    /// <summary>
    /// Returns NotPresent without reading the manifest, and VerifyPackageAsync does the same for
    /// the package.
    /// </summary>
    public Task<AuthenticityResult> VerifyManifestAsync(UpdateManifest manifest, CancellationToken cancellationToken = default) =>
        Task.FromResult(AuthenticityResult.NotPresent("Aucune signature de manifeste n'est exigée par le schéma v1; le transport HTTPS est obligatoire."));

    public Task<AuthenticityResult> VerifyPackageAsync(UpdateManifest manifest, string packagePath, CancellationToken cancellationToken = default) =>
        Task.FromResult(AuthenticityResult.NotPresent("SHA-256 validé; le point d'extension de signature est prêt."));
}

/// <summary>Reporte une version jusqu'à une date; écriture via un fichier temporaire, lecture tolérante à un JSON invalide.</summary>
public sealed class JsonUpdateDeferralStore : IUpdateDeferralStore
{
    private readonly string _path;
    public JsonUpdateDeferralStore(string path) => _path = path ?? throw new ArgumentNullException(nameof(path));

    /// <summary>
    /// A missing file or malformed JSON both give null, which means not deferred; other I/O errors
    /// are passed on to the caller.
    /// </summary>
    public async Task<DateTimeOffset?> GetDeferredUntilAsync(string version, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_path)) return null;
        try
        {
            await using var stream = File.OpenRead(_path);
            var values = await JsonSerializer.DeserializeAsync<Dictionary<string, DateTimeOffset>>(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            return values is not null && values.TryGetValue(version, out var until) ? until : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The new dictionary holds only this version, so each call replaces every deferral already in
    /// the file. Writing to ".tmp" and then moving it over _path keeps a half-written file from
    /// ever sitting at _path.
    /// </summary>
    public async Task DeferAsync(string version, DateTimeOffset untilUtc, CancellationToken cancellationToken = default)
    {
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        var values = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal) { [version] = untilUtc };
        var temporaryPath = _path + ".tmp";
        await using (var stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
            await JsonSerializer.SerializeAsync(stream, values, cancellationToken: cancellationToken).ConfigureAwait(false);
        File.Move(temporaryPath, _path, overwrite: true);
    }
}

/// <summary>Journal JSON Lines append-only protégé en écriture concurrente depuis une même instance.</summary>
public sealed class JsonLineUpdateLogger : IUpdateLogger
{
    private readonly string _path;
    /// <summary>
    /// Serializes appends from this instance only; separate instances or processes that write to
    /// the same path are not coordinated.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    public JsonLineUpdateLogger(string path) => _path = path ?? throw new ArgumentNullException(nameof(path));

    public async Task WriteAsync(UpdateLogEntry entry, CancellationToken cancellationToken = default)
    {
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // Building the line before waiting keeps the semaphore held only for the append itself.
        var line = JsonSerializer.Serialize(entry) + Environment.NewLine;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { await File.AppendAllTextAsync(_path, line, cancellationToken).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }
}

/// <summary>Lance le package de mise à jour vérifié via le shell.</summary>
public sealed class ProcessUpdateInstaller : IUpdateInstaller
{
    public void LaunchVerifiedPackage(string packagePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packagePath);
        if (!File.Exists(packagePath)) throw new FileNotFoundException("Package de mise à jour introuvable.", packagePath);
        // With shell execute the OS opens the file through its associated handler. A path with no
        // directory part uses the application base directory as the working directory. The method
        // returns once the launch is requested and does not wait for the process.
        Process.Start(new ProcessStartInfo { FileName = packagePath, UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(packagePath) ?? AppContext.BaseDirectory });
    }
}
