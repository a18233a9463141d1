/*
 * Looks up an update in a remote manifest, then downloads and verifies its package, and records
 * per-version deferrals. CheckAsync filters by product, channel, edition and version before it
 * verifies the manifest's authenticity and consults the deferral store. DownloadAndVerifyAsync
 * takes a manifest from a check and tests size, then SHA-256, then package signature, and only
 * then moves the partial file to its final name. Both authenticity checks share one policy: an
 * unsigned item passes only under AllowUnsigned. Cancellations and failures are logged without the
 * caller's token and then rethrown.
 */
using SolvaVia.Updater.Abstractions;
using SolvaVia.Updater.Models;
using System.Security.Cryptography;

namespace SolvaVia.Updater;

public sealed class UpdateCoordinator
{
    private readonly IUpdateManifestSource _manifestSource;
    private readonly IUpdatePackageDownloader _packageDownloader;
    private readonly IUpdateAuthenticityVerifier _authenticityVerifier;
    private readonly IUpdateDeferralStore _deferralStore;
    private readonly IUpdateLogger _logger;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Defaults to Required, so unsigned manifests and packages are refused unless AllowUnsigned is
    /// passed explicitly.
    /// </summary>
    private readonly UpdateSignaturePolicy _signaturePolicy;

    public UpdateCoordinator(
        IUpdateManifestSource manifestSource,
        IUpdatePackageDownloader packageDownloader,
        IUpdateAuthenticityVerifier authenticityVerifier,
        IUpdateDeferralStore deferralStore,
        IUpdateLogger logger,
        TimeProvider? timeProvider = null,
        UpdateSignaturePolicy signaturePolicy = UpdateSignaturePolicy.Required)
    {
        _manifestSource = manifestSource; _packageDownloader = packageDownloader; _authenticityVerifier = authenticityVerifier;
        _deferralStore = deferralStore; _logger = logger; _timeProvider = timeProvider ?? TimeProvider.System;
        _signaturePolicy = signaturePolicy;
    }

    // Un résultat NotPresent n'est acceptable que si la politique de signature
    // autorise explicitement les éléments non signés.
    private bool IsAuthenticityAcceptable(AuthenticityStatus status) =>
        status == AuthenticityStatus.Valid
        || (status == AuthenticityStatus.NotPresent && _signaturePolicy == UpdateSignaturePolicy.AllowUnsigned);

    public async Task<UpdateCheckResult> CheckAsync(Uri manifestUri, UpdateSelection selection, CancellationToken cancellationToken = default)
    {
        // Only the host of the manifest URI is logged. This call sits outside the try, so a logger
        // failure here propagates without a Failed entry.
        await LogAsync("Check", "Started", manifestUri.Host, cancellationToken).ConfigureAwait(false);
        try
        {
            var manifest = await _manifestSource.GetAsync(manifestUri, cancellationToken).ConfigureAwait(false);
            // The product comparison is ordinal and case-sensitive. A mismatch is a rejection,
            // whereas channel, edition and version mismatches report UpToDate.
            if (!string.Equals(manifest.Product, selection.Product, StringComparison.Ordinal))
                return await RejectAsync("Le produit du manifeste ne correspond pas.", cancellationToken).ConfigureAwait(false);
            if (!IsChannelAllowed(manifest.Channel, selection.Channel))
                return UpdateCheckResult.UpToDate("Aucune version disponible sur le canal sélectionné.");
            if (manifest.Edition != UpdateEdition.Any && manifest.Edition != selection.Edition)
                return UpdateCheckResult.UpToDate("Aucune version disponible pour cette édition.");
            // An equal version counts as up to date; only a strictly newer manifest version
            // continues.
            if (manifest.Version <= selection.CurrentVersion)
                return UpdateCheckResult.UpToDate("La version installée est à jour.");

            // Authenticity is verified only after the filters, so manifests that do not apply are
            // never verified.
            var authenticity = await _authenticityVerifier.VerifyManifestAsync(manifest, cancellationToken).ConfigureAwait(false);
            if (!IsAuthenticityAcceptable(authenticity.Status))
                return await RejectAsync(
                    authenticity.Status == AuthenticityStatus.Invalid
                        ? "La signature du manifeste est invalide."
                        : "Le manifeste n'est pas signé et la signature est exigée.",
                    cancellationToken).ConfigureAwait(false);

            var deferredUntil = await _deferralStore.GetDeferredUntilAsync(manifest.Version.Value, cancellationToken).ConfigureAwait(false);
            // A deferral ending at or before now is ignored. For example, a deferral until 12:00
            // checked exactly at 12:00 yields Available.
            if (deferredUntil is { } until && until > _timeProvider.GetUtcNow())
                return new UpdateCheckResult(UpdateCheckStatus.Deferred, manifest, $"Mise à jour reportée jusqu'au {until:O}.");

            await LogAsync("Check", "Available", manifest.Version.Value, cancellationToken).ConfigureAwait(false);
            return new UpdateCheckResult(UpdateCheckStatus.Available, manifest, "Une mise à jour est disponible.");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            await LogWithoutCancellationAsync("Check", "Cancelled").ConfigureAwait(false);
            throw;
        }
        catch (Exception exception)
        {
            await LogWithoutCancellationAsync("Check", "Failed", exception.GetType().Name).ConfigureAwait(false);
            throw;
        }
    }

