namespace SolreVan.TrustedDeviceProtocol.SecureChannel;

/// <summary>
/// Encryption-wrapped control request sent over the authenticated session.
/// </summary>
public enum CompanionCommand
{
    Unlock = 0,
    Lock = 1,
    RequestStatus = 2,
    RequestDevices = 3,
    RequestUnlockAuthorization = 4,
    ReportBiometricCapability = 5
}

/// <summary>
/// Capability bitset granted to a companion during pairing. Capabilities are
/// additive only; there is no denial bitset and no implicit force-unlock.
/// </summary>
[Flags]
public enum CompanionPermissions
{
    None = 0,
    Unlock = 1 << 0,
    ViewProtectionStatus = 1 << 1,
    Lock = 1 << 2,
    ViewDevices = 1 << 3
}

public enum CompanionProtectionState
{
    Unknown = 0,
    Protected = 1,
    Paused = 2,
    Stopped = 3
}

public enum CompanionTrustState
{
    Unknown = 0,
    Active = 1,
    Suspended = 2,
    Revoked = 3
}

public enum CompanionProtectionLevel
{
    Standard = 0,
    Biometric = 1
}

public enum TrustedDeviceAuthorizationRequirement
{
    Standard = 0,
    Biometric = 1
}

/// <summary>
/// Web session resume outcome.
/// </summary>
public enum SessionResumeOutcome
{
    Resumed = 0,
    UnknownDevice = 1,
    TokenInvalidSignature = 2,
    TokenExpired = 3,
    TokenRevoked = 4,
    TokenDeviceMismatch = 5,
    ProofInvalid = 6
}

public static class SessionResumeErrorCodes
{
    public const string DeviceSuspended = "DEVICE_SUSPENDED";
    public const string DeviceRevoked = "DEVICE_REVOKED";
    public const string SessionExpired = "SESSION_EXPIRED";
}
