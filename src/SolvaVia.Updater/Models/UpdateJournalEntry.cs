using System.Text.Json.Serialization;

namespace SolvaVia.Updater.Models;

/// <summary>
/// The restart-survivable record of an in-flight or concluded update, persisted at
/// <c>%LOCALAPPDATA%\SolvaVia\Updates\update.journal.json</c>. Recovery keys
/// off <see cref="Stage"/>: a journal left in <see cref="UpdateStage.InstallLaunched"/> by a crash is resumed or rolled
/// back by the next recovery pass, and <see cref="StartupAttempts"/> feeds the crash-loop counter.
/// </summary>
public sealed record UpdateJournalEntry(
    [property: JsonPropertyName("stage")] UpdateStage Stage,
    [property: JsonPropertyName("fromVersion")] string? FromVersion,
    [property: JsonPropertyName("toVersion")] string? ToVersion,
    [property: JsonPropertyName("packagePath")] string? PackagePath,
    [property: JsonPropertyName("packageSha256")] string? PackageSha256,
    [property: JsonPropertyName("updatedAtUtc")] DateTimeOffset UpdatedAtUtc,
    [property: JsonPropertyName("startupAttempts")] int StartupAttempts = 0,
    [property: JsonPropertyName("detail")] string? Detail = null);
/// <summary>
/// The last-known-good record retained before an update. Points at a
/// <i>complete</i> application package plus the settings snapshot, and is "keep-able" once an accepted update's
/// health has confirmed for <c>UpdatePolicy.KeepLastKnownGoodUntilHealthyDays</c>.
/// </summary>
public sealed record LastKnownGoodRecord(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("settingsSnapshotJson")] string SettingsSnapshotJson,
    [property: JsonPropertyName("settingsSha256")] string SettingsSha256,
    [property: JsonPropertyName("capturedAtUtc")] DateTimeOffset CapturedAtUtc,
    [property: JsonPropertyName("healthVerifiedAtUtc")] DateTimeOffset HealthVerifiedAtUtc,
    [property: JsonPropertyName("retainedPackagePath")] string? RetainedPackagePath = null);
/// <summary>Outcome of the post-update health verification of touchpoints that do not require a logon session.</summary>
/// <remarks>
/// <para>
/// The client, tray and logon provider are verified from the interactive user session
/// only, so the post-update <i>health</i> phase — which runs under SYSTEM — verifies the server, the service
/// registration, the token-keys directory and crash counters, and leaves the interactive touchpoints to the
/// user-session phase. It moves <c>UpdateStage.AwaitingHealthCheck</c> → <c>UpdateStage.Committed</c> and is
/// <em>required</em> to have passed before <see cref="Models.LastKnownGoodRecord"/> may be discarded.
/// </para>
/// </remarks>
public sealed record PostUpdateHealthResult(
    [property: JsonPropertyName("status")] PostUpdateHealthStatus Status,
    [property: JsonPropertyName("detail")] string Detail,
    [property: JsonPropertyName("failedChecks")] IReadOnlyList<string> FailedChecks)
{
    /// <summary>True only when every SYSTEM-verifiable touchpoint is healthy.</summary>
    public bool MayCommit => Status == PostUpdateHealthStatus.Healthy;

    /// <summary>
    /// Healthy is the only status for which MayCommit is true.
    /// </summary>
    public static PostUpdateHealthResult Healthy(string detail = "") =>
        new(PostUpdateHealthStatus.Healthy, detail, Array.Empty<string>());

    /// <summary>
    /// Unhealthy blocks commit even when no failed checks are given.
    /// </summary>
    public static PostUpdateHealthResult Unhealthy(string detail, params string[] failedChecks) =>
        new(PostUpdateHealthStatus.Unhealthy, detail, failedChecks);

    /// <summary>
    /// Unknown also blocks commit. The recovery service uses it with the exception type name when
    /// the check throws.
    /// </summary>
    public static PostUpdateHealthResult Unknown(string detail) =>
        new(PostUpdateHealthStatus.Unknown, detail, Array.Empty<string>());
}
