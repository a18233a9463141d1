/*
 * Records that carry a hardware security key enrollment request, including the challenge bytes and
 * optional excluded credential IDs, its outcome with an optional descriptor, and what the platform
 * supports.
 */
namespace SolvaVia.Core.Models;

public sealed record HardwareSecurityKeyEnrollmentRequest(
    string RelyingPartyId,
    string RelyingPartyName,
    string UserHandleBase64,
    string UserName,
    string UserDisplayName,
    byte[] Challenge,
    IReadOnlyList<string>? ExcludedCredentialIdsBase64 = null);

/// <summary>
/// IsCanceled defaults to false, so a cancellation has to be set explicitly.
/// </summary>
public sealed record HardwareSecurityKeyEnrollmentResult(
    bool Succeeded,
    HardwareSecurityKeyDescriptor? Descriptor,
    string Message,
    bool IsCanceled = false);

public sealed record HardwareSecurityKeyPlatformAvailability(
    bool IsSupported,
    Enums.HardwareSecurityKeyCapability Capabilities,
    string Message);
