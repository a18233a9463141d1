namespace SolvaVia.Updater.Resilience;

/// <summary>
/// Persisted activation state for the versioned application layout.
/// </summary>
public sealed record ApplicationActivationState(
    string ActiveVersion,
    string? PreviousVersion,
    string? PendingVersion,
    ApplicationActivationStage Stage,
    int HealthAttempts,
    DateTimeOffset UpdatedAtUtc,
    string? Detail = null,
    string? LastKnownGoodVersion = null,
    int Revision = 0,
    string? LegacyExecutableRelativePath = null,
    bool ActiveIsLegacy = false)
{
    /// <summary>
    /// True when a legacy executable has been provisioned as a fallback.
    /// </summary>
    public bool HasLegacyFallback => !string.IsNullOrWhiteSpace(LegacyExecutableRelativePath);

    /// <summary>
    /// Version the launcher should resolve for the next application launch.
    /// </summary>
    public string VersionToLaunch => ActiveVersion;

    /// <summary>
    /// True once a last-known-good version has been recorded.
    /// </summary>
    public bool HasVerifiedFallback => !string.IsNullOrWhiteSpace(LastKnownGoodVersion);

    /// <summary>
    /// Builds the first persisted state: Idle, with no previous or pending version, and Revision 1
    /// rather than the record default of 0. No last-known-good version or legacy path is set, so
    /// both fallback properties start out false.
    /// </summary>
    public static ApplicationActivationState Initial(string version, DateTimeOffset now) =>
        new(
            ActiveVersion: version,
            PreviousVersion: null,
            PendingVersion: null,
            Stage: ApplicationActivationStage.Idle,
            HealthAttempts: 0,
            UpdatedAtUtc: now,
            Revision: 1);
}
