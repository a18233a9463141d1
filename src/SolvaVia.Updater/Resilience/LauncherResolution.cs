namespace SolvaVia.Updater.Resilience;

/// <summary>
/// The launcher's interpretation of a persisted activation state.
/// </summary>
public sealed record LauncherResolution(
    LauncherDecision Decision,
    string Version,
    string ExecutablePath,
    string? Diagnostic);
