using System.Text;
using SolreVan.SharedSecuritySDK.Derivation;
using SolreVan.SharedSecuritySDK.Exceptions;
using SolreVan.SharedSecuritySDK.KeyExchange;
using SolreVan.SharedSecuritySDK.Sessions;
using SolreVan.SharedSecuritySDK.Signatures;
using SolreVan.TrustedDeviceProtocol.DeviceIdentity;
using SolreVan.TrustedDeviceProtocol.Discovery;
using SolreVan.TrustedDeviceProtocol.Pairing;
using SolreVan.TrustedDeviceProtocol.Revocation;
using SolreVan.TrustedDeviceProtocol.SecureChannel;
using SolreVan.TrustedDeviceProtocol.Tokens;

namespace SolvaVia.Tests;

public sealed class ProtocolTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 10, 12, 0, 0, TimeSpan.Zero);
    private readonly DeviceSigningKey _desktop = DeviceSigningKey.Create();
    private readonly DeviceSigningKey _companion = DeviceSigningKey.Create();

    private (PairingSession Desktop, PairingResponse Response, SessionKeyMaterial CompanionKeys) BeginPairing()
    {
        var desktopEphemeral = EphemeralKeyExchange.Create();
        var challenge = PairingChallengeFactory.Create(_desktop, desktopEphemeral, "127.0.0.1", 47291, Now);
        var desktopSide = PairingSession.Start(challenge, desktopEphemeral);
        var scanned = PairingChallenge.FromQrPayload(challenge.ToQrPayload());
        using var companionEphemeral = EphemeralKeyExchange.Create();
        var (response, keys) = CompanionPairingHandshake.Begin(
            scanned, _companion, companionEphemeral, Guid.NewGuid(), "Phone", DevicePlatform.Android);
        return (desktopSide, response, keys);
    }

    [Fact]
    public void Pairing_gives_both_sides_the_same_keys_and_refuses_tampering_expiry_and_replay()
    {
        var (desktop, response, companionKeys) = BeginPairing();
        var pending = desktop.ProcessResponse(response, Now.AddSeconds(10));
        Assert.Equal(companionKeys.DesktopToCompanionKey, pending.SessionKeys.DesktopToCompanionKey);
        Assert.Equal(companionKeys.CompanionToDesktopKey, pending.SessionKeys.CompanionToDesktopKey);
        Assert.Throws<PairingException>(() => desktop.ProcessResponse(response, Now.AddSeconds(11)));

        var (tamperedSide, tamperedResponse, _) = BeginPairing();
        var forged = DeviceSigningKey.Create().Sign(Encoding.UTF8.GetBytes("forged"));
        Assert.Throws<PairingException>(() => tamperedSide.ProcessResponse(
            new PairingResponse
            {
                PairingId = tamperedResponse.PairingId,
                DeviceId = tamperedResponse.DeviceId,
                DisplayName = tamperedResponse.DisplayName,
                Platform = tamperedResponse.Platform,
                CompanionIdentityPublicKeyBase64 = tamperedResponse.CompanionIdentityPublicKeyBase64,
                CompanionEphemeralPublicKeyBase64 = tamperedResponse.CompanionEphemeralPublicKeyBase64,
                ProofOfPossessionSignatureBase64 = Convert.ToBase64String(forged),
            },
            Now));

        var (lateSide, lateResponse, _) = BeginPairing();
        Assert.Throws<PairingException>(() => lateSide.ProcessResponse(lateResponse, Now.AddMinutes(3)));
    }

    [Fact]
    public async Task Trust_token_validates_until_expired_revoked_or_tampered()
    {
        var deviceId = Guid.NewGuid();
        var revocations = new InMemoryRevocationStore();
        var publicKey = _desktop.ExportPublicKeyBase64();
        var token = TrustToken.FromJson(TrustTokenIssuer.Issue(_desktop, deviceId, TrustDuration.Hour1, Now).ToJson());

        Assert.Equal(TrustTokenValidationResult.Valid, await TrustTokenValidator.ValidateAsync(token, publicKey, revocations, Now));
        Assert.Equal(TrustTokenValidationResult.Expired, await TrustTokenValidator.ValidateAsync(token, publicKey, revocations, Now.AddHours(2)));
        var tampered = new TrustToken { DeviceId = Guid.NewGuid(), Scope = token.Scope, IssuedAt = token.IssuedAt, ExpiresAt = token.ExpiresAt, SignatureBase64 = token.SignatureBase64 };
        Assert.Equal(TrustTokenValidationResult.InvalidSignature, await TrustTokenValidator.ValidateAsync(tampered, publicKey, revocations, Now));
        await revocations.RevokeAsync(deviceId, Now);
        Assert.Equal(TrustTokenValidationResult.Revoked, await TrustTokenValidator.ValidateAsync(token, publicKey, revocations, Now));
    }

    [Fact]
    public void Sealed_request_opens_on_the_desktop_once()
    {
        var (desktop, response, companionKeys) = BeginPairing();
        var desktopSession = SecureSession.ForDesktop(desktop.ProcessResponse(response, Now).SessionKeys);
        var companionSession = SecureSession.ForCompanion(companionKeys);
        var token = TrustTokenIssuer.Issue(_desktop, response.DeviceId, TrustDuration.Permanent, Now);

        var sealedRequest = SecureChannelCodec.SealRequest(companionSession, CompanionCommand.Lock, token);
        var (command, openedToken) = SecureChannelCodec.OpenRequest(desktopSession, sealedRequest);

        Assert.Equal(CompanionCommand.Lock, command);
        Assert.Equal(token.SignatureBase64, openedToken.SignatureBase64);
        Assert.Throws<ReplayDetectedException>(() => SecureChannelCodec.OpenRequest(desktopSession, sealedRequest));
        var reply = SecureChannelCodec.SealResponse(desktopSession, new { ok = true });
        Assert.True(SecureChannelCodec.OpenResponse<Dictionary<string, bool>>(companionSession, reply)["ok"]);
    }

    [Fact]
    public async Task Session_resume_is_granted_for_a_valid_token_and_refused_once_revoked()
    {
        var deviceId = Guid.NewGuid();
        var revocations = new InMemoryRevocationStore();
        var token = TrustTokenIssuer.Issue(_desktop, deviceId, TrustDuration.Permanent, Now);
        using var companionEphemeral = EphemeralKeyExchange.Create();
        var request = SessionResumeRequest.FromJson(SessionResumeRequest.Create(deviceId, token.ToJson(), _companion, companionEphemeral).ToJson());

        Task<SessionResumeResult> Resume(EphemeralKeyExchange desktopEphemeral) => SessionResumeCoordinator.ProcessResumeAsync(
            request, deviceId, _companion.ExportPublicKeyBase64(), _desktop.ExportPublicKeyBase64(), revocations, desktopEphemeral, Now);

        using var desktopEphemeral = EphemeralKeyExchange.Create();
        var granted = await Resume(desktopEphemeral);
        Assert.Equal(SessionResumeOutcome.Resumed, granted.Outcome);
        var companionKeys = SessionResumeCoordinator.CompleteResume(request, companionEphemeral, granted.DesktopEphemeralPublicKeyBase64!);
        Assert.Equal(granted.SessionKeys!.Value.CompanionToDesktopKey, companionKeys.CompanionToDesktopKey);

        await revocations.RevokeAsync(deviceId, Now);
        using var secondEphemeral = EphemeralKeyExchange.Create();
        var refused = await Resume(secondEphemeral);
        Assert.Equal(SessionResumeOutcome.TokenRevoked, refused.Outcome);
        Assert.Null(refused.SessionKeys);
    }

    [Fact]
    public void Lan_beacon_verifies_and_a_forged_one_does_not()
    {
        var beacon = LocalBeacon.FromPayload(LocalBeacon.Create(_desktop, "Bureau", "127.0.0.1", 47291, Now).ToPayload());
        Assert.True(beacon.IsAuthentic(_desktop.ExportPublicKeyBase64(), Now.AddSeconds(5)));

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
        Assert.False(beacon.IsAuthentic(_companion.ExportPublicKeyBase64(), Now.AddSeconds(5)));
    }
}
