namespace SolvaVia.Desktop.Pairing.Distribution;

/// <summary>
/// Where the Companion App installer (an APK, for this slice) can be downloaded from
/// during the pairing flow: the owner's own deployment/distribution URL when one is
/// configured, otherwise the already-running LAN pairing host. This seam lets a test
/// exercise both branches without touching Hosting or the real app wiring.
/// </summary>
public interface ICompanionInstallSource
{
    /// <summary>
    /// lanHost and lanPort identify the running LAN pairing host, the fallback when no distribution
    /// URL is configured.
    /// </summary>
    Task<CompanionInstallSourceResult> ResolveAsync(
        string lanHost,
        int lanPort,
        CancellationToken cancellationToken = default);
}
