namespace SolvaVia.Infrastructure.HardwareSecurity;

internal sealed record WindowsWebAuthnRegistrationResponse(
    byte[] CredentialId,
    byte[] AttestationObject,
    uint UsedTransport);
