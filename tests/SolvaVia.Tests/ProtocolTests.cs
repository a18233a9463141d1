/*
 * Runs the device pairing, trust-token and LAN beacon protocols end to end with real signing and
 * key-exchange keys. Each pairing case gets a fresh exchange from BeginPairing: the desktop builds
 * a challenge, the challenge passes through its QR payload, and the companion answers it. The
 * desktop session then judges that answer. Altered copies a response with a new ephemeral key or
 * proof signature, so a test can show the proof binds those fields. Every time used is an offset
 * from the fixed Now, so the expiry results never depend on the real clock.
 */
using System.Text;
using SolreVan.SharedSecuritySDK.Derivation;
using SolreVan.SharedSecuritySDK.KeyExchange;
using SolreVan.SharedSecuritySDK.Signatures;
using SolreVan.TrustedDeviceProtocol.DeviceIdentity;
using SolreVan.TrustedDeviceProtocol.Discovery;
using SolreVan.TrustedDeviceProtocol.Pairing;
using SolreVan.TrustedDeviceProtocol.Revocation;
using SolreVan.TrustedDeviceProtocol.Tokens;

namespace SolvaVia.Tests;

public sealed class ProtocolTests
{
    /// <summary>
    /// Fixed clock value: each issue, broadcast and check time below is derived from it.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 10, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// xUnit builds a new class instance per test, so every test gets fresh desktop and companion
    /// identity keys.
    /// </summary>
    private readonly DeviceSigningKey _desktop = DeviceSigningKey.Create();
    private readonly DeviceSigningKey _companion = DeviceSigningKey.Create();

    /// <summary>
    /// Takes the desktop half up to the point where it waits for a response, and runs the whole
    /// companion half. The challenge goes through ToQrPayload and FromQrPayload, so the companion
    /// works only from what a scan would carry. The companion's derived keys are returned so the
    /// caller can compare them with the desktop's.
    /// </summary>
    private (PairingSession Desktop, PairingResponse Response, SessionKeyMaterial CompanionKeys) BeginPairing()
    {
        var desktopEphemeral = EphemeralKeyExchange.Create();
        var challenge = PairingChallengeFactory.Create(_desktop, desktopEphemeral, "127.0.0.1", 47291, Now);
        var desktopSide = PairingSession.Start(challenge, desktopEphemeral);
        var scanned = PairingChallenge.FromQrPayload(challenge.ToQrPayload());
        // The companion ephemeral key is disposed when this method returns, after Begin has used
        // it. The desktop ephemeral key is handed to the session and is not disposed here.
        using var companionEphemeral = EphemeralKeyExchange.Create();
        var (response, keys) = CompanionPairingHandshake.Begin(
            scanned, _companion, companionEphemeral, Guid.NewGuid(), "Phone", DevicePlatform.Android);
        return (desktopSide, response, keys);
    }

    /// <summary>
    /// Copies every field of the response except the companion ephemeral public key and the proof
    /// signature, which the caller supplies.
    /// </summary>
    private static PairingResponse Altered(PairingResponse response, string ephemeralPublicKeyBase64, string proofBase64) => new()
    {
        PairingId = response.PairingId,
        DeviceId = response.DeviceId,
        DisplayName = response.DisplayName,
        Platform = response.Platform,
        CompanionIdentityPublicKeyBase64 = response.CompanionIdentityPublicKeyBase64,
        CompanionEphemeralPublicKeyBase64 = ephemeralPublicKeyBase64,
        ProofOfPossessionSignatureBase64 = proofBase64,
    };

