/*
 * Talks to the update channel without following redirects. CheckAsync fetches the manifest and
 * signature, and ManifestVerifier turns them into a VerifiedOffer that is kept only if newer.
 * DownloadAsync stages that offer in a new job folder.
 */
namespace SolvaVia.Updater.Bridge;

/// <summary>Checks the channel (signed manifest) and downloads an offer into <c>Updates\&lt;job&gt;</c>.</summary>
public sealed class BridgeClient : IDisposable
{
    private readonly UpdateChannelConfiguration _configuration;
    private readonly BridgeLog _log;
    /// <summary>
    /// With redirects off, a 3xx answer is not followed. It fails as a non-success status, so
    /// content comes only from the requested addresses.
    /// </summary>
    private readonly HttpClient _http = new(new HttpClientHandler { AllowAutoRedirect = false });

    public BridgeClient(UpdateChannelConfiguration configuration, BridgeLog log)
    {
        _configuration = configuration;
        _log = log;
    }

    /// <summary>The verified offer when the channel carries a version newer than <paramref name="installedVersion"/>; else null.</summary>
    public async Task<VerifiedOffer?> CheckAsync(string installedVersion, CancellationToken cancellationToken = default)
    {
        var verifier = new ManifestVerifier(_configuration);
        byte[] manifest = await _http.GetByteArrayAsync(_configuration.ManifestAddress, cancellationToken).ConfigureAwait(false);
        byte[] signature = await _http.GetByteArrayAsync(_configuration.SignatureAddress, cancellationToken).ConfigureAwait(false);
        VerifiedOffer offer = verifier.Verify(manifest, signature);
        // An equal version is not newer, so re-announcing the installed release returns null. Both
        // outcomes are logged.
        bool newer = BridgePolicy.Version(offer.Manifest.LatestVersion) > BridgePolicy.Version(installedVersion);
        _log.Write(newer ? "UPDATE_AVAILABLE" : "UPDATE_UP_TO_DATE", offer.Manifest.LatestVersion);
        return newer ? offer : null;
    }

    /// <summary>Stages manifest, signature and package in a new job folder and returns its full path.</summary>
    public async Task<string> DownloadAsync(VerifiedOffer offer, string updatesDirectory, CancellationToken cancellationToken = default)
    {
        // Each download gets a fresh folder named by a GUID in N form (32 hex digits).
        string job = BridgePolicy.Child(updatesDirectory, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(job);
        await File.WriteAllBytesAsync(Path.Combine(job, "manifest.json"), offer.Bytes, cancellationToken).ConfigureAwait(false);
        await File.WriteAllBytesAsync(Path.Combine(job, "manifest.sig"), offer.Signature, cancellationToken).ConfigureAwait(false);
        // ValidateResourceUri throws URL_REJECTED unless the package address shares the manifest's
        // scheme, host and port and has no user info, query or fragment. The body is streamed to
        // package.zip, not buffered.
        using var response = await _http.GetAsync(_configuration.ValidateResourceUri(offer.Manifest.DownloadUrl), HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using (var package = File.Create(Path.Combine(job, "package.zip")))
            await response.Content.CopyToAsync(package, cancellationToken).ConfigureAwait(false);
        _log.Write("UPDATE_DOWNLOADED", Path.GetFileName(job));
        return job;
    }

    public void Dispose() => _http.Dispose();
}
