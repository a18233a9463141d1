/*
 * Enums for launch mode, credential setup, verification and store status, authentication factor
 * families, provider types and session state. Each member has an explicit number, so its integer
 * value stays the same if members are reordered.
 */
namespace SolvaVia.Core.Enums;

public enum ApplicationLaunchMode
{
    /// <summary>
    /// Manual is 0, so it is the default value of an uninitialised ApplicationLaunchMode.
    /// </summary>
    Manual = 0,

    WindowsStartup = 1,
}

public enum CredentialStatus
{
    NotInitialized = 0,
    Ready = 1,
    Corrupted = 2,
    StoreUnavailable = 3,
    UnsupportedVersion = 4,
}

public enum CredentialInitializationStatus
{
    Created = 0,
    AlreadyInitialized = 1,
    ConfirmationMismatch = 2,
    PolicyRejected = 3,
    StoreCorrupted = 4,
    StoreUnavailable = 5,
    Cancelled = 6,
}

public enum CredentialVerificationStatus
{
    Success = 0,
    NotInitialized = 1,
    InvalidPassword = 2,
    TemporarilyBlocked = 3,
    Cancelled = 4,
    StoreCorrupted = 5,
    StoreUnavailable = 6,
    UnsupportedVersion = 7,
}

public enum CredentialStoreReadStatus
{
    Success = 0,
    Missing = 1,
    Corrupted = 2,
    Unavailable = 3,
}

public enum AuthenticationFactorFamily
{
    Password = 0,
    WindowsHello = 1,
    Fido2 = 2,
    RecoveryMedia = 3,
    TrustedDevice = 4,
}

public enum AuthenticationProviderType
{
    Password = 0,
    WindowsHello = 1,
    YubiKey = 2,
    Nfc = 3,
    Biometrics = 4,
    RecoveryMedia = 5,
}

public enum AuthenticationSessionState
{
    Pending = 0,
    Satisfied = 1,
    Expired = 2,
}
