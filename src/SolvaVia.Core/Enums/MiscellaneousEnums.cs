/*
 * Enums for blur strength, event severity from Trace up to Critical, and exit outcome, where
 * Cancelled is 0 and so is the default.
 */
namespace SolvaVia.Core.Enums;

public enum BlurIntensity
{
    None = 0,
    Light = 1,
    Medium = 2,
    Strong = 3,
}

public enum ApplicationEventLevel
{
    Trace = 0,
    Debug = 1,
    Information = 2,
    Warning = 3,
    Error = 4,
    Critical = 5,
}

public enum ApplicationExitResult
{
    Cancelled = 0,
    Completed = 1,
    Failed = 2,
    AuthenticationFailed = 3,
    AlreadyInProgress = 4,
}
