/*
 * Hosts an HTTP app on all interfaces that carries pairing, session resume and sealed command
 * traffic between a paired phone or browser page and the desktop. Pairing posts and status polls
 * go to the PairingCoordinator, which also holds trusted devices, the desktop identity and the
 * live SecureSession for each device. Resume routes derive new session keys and register them
 * there, and the channel route opens each sealed command with that session and seals its reply.
 * Three in-memory maps hold short-lived state: pending browser resumes, seen resume proofs and
 * unlock challenges. StartAsync must succeed before any route answers.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;
using SolreVan.SharedSecuritySDK.Derivation;
using SolreVan.SharedSecuritySDK.Exceptions;
using SolreVan.SharedSecuritySDK.KeyExchange;
using SolreVan.SharedSecuritySDK.Sessions;
using SolreVan.SharedSecuritySDK.Signatures;
using SolreVan.TrustedDeviceProtocol.Pairing;
using SolreVan.TrustedDeviceProtocol.SecureChannel;
using SolreVan.TrustedDeviceProtocol.Tokens;
using SolvaVia.Desktop.Pairing.Integration;
using SolvaVia.Desktop.Pairing.Networking;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace SolvaVia.Desktop.Pairing.Hosting;

/// <summary>
/// A local HTTP endpoint the Companion uses to complete pairing. The phone POSTs its
/// PairingResponse here and polls the pairing status to learn when the user has
/// approved the request; afterwards it resumes sessions and sends sealed commands
/// over the channel endpoint.
///
/// Listens on all interfaces on port 47291 by default; the port actually used is
/// exposed via Port.
/// </summary>
public sealed class LocalPairingServer : IAsyncDisposable
{
    /// <summary>
    /// The coordinator is the shared hub: pairing state, trusted devices, the desktop identity and
    /// the per-device session registry that the resume routes fill and the channel route reads.
    /// </summary>
    private readonly PairingCoordinator _coordinator;
    private readonly ICompanionCommandHandler _commandHandler;
    /// <summary>
    /// Built once from the coordinator's trusted device service and passed to both resume
    /// processing and token validation, so revocation is judged against the same device store the
    /// handlers read.
    /// </summary>
    private readonly TrustedDeviceServiceRevocationAdapter _revocationStore;
    private readonly IApplicationEventLogger? _applicationLogger;
    private readonly string? _companionApkFilePath;
    /// <summary>
    /// Read on every download request, so turning installs off takes effect without restarting the
    /// server.
    /// </summary>
    private readonly Func<bool> _isCompanionInstallEnabled;
    /// <summary>
    /// Called on every Host read and by GetCurrentLanHost; it may throw when no LAN address is
    /// available.
    /// </summary>
    private readonly Func<IPAddress> _currentLanAddressResolver;
    /// <summary>
    /// Serializes StartAsync so two concurrent calls cannot build two apps; the second call sees
    /// _app already set and returns.
    /// </summary>
    private readonly SemaphoreSlim _startLock = new(1, 1);
    /// <summary>
    /// Browser resumes waiting between the start and complete calls, keyed by the resumeId handed
    /// to the page; each entry carries the derived session and a 30-second deadline and is removed
    /// when the page completes it.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, PendingWebResume> _pendingWebResumes = new();
    /// <summary>
    /// Replay fingerprints of verified web resume proofs, each mapped to the time it may be
    /// forgotten, five minutes after first use; a repeat inside that window gets 409.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _seenWebResumeProofs = new(StringComparer.Ordinal);
    /// <summary>
    /// Outstanding unlock challenges keyed by challengeId; an entry is removed as soon as a proof
    /// naming it arrives, whether that proof passes or not, so one challenge answers at most one
    /// unlock.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, PendingUnlockAuthorization> _pendingUnlockAuthorizations = new();
    /// <summary>
    /// Non-null only between a successful start and disposal; IsStarted reads it.
    /// </summary>
    private WebApplication? _app;
    /// <summary>
    /// Starts at loopback, so Host returns loopback until a LAN address has been resolved at least
    /// once.
    /// </summary>
    private IPAddress _lastKnownHost = IPAddress.Loopback;

    /// <summary>
    /// The current LAN address, resolved live on every read; when no address can be
    /// resolved at the moment of the read it falls back to the last known value.
    /// </summary>
    public IPAddress Host
    {
        get
        {
            try
            {
                // Each successful resolution overwrites the cache, so a later failed read returns
                // the address from the most recent success.
                _lastKnownHost = _currentLanAddressResolver();
            }
            catch (InvalidOperationException)
            {
                // Fall through to the last known value.
            }

            // Only InvalidOperationException is absorbed; any other exception from the resolver
            // reaches the caller.
            return _lastKnownHost;
        }
    }

    /// <summary>
    /// Holds the preferred port while starting, the bound port after a successful start, and 0
    /// after a failed start or after disposal.
    /// </summary>
    public int Port { get; private set; }

    public bool IsStarted => _app is not null;

    public LocalPairingServer(
        PairingCoordinator coordinator,
        ICompanionCommandHandler commandHandler,
        IApplicationEventLogger? applicationLogger = null,
        string? companionApkFilePath = null,
        Func<bool>? isCompanionInstallEnabled = null,
        Func<IPAddress>? currentLanAddressResolver = null)
    {
        _coordinator = coordinator;
        _commandHandler = commandHandler;
        _revocationStore = new TrustedDeviceServiceRevocationAdapter(coordinator.TrustedDeviceService);
        _applicationLogger = applicationLogger;
        _companionApkFilePath = companionApkFilePath;
        // With no predicate given, the APK route, when a path was supplied, serves the file
        // whenever it exists.
        _isCompanionInstallEnabled = isCompanionInstallEnabled ?? (() => true);
        _currentLanAddressResolver = currentLanAddressResolver ?? LocalNetworkAddressResolver.GetPrimaryLanAddress;
    }

    /// <summary>
    /// Resolves the current LAN address and refreshes the last-known address returned
    /// by <see cref="Host"/>. Throws when no LAN address can be resolved.
    /// </summary>
    public IPAddress GetCurrentLanHost()
    {
        // Unlike Host, a resolver failure propagates here, and the cache is only updated on
        // success.
        IPAddress resolved = _currentLanAddressResolver();
        _lastKnownHost = resolved;
        return resolved;
    }

    public async Task StartAsync(int preferredPort = 47291)
    {
        // The semaphore is released in the finally block below, including when start throws.
        await _startLock.WaitAsync();
        try
        {
            if (_app is not null)
            {
                // A second call changes nothing even if it passes a different preferred port; the
                // running app keeps its port.
                return;                        // already up
            }

            // Refresh the last known LAN address before serving.
            _ = Host;
            // Provisional value read by the listen option below; it is replaced with the actual
            // bound port once the app has started.
            Port = preferredPort;
            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            // Framework logging providers are cleared; rejections are reported only through the
            // application event logger.
            builder.Logging.ClearProviders();
            // Binds every IPv4 interface, so the server is reachable from other machines on the
            // LAN and not only through loopback.
            builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Any, Port));

            WebApplication app = builder.Build();
            // Unauthenticated liveness probe with a fixed body.
            app.MapGet("/health", () => Results.Ok(new { status = "ok" }));

            // The HTML page is rendered fresh for each request with its own CSP nonce.
            app.MapGet("/companion/", ServeWebCompanion);

            // The install route is mapped only when a file path is given at start; the enabled
            // flag and the file's existence are checked per request, and a 404 comes back when
            // either fails.
            if (_companionApkFilePath is not null)
            {
                string apkFilePath = _companionApkFilePath;
                app.MapGet("/install/companion.apk", () =>
                    _isCompanionInstallEnabled() && File.Exists(apkFilePath)
                        ? Results.File(apkFilePath, "application/vnd.android.package-archive", "SolreVanCompanion.apk")
                        : Results.NotFound());
            }

            app.MapPost("/pair", async (HttpRequest request, CancellationToken ct) =>
            {
                // The whole body is read as a string and handed to the protocol parser; any parse
                // failure becomes a 400 with no detail.
                string body = await new StreamReader(request.Body).ReadToEndAsync(ct);
                PairingResponse response;
                try
                {
                    response = PairingResponse.FromJson(body);
                }
                catch (Exception)
                {
                    return Results.BadRequest();
                }

                // The coordinator checks the response against its active challenge; the mapping
                // below gives 202 with the pairingId on acceptance, 410 when no challenge is
                // active, 401 for an invalid response and 500 for any other outcome.
                PairPostOutcome outcome = await _coordinator.HandlePairPostAsync(response, ct);
                return outcome switch
                {
                    PairPostOutcome.Accepted => Results.Accepted(value: new { pairingId = response.PairingId }),
                    PairPostOutcome.NoActiveChallenge => Results.StatusCode(StatusCodes.Status410Gone),
                    PairPostOutcome.InvalidResponse => Results.Unauthorized(),
                    _ => Results.StatusCode(StatusCodes.Status500InternalServerError),
                };
            });

            app.MapGet("/pair/{pairingId:guid}/status", async (Guid pairingId, HttpRequest request) =>
            {
                // Through the relay the native status route answers 404, so relay clients use the
                // /web status route, which seals its answer.
                if (IsWebRelayRequest(request))
                {
                    return Results.NotFound();
                }

                // Polled by the phone: 202 while pending, 200 with the device id and token JSON
                // once approved, 403 on denial, 410 on expiry and 404 otherwise.
                PairStatusResult status = await _coordinator.GetStatusAsync(pairingId);
                return status.Outcome switch
                {
                    PairStatusOutcome.Pending => Results.StatusCode(StatusCodes.Status202Accepted),
                    PairStatusOutcome.Approved => Results.Ok(new
                    {
                        deviceId = status.DeviceId,
                        // The full signed TrustToken.
                        token = status.Token!.ToJson(),
                    }),
                    PairStatusOutcome.Denied => Results.StatusCode(StatusCodes.Status403Forbidden),
                    PairStatusOutcome.Expired => Results.StatusCode(StatusCodes.Status410Gone),
                    _ => Results.NotFound(),
                };
            });

            // Web counterpart of the status poll: on approval the device id and token are sealed
            // with the device's session instead of being returned in clear.
            app.MapGet("/web/pair/{pairingId:guid}/status", async (Guid pairingId) =>
            {
                PairStatusResult status = await _coordinator.GetStatusAsync(pairingId);
                if (status.Outcome == PairStatusOutcome.Approved)
                {
                    // Approval alone is not enough here: without a registered session for the
                    // device there is nothing to seal with, so the page gets 409.
                    if (status.DeviceId is null || status.Token is null ||
                        !_coordinator.TryGetSession(status.DeviceId.Value, out SecureSession session))
                    {
                        return Results.StatusCode(StatusCodes.Status409Conflict);
                    }

                    // The sealed payload carries the device id, the token JSON and this machine's
                    // name.
                    var approved = new WebPairingApproved(status.DeviceId.Value, status.Token.ToJson(), Environment.MachineName);
                    SealedMessage sealedMessage = SecureChannelCodec.SealResponse(session, approved);
                    // The body is the wire envelope of session counter plus Base64 ciphertext, the
                    // same shape CreateSealedResult produces.
                    return Results.Ok(new WireSealedMessage(sealedMessage.Counter, Convert.ToBase64String(sealedMessage.Ciphertext)));
                }

                return status.Outcome switch
                {
                    PairStatusOutcome.Pending => Results.StatusCode(StatusCodes.Status202Accepted),
                    PairStatusOutcome.Denied => Results.StatusCode(StatusCodes.Status403Forbidden),
                    PairStatusOutcome.Expired => Results.StatusCode(StatusCodes.Status410Gone),
                    _ => Results.NotFound(),
                };
            });

            app.MapPost("/session/resume", async (HttpRequest request, CancellationToken ct) =>
            {
                // Native resume is refused through the relay; browser pages resume through the
                // two-step /web/session/resume routes instead.
                if (IsWebRelayRequest(request)) return Results.NotFound();
                string body = await new StreamReader(request.Body).ReadToEndAsync(ct);
                SessionResumeRequest resumeRequest;
                try { resumeRequest = SessionResumeRequest.FromJson(body); }
                catch (Exception) { return Results.BadRequest(); }

                var trustedDevices = _coordinator.TrustedDeviceService.Devices;
                // The device is looked up by the id the request claims; a device with no stored
                // identity key has nothing to verify against and gets 403.
                TrustedDevice? device = trustedDevices.FirstOrDefault(d => d.DeviceId == resumeRequest.DeviceId);
                if (device?.PublicKeyBase64 is null) {
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                }

                try
                {
                    // The proof is checked against the device's stored public key before any key
                    // exchange; a false result or a malformed proof both give a bare 403.
                    if (!resumeRequest.VerifyProof(device.PublicKeyBase64))
                    {
                        return Results.StatusCode(StatusCodes.Status403Forbidden);
                    }
                }
                catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
                {
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                }

                DateTimeOffset now = DateTimeOffset.UtcNow;
                // The desktop identity is used twice: its public key goes into resume processing,
                // and the key itself signs the response below.
                DeviceSigningKey desktopIdentity = await _coordinator.GetIdentityAsync();
                string desktopIdentityPublic = desktopIdentity.ExportPublicKeyBase64();
                using EphemeralKeyExchange desktopEphemeral = EphemeralKeyExchange.Create();
                SessionResumeResult result;
                try
                {
                    // Processing consults the revocation adapter and the captured timestamp; on
                    // success it yields the session keys and the desktop ephemeral public key used
                    // below.
                    result = await SessionResumeCoordinator.ProcessResumeAsync(
                        resumeRequest,
                        device.DeviceId,
                        device.PublicKeyBase64,
                        desktopIdentityPublic,
                        _revocationStore,
                        desktopEphemeral,
                        now);
                }
                catch (Exception ex) when (ex is FormatException or CryptographicException or JsonException or ArgumentException)
                {
                    // A proof that fails validation or parsing maps to a clean 403.
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                }

                // Only three failure outcomes earn an explicit code. For example, a revoked token
                // on a Suspended device gives DEVICE_SUSPENDED, while a revoked token on a device
                // still Active matches no arm and falls to the bare 403 below.
                string? errorCode = result.Outcome switch
                {
                    SessionResumeOutcome.TokenExpired => "SESSION_EXPIRED",
                    SessionResumeOutcome.TokenRevoked when device.DeviceStatus == TrustedDeviceStatus.Suspended => "DEVICE_SUSPENDED",
                    SessionResumeOutcome.TokenRevoked when device.DeviceStatus == TrustedDeviceStatus.Revoked => "DEVICE_REVOKED",
                    _ => null,
                };

                // Failures without a code get no signed response at all, only the status code.
                if (result.Outcome != SessionResumeOutcome.Resumed && errorCode is null)
                {
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                }

                // The signed response is valid for 30 seconds from the captured time and carries
                // either the desktop ephemeral key on success or the error code.
                SessionResumeResponse resumeResponse = SessionResumeResponse.Create(
                    resumeRequest,
                    result.Outcome,
                    errorCode,
                    result.DesktopEphemeralPublicKeyBase64,
                    now.AddSeconds(30),
                    desktopIdentity);

                if (result.Outcome == SessionResumeOutcome.Resumed)
                {
                    // Registering here makes later channel calls for this device open with these
                    // new keys.
                    _coordinator.RegisterSession(resumeRequest.DeviceId, SecureSession.ForDesktop(result.SessionKeys!.Value));
                    return Results.Json(resumeResponse, statusCode: StatusCodes.Status200OK);
                }

                // Coded failures still receive the signed body, but with status 403.
                return Results.Json(resumeResponse, statusCode: StatusCodes.Status403Forbidden);
            });

            app.MapPost("/web/session/resume/start", async (HttpRequest request, CancellationToken ct) =>
            {
                // Expired pending resumes and fingerprints are purged only here, at the start of
                // each web resume attempt.
                DateTimeOffset now = DateTimeOffset.UtcNow;
                CleanupWebResumeState(now);
                string body = await new StreamReader(request.Body).ReadToEndAsync(ct);
                WebSessionResumeRequest resumeRequest;
                try { resumeRequest = WebSessionResumeRequest.FromJson(body); }
                catch (Exception) { return Results.BadRequest(); }

                TrustedDevice? device = _coordinator.TrustedDeviceService.Devices.FirstOrDefault(d => d.DeviceId == resumeRequest.DeviceId);
                if (device?.PublicKeyBase64 is null) return Results.StatusCode(StatusCodes.Status403Forbidden);
                try
                {
                    // A proof that verifies false gives 403, while one that cannot be parsed or
                    // checked gives 400; the native route answers 403 for both.
                    if (!resumeRequest.VerifyProof(device.PublicKeyBase64)) return Results.StatusCode(StatusCodes.Status403Forbidden);
                }
                catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
                {
                    return Results.BadRequest();
                }

                // Recorded before key derivation, so a request that fails below still uses up its
                // fingerprint for five minutes.
                string replayFingerprint = resumeRequest.ReplayFingerprint();
                if (!_seenWebResumeProofs.TryAdd(replayFingerprint, now.AddMinutes(5))) return Results.StatusCode(StatusCodes.Status409Conflict);

                try
                {
                    using var desktopEphemeral = EphemeralKeyExchange.Create();
                    // Session keys come from the shared secret between the fresh desktop ephemeral
                    // key and the page's ephemeral key, mixed with the request nonce.
                    SessionKeyMaterial keys = SessionKeyMaterial.Derive(
                        desktopEphemeral.DeriveSharedSecret(resumeRequest.CompanionEphemeralPublicKeyBase64),
                        Convert.FromBase64String(resumeRequest.NonceBase64));
                    Guid resumeId = Guid.NewGuid();
                    // The derived session is parked, not registered: it only becomes the device's
                    // live session after the complete call shows the page holds the same keys.
                    _pendingWebResumes[resumeId] = new PendingWebResume(resumeRequest.DeviceId, SecureSession.ForDesktop(keys), now.AddSeconds(30));
                    // The desktop identity signs its ephemeral key, bound to this request, so the page can refuse any other answerer.
                    string desktopEphemeralPublicKey = desktopEphemeral.ExportPublicKeyBase64();
                    // The signed text joins nonce, companion ephemeral key and desktop ephemeral
                    // key with '|', as in "n|c|d"; a verifier has to rebuild it in exactly that
                    // order.
                    byte[] signature = (await _coordinator.GetIdentityAsync()).Sign(Encoding.UTF8.GetBytes(
                        $"{resumeRequest.NonceBase64}|{resumeRequest.CompanionEphemeralPublicKeyBase64}|{desktopEphemeralPublicKey}"));
                    return Results.Ok(new { resumeId, desktopEphemeralPublicKey, signature = Convert.ToBase64String(signature) });
                }
                catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException) { return Results.BadRequest(); }
            });

            app.MapPost("/web/session/resume/{resumeId:guid}/complete", async (Guid resumeId, HttpRequest request, CancellationToken ct) =>
            {
                // TryRemove makes each resumeId single-use: a second complete, or one arriving
                // after the 30-second deadline, gets 410.
                if (!_pendingWebResumes.TryRemove(resumeId, out PendingWebResume? pending) || pending.ExpiresAt <= DateTimeOffset.UtcNow)
                    return Results.StatusCode(StatusCodes.Status410Gone);
                WireSealedMessage envelope;
                try
                {
                    string body = await new StreamReader(request.Body).ReadToEndAsync(ct);
                    // A JSON null body deserializes to null and is treated as a format error,
                    // giving 400.
                    envelope = JsonSerializer.Deserialize<WireSealedMessage>(body) ?? throw new FormatException("Missing resume envelope.");
                }
                catch (Exception ex) when (ex is FormatException or JsonException) { return Results.BadRequest(); }

                CompanionCommand command;
                TrustToken token;
                // The request is opened with the parked session, so a page that derived different
                // keys fails here with 401, and the resumeId has already been consumed.
                try
                {
                    (command, token) = SecureChannelCodec.OpenRequest(
                        pending.Session,
                        new SealedMessage(envelope.Counter, Convert.FromBase64String(envelope.CiphertextBase64)));
                }
                catch (Exception ex) when (ex is ReplayDetectedException or CryptographicException or FormatException or JsonException or ArgumentException)
                {
                    return Results.Unauthorized();
                }

                TrustedDevice? device = _coordinator.TrustedDeviceService.Devices.FirstOrDefault(d => d.DeviceId == pending.DeviceId);
                string? errorCode = null;
                // Checks run in order and the first match wins: missing or revoked device,
                // suspended device, token issued for another device, then full token validation
                // against the desktop identity key.
                if (device is null || device.DeviceStatus == TrustedDeviceStatus.Revoked) errorCode = "DEVICE_REVOKED";
                else if (device.DeviceStatus == TrustedDeviceStatus.Suspended) errorCode = "DEVICE_SUSPENDED";
                else if (token.DeviceId != pending.DeviceId) errorCode = "SESSION_INVALID";
                else
                {
                    string desktopPublicKey = await _coordinator.GetDesktopIdentityPublicKeyBase64Async();
                    TrustTokenValidationResult validation = await TrustTokenValidator.ValidateAsync(token, desktopPublicKey, _revocationStore, DateTimeOffset.UtcNow);
                    errorCode = validation switch
                        {
                            TrustTokenValidationResult.Valid => null,
                            TrustTokenValidationResult.Expired => "SESSION_EXPIRED",
                            TrustTokenValidationResult.Revoked => "DEVICE_REVOKED",
                            _ => "SESSION_INVALID",
                        };
                }
                // The completing message has to be RequestStatus; any other command, even with a
                // valid token, is answered COMMAND_DENIED and no session is registered.
                if (command != CompanionCommand.RequestStatus && errorCode is null) errorCode = "COMMAND_DENIED";
                // Refusals are sealed with the parked session, so only the holder of its keys can
                // read the error code.
                if (errorCode is not null) return CreateSealedResult(pending.Session, new WebChannelError(errorCode), StatusCodes.Status403Forbidden);
                // Only here does the browser session become the device's registered session for
                // the channel route.
                _coordinator.RegisterSession(pending.DeviceId, pending.Session);
                return CreateSealedResult(pending.Session, new WebResumeAccepted(true), StatusCodes.Status200OK);
            });

            // The browser page, served through the relay, sends the same sealed commands to /web/channel.
            var channel = async (Guid deviceId, HttpRequest request, CancellationToken ct) =>
            {
                // Through the relay only the /web/channel mapping answers; the same handler on
                // /channel returns 404 to relay requests.
                if (IsWebRelayRequest(request) && !request.Path.StartsWithSegments("/web"))
                {
                    return Results.NotFound();
                }

                // A device with no registered session has to resume first; until then every
                // channel call gets 409.
                if (!_coordinator.TryGetSession(deviceId, out SecureSession session))
                {
                    return Results.StatusCode(StatusCodes.Status409Conflict);
                }

                CompanionCommand command;
                TrustToken token;
                JsonElement? payload;
                // Replayed counters and undecryptable or malformed envelopes all give 401, so the
                // status code does not reveal which check failed.
                try
                {
                    string body = await new StreamReader(request.Body).ReadToEndAsync(ct);
                    WireSealedMessage envelope = JsonSerializer.Deserialize<WireSealedMessage>(body)
                        ?? throw new FormatException("Missing sealed message.");
                    (command, token, payload) = SecureChannelCodec.OpenRequestWithPayload(
                        session,
                        new SealedMessage(envelope.Counter, Convert.FromBase64String(envelope.CiphertextBase64)));
                }
                catch (ReplayDetectedException)
                {
                    return Results.Unauthorized();
                }
                catch (Exception ex) when (ex is CryptographicException or FormatException or JsonException or ArgumentException)
                {
                    return Results.Unauthorized();
                }

                // Re-find the device on every request so its current persisted state
                // is used rather than a copy captured at pair time.
                TrustedDevice? device = _coordinator.TrustedDeviceService.Devices.FirstOrDefault(d => d.DeviceId == deviceId);
                // Trust checks run in order and the first match wins; a null reason after them
                // means the token is valid for this device.
                string? rejectionReason = null;

                if (device is null || device.DeviceStatus == TrustedDeviceStatus.Revoked)
                {
                    rejectionReason = "DEVICE_REVOKED";
                }
                else if (device.DeviceStatus == TrustedDeviceStatus.Suspended)
                {
                    rejectionReason = "DEVICE_SUSPENDED";
                }
                else if (token.DeviceId != deviceId)
                {
                    rejectionReason = "SESSION_INVALID";
                }
                else
                {
                    string desktopPublicKey = await _coordinator.GetDesktopIdentityPublicKeyBase64Async();
                    TrustTokenValidationResult result = await TrustTokenValidator.ValidateAsync(
                        token, desktopPublicKey, _revocationStore, DateTimeOffset.UtcNow);
                    rejectionReason = result switch
                    {
                        TrustTokenValidationResult.Valid => null,
                        TrustTokenValidationResult.Expired => "SESSION_EXPIRED",
                        TrustTokenValidationResult.Revoked => "DEVICE_REVOKED",
                        _ => "SESSION_INVALID",
                    };
                }

                // RequestStatus skips this block, as does any request already rejected; every
                // other command has to hold its permission flag first.
                if (command != CompanionCommand.RequestStatus && rejectionReason is null)
                {
                    // device is non-null here, because a null device always sets a rejection
                    // reason above.
                    if (!device.DevicePermissions.HasFlag(RequiredPermission(command)))
                    {
                        await LogPermissionRejectionAsync(deviceId, command, ct);
                        return CreateDeniedResult(request, session, "COMMAND_DENIED");
                    }

                    // Lock and Unlock turn a false result into COMMAND_DENIED;
                    // RequestUnlockAuthorization and RequestDevices return their own sealed
                    // payloads instead of a status snapshot.
                    if (command == CompanionCommand.Lock)
                    {
                        bool locked = await _commandHandler.LockAsync(deviceId, ct);
                        rejectionReason = locked ? null : "COMMAND_DENIED";
                    }
                    else if (command == CompanionCommand.Unlock)
                    {
                        bool unlocked = await AuthorizeUnlockAsync(device, payload, ct);
                        rejectionReason = unlocked ? null : "COMMAND_DENIED";
                    }
                    else if (command == CompanionCommand.RequestUnlockAuthorization)
                    {
                        TrustedDeviceUnlockAuthorization? authorization = CreateUnlockAuthorization(device);
                        if (authorization is not null)
                        {
                            return CreateSealedResult(session, authorization, StatusCodes.Status200OK);
                        }

                        rejectionReason = "COMMAND_DENIED";
                    }
                    else if (command == CompanionCommand.RequestDevices)
                    {
                        return CreateSealedResult(session, await _commandHandler.GetDevicesAsync(deviceId, ct), StatusCodes.Status200OK);
                    }
                }

                // Rejected RequestStatus calls are not logged; only other commands record a trust
                // rejection.
                if (rejectionReason is not null && command != CompanionCommand.RequestStatus)
                {
                    await LogRejectionAsync(deviceId, rejectionReason, ct, payload?.ToString());
                }

                // The page reads a refusal on its channel as a sealed 403 {errorCode}, as on its resume route.
                // A device no longer in the store has no status to give: it is refused so on both routes.
                if (rejectionReason is not null && (device is null || request.Path.StartsWithSegments("/web")))
                {
                    // On the native /channel route, a rejected device still in the store falls
                    // through and gets a 200 snapshot whose Message holds the reason; for example,
                    // a Suspended device sending Lock receives TrustState Suspended with Message
                    // DEVICE_SUSPENDED.
                    return CreateDeniedResult(request, session, rejectionReason);
                }

                // device is non-null from here on, since a null device always returned above.
                StatusSnapshot snapshot = await CreateStatusSnapshotAsync(device, ct);
                // The snapshot is built before the capability report is stored; CapabilityReported
                // tells whether storing succeeded.
                if (command == CompanionCommand.ReportBiometricCapability && rejectionReason is null)
                {
                    TrustedDeviceCapabilityReportResult report = await ReportBiometricCapabilityAsync(device, payload, ct);
                    snapshot = snapshot with { CapabilityReported = report.Accepted };
                }

                // For a plain RequestStatus with no rejection, Message keeps whatever the command
                // handler set; for every other command it is overwritten, to null on success.
                if (rejectionReason is not null || command != CompanionCommand.RequestStatus)
                {
                    snapshot = snapshot with { Message = rejectionReason };
                }

                return CreateSealedResult(session, snapshot, StatusCodes.Status200OK);
            };
            // Both paths share one handler; their behaviour differs only through the /web path
            // prefix and the relay host check.
            app.MapPost("/channel/{deviceId:guid}", channel);
            app.MapPost("/web/channel/{deviceId:guid}", channel);

            try
            {
                await app.StartAsync();
                Port = new Uri(app.Urls.First()).Port;  // the bound port, also when 0 asked for a free one
                _app = app;
            }
            catch
            {
                // A failed start leaves no app and Port at 0, and the exception reaches the
                // caller, so a later StartAsync can try again.
                Port = 0;
                await app.DisposeAsync();
                throw;
            }
        }
        finally
        {
            _startLock.Release();
        }
    }

    /// <summary>
    /// Stops and then disposes the app and clears _app and Port, so IsStarted turns false and a
    /// later StartAsync builds a new app; a second call does nothing. Pending resumes, seen proofs
    /// and unlock challenges are kept.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_app is not null)
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
            _app = null;
            Port = 0;
        }
    }

    /// <summary>
    /// Relay traffic is recognised solely by the Host header naming the relay's fixed host name,
    /// compared ignoring case.
    /// </summary>
    private static bool IsWebRelayRequest(HttpRequest request) =>
        string.Equals(request.Host.Host, "solrevan-web-relay.local", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both maps are swept while enumerating the live dictionaries, which ConcurrentDictionary
    /// allows alongside removal.
    /// </summary>
    private void CleanupWebResumeState(DateTimeOffset now)
    {
        foreach ((Guid id, PendingWebResume pending) in _pendingWebResumes)
            if (pending.ExpiresAt <= now) _pendingWebResumes.TryRemove(id, out _);
        foreach ((string fingerprint, DateTimeOffset expiry) in _seenWebResumeProofs)
            if (expiry <= now) _seenWebResumeProofs.TryRemove(fingerprint, out _);
    }

    /// <summary>
    /// Seals any payload with the given session and wraps the resulting counter and Base64
    /// ciphertext as the JSON wire envelope with the given status.
    /// </summary>
    private static IResult CreateSealedResult(SecureSession session, object payload, int statusCode)
    {
        SealedMessage sealedMessage = SecureChannelCodec.SealResponse(session, payload);
        return Results.Json(new WireSealedMessage(sealedMessage.Counter, Convert.ToBase64String(sealedMessage.Ciphertext)), statusCode: statusCode);
    }

    /// <summary>
    /// Always answers 403 with a sealed WebChannelError carrying the code; the request argument is
    /// not read.
    /// </summary>
    private static IResult CreateDeniedResult(HttpRequest request, SecureSession session, string errorCode)
    {
        SealedMessage sealedMessage = SecureChannelCodec.SealResponse(session, new WebChannelError(errorCode));
        return Results.Json(new WireSealedMessage(sealedMessage.Counter, Convert.ToBase64String(sealedMessage.Ciphertext)), statusCode: StatusCodes.Status403Forbidden);
    }

    private static IResult ServeWebCompanion(HttpContext context)
    {
        // 18 random bytes encode to exactly 24 Base64 characters with no padding; a new nonce per
        // response means only the inline script and style the renderer tags with it will run.
        string nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(18));
        // The page is marked uncacheable, so each load gets its own nonce and headers.
        context.Response.Headers.CacheControl = "no-store, max-age=0";
        context.Response.Headers.Pragma = "no-cache";
        // The policy denies everything by default, allows only nonce-tagged scripts and styles,
        // data: images and network calls back to the same origin, and forbids framing, base
        // changes and form posts.
        context.Response.Headers.Append(
            "Content-Security-Policy",
            "default-src 'none'; base-uri 'none'; form-action 'none'; frame-ancestors 'none'; " +
            $"script-src 'nonce-{nonce}'; style-src 'nonce-{nonce}'; img-src data:; connect-src 'self'");
        // Referrers and MIME sniffing are switched off, and camera, microphone and location access
        // are denied to the page.
        context.Response.Headers.Append("Referrer-Policy", "no-referrer");
        context.Response.Headers.Append("X-Content-Type-Options", "nosniff");
        context.Response.Headers.Append("Permissions-Policy", "camera=(), microphone=(), geolocation=()");
        return Results.Content(WebCompanionPage.Render(nonce), "text/html; charset=utf-8");
    }

    /// <summary>
    /// Trust rejections are logged as warnings, with the reason as the outcome and optional detail.
    /// </summary>
    private Task LogRejectionAsync(Guid deviceId, string reason, CancellationToken cancellationToken, string? detail = null)
        => LogAsync(DiagnosticEventId.CompanionCommandRejectedTrust, ApplicationEventLevel.Warning, deviceId, reason, detail, cancellationToken);

    /// <summary>
    /// Permission rejections are informational; the outcome is the command name and the detail
    /// names the missing flag, as in "requires Lock".
    /// </summary>
    private Task LogPermissionRejectionAsync(Guid deviceId, CompanionCommand command, CancellationToken cancellationToken)
        => LogAsync(
            DiagnosticEventId.CompanionCommandRejectedPermission,
            ApplicationEventLevel.Information,
            deviceId,
            command.ToString(),
            $"requires {RequiredPermission(command)}",
            cancellationToken);

    /// <summary>
    /// With no logger configured nothing is written; the device id in 32-digit "N" form becomes the
    /// correlation id, and any detail goes under the "reason" key.
    /// </summary>
    private async Task LogAsync(DiagnosticEventId eventId, ApplicationEventLevel level, Guid deviceId, string outcome, string? detail, CancellationToken cancellationToken)
    {
        if (_applicationLogger is null)
        {
            return;
        }

        try
        {
            await _applicationLogger.WriteAsync(
                new ApplicationEvent(
                    timestampUtc: DateTimeOffset.UtcNow,
                    level: level,
                    eventName: eventId.ToString(),
                    component: nameof(LocalPairingServer),
                    outcome: outcome,
                    exceptionType: null,
                    correlationId: deviceId.ToString("N"),
                    technicalDetails: detail is null ? null : new Dictionary<string, string> { ["reason"] = detail },
                    technicalException: null),
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A logging failure must never change the security outcome the handler
            // is already serving.
        }
    }

    /// <summary>
    /// Unlock, ReportBiometricCapability and RequestUnlockAuthorization all require the Unlock
    /// flag. Other commands map to None, and HasFlag(None) is true for any value, so they pass the
    /// permission check in the channel handler.
    /// </summary>
    private static TrustedDevicePermissions RequiredPermission(CompanionCommand command) => command switch
    {
        CompanionCommand.Unlock => TrustedDevicePermissions.Unlock,
        CompanionCommand.ReportBiometricCapability => TrustedDevicePermissions.Unlock,
        CompanionCommand.RequestUnlockAuthorization => TrustedDevicePermissions.Unlock,
        CompanionCommand.Lock => TrustedDevicePermissions.Lock,
        CompanionCommand.RequestStatus => TrustedDevicePermissions.ViewProtectionStatus,
        CompanionCommand.RequestDevices => TrustedDevicePermissions.ViewDevices,
        _ => TrustedDevicePermissions.None,
    };

    /// <summary>
    /// Starts from the handler's global status and overlays this device's trust state, protection
    /// level and permissions.
    /// </summary>
    private async Task<StatusSnapshot> CreateStatusSnapshotAsync(TrustedDevice device, CancellationToken cancellationToken)
    {
        StatusSnapshot status = await _commandHandler.GetStatusAsync(cancellationToken).ConfigureAwait(false);
        CompanionTrustState trustState = device.DeviceStatus switch
        {
            TrustedDeviceStatus.Active => CompanionTrustState.Active,
            TrustedDeviceStatus.Suspended => CompanionTrustState.Suspended,
            TrustedDeviceStatus.Revoked => CompanionTrustState.Revoked,
            _ => CompanionTrustState.Unknown,
        };

        // The cast keeps the numeric flag bits, so GrantedPermissions only means the same as the
        // stored permissions while both enums share flag values.
        CompanionPermissions permissions = (CompanionPermissions)device.DevicePermissions;
        // Lock and unlock are offered only to an Active device holding the matching flag; a
        // Suspended device with both flags gets false for both.
        bool canLock = trustState == CompanionTrustState.Active && permissions.HasFlag(CompanionPermissions.Lock);
        bool canUnlock = trustState == CompanionTrustState.Active && permissions.HasFlag(CompanionPermissions.Unlock);

        // Any protection level other than Biometric is reported as Standard.
        return status with
        {
            TrustState = trustState,
            ProtectionLevel = device.ProtectionLevel == TrustedDeviceProtectionLevel.Biometric
                ? CompanionProtectionLevel.Biometric
                : CompanionProtectionLevel.Standard,
            GrantedPermissions = permissions,
            CanLock = canLock,
            CanUnlock = canUnlock,
        };
    }

    private TrustedDeviceUnlockAuthorization? CreateUnlockAuthorization(TrustedDevice device)
    {
        // Only a Standard device, or a Biometric device with biometrics reported Available,
        // receives a challenge.
        if (device.ProtectionLevel is not (TrustedDeviceProtectionLevel.Standard or TrustedDeviceProtectionLevel.Biometric)
            || (device.ProtectionLevel == TrustedDeviceProtectionLevel.Biometric
                && device.BiometricAvailability != TrustedDeviceBiometricAvailability.Available))
        {
            // Fail closed: no authorization for an unknown protection level or when
            // biometrics are not available.
            return null;
        }

        // Each challenge is bound to the authentication session that is current when it is minted;
        // an empty id, or one no longer current, yields null.
        Guid authenticationSessionId = _commandHandler.CurrentAuthenticationSessionId;
        if (authenticationSessionId == Guid.Empty || !_commandHandler.IsCurrentAuthenticationSession(authenticationSessionId))
        {
            // No current authentication session to bind a challenge to.
            return null;
        }

        // Drop expired entries and any earlier entry for this device before minting
        // a fresh challenge.
        var now = DateTimeOffset.UtcNow;
        // After this sweep the device has no earlier challenge left, so only the newest one minted
        // for it can be answered.
        foreach (var entry in _pendingUnlockAuthorizations)
        {
            if (entry.Value.ExpiresAt <= now || entry.Value.Authorization.DeviceId == device.DeviceId)
            {
                _pendingUnlockAuthorizations.TryRemove(entry.Key, out _);
            }
        }

        // Challenges live 60 seconds; the expiry goes to the device as Unix milliseconds and has
        // to come back unchanged in a hardware response.
        DateTimeOffset expiresAt = now.AddSeconds(60);
        Guid challengeId = Guid.NewGuid();
        // 32 random bytes give a 44-character Base64 nonce.
        string nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        TrustedDeviceUnlockAuthorization authorization;
        // Given the check above, only Biometric reaches this branch; it asks for key registration
        // when no biometric public key is stored yet.
        if (device.ProtectionLevel != TrustedDeviceProtectionLevel.Standard)
        {
            authorization = new TrustedDeviceUnlockAuthorization
            {
                Requirement = TrustedDeviceAuthorizationRequirement.Biometric,
                ChallengeId = challengeId,
                DeviceId = device.DeviceId,
                AuthenticationSessionId = authenticationSessionId,
                NonceBase64 = nonce,
                ExpiresAtUnixMilliseconds = expiresAt.ToUnixTimeMilliseconds(),
                RegistrationRequired = string.IsNullOrWhiteSpace(device.BiometricPublicKeyBase64),
            };
        }
        else
        {
            authorization = TrustedDeviceUnlockAuthorization.Standard(challengeId, device.DeviceId, authenticationSessionId, nonce, expiresAt.ToUnixTimeMilliseconds());
        }

        // Stored under its challenge id so AuthorizeUnlockAsync can find and consume it.
        _pendingUnlockAuthorizations[challengeId] = new PendingUnlockAuthorization(authorization, expiresAt);
        return authorization;
    }

    /// <summary>
    /// Standard devices answer with a signature from their identity key; every other level has to
    /// return a full hardware challenge response. Each failure logs its own reason and returns
    /// false without unlocking.
    /// </summary>
    private async Task<bool> AuthorizeUnlockAsync(TrustedDevice device, JsonElement? payload, CancellationToken cancellationToken)
    {
        if (device.ProtectionLevel == TrustedDeviceProtectionLevel.Standard)
        {
            // The page signs the Standard challenge with the device's identity key: {challengeId, signature}.
            TrustedDeviceUnlockProof proof;
            try
            {
                // A missing or malformed payload logs PROOF_REQUIRED.
                proof = SecureChannelCodec.DeserializePayload<TrustedDeviceUnlockProof>(payload);
            }
            catch (Exception ex) when (ex is FormatException or JsonException)
            {
                await LogRejectionAsync(device.DeviceId, "PROOF_REQUIRED", cancellationToken).ConfigureAwait(false);
                return false;
            }

            // The challenge is removed first, so it is spent even when a later check fails; the
            // checks are expiry, issue to this device, a still-current session and a valid
            // signature.
            if (!_pendingUnlockAuthorizations.TryRemove(proof.ChallengeId, out PendingUnlockAuthorization? standard) ||
                standard.ExpiresAt <= DateTimeOffset.UtcNow ||
                standard.Authorization.DeviceId != device.DeviceId ||
                !_commandHandler.IsCurrentAuthenticationSession(standard.Authorization.AuthenticationSessionId!.Value) ||
                !VerifyStandardProof(device, standard.Authorization, proof))
            {
                await LogRejectionAsync(device.DeviceId, "CHALLENGE_REJECTED", cancellationToken, proof.ChallengeId.ToString()).ConfigureAwait(false);
                return false;
            }

            // Unlock is given the authentication session the stored challenge was bound to, not
            // one read from the proof.
            return await _commandHandler.UnlockAsync(
                device.DeviceId,
                new VerifiedTrustedDeviceProof(standard.Authorization.AuthenticationSessionId.Value),
                cancellationToken).ConfigureAwait(false);
        }

        // The hardware path needs a parsed authorization envelope that carries a Response.
        if (payload is null ||
            !TrustedDeviceUnlockAuthorization.TryParse(payload.Value, out TrustedDeviceUnlockAuthorization envelope, out _) ||
            envelope?.Response is null)
        {
            await LogRejectionAsync(device.DeviceId, "HARDWARE_REQUIRED", cancellationToken).ConfigureAwait(false);
            return false;
        }

        var response = envelope.Response;

        // Removing before the flow and expiry checks spends the challenge on any response, so a
        // failed attempt needs a new RequestUnlockAuthorization.
        if (!_pendingUnlockAuthorizations.TryRemove(response.ChallengeId, out PendingUnlockAuthorization? pending))
        {
            await LogRejectionAsync(device.DeviceId, "CHALLENGE_UNKNOWN", cancellationToken, response.ChallengeId.ToString()).ConfigureAwait(false);
            return false;
        }

        // Only a single biometric transaction is accepted.
        if (response.Flow != BiometricAuthenticationFlow.SingleTransactionCoSign)
        {
            await LogRejectionAsync(device.DeviceId, "BIOMETRIC_SESSION_REQUIRED", cancellationToken).ConfigureAwait(false);
            return false;
        }

        // Both the stored deadline and the deadline echoed by the device are checked; a challenge
        // minted at T expires at T+60s, so a response at T+61s is refused here.
        if (pending.ExpiresAt <= DateTimeOffset.UtcNow ||
            response.ExpiresAtUnixMilliseconds <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
        {
            await LogRejectionAsync(device.DeviceId, "CHALLENGE_EXPIRED", cancellationToken, response.ChallengeId.ToString()).ConfigureAwait(false);
            return false;
        }

        // Every field the desktop issued has to come back unchanged; the nonce is compared
        // ordinally, so case matters.
        if (response.DeviceId != device.DeviceId ||
            response.AuthenticationSessionId != pending.Authorization.AuthenticationSessionId ||
            response.ChallengeId != pending.Authorization.ChallengeId ||
            !string.Equals(response.NonceBase64, pending.Authorization.NonceBase64, StringComparison.Ordinal) ||
            response.ExpiresAtUnixMilliseconds != pending.Authorization.ExpiresAtUnixMilliseconds)
        {
            await LogRejectionAsync(device.DeviceId, "CHALLENGE_MISMATCH", cancellationToken, response.ChallengeId.ToString()).ConfigureAwait(false);
            return false;
        }

        // The echoed session has to equal the handler's current session and still be reported
        // current, so a challenge minted in an earlier session fails even when its own fields
        // match.
        if (!string.Equals(
                _commandHandler.CurrentAuthenticationSessionId.ToString("D"),
                response.AuthenticationSessionId.ToString("D"),
                StringComparison.Ordinal) ||
            !_commandHandler.IsCurrentAuthenticationSession(response.AuthenticationSessionId))
        {
            await LogRejectionAsync(device.DeviceId, "CHALLENGE_MISMATCH", cancellationToken, "authentication_session").ConfigureAwait(false);
            return false;
        }

        // The signature is only ever verified against the persisted key of the
        // device, never a key supplied on the wire.
        if (!string.Equals(
                device.BiometricPublicKeyBase64,
                response.BiometricPublicKeyBase64,
                StringComparison.Ordinal))
        {
            await LogRejectionAsync(device.DeviceId, "KEY_MISMATCH", cancellationToken, response.ChallengeId.ToString()).ConfigureAwait(false);
            return false;
        }

        // The credential class is fixed here rather than read from the response.
        TrustSettlement settlement = TrustSettlement.Settle(device.ProtectionLevel, HardwareCredentialClass.BiometricOrDevice);
        HardwareChallengeRejection? rejection = HardwareChallengeVerifier.Verify(response, device.BiometricPublicKeyBase64!, settlement);
        if (rejection is not null)
        {
            await LogRejectionAsync(device.DeviceId, rejection.Value.Code, cancellationToken, response.ChallengeId.ToString()).ConfigureAwait(false);
            return false;
        }

        // The session id passed on was checked above to equal the current session.
        return await _commandHandler.UnlockAsync(
            device.DeviceId,
            new VerifiedTrustedDeviceProof(response.AuthenticationSessionId),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Verifies the proof signature over the authorization's signing payload with the device's
    /// stored identity key; undecodable Base64 or an unusable key returns false instead of
    /// throwing.
    /// </summary>
    private static bool VerifyStandardProof(TrustedDevice device, TrustedDeviceUnlockAuthorization authorization, TrustedDeviceUnlockProof proof)
    {
        try
        {
            return DeviceSigningKey.Verify(device.PublicKeyBase64!, authorization.BuildSigningPayload(), Convert.FromBase64String(proof.SignatureBase64));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Stores the device's reported strong-biometric availability; a false flag marks it
    /// Unavailable, and CreateUnlockAuthorization then refuses challenges to a Biometric device.
    /// </summary>
    private async Task<TrustedDeviceCapabilityReportResult> ReportBiometricCapabilityAsync(TrustedDevice device, JsonElement? payload, CancellationToken cancellationToken)
    {
        try
        {
            TrustedDeviceBiometricCapabilityReport report = SecureChannelCodec.DeserializePayload<TrustedDeviceBiometricCapabilityReport>(payload);
            await _coordinator.TrustedDeviceService.ReportBiometricAvailabilityAsync(
                device.DeviceId,
                report.StrongBiometricAvailable
                    ? TrustedDeviceBiometricAvailability.Available
                    : TrustedDeviceBiometricAvailability.Unavailable,
                cancellationToken).ConfigureAwait(false);
            // True only when both parsing and storing succeeded.
            return new TrustedDeviceCapabilityReportResult(true);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or InvalidOperationException)
        {
            // Advisory only -- a malformed report never changes the unlock/lock
            // outcome.
            return new TrustedDeviceCapabilityReportResult(false);
        }
    }
}
