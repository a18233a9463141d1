/*
 * Constant component names used as health keys, each equal to its member name, so callers share
 * one spelling instead of repeating literals.
 */
namespace SolvaVia.Services.Health;

public static class HealthComponents
{
    public const string Startup = "Startup";
    public const string LockPath = "LockPath";
    public const string UnlockPath = "UnlockPath";
    public const string PreLockSafety = "PreLockSafety";
    public const string AdaptiveTrustSession = "AdaptiveTrustSession";
    public const string RecoveryMedia = "RecoveryMedia";
    public const string TrustedDevice = "TrustedDevice";
    public const string Tunnel = "Tunnel";
    public const string Update = "Update";
    public const string Configuration = "Configuration";
    public const string ChildProcesses = "ChildProcesses";
    public const string Entitlement = "Entitlement";
    public const string SafeExitReadiness = "SafeExitReadiness";
}
