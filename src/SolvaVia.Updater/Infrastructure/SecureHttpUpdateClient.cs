/*
 * Fetches a manifest's bytes and hands them to UpdateManifestJson.Parse. Downloads stream a
 * package to disk through a 128 KiB buffer while reporting progress.
 */
using SolvaVia.Updater.Abstractions;
using SolvaVia.Updater.Models;

namespace SolvaVia.Updater.Infrastructure;

/// <summary>Fetches the V1 manifest and downloads its package to a <c>.partial</c> file.</summary>
public sealed class SecureHttpUpdateClient : IUpdateManifestSource, IUpdatePackageDownloader
{
    private readonly HttpClient _http;

    public SecureHttpUpdateClient(HttpClient http) => _http = http ?? throw new ArgumentNullException(nameof(http));

    public async Task<UpdateManifest> GetAsync(Uri manifestUri, CancellationToken cancellationToken = default)
    {
        var bytes = await _http.GetByteArrayAsync(manifestUri, cancellationToken).ConfigureAwait(false);
        return UpdateManifestJson.Parse(bytes);
    }

    public async Task<string> DownloadAsync(UpdatePackage package, string destinationDirectory, IProgress<DownloadProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(destinationDirectory);
        // The file keeps the .partial name, and that path is what the method returns.
        // FileMode.Create truncates an earlier partial file with the same name.
        var partialPath = Path.Combine(destinationDirectory, package.FileName + ".partial");
        using var response = await _http.GetAsync(package.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var target = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true);
        var buffer = new byte[128 * 1024];
        long received = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            received += read;
            // Reports once per read: the running total against the manifest's announced Size. A
            // read may return less than 128 KiB, so a 300 KiB body can arrive as several smaller
            // steps.
            progress?.Report(new DownloadProgress(received, package.Size));
        }
        return partialPath;
    }
}