    [Fact]
    public void Pairing_GivesBothSidesTheSameKeys_AndRefusesTamperingAndExpiry()
    {
        // Honest run, processed 10 seconds after Now: both directional keys must match on the two
        // sides.
        var (desktop, response, companionKeys) = BeginPairing();
        var pending = desktop.ProcessResponse(response, Now.AddSeconds(10));
        Assert.Equal(companionKeys.DesktopToCompanionKey, pending.SessionKeys.DesktopToCompanionKey);
        Assert.Equal(companionKeys.CompanionToDesktopKey, pending.SessionKeys.CompanionToDesktopKey);

        var (tamperedSide, tamperedResponse, _) = BeginPairing();
        // A signature over arbitrary bytes by an unrelated new key, so it cannot verify as the
        // companion's proof.
        var forged = DeviceSigningKey.Create().Sign(Encoding.UTF8.GetBytes("forged"));
        Assert.Throws<PairingException>(() => tamperedSide.ProcessResponse(
            Altered(tamperedResponse, tamperedResponse.CompanionEphemeralPublicKeyBase64, Convert.ToBase64String(forged)), Now));

        var (swappedSide, swappedResponse, _) = BeginPairing();
        // Replaces the ephemeral key with a third party's key and keeps the genuine proof. The
        // test expects a refusal, which shows the proof covers the ephemeral key.
        using var interceptor = EphemeralKeyExchange.Create();
        Assert.Throws<PairingException>(() => swappedSide.ProcessResponse(
            Altered(swappedResponse, interceptor.ExportPublicKeyBase64(), swappedResponse.ProofOfPossessionSignatureBase64), Now));

        var (lateSide, lateResponse, _) = BeginPairing();
        // The untouched response processed three minutes after Now is expected to be refused as
        // too late.
        Assert.Throws<PairingException>(() => lateSide.ProcessResponse(lateResponse, Now.AddMinutes(3)));
    }

    [Fact]
    public async Task TrustToken_ValidatesUntilExpiredRevokedOrTampered()
    {
        var deviceId = Guid.NewGuid();
        var revocations = new InMemoryRevocationStore();
        var publicKey = _desktop.ExportPublicKeyBase64();
        // The token is round-tripped through JSON, so validation sees only the serialized fields.
        var token = TrustToken.FromJson(TrustTokenIssuer.Issue(_desktop, deviceId, TrustDuration.Hour1, Now).ToJson());

        Assert.Equal(TrustTokenValidationResult.Valid, await TrustTokenValidator.ValidateAsync(token, publicKey, revocations, Now));
        Assert.Equal(TrustTokenValidationResult.Expired, await TrustTokenValidator.ValidateAsync(token, publicKey, revocations, Now.AddHours(2)));
        // Same fields except a new DeviceId, so the original signature no longer matches the
        // content.
        var tampered = new TrustToken { DeviceId = Guid.NewGuid(), Scope = token.Scope, IssuedAt = token.IssuedAt, ExpiresAt = token.ExpiresAt, SignatureBase64 = token.SignatureBase64 };
        Assert.Equal(TrustTokenValidationResult.InvalidSignature, await TrustTokenValidator.ValidateAsync(tampered, publicKey, revocations, Now));
        // After the token's own device is revoked, the untouched and otherwise valid token reports
        // Revoked.
        await revocations.RevokeAsync(deviceId, Now);
        Assert.Equal(TrustTokenValidationResult.Revoked, await TrustTokenValidator.ValidateAsync(token, publicKey, revocations, Now));
    }

    [Fact]
    public void LanBeacon_Verifies_AndAForgedOneDoesNot()
    {
        // Round-tripped through its payload and checked 5 seconds after broadcast.
        var beacon = LocalBeacon.FromPayload(LocalBeacon.Create(_desktop, "Bureau", "127.0.0.1", 47291, Now).ToPayload());
        Assert.True(beacon.IsAuthentic(_desktop.ExportPublicKeyBase64(), Now.AddSeconds(5)));

        // Copies every field but Host, reusing the original signature.
        var forged = new LocalBeacon
        {
            DesktopDisplayName = beacon.DesktopDisplayName,
            DesktopIdentityPublicKeyBase64 = beacon.DesktopIdentityPublicKeyBase64,
            Host = "127.0.0.2",
            Port = beacon.Port,
            BroadcastAt = beacon.BroadcastAt,
            SignatureBase64 = beacon.SignatureBase64,
        };
        Assert.False(forged.IsAuthentic(_desktop.ExportPublicKeyBase64(), Now.AddSeconds(5)));
        // The genuine beacon must also fail when checked against a different identity key.
        Assert.False(beacon.IsAuthentic(_companion.ExportPublicKeyBase64(), Now.AddSeconds(5)));
    }
}
