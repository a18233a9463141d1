/*
 * Records for a stored security key credential; the descriptor adds a label and capability flags,
 * with user handle and counter defaulting to empty and zero.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

public sealed record HardwareSecurityKeyCredential(
    string CredentialIdBase64,
    string PublicKeyBase64,
    string UserHandleBase64,
    uint SignatureCounter);

public sealed record HardwareSecurityKeyDescriptor(
    string CredentialIdBase64,
    string PublicKeyBase64,
    string AuthenticatorLabel,
    HardwareSecurityKeyCapability Capabilities,
    string UserHandleBase64 = "",
    uint SignatureCounter = 0);
