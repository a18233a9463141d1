/*
 * Enumerations for channels, editions, signature policy, install stages, health, check results and
 * outcomes. Each enum's first member is its 0 value, so an unset field reads as that member.
 */
namespace SolvaVia.Updater.Models;

public enum UpdateChannel
{
    Stable,
    ReleaseCandidate,
    Beta,
}

public enum UpdateEdition
{
    Any,
    Release,
}

/// <summary>
/// The ECDSA verifier returns NotPresent when no package signature is announced. It returns Invalid
/// for a malformed or failing one.
/// </summary>
public enum AuthenticityStatus
{
    NotPresent,
    Valid,
    Invalid,
}

public enum UpdateSignaturePolicy
{
    Required,
    AllowUnsigned,
    VerifyIfConfigured,
    DiagnosticSha256,
}

public enum UpdateStage
{
    Idle,
    Verified,
    Staged,
    PreInstallValidated,
    InstallLaunched,
    AwaitingHealthCheck,
    Committed,
    RolledBack,
    Failed,
}

public enum PostUpdateHealthStatus
{
    Healthy,
    Unhealthy,
    Unknown,
}

public enum UpdateCheckStatus
{
    UpToDate,
    Available,
    Deferred,
    Rejected,
}

public enum UpdateOutcomeStatus
{
    NoUpdateInFlight,
    InstallLaunched,
    Committed,
    InstallFailed,
    RejectedBeforeInstall,
    RolledBack,
    RollbackFailed,
    RefusedVerification,
    RefusedMoreRecentStaged,
}
