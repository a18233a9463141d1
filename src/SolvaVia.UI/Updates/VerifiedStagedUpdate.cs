/*
 * Opens an update job staged on disk and checks it before use: the job folder path, a signed
 * manifest, the installed version and the package archive must all agree, otherwise an
 * InvalidDataException carrying a code is thrown. A successful Open keeps package.zip open with
 * read-only sharing for the object's lifetime, so no one can open it for writing until Dispose.
 */
using System.IO;
using SolvaVia.Updater.Bridge;

namespace SolvaVia.UI.Updates;

/// <summary>Voie administrateur exacte lue depuis un job reel produit par le service.</summary>
internal sealed class VerifiedStagedUpdate : IDisposable
{
    private readonly FileStream _archive;
    private bool _disposed;

    private VerifiedStagedUpdate(
        BridgeLayout layout,
        string job,
        string currentVersion,
        VerifiedOffer offer,
        FileStream archive)
    {
        Root = layout.Root;
        Job = job;
        CurrentVersion = currentVersion;
        Offer = offer;
        _archive = archive;
    }

    internal string Root { get; }

    internal string Job { get; }

    internal string JobId => Path.GetFileName(Job);

    internal string CurrentVersion { get; }

    internal VerifiedOffer Offer { get; }

    internal bool IsOpen => !_disposed && !_archive.SafeFileHandle.IsClosed;

    internal static VerifiedStagedUpdate Open(
        BridgeLayout layout,
        string job,
        string currentVersion,
        VerifiedOffer expectedOffer)
    {
        string jobId = Path.GetFileName(job);
        // The folder name must be a GUID in its 32-digit form, and the full path must equal that
        // name under the updates folder, so a job anywhere else is refused.
        if (!Guid.TryParseExact(jobId, "N", out _)
            || !string.Equals(
                Path.GetFullPath(job),
                BridgePolicy.Child(layout.Updates, jobId),
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("UPDATE_JOB_MISMATCH");

        string manifest = BridgePolicy.Child(job, "manifest.json");
        string signature = BridgePolicy.Child(job, "manifest.sig");
        long manifestSize = new FileInfo(manifest).Length;
        // Sizes are checked before reading, so an empty manifest, one over 64 KiB, or a signature
        // that is not exactly 64 bytes fails without being loaded.
        if (manifestSize <= 0 || manifestSize > 64 * 1024
            || new FileInfo(signature).Length != 64)
            throw new InvalidDataException("UPDATE_PROOF_INVALID");
        VerifiedOffer offer = new ManifestVerifier(layout.Configuration).Verify(
            File.ReadAllBytes(manifest),
            File.ReadAllBytes(signature));
        // The offer must be the one expected, the installed package must still be at
        // currentVersion, and the offered version must be strictly newer.
        if (offer.Manifest != expectedOffer.Manifest
            || PackageFiles.Inventory(layout.Current).Version != currentVersion
            || BridgePolicy.Version(offer.Manifest.LatestVersion)
                <= BridgePolicy.Version(currentVersion))
            throw new InvalidDataException("UPDATE_VERSION_OR_OFFER_MISMATCH");

        FileStream archive = new(
            BridgePolicy.Child(job, "package.zip"),
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);
        try
        {
            if (archive.Length != offer.Manifest.Size
                || !string.Equals(
                    Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(archive)),
                    offer.Manifest.Sha256,
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("UPDATE_ARCHIVE_MISMATCH");
            // Hashing read the stream to its end, so it is rewound for whoever reads the archive
            // next.
            archive.Position = 0;
            return new VerifiedStagedUpdate(layout, job, currentVersion, offer, archive);
        }
        catch
        {
            archive.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _archive.Dispose();
    }
}
