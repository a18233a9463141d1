/*
 * Checks update material before it is installed. ManifestVerifier checks an ECDSA signature over
 * the raw manifest bytes first, then parses and range-checks the manifest. PackageFiles unpacks a
 * package zip into a new staging folder, reads its bridge-payload.json inventory and compares the
 * extracted files and their SHA-256 hashes with that inventory. BridgePolicy holds the shared
 * rules: strict version syntax, loopback URL checks, reparse-point rejection along a path and
 * confinement of relative names under a root. Failures surface as InvalidDataException carrying a
 * code string.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using SolvaVia.Updater.Models;

namespace SolvaVia.Updater.Bridge;

public static class BridgePolicy
{
    public const string Channel = "LOCAL_TEST";
    public const string InstanceId = "ReleaseUpdateBridge-R1-73dcb15c";
    public const string ManifestAddress = "http://127.0.0.1:47821/stable/manifest.json";
    public const string SignatureAddress = "http://127.0.0.1:47821/stable/manifest.sig";
    public const long MaximumPackageBytes = 512L * 1024 * 1024;
    public static SemanticVersion Version(string? value)
    {
        // Only three dot-separated decimal parts, with no leading zeros or suffix and at most 64
        // characters, are accepted: "1.2.3" passes, while "1.02.3" and "1.2.3-beta" throw.
        if (value is null || value.Length > 64 || !System.Text.RegularExpressions.Regex.IsMatch(value, @"\A(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\z"))
            throw new InvalidDataException("VERSION_INVALID");
        return SemanticVersion.Parse(value);
    }
    public static Uri ValidateUri(string address)
    {
        // The scheme, host and port must match exactly, and credentials, a query or a fragment are
        // rejected; any failure throws instead of returning null.
        if (!Uri.TryCreate(address, UriKind.Absolute, out Uri? uri) || uri.Scheme != "http" || uri.Host != "127.0.0.1" || uri.Port != 47821 || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0 || uri.Query.Length != 0)
            throw new InvalidDataException("URL_REJECTED");
        return uri;
    }
    public static string Hash(string file)
    {
        using FileStream stream = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
    public static void NoLinks(string path)
    {
        // Walks from the full path up through each parent to the root and tests only entries that
        // exist, so the final path need not exist yet.
        for (string? current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("REPARSE_POINT_REJECTED");
    }
    public static string Child(string root, string relative)
    {
        // For example, "bin/app.dll" passes, but "bin//app.dll", "bin/../x", "a\\b" and "c:x" all
        // throw.
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(':') || relative.Contains('\\') || relative.Split('/').Any(p => p is "" or "." or ".." || p.EndsWith('.') || p.EndsWith(' ')))
            throw new InvalidDataException("PATH_REJECTED");
        string full = Path.GetFullPath(Path.Combine(root, relative));
        // After normalisation the result must start with the root plus a separator, so it can
        // never be the root itself.
        if (!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("PATH_ESCAPE");
        NoLinks(full);
        return full;
    }
    /// <summary>
    /// The Web defaults match property names without regard to case, and an unknown member makes
    /// deserialisation throw.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow, WriteIndented = true };
}

public sealed record BridgeManifest(
    int SchemaVersion,
    string Product,
    string Channel,
    string LatestVersion,
    DateTimeOffset PublishedAt,
    string DownloadUrl,
    string Sha256,
    long Size,
    string? ReleaseNotesUrl,
    string Urgency,
    string? MinimumSupportedVersion = null);

public sealed class VerifiedOffer
{
    internal VerifiedOffer(BridgeManifest manifest, byte[] bytes, byte[] signature)
    {
        Manifest = manifest;
        Bytes = bytes;
        Signature = signature;
    }
    public BridgeManifest Manifest { get; }
    internal byte[] Bytes { get; }
    internal byte[] Signature { get; }
}

public sealed class ManifestVerifier
{
    private readonly UpdateChannelConfiguration _configuration;
    private readonly string _publicKey;
    public ManifestVerifier(string publicKey) : this(UpdateChannelConfiguration.ForTest(publicKey)) { }
    public ManifestVerifier(UpdateChannelConfiguration configuration)
    {
        _configuration = configuration;
        if (!configuration.Enabled || string.IsNullOrWhiteSpace(configuration.PublicKeySpkiBase64))
            throw new InvalidOperationException("UPDATE_CHANNEL_DISABLED");
        _publicKey = configuration.PublicKeySpkiBase64!;
    }
    public VerifiedOffer Verify(byte[] bytes, byte[] signature)
    {
        // Sizes are checked before any crypto runs; 64 bytes is the fixed two-32-byte-halves
        // signature form for a 256-bit key.
        if (bytes.Length is > 65536 or 0 || signature.Length != 64)
            throw new InvalidDataException("SIGNATURE_INVALID");
        using ECDsa key = ECDsa.Create();
        byte[] publicKeyBytes = Convert.FromBase64String(_publicKey);
        key.ImportSubjectPublicKeyInfo(publicKeyBytes, out int consumed);
        // The whole encoded key must be consumed, it must be 256-bit on the curve the fixed OID
        // names, and it must verify the bytes exactly as received; parsing starts only after this.
        if (consumed != publicKeyBytes.Length || key.KeySize != 256 || key.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7" || !key.VerifyData(bytes, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            throw new InvalidDataException("SIGNATURE_INVALID");

        using JsonDocument document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 8 });
        // Compares the count of distinct top-level names with the total count, so a repeated
        // property name is rejected; nested objects are not checked here.
        if (document.RootElement.ValueKind != JsonValueKind.Object || document.RootElement.EnumerateObject().Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() != document.RootElement.EnumerateObject().Count())
            throw new InvalidDataException("MANIFEST_INVALID");
        BridgeManifest manifest = JsonSerializer.Deserialize<BridgeManifest>(bytes, BridgePolicy.Json) ?? throw new InvalidDataException("MANIFEST_INVALID");
        // PublishedAt may be at most ten minutes ahead of the local clock, and Channel is compared
        // with the configured channel, not with BridgePolicy.Channel.
        if (manifest.SchemaVersion != 1 || manifest.Product != "SolvaVia" || manifest.Channel != _configuration.Channel || manifest.PublishedAt == default || manifest.PublishedAt > DateTimeOffset.UtcNow.AddMinutes(10) || manifest.Size is <= 0 or > BridgePolicy.MaximumPackageBytes || manifest.Sha256 is null || !System.Text.RegularExpressions.Regex.IsMatch(manifest.Sha256, @"\A[0-9A-Fa-f]{64}\z") || manifest.Urgency is not ("NORMAL" or "CRITICAL"))
            throw new InvalidDataException("MANIFEST_INVALID");
        BridgePolicy.Version(manifest.LatestVersion);
        if (manifest.MinimumSupportedVersion is not null) BridgePolicy.Version(manifest.MinimumSupportedVersion);
        _configuration.ValidateResourceUri(manifest.DownloadUrl);
        _configuration.ValidateResourceUri(manifest.ReleaseNotesUrl);
        // Copies of both arrays are stored, so later changes to the caller's buffers cannot alter
        // the verified offer.
        return new VerifiedOffer(manifest, bytes.ToArray(), signature.ToArray());
    }
}

public sealed record PayloadInventory(int SchemaVersion, string Version, Dictionary<string, string> Files);

public static class PackageFiles
{
    public static PayloadInventory Inventory(string directory)
    {
        PayloadInventory inventory = JsonSerializer.Deserialize<PayloadInventory>(File.ReadAllText(Path.Combine(directory, "bridge-payload.json")), BridgePolicy.Json) ?? throw new InvalidDataException("PAYLOAD_INVALID");
        // The inventory must list between 5 and 5000 files, and it must include both SolvaVia.exe
        // and SolvaVia.dll.
        if (inventory.SchemaVersion != 1 || inventory.Files.Count is < 5 or > 5000) throw new InvalidDataException("PAYLOAD_INVALID");
        BridgePolicy.Version(inventory.Version);
        if (!inventory.Files.ContainsKey("SolvaVia.exe") || !inventory.Files.ContainsKey("SolvaVia.dll")) throw new InvalidDataException("PAYLOAD_INVALID");
        return inventory;
    }
    public static void VerifyTree(string directory, PayloadInventory inventory)
    {
        BridgePolicy.NoLinks(directory);
        // Paths are made relative with forward slashes to match the inventory keys, and the
        // inventory file itself is left out of the comparison.
        var actual = Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories).Select(p => Path.GetRelativePath(directory, p).Replace('\\', '/')).Where(p => p != "bridge-payload.json").ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!actual.SetEquals(inventory.Files.Keys)) throw new InvalidDataException("INVENTORY_MISMATCH");
        // Each key is resolved again through Child, so a key that escapes the folder or crosses a
        // link fails before hashing; hex digits are compared without regard to case.
        foreach ((string relative, string hash) in inventory.Files)
            if (!string.Equals(BridgePolicy.Hash(BridgePolicy.Child(directory, relative)), hash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("INSTALLED_HASH_MISMATCH");
    }
    public static PayloadInventory Extract(string zip, string destination, string expectedVersion)
    {
        // The staging folder must not exist yet, so no leftover file can join the tree and
        // ExtractToFile never meets an existing target.
        if (Directory.Exists(destination)) throw new InvalidDataException("STAGING_EXISTS");
        BridgePolicy.NoLinks(destination);
        Directory.CreateDirectory(destination);
        using ZipArchive archive = ZipFile.OpenRead(zip);
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        if (archive.Entries.Count > 5000) throw new InvalidDataException("ZIP_TOO_LARGE");
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            if (entry.FullName.EndsWith('/')) continue;
            // Rejects a name repeated without regard to case, an entry whose Unix mode in the high
            // 16 bits marks a symbolic link, and an entry carrying the Windows reparse-point
            // attribute bit.
            if (!names.Add(entry.FullName) || (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000 || (entry.ExternalAttributes & 0x0400) != 0) throw new InvalidDataException("ZIP_ENTRY_REJECTED");
            // Declared uncompressed sizes are summed across entries and capped at 1,610,612,736
            // bytes for the whole archive.
            total += entry.Length; if (total > 1610612736) throw new InvalidDataException("ZIP_TOO_LARGE");
            string target = BridgePolicy.Child(destination, entry.FullName);
            string top = entry.FullName.Split('/')[0];
            // Top-level names that BridgeLayout uses for its own folders and test marker, and .pem
            // or .pfx files, may not appear in a package.
            if (new[] { "UserData", "Updates", "Backups", "Updater", "release-bridge-test.marker" }.Contains(top, StringComparer.OrdinalIgnoreCase) || entry.FullName.EndsWith(".pem", StringComparison.OrdinalIgnoreCase) || entry.FullName.EndsWith(".pfx", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("NON_APPLICATION_FILE");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target);
        }
        // The inventory is read from the extracted tree itself. Its version must equal the
        // expected string exactly, and the files must then match it.
        PayloadInventory inventory = Inventory(destination);
        if (inventory.Version != expectedVersion) throw new InvalidDataException("PAYLOAD_VERSION_MISMATCH");
        VerifyTree(destination, inventory);
        return inventory;
    }
}
