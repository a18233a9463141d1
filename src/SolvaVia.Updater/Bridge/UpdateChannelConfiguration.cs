using System.Reflection;

namespace SolvaVia.Updater.Bridge;

/// <summary>
/// The update channel a build talks to: its name, the manifest address (the signature sits beside it as
/// <c>manifest.sig</c>) and the release public key (SubjectPublicKeyInfo, Base64). Without both key and address
/// the channel is disabled.
/// </summary>
public sealed class UpdateChannelConfiguration
{
    private UpdateChannelConfiguration(bool enabled, bool isTest, string channel, string instanceId, string? publicKey, Uri? manifestAddress)
    {
        Enabled = enabled;
        IsTest = isTest;
        Channel = channel;
        InstanceId = instanceId;
        PublicKeySpkiBase64 = publicKey;
        ManifestAddress = manifestAddress;
    }

    public bool Enabled { get; }
    public bool IsTest { get; }
    public string Channel { get; }
    public string InstanceId { get; }
    public string? PublicKeySpkiBase64 { get; }
    public Uri? ManifestAddress { get; }
    public Uri? SignatureAddress => ManifestAddress is null ? null : new Uri(ManifestAddress, "manifest.sig");

    /// <summary>The local test channel (<see cref="BridgePolicy"/>); a test may name its own local manifest address.</summary>
    public static UpdateChannelConfiguration ForTest(string publicKeySpkiBase64, Uri? manifestAddress = null) =>
        new(true, true, BridgePolicy.Channel, BridgePolicy.InstanceId, publicKeySpkiBase64, manifestAddress ?? new Uri(BridgePolicy.ManifestAddress));

    internal static UpdateChannelConfiguration FromBuild(string? channel, string? publicKey, string? manifestAddress)
    {
        // A missing or blank channel means STABLE; any other value is kept as given.
        channel = string.IsNullOrWhiteSpace(channel) ? "STABLE" : channel;
        bool isTest = channel == BridgePolicy.Channel;
        // Both are required: a blank key or a relative or malformed address disables updates. The
        // key is not checked as Base64 here.
        bool enabled = !string.IsNullOrWhiteSpace(publicKey) && Uri.TryCreate(manifestAddress, UriKind.Absolute, out _);
        // Only the test channel uses BridgePolicy.InstanceId; every other channel uses "SolvaVia".
        // A disabled channel carries neither key nor address.
        return new(enabled, isTest, channel, isTest ? BridgePolicy.InstanceId : "SolvaVia",
            enabled ? publicKey : null, enabled ? new Uri(manifestAddress!) : null);
    }

    /// <summary>A resource named by the manifest must come from the manifest's own origin.</summary>
    public Uri? ValidateResourceUri(string? address)
    {
        if (address is null) return null;
        // The path may differ, but scheme, host and port must match the manifest. User info, query
        // and fragment are refused. A null address returns null, not an error.
        if (ManifestAddress is null || !Uri.TryCreate(address, UriKind.Absolute, out Uri? uri)
            || uri.Scheme != ManifestAddress.Scheme || uri.Host != ManifestAddress.Host || uri.Port != ManifestAddress.Port
            || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0 || uri.Query.Length != 0)
            throw new InvalidDataException("URL_REJECTED");
        return uri;
    }
}

/// <summary>
/// The channel this build carries, from the Updater assembly's metadata (set at build time with
/// <c>-p:SolvaViaUpdatePublicKeySpkiBase64=... -p:SolvaViaUpdateManifestAddress=...</c>, optionally
/// <c>-p:SolvaViaUpdateChannel=...</c>). A build without them has updates disabled.
/// </summary>
public static class UpdateBuildConfiguration
{
    /// <summary>
    /// Read once, on first use, and shared for the life of the process.
    /// </summary>
    public static UpdateChannelConfiguration Current { get; } = Load(typeof(UpdateBuildConfiguration).Assembly);

    private static UpdateChannelConfiguration Load(Assembly assembly)
    {
        // The first attribute with the key wins. A missing key gives null, which FromBuild treats
        // as unset.
        string? Read(string key) => assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value;
        return UpdateChannelConfiguration.FromBuild(
            Read("SolvaViaUpdateChannel"), Read("SolvaViaUpdatePublicKeySpkiBase64"), Read("SolvaViaUpdateManifestAddress"));
    }
}