    public async Task<VerifiedUpdate> DownloadAndVerifyAsync(UpdateManifest manifest, string destinationDirectory, IProgress<DownloadProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        await LogAsync("Download", "Started", manifest.Version.Value, cancellationToken).ConfigureAwait(false);
        try
        {
            string partialPath = await _packageDownloader.DownloadAsync(manifest.Package, destinationDirectory, progress, cancellationToken).ConfigureAwait(false);
            var info = new FileInfo(partialPath);
            // The size is checked before hashing. A wrong size throws without deleting the
            // downloaded file.
            if (info.Length != manifest.Package.Size) throw new InvalidDataException("Taille du package incorrecte.");

            string actualHash;
            await using (var stream = new FileStream(
                partialPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 128 * 1024,
                useAsync: true))
            {
                // The file is read asynchronously with a 128 KiB buffer to compute the SHA-256
                // digest.
                byte[] actual = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
                actualHash = Convert.ToHexString(actual);
            }
            // Both hashes are compared as bytes, so the letter case of the manifest's hex does not
            // matter. Invalid hex in the manifest throws and is logged as Failed.
            if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(actualHash), Convert.FromHexString(manifest.Package.Sha256)))
            {
                // A hash mismatch deletes the partial file so those bytes are not reused by a
                // later attempt.
                File.Delete(partialPath);
                throw new CryptographicException("L'empreinte SHA-256 du package est invalide.");
            }

            var signature = await _authenticityVerifier.VerifyPackageAsync(manifest, partialPath, cancellationToken).ConfigureAwait(false);
            if (!IsAuthenticityAcceptable(signature.Status))
            {
                File.Delete(partialPath);
                throw new CryptographicException(
                    signature.Status == AuthenticityStatus.Invalid
                        ? "La signature numérique du package est invalide."
                        : "Le package n'est pas signé et la signature est exigée.");
            }

            string finalPath = Path.Combine(destinationDirectory, manifest.Package.FileName);
            // Overwrite replaces any earlier file with the same package file name in the
            // destination.
            File.Move(partialPath, finalPath, overwrite: true);
            await LogAsync("Verify", "Succeeded", manifest.Package.Sha256, cancellationToken).ConfigureAwait(false);
            return new VerifiedUpdate(manifest, finalPath, signature.Status);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // On cancellation the partial file is left on disk so the download can be resumed.
            await LogWithoutCancellationAsync("Download", "Cancelled", "Le fichier .partial est conservé pour reprise.").ConfigureAwait(false);
            throw;
        }
        catch (Exception exception)
        {
            await LogWithoutCancellationAsync("Download", "Failed", exception.GetType().Name).ConfigureAwait(false);
            throw;
        }
    }

    public Task DeferAsync(UpdateManifest manifest, TimeSpan duration, CancellationToken cancellationToken = default)
    {
        // The duration must be strictly positive. Now 10:00 plus two hours stores 12:00, and
        // CheckAsync reports Deferred until that moment has passed.
        if (duration <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(duration));
        return _deferralStore.DeferAsync(manifest.Version.Value, _timeProvider.GetUtcNow().Add(duration), cancellationToken);
    }

    /// <summary>
    /// Stable offers reach every selection, ReleaseCandidate offers reach ReleaseCandidate and Beta
    /// selections, Beta offers reach Beta only, and any other value is refused.
    /// </summary>
    private static bool IsChannelAllowed(UpdateChannel offered, UpdateChannel selected) => offered switch
    {
        UpdateChannel.Stable => true,
        UpdateChannel.ReleaseCandidate => selected is UpdateChannel.ReleaseCandidate or UpdateChannel.Beta,
        UpdateChannel.Beta => selected == UpdateChannel.Beta,
        _ => false
    };

    private async Task<UpdateCheckResult> RejectAsync(string message, CancellationToken cancellationToken)
    {
        await LogAsync("Check", "Rejected", message, cancellationToken).ConfigureAwait(false);
        return UpdateCheckResult.Rejected(message);
    }
    /// <summary>
    /// Unlike the logger in the recovery service, this one does not catch exceptions. Inside the
    /// try blocks, a logger failure is logged as Failed and rethrown.
    /// </summary>
    private Task LogAsync(string operation, string outcome, string? detail, CancellationToken cancellationToken) => _logger.WriteAsync(new UpdateLogEntry(_timeProvider.GetUtcNow(), operation, outcome, detail), cancellationToken);
    // L'annulation a déjà été observée par l'appelant : ce journal est écrit
    // sans son jeton, pour ne pas être annulé à son tour.
    private Task LogWithoutCancellationAsync(string operation, string outcome, string? detail = null) => _logger.WriteAsync(new UpdateLogEntry(_timeProvider.GetUtcNow(), operation, outcome, detail), CancellationToken.None);
}
