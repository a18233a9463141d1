/*
 * Request and result records for a security key assertion; the result's credential id and
 * signature counter default to null and zero.
 */
using System.Collections.Generic;

namespace SolvaVia.Core.Models;

public sealed record HardwareSecurityKeyAssertionRequest(
    string RelyingPartyId,
    IReadOnlyList<HardwareSecurityKeyCredential> Credentials,
    byte[] Challenge);

public sealed record HardwareSecurityKeyAssertionResult(
    bool Succeeded,
    string Message,
    string? CredentialIdBase64 = null,
    uint SignatureCounter = 0,
    bool IsCanceled = false);
