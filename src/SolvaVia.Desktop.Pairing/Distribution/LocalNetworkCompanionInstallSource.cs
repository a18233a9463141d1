namespace SolvaVia.Desktop.Pairing.Distribution;

/// <summary>
/// The built-in install source for this PC's own network: it is available whenever the
/// staged APK exists and simply points at the already-running LAN pairing host's APK route.
/// Even when this host isn't reachable from the companion device (client isolation, firewall),
/// the Local Browser Companion still works end to end over that same host.
/// </summary>
public sealed class LocalNetworkCompanionInstallSource : ICompanionInstallSource
{
    /// <summary>The LAN host route that serves the staged APK.</summary>
    public const string ApkRoute = "/install/companion.apk";

    private readonly string _apkFilePath;

    public LocalNetworkCompanionInstallSource(string apkFilePath)
    {
        _apkFilePath = apkFilePath;
    }

    /// <summary>The concrete APK the LAN host serves.</summary>
    public string ApkFilePath => _apkFilePath;

    public Task<CompanionInstallSourceResult> ResolveAsync(
        string lanHost,
        int lanPort,
        CancellationToken cancellationToken = default)
    {
        // Checked on every call, not in the constructor, so an APK staged after construction
        // becomes available without rebuilding this source.
        if (!File.Exists(_apkFilePath))
        {
            return Task.FromResult(
                new CompanionInstallSourceResult(false, null, "ApkNotFound"));
        }

        return Task.FromResult(new CompanionInstallSourceResult(
            true,
            $"http://{lanHost}:{lanPort}{ApkRoute}",
            null));
    }
}
