/*
 * Drives the desktop pairing server over loopback HTTP with a companion simulated by the
 * protocol's classes. It covers owner-approved pairing, sealed channel commands (status, lock,
 * unlock with signed challenges, device lists), session resumption natively and through the relay
 * page, and revocation and deletion. InitializeAsync composes the app graph, a coordinator with an
 * in-memory identity, the server and the pairing service on a free port. PairAsync is the first
 * step of most tests: it queues the owner's click, posts the handshake, polls until a decision,
 * and stores the session and token on a Companion. SendAsync then seals each command with that
 * session and token.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using SolreVan.SharedSecuritySDK.Derivation;
using SolreVan.SharedSecuritySDK.KeyExchange;
using SolreVan.SharedSecuritySDK.Sessions;
using SolreVan.SharedSecuritySDK.Signatures;
using SolreVan.TrustedDeviceProtocol.DeviceIdentity;
using SolreVan.TrustedDeviceProtocol.Pairing;
using SolreVan.TrustedDeviceProtocol.SecureChannel;
using SolreVan.TrustedDeviceProtocol.Tokens;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;
using SolvaVia.Desktop.Pairing.Hosting;
using SolvaVia.Desktop.Pairing.Identity;
using SolvaVia.Desktop.Pairing.Integration;
using SolvaVia.Infrastructure.Storage;
using SolvaVia.Services.OwnerExperience;
using SolvaVia.UI.Pairing;

namespace SolvaVia.Tests;

// The pairing server over real HTTP on 127.0.0.1, joined as the app joins it; the companion is
// played by the protocol's own classes. cloudflared is absent, so pairing falls back to the LAN.
public sealed class PairingTests : IAsyncLifetime
{
    /// <summary>
    /// Sent as the Host header, this name steers requests onto the relay-facing /web/ routes.
    /// PairAsync and SendAsync switch to those routes whenever a host is passed.
    /// </summary>
    private const string RelayHost = "solrevan-web-relay.local";
    private readonly string _root = Directory.CreateTempSubdirectory("solvavia-pairing-").FullName;
    /// <summary>
    /// One instance serves every pairing in a test, so queued clicks are consumed, and decisions
    /// recorded, in pairing order.
    /// </summary>
    private readonly OwnerClick _owner = new();
    /// <summary>
    /// These fields are assigned in InitializeAsync, which xUnit runs before each test, hence the
    /// null-forgiving initialisers.
    /// </summary>
    private AppTests.Graph _graph = null!;
    private TrustedDeviceService _trusted = null!;
    private DesktopPairingService _pairing = null!;
    private HttpClient _http = null!;

    public async Task InitializeAsync()
    {
        _graph = await AppTests.Graph.StartAsync(_root);
        _trusted = _graph.TrustedDevices;
        // The identity key lives in an in-memory store, so each test gets a new desktop identity.
        // The tests later check tokens and resume signatures against its public key.
        var coordinator = new PairingCoordinator(new DesktopIdentityProvider(new MemoryKeyStore()), _trusted, _owner);
        var server = new LocalPairingServer(
            coordinator,
            new CompanionCommandHandler(_graph.Commands, _graph.Main, _trusted, _graph.Logger),
            _graph.Logger,
            currentLanAddressResolver: () => IPAddress.Loopback);
        // Binding to port 0 lets the OS pick a free port; the listener is stopped at once so the
        // pairing service can bind that port itself.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // Web pairing depends on this tunnel manager, and the first pairing test expects it to be
        // unavailable.
        _pairing = new DesktopPairingService(coordinator, server, new QuickTunnelManager(Path.Combine(_root, "cloudflared.exe")), port);
        _http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
    }

    /// <summary>
    /// Teardown deletes the temp root last, because the trusted-device repository and the graph
    /// work under it.
    /// </summary>
    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _pairing.StopAsync();
        await _graph.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task Pairing_GivesAValidTokenAndSavesTheDevice_ButNotOnRefusalOrReplay()
    {
        // Starting a web pairing session fails with WebTunnelUnavailable instead of falling back.
        var web = await Assert.ThrowsAsync<PairingStartException>(() => _pairing.StartWebPairingSessionAsync());
        Assert.Equal(PairingStartFailureReason.WebTunnelUnavailable, web.Reason);

        var (companion, status) = await PairAsync(true, TrustDuration.Hours24);
        Assert.Equal(HttpStatusCode.OK, status);
        // A token is Valid only against the desktop identity's public key, with the trusted-device
        // service consulted for revocation at the current time.
        string desktopKey = await _pairing.Coordinator.GetDesktopIdentityPublicKeyBase64Async();
        Assert.Equal(TrustTokenValidationResult.Valid, await TrustTokenValidator.ValidateAsync(
            companion.Token!, desktopKey, new TrustedDeviceServiceRevocationAdapter(_trusted), DateTimeOffset.UtcNow));
        // A fresh service over the same root reads from disk, proving that the device, its key and
        // its 24-hour duration were persisted.
        var reloaded = new TrustedDeviceService(new JsonTrustedDeviceRepository(_root));
        await reloaded.InitializeAsync();
        Assert.Contains(reloaded.Devices, d => d.DeviceId == companion.DeviceId
            && d.PublicKeyBase64 == companion.Key.ExportPublicKeyBase64() && d.TrustDuration == TimeSpan.FromHours(24));

        // A refusal answers 403, carries no token and saves no device.
        var (refused, refusedStatus) = await PairAsync(false, TrustDuration.Hours24);
        Assert.Equal(HttpStatusCode.Forbidden, refusedStatus);
        Assert.Null(refused.Token);
        Assert.DoesNotContain(_trusted.Devices, d => d.DeviceId == refused.DeviceId);

        // The approval window fails to open (no click is queued): the companion is told, not left pending.
        var (_, failedStatus) = await PairAsync(true, TrustDuration.Hours24, windowFails: true);
        Assert.Equal(HttpStatusCode.Forbidden, failedStatus);
    }

    [Fact]
    public async Task SingleSessionDevice_ReadsStatusLocksAndUnlocks_UntilRevokedOrDeleted()
    {
        // Protection is activated before pairing so the later Lock has a monitored desktop to act
        // on.
        await _graph.Commands.ActivateAsync();
        var (companion, _) = await PairAsync(true, TrustDuration.SingleSession);

        var (code, status, _) = await SendAsync(companion, CompanionCommand.RequestStatus);
        Assert.Equal(HttpStatusCode.OK, code);
        Assert.False(status.GetProperty("locked").GetBoolean());

        // The sealed body of this Lock is kept so it can be posted again below.
        var (_, locked, sent) = await SendAsync(companion, CompanionCommand.Lock);
        await ServicesProtectionTests.Eventually(() => _graph.Overlay.IsVisible);
        _graph.UnlockViewModel.BeginSession(); // as the lock window on the primary display opens its unlock panel
        // Successful commands reply with a null message.
        Assert.Equal(JsonValueKind.Null, locked.GetProperty("message").ValueKind);
        Assert.True(locked.GetProperty("locked").GetBoolean());
        // Posting the identical sealed body again is answered 401: the channel refuses a repeated
        // sealed message.
        Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync($"/channel/{companion.DeviceId}", sent)).StatusCode);

        var (_, authorization, _) = await SendAsync(companion, CompanionCommand.RequestUnlockAuthorization);
        // The challenge's signing payload is signed with the companion's device key, and the proof
        // pairs that signature with the challenge id.
        byte[] signature = companion.Key.Sign(Convert.FromBase64String(authorization.GetProperty("signingPayloadBase64").GetString()!));
        var proof = new TrustedDeviceUnlockProof(authorization.GetProperty("challengeId").GetGuid(), Convert.ToBase64String(signature));
        var (_, unlocked, _) = await SendAsync(companion, CompanionCommand.Unlock, proof);
        Assert.Equal(JsonValueKind.Null, unlocked.GetProperty("message").ValueKind);
        await ServicesProtectionTests.Eventually(() => !_graph.Overlay.IsVisible);
        Assert.Equal(ProtectionState.Monitoring, _graph.StateMachine.CurrentState);
        // The same proof, sealed in a new message, passes the channel but is denied, so an unlock
        // challenge is used only once.
        var (_, replayedProof, _) = await SendAsync(companion, CompanionCommand.Unlock, proof);
        Assert.Equal("COMMAND_DENIED", replayedProof.GetProperty("message").GetString());

        // A revoked device still gets a sealed reply with DEVICE_REVOKED. A deleted one gets 403
        // with the code in errorCode. Neither Lock takes effect.
        await _trusted.RevokeAsync(companion.DeviceId);
        var (_, refused, _) = await SendAsync(companion, CompanionCommand.Lock);
        Assert.Equal("DEVICE_REVOKED", refused.GetProperty("message").GetString());
        await _trusted.DeleteAsync(companion.DeviceId);
        var (deletedCode, deleted, _) = await SendAsync(companion, CompanionCommand.Lock);
        Assert.Equal((HttpStatusCode.Forbidden, "DEVICE_REVOKED"), (deletedCode, deleted.GetProperty("errorCode").GetString()));
        Assert.False(_graph.Commands.Snapshot.IsLocked);
    }

    [Fact]
    public async Task DeviceList_IsSentSealedToADeviceAllowedToViewIt()
    {
        var (first, _) = await PairAsync(true, TrustDuration.Hours24);
        var (second, _) = await PairAsync(true, TrustDuration.Hour1);

        var (code, reply, _) = await SendAsync(second, CompanionCommand.RequestDevices);

        Assert.Equal(HttpStatusCode.OK, code);
        // Devices are listed in pairing order, and only the requesting device is flagged as this
        // device.
        var devices = reply.Deserialize<DeviceSummary[]>()!;
        Assert.Equal([(first.DeviceId, false), (second.DeviceId, true)], devices.Select(d => (d.DeviceId, d.IsThisDevice)));
    }

    [Fact]
    public async Task OwnerApproval_CarriesTheDurationOfAQrPairing_AndThePermissionsOfAnInstalledCompanion()
    {
        // The owner picks one hour and unticks "view devices" wherever the window shows them.
        var (qr, _) = await PairAsync(true, TrustDuration.Hour1, viewDevices: false);
        var (installed, _) = await PairAsync(true, TrustDuration.Hour1, viewDevices: false, installed: true);

        // all is the permission set of an approved decision built directly; chosen is the same set
        // without ViewDevices.
        var all = new OwnerApprovalDecision(true, TrustDuration.Hour1).Permissions;
        var chosen = all & ~TrustedDevicePermissions.ViewDevices;
        // The QR window shows the duration but not the permissions, so the first decision keeps
        // all permissions. The installed-companion window shows the permissions but not the
        // duration, so the second decision is Permanent with ViewDevices removed.
        Assert.Equal([(TrustDuration.Hour1, all), (TrustDuration.Permanent, chosen)], _owner.Decisions.Select(d => (d.Duration, d.Permissions)));
        Assert.Contains(_trusted.Devices, d => d.DeviceId == qr.DeviceId && d.TrustDuration == TimeSpan.FromHours(1) && d.DevicePermissions == all);
        Assert.Contains(_trusted.Devices, d => d.DeviceId == installed.DeviceId && d.PermanentTrust && d.DevicePermissions == chosen);
        // Without ViewDevices, the device-list request is answered 403 with COMMAND_DENIED.
        var (code, refused, _) = await SendAsync(installed, CompanionCommand.RequestDevices);
        Assert.Equal((HttpStatusCode.Forbidden, "COMMAND_DENIED"), (code, refused.GetProperty("errorCode").GetString()));
    }

    [Fact]
    public async Task BiometricDevice_UnlocksOnlyWithItsBiometricKeySignature()
    {
        var (companion, _) = await PairAsync(true, TrustDuration.Hours24);
        await _graph.Commands.ActivateAsync();
        await _graph.Commands.LockNowAsync();
        await ServicesProtectionTests.Eventually(() => _graph.Overlay.IsVisible);
        _graph.UnlockViewModel.BeginSession(); // as the lock window on the primary display opens its unlock panel
        using var biometricKey = DeviceSigningKey.Create();
        // The companion first reports biometric capability. The device is then switched to
        // biometric protection with the extra key registered, so unlock challenges require a
        // signature from that key.
        var (_, reported, _) = await SendAsync(companion, CompanionCommand.ReportBiometricCapability, new TrustedDeviceBiometricCapabilityReport(true));
        Assert.True(reported.GetProperty("capabilityReported").GetBoolean());
        await _trusted.UpdateProtectionLevelAsync(companion.DeviceId, TrustedDeviceProtectionLevel.Biometric);
        await _trusted.RegisterBiometricCredentialAsync(companion.DeviceId, biometricKey.ExportPublicKeyBase64());

        // The device key goes first: its signature must be rejected and the desktop must stay
        // locked. That leaves the lock in place for the biometric key, which must then unlock it.
        // Reversing the order would run the second attempt against an unlocked desktop.
        foreach (var signer in new[] { companion.Key, biometricKey })
        {
            var (_, challenge, _) = await SendAsync(companion, CompanionCommand.RequestUnlockAuthorization);
            // Requirement 1 marks a biometric challenge; a plain device gets 0, as the relay test
            // shows.
            Assert.Equal(1, challenge.GetProperty("requirement").GetInt32());
            byte[] signature = signer.Sign(Convert.FromBase64String(challenge.GetProperty("signingPayloadBase64").GetString()!));
            // The response echoes the challenge's session id, nonce and expiry, and adds the
            // registered biometric public key and the signature under test.
            var response = new TrustedDeviceBiometricUnlockResponse(
                BiometricAuthenticationFlow.SingleTransactionCoSign,
                challenge.GetProperty("challengeId").GetGuid(),
                companion.DeviceId,
                challenge.GetProperty("authenticationSessionId").GetGuid(),
                challenge.GetProperty("nonce").GetString()!,
                challenge.GetProperty("expiresAtUnixMilliseconds").GetInt64(),
                biometricKey.ExportPublicKeyBase64(),
                Convert.ToBase64String(signature));
            // The unlock payload pairs the requirement with the biometric response in one
            // anonymous object.
            var (_, reply, _) = await SendAsync(companion, CompanionCommand.Unlock, new { requirement = 1, response });
            Assert.Equal(signer == biometricKey, reply.GetProperty("message").ValueKind == JsonValueKind.Null);
            Assert.Equal(signer == biometricKey, !_graph.Commands.Snapshot.IsLocked);
        }
    }

    [Fact]
    public async Task KnownDevice_ResumesNativelyAndFromThePage_UntilRevoked()
    {
        var (companion, _) = await PairAsync(true, TrustDuration.Hours24);

        // A native resume replaces the companion's session. A status request sealed with that new
        // session succeeding shows that both sides derived the same keys.
        Assert.Equal(HttpStatusCode.OK, await ResumeNativeAsync(companion));
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(companion, CompanionCommand.RequestStatus)).Code);
        var (webCode, webReply) = await ResumeWebAsync(companion);
        Assert.Equal(HttpStatusCode.OK, webCode);
        Assert.True(webReply.GetProperty("resumed").GetBoolean());

        // After revocation, both resume paths answer 403; the web path also names DEVICE_REVOKED.
        await _trusted.RevokeAsync(companion.DeviceId);
        Assert.Equal(HttpStatusCode.Forbidden, await ResumeNativeAsync(companion));
        (webCode, webReply) = await ResumeWebAsync(companion);
        Assert.Equal(HttpStatusCode.Forbidden, webCode);
        Assert.Equal("DEVICE_REVOKED", webReply.GetProperty("errorCode").GetString());
    }

    [Fact]
    public async Task CompanionPage_IsServed_AndItsRelayedRepliesCarryTheFieldsItsScriptReads()
    {
        var (companion, _) = await PairAsync(true, TrustDuration.Hour1, RelayHost);
        // The companion page is fetched under the relay host, and its script must address the web
        // channel route.
        var page = await SendHttpAsync(HttpMethod.Get, "/companion/", null, RelayHost);
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Contains("/web/channel/", await page.Content.ReadAsStringAsync());
        var (code, status, _) = await SendAsync(companion, CompanionCommand.RequestStatus, host: RelayHost);
        Assert.Equal(HttpStatusCode.OK, code);
        // The page's script reads locked as a JSON boolean, so the check is on the value kind.
        Assert.Equal(JsonValueKind.False, status.GetProperty("locked").ValueKind);
        var (_, authorization, _) = await SendAsync(companion, CompanionCommand.RequestUnlockAuthorization, host: RelayHost);
        // The relay replies include the fields the page reads: the requirement (0 for a
        // non-biometric device), the device id and a future expiry.
        Assert.Equal(0, authorization.GetProperty("requirement").GetInt32());
        Assert.Equal(companion.DeviceId, authorization.GetProperty("deviceId").GetGuid());
        Assert.True(authorization.GetProperty("expiresAtUnixMilliseconds").GetInt64() > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        // Under the relay host the native channel route is not exposed and answers 404.
        var native = await PostAsync($"/channel/{companion.DeviceId}", "{}", RelayHost);
        Assert.Equal(HttpStatusCode.NotFound, native.StatusCode);

        await _trusted.RevokeAsync(companion.DeviceId);
        var (refusedCode, refused, _) = await SendAsync(companion, CompanionCommand.RequestStatus, host: RelayHost);
        Assert.Equal((HttpStatusCode.Forbidden, "DEVICE_REVOKED"), (refusedCode, refused.GetProperty("errorCode").GetString()));
    }

    private async Task<(Companion Companion, HttpStatusCode Status)> PairAsync(
        bool approve, TrustDuration duration, string? host = null, bool viewDevices = true, bool installed = false, bool windowFails = false)
    {
        // With windowFails, no click is queued, so the prompt's Dequeue throws on the empty queue.
        // That is how the approval window fails to open.
        if (!windowFails) _owner.Clicks.Enqueue((approve, duration, viewDevices));
        // Only the pairing challenge is used; the other values returned by the start call are
        // ignored.
        var (challenge, _, _, _, _) = await (installed
            ? _pairing.StartInstalledCompanionPairingSessionAsync() : _pairing.StartPairingSessionAsync());
        var companion = new Companion();
        // The ephemeral exchange key is needed only for the handshake; the derived keys go into
        // the companion's session.
        using var ephemeral = EphemeralKeyExchange.Create();
        var (response, keys) = CompanionPairingHandshake.Begin(
            challenge, companion.Key, ephemeral, companion.DeviceId, "Pixel", DevicePlatform.Android);
        companion.Session = SecureSession.ForCompanion(keys);
        string body = response.ToJson();
        // The first post of the handshake response is accepted with 202, and posting the identical
        // body again is refused with 401, so a pairing response cannot be replayed.
        Assert.Equal(HttpStatusCode.Accepted, (await PostAsync("/pair", body, host)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync("/pair", body, host)).StatusCode);

        string route = host is null ? $"/pair/{challenge.PairingId}/status" : $"/web/pair/{challenge.PairingId}/status";
        HttpResponseMessage status;
        // Status is polled while it stays 202 (pending). i counts delays, so at most 101 requests
        // and 100 waits of 50 ms are made. If the owner never decides, the final 202 is returned.
        for (var i = 0; (status = await SendHttpAsync(HttpMethod.Get, route, null, host)).StatusCode == HttpStatusCode.Accepted && i < 100; i++)
        {
            await Task.Delay(50);
        }

        // Only an OK status carries a token. A 403 refusal leaves Token null, which the refusal
        // test checks.
        if (status.StatusCode == HttpStatusCode.OK)
        {
            // Web status replies come sealed with the new session, while native ones are plain
            // JSON.
            JsonElement approved = host is null ? await ReadJsonAsync(status) : await OpenAsync(companion.Session, status);
            companion.Token = TrustToken.FromJson(approved.GetProperty("token").GetString()!);
            Assert.Equal(companion.DeviceId, approved.GetProperty("deviceId").GetGuid());
        }

        return (companion, status.StatusCode);
    }

    private async Task<(HttpStatusCode Code, JsonElement Reply, string Sent)> SendAsync(
        Companion companion, CompanionCommand command, object? payload = null, string? host = null)
    {
        SealedMessage request = payload is null
            ? SecureChannelCodec.SealRequest(companion.Session!, command, companion.Token!)
            : SecureChannelCodec.SealRequest(companion.Session!, command, companion.Token!, payload);
        // The wire form is the JSON envelope of counter and base64 ciphertext that OpenAsync reads
        // back.
        string sent = Wire(request);
        string route = host is null ? $"/channel/{companion.DeviceId}" : $"/web/channel/{companion.DeviceId}";
        var response = await PostAsync(route, sent, host);
        // Every reply is opened with the session, refusals included, so this relies on the server
        // sealing its error replies as well; the sent body is returned for the replay check.
        return (response.StatusCode, await OpenAsync(companion.Session!, response), sent);
    }

    private async Task<HttpStatusCode> ResumeNativeAsync(Companion companion)
    {
        using var ephemeral = EphemeralKeyExchange.Create();
        // The resume request carries the stored token and is signed with the device key; only a
        // success response completes the key exchange.
        var request = SessionResumeRequest.Create(companion.DeviceId, companion.Token!.ToJson(), companion.Key, ephemeral);
        var response = await PostAsync("/session/resume", request.ToJson());
        if (response.IsSuccessStatusCode)
        {
            var verdict = SessionResumeResponse.FromJson(await response.Content.ReadAsStringAsync());
            // On success the session is replaced with keys from this exchange; on failure the old
            // session is left untouched.
            companion.Session = SecureSession.ForCompanion(
                SessionResumeCoordinator.CompleteResume(request, ephemeral, verdict.DesktopEphemeralPublicKeyBase64!));
        }

        return response.StatusCode;
    }

    private async Task<(HttpStatusCode Code, JsonElement Reply)> ResumeWebAsync(Companion companion)
    {
        using var ephemeral = EphemeralKeyExchange.Create();
        // Unlike the native path, the web start request carries no token; the token travels in the
        // first sealed command.
        var request = WebSessionResumeRequest.Create(companion.DeviceId, companion.Key, ephemeral);
        var started = await ReadJsonAsync(await PostAsync("/web/session/resume/start", request.ToJson(), RelayHost));
        string desktopEphemeralKey = started.GetProperty("desktopEphemeralPublicKey").GetString()!;
        Assert.True(DeviceSigningKey.Verify(   // the page refuses an ephemeral key that the desktop identity did not sign
            await _pairing.Coordinator.GetDesktopIdentityPublicKeyBase64Async(),
            Encoding.UTF8.GetBytes($"{request.NonceBase64}|{request.CompanionEphemeralPublicKeyBase64}|{desktopEphemeralKey}"),
            Convert.FromBase64String(started.GetProperty("signature").GetString()!)));
        // Session keys come from the ECDH shared secret salted with the request nonce bytes, so
        // both sides derive them without a reply from the desktop.
        var session = SecureSession.ForCompanion(SessionKeyMaterial.Derive(
            ephemeral.DeriveSharedSecret(desktopEphemeralKey),
            Convert.FromBase64String(request.NonceBase64)));
        // Completing the resume delivers a first sealed command; its reply answers that command
        // and reports whether the session was resumed.
        var complete = await PostAsync(
            $"/web/session/resume/{started.GetProperty("resumeId").GetGuid()}/complete",
            Wire(SecureChannelCodec.SealRequest(session, CompanionCommand.RequestStatus, companion.Token!)),
            RelayHost);
        return (complete.StatusCode, await OpenAsync(session, complete));
    }

    private static string Wire(SealedMessage message) =>
        JsonSerializer.Serialize(new { counter = message.Counter, ciphertextBase64 = Convert.ToBase64String(message.Ciphertext) });

    /// <summary>
    /// The reply is read as an envelope, decrypted with the session, and the plaintext is parsed as
    /// the actual JSON reply.
    /// </summary>
    private static async Task<JsonElement> OpenAsync(SecureSession session, HttpResponseMessage response)
    {
        var envelope = await ReadJsonAsync(response);
        byte[] plain = session.Open(new SealedMessage(
            envelope.GetProperty("counter").GetInt64(),
            Convert.FromBase64String(envelope.GetProperty("ciphertextBase64").GetString()!)));
        return JsonDocument.Parse(plain).RootElement;
    }

    private static async Task<JsonElement> ReadJsonAsync(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    private Task<HttpResponseMessage> PostAsync(string route, string json, string? host = null) =>
        SendHttpAsync(HttpMethod.Post, route, new StringContent(json, Encoding.UTF8, "application/json"), host);

    private Task<HttpResponseMessage> SendHttpAsync(HttpMethod method, string route, HttpContent? content, string? host)
    {
        var request = new HttpRequestMessage(method, route) { Content = content };
        // A null host leaves HttpClient to derive the Host header from the request address; a name
        // routes the request as the relay would.
        request.Headers.Host = host;
        return _http.SendAsync(request);
    }

    /// <summary>
    /// Each companion gets its own signing key and device id. PairAsync fills in the session and
    /// token, and a native resume replaces the session.
    /// </summary>
    private sealed class Companion
    {
        public DeviceSigningKey Key { get; } = DeviceSigningKey.Create();
        public Guid DeviceId { get; } = Guid.NewGuid();
        public SecureSession? Session { get; set; }
        public TrustToken? Token { get; set; }
    }

    // DPAPI stands in Windows; the key lives in memory here.
    private sealed class MemoryKeyStore : ISecureKeyStore
    {
        /// <summary>
        /// A single key is held per instance, so the identity generated on first use is reloaded
        /// for the rest of the test.
        /// </summary>
        private byte[]? _key;
        public Task<byte[]?> LoadPrivateKeyAsync() => Task.FromResult(_key);
        /// <summary>
        /// Task.FromResult wraps the assignment's value, so saving and deleting complete
        /// synchronously.
        /// </summary>
        public Task SavePrivateKeyAsync(byte[] pkcs8PrivateKey) => Task.FromResult(_key = pkcs8PrivateKey);
        public Task DeleteAsync() => Task.FromResult(_key = null);
    }

    // The owner's choices and click in the approval window: only what the window shows can be changed.
    private sealed class OwnerClick : IOwnerApprovalPrompt
    {
        public Queue<(bool Approve, TrustDuration Duration, bool ViewDevices)> Clicks { get; } = new();
        public List<OwnerApprovalDecision> Decisions { get; } = [];

        public Task<OwnerApprovalDecision> RequestApprovalAsync(PairingApprovalRequest request, CancellationToken cancellationToken)
        {
            // Dequeue throws when no click was queued, which makes the approval request fail.
            var (approve, duration, viewDevices) = Clicks.Dequeue();
            var window = new OwnerApprovalViewModel(request);
            // The duration and the view-devices choice are applied only where the window shows
            // them, so a choice the window hides has no effect on the decision.
            if (window.ShowsDuration) window.SelectedDuration = TrustDurationOption.All.Single(o => o.Duration == duration);
            if (window.ShowsPermissions) window.AllowViewDevices = viewDevices;
            // Without Approve, BuildDecision returns the window's default decision, which the
            // refusal test expects to be a refusal.
            if (approve) window.Approve();
            // Every decision is recorded in order so the approval test can compare durations and
            // permissions.
            Decisions.Add(window.BuildDecision());
            return Task.FromResult(Decisions[^1]);
        }
    }
}
