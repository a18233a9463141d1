namespace SolvaVia.Desktop.Pairing.Distribution;

/// <summary>
/// Outcome of trying to resolve a location where the Companion App installer can be
/// downloaded from during the pairing flow. When <see cref="IsAvailable"/> is false,
/// the pairing UI should still function using the Local Browser Companion; only the
/// installation step offers no download link.
/// </summary>
public readonly record struct CompanionInstallSourceResult(
    bool IsAvailable,
    string? DownloadUrl,
    string? UnavailableReason);
