using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;
using SolvaVia.Desktop.Pairing.Identity;
using SolvaVia.Desktop.Pairing.Integration;
using SolvaVia.Desktop.Pairing.Presentation;
using SolreVan.SharedSecuritySDK.KeyExchange;
using SolreVan.SharedSecuritySDK.Sessions;
using SolreVan.SharedSecuritySDK.Signatures;
using SolreVan.TrustedDeviceProtocol.DeviceIdentity;
using SolreVan.TrustedDeviceProtocol.Pairing;
using SolreVan.TrustedDeviceProtocol.Tokens;

namespace SolvaVia.Desktop.Pairing.Hosting;

/// <summary>
/// Orchestrates the full pairing flow on the desktop side:
///   CreateChallenge → HandlePairPost → owner approval → persist → status polling.
///
/// It is kept in the Desktop.Pairing project rather than the WPF shell so it
/// can be tested without a WPF host.
/// </summary>
public sealed class PairingCoordinator
{
    // One challenge is active at a time. A pairing request for a different
    // challenge is rejected with NoActiveChallenge. A pairing request is
    // precisely the action that binds a long-term trusted identity, so
    // serialising it is also the safer default.
    //
    // A watch's periodic-notification variant is not supported: the shared SDK does not allow it.
    private const TrustedDevicePermissions SupportedCompanionPermissions =
        TrustedDevicePermissions.Unlock |
        TrustedDevicePermissions.Lock |
        TrustedDevicePermissions.ViewProtectionStatus |
        TrustedDevicePermissions.ViewDevices;

    /// <summary>
    /// The three dependencies are held for the coordinator's lifetime and are never replaced after
    /// construction.
    /// </summary>
    private readonly DesktopIdentityProvider _identityProvider;
    private readonly ITrustedDeviceService _trustedDeviceService;
    private readonly IOwnerApprovalPrompt _approvalPrompt;

    /// <summary>
    /// Only one challenge exists at a time; every read or swap of it, its purpose and the approval
    /// source happens under _challengeLock.
    /// </summary>
    private PairingSession? _activeChallenge;
    // The purpose is fixed when the challenge is created, so the QR that the tray
    // request rendered always produces a pairing of the requested kind. Approval
    // UI cannot relabel a tray request as a permanent one.
    private PairingPurpose _activePurpose = PairingPurpose.WebCompanionTemporary;
    // Cancels the in-flight owner-approval prompt when the challenge is superseded
    // (a new QR is shown) or explicitly cancelled. Without this
    // the WPF dialog stays bound to the old HWND/QR forever.
    private CancellationTokenSource? _activeApprovalCancellation;
    /// <summary>
    /// Sessions are keyed by device id and outcomes by pairing id, so one device can hold one live
    /// session while older pairing ids still report their outcome.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SecureSession> _liveSessions = new();
    private readonly ConcurrentDictionary<Guid, PairStatusResult> _outcomes = new();
    private readonly object _challengeLock = new();
    /// <summary>
    /// An empty string means the key has not been loaded yet;
    /// GetDesktopIdentityPublicKeyBase64Async fills it on first use.
    /// </summary>
    public string DesktopIdentityPublicKeyBase64Cache { get; private set; } = string.Empty;

    public PairingCoordinator(
        DesktopIdentityProvider identityProvider,
        ITrustedDeviceService trustedDeviceService,
        IOwnerApprovalPrompt approvalPrompt)
    {
        _identityProvider = identityProvider;
        _trustedDeviceService = trustedDeviceService;
        _approvalPrompt = approvalPrompt;
    }

    /// <summary>
    /// Calling this again supersedes the previous challenge, so a companion still holding the old
    /// QR gets NoActiveChallenge on its POST.
    /// </summary>
    public async Task<(PairingChallenge Challenge, byte[] QrPng, string ShortCode)> CreateChallengeAsync(
        string lanHost,
        int lanPort,
        PairingPurpose purpose = PairingPurpose.WebCompanionTemporary)
    {
        // Key creation and challenge building run outside the lock, so a slow identity load does
        // not block status polls or cancellation.
        var identity = await _identityProvider.GetOrCreateAsync();
        var ephemeral = EphemeralKeyExchange.Create();
        var challenge = PairingChallengeFactory.Create(
            identity,
            ephemeral,
            lanHost,
            lanPort,
            DateTimeOffset.UtcNow);

        lock (_challengeLock)
        {
            // Cancel the approval prompt of any previous (about-to-be-superseded)
            // challenge before disposing it, so a half-open dialog cannot later
            // create a trusted device for a QR the owner has already replaced.
            _activeApprovalCancellation?.Cancel();
            _activeApprovalCancellation?.Dispose();
            _activeApprovalCancellation = null;
            // The new session is started from the same ephemeral key that went into the challenge,
            // so its key matches what the QR advertises.
            _activeChallenge?.Dispose();
            _activeChallenge = PairingSession.Start(challenge, ephemeral);
            _activePurpose = purpose;
        }

        // Rendering happens outside the lock; the returned short code comes from the same
        // challenge the approval prompt later shows.
        var qrPng = QrCodeRenderer.RenderPng(challenge, QrCodeRenderer.DefaultPixelsPerModule);
        return (challenge, qrPng, challenge.ComputeShortCode());
    }

    /// <summary>
    /// Processes an incoming POST /pair body. Returns quickly so the
    /// companion is not blocked on the owner's approval (which can take seconds).
    /// The companion polls /pair/{pairingId}/status for the outcome.
    /// </summary>
    public Task<PairPostOutcome> HandlePairPostAsync(PairingResponse response, CancellationToken cancellationToken)
    {
        PendingPairing pending;
        string shortCode;
        // Captured under the lock so a concurrent CreateChallengeAsync cannot relabel
        // an in-flight pairing's approval semantics mid-prompt.
        PairingPurpose purpose;
        CancellationToken approvalToken;

        lock (_challengeLock)
        {
            var session = _activeChallenge;
            // A POST for a superseded or cancelled QR lands here too, because its pairing id no
            // longer matches.
            if (session is null || session.Challenge.PairingId != response.PairingId)
            {
                return Task.FromResult(PairPostOutcome.NoActiveChallenge);
            }

            try
            {
                // A rejected response leaves the challenge active, so one malformed POST does not
                // force the owner to show a new QR.
                pending = session.ProcessResponse(response, DateTimeOffset.UtcNow);
                // The short code is recomputed from the active challenge so the prompt shows the
                // same code as the QR screen.
                shortCode = session.Challenge.ComputeShortCode();
                purpose = _activePurpose;
            }
            catch (PairingException)
            {
                return Task.FromResult(PairPostOutcome.InvalidResponse);
            }

            // Dispose any prior in-flight prompt before launching a new one.
            _activeApprovalCancellation?.Cancel();
            _activeApprovalCancellation?.Dispose();
            _activeApprovalCancellation = new CancellationTokenSource();
            // The token is copied out so the prompt observes this source even after the field is
            // replaced by a later POST or challenge.
            approvalToken = _activeApprovalCancellation.Token;
        }

        // Pending is recorded before the prompt starts, so a status poll right after Accepted
        // never sees NotFound.
        _outcomes[pending.PairingId] = new PairStatusResult(PairStatusOutcome.Pending, null, null);

        // Fire-and-forget the approval prompt; the companion's POST has already
        // returned Accepted. The approval token flows in so a superseding/cancelled
        // challenge can dismiss the dialog immediately. A prompt or save that fails ends as Denied.
        _ = RunApprovalAsync(pending, shortCode, purpose, approvalToken).ContinueWith(
            _ => _outcomes[pending.PairingId] = new PairStatusResult(PairStatusOutcome.Denied, null, null),
            CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);

        return Task.FromResult(PairPostOutcome.Accepted);
    }

    private async Task RunApprovalAsync(
        PendingPairing pending,
        string shortCode,
        PairingPurpose purpose,
        CancellationToken cancellationToken)
    {
        // The purpose was captured under _challengeLock when the POST arrived, so the
        // QR a tray request rendered always produces a pairing of that kind, no matter
        // how the approval UI behaves afterwards. Re-reading _activePurpose here would race
        // a CreateChallengeAsync that has since rotated the active purpose.
        var request = new PairingApprovalRequest(
            pending.PairingId,
            pending.DisplayName,
            pending.Platform,
            shortCode,
            pending.StrongBiometricAvailable,
            purpose);

        OwnerApprovalDecision decision;
        try
        {
            // The prompt may complete after cancellation; the explicit check makes such a late
            // decision end as Expired rather than Approved.
            decision = await _approvalPrompt.RequestApprovalAsync(request, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException)
        {
            // The challenge was superseded or explicitly cancelled while the owner
            // prompt was open. Record Expired so no credential
            // is issued and the status endpoint reports a terminal state.
            _outcomes[pending.PairingId] = new PairStatusResult(PairStatusOutcome.Expired, null, null);
            return;
        }

        if (!decision.Approved)
        {
            _outcomes[pending.PairingId] = new PairStatusResult(PairStatusOutcome.Denied, null, null);
            return;
        }

        // Strong-biometry must be available at persistence time too; the prompt
        // declared it, but the desktop sets the policy.
        if (decision.ProtectionLevel == TrustedDeviceProtectionLevel.Biometric &&
            !pending.StrongBiometricAvailable)
        {
            _outcomes[pending.PairingId] = new PairStatusResult(PairStatusOutcome.Denied, null, null);
            return;
        }

        // A known identity that is revoked, or that now presents a different key,
        // is never re-paired here. The owner has to remove the device first.
        var existing = _trustedDeviceService.Devices.FirstOrDefault(device => device.DeviceId == pending.DeviceId);
        // Public keys are compared ordinally as base64 text, so any difference in encoding counts
        // as a different key.
        if (existing is not null &&
            (existing.DeviceStatus == TrustedDeviceStatus.Revoked ||
             !string.Equals(existing.PublicKeyBase64, pending.CompanionPublicKeyBase64, StringComparison.Ordinal)))
        {
            _outcomes[pending.PairingId] = new PairStatusResult(PairStatusOutcome.Denied, null, null);
            return;
        }

        // A permanent purpose forces Permanent trust whatever duration the owner picked. For
        // permissions, an owner choice of Unlock | Lock | X for a permanent companion keeps only
        // Unlock | Lock.
        var trustDuration = purpose == PairingPurpose.InstalledCompanionPermanent
            ? TrustDuration.Permanent
            : decision.Duration;

        // Permanent installed companions get what the owner approved, capped at the
        // desktop policy ceiling; temporary pairings get the ceiling itself.
        var permissions = purpose == PairingPurpose.InstalledCompanionPermanent
            ? decision.Permissions & SupportedCompanionPermissions
            : SupportedCompanionPermissions;

        var identity = await _identityProvider.GetOrCreateAsync();
        var issuedAt = DateTimeOffset.UtcNow;
        // The token is issued before persistence; if AddAsync then throws, it is discarded and the
        // faulted continuation records Denied.
        var trustToken = TrustTokenIssuer.Issue(
            identity,
            pending.DeviceId,
            trustDuration,
            issuedAt,
            TrustTokenScope.All);

        // An already known device is not added again.
        //
        // Persist BEFORE returning Approved, and keep the mapping pending until the
        // credential is durable. A failed IO or protected-key write would otherwise
        // leave the companion with a valid in-memory SecureSession and the desktop
        // with no persisted device.
        if (existing is null)
        {
            // A session-only pairing is kept for its token's lifetime, so its commands find the device.
            var (isPermanent, expiresAfter) = trustDuration == TrustDuration.SingleSession
                ? (false, TrustTokenIssuer.SingleSessionTokenLifetime)
                : TrustDurationMapping.ToCoreTrust(trustDuration);

            // A known, unrevoked device with the same key skips this step but still receives a
            // fresh token and session below.
            await _trustedDeviceService.AddAsync(
                pending.DisplayName,
                TrustedDeviceType.Mobile,
                isPermanent,
                expiresAfter,
                permissions,
                pending.CompanionPublicKeyBase64,
                pending.DeviceId,
                null,
                null,
                0u,
                decision.ProtectionLevel,
                pending.StrongBiometricAvailable
                    ? TrustedDeviceBiometricAvailability.Available
                    : TrustedDeviceBiometricAvailability.Unavailable);
        }

        // Only now is the desktop committed: the token, trusted-device record
        // (when applicable) and live SecureSession all exist. Exposing the
        // session earlier would let the companion send encrypted requests
        // against credentials that were never persisted.
        _liveSessions[pending.DeviceId] = SecureSession.ForDesktop(pending.SessionKeys);
        // Approved is the last write, so a poller that sees it can rely on the session already
        // being registered.
        _outcomes[pending.PairingId] = new PairStatusResult(
            PairStatusOutcome.Approved,
            trustToken,
            pending.DeviceId);
    }

    /// <summary>
    /// Cancels the currently active pairing challenge without exposing any
    /// secret material. Passing <see cref="Guid.Empty"/> cancels the newest
    /// visible challenge when the shell does not yet know the id that the
    /// browser submitted.
    ///
    /// Cancellation is idempotent: a second call after the challenge is gone
    /// is a no-op.
    /// </summary>
    public void CancelActivePairing(Guid pairingId)
    {
        // Held outside the lock so cancellation runs after the lock is released.
        CancellationTokenSource? disposedApprovalCancellation = null;

        lock (_challengeLock)
        {
            if (_activeChallenge is null)
            {
                return;
            }

            var active = _activeChallenge.Challenge.PairingId;

            // Guid.Empty matches whatever challenge is active.
            if (pairingId != Guid.Empty && active != pairingId)
            {
                // Caller knows about a different pairing id than the active
                // challenge — refuse rather than silently cancel a pairing the
                // caller did not intend to target.
                return;
            }

            _activeChallenge.Dispose();
            _activeChallenge = null;
            // The source is taken out here rather than cancelled, keeping dialog callbacks out of
            // the locked region.
            disposedApprovalCancellation = _activeApprovalCancellation;
            _activeApprovalCancellation = null;

            // Record the cancellation so any in-flight approval for this pairing
            // observes a terminal Expired instead of leaving the outcome map as
            // Pending forever. A pairing that already recorded Approved/Denied
            // (which can happen if the dialog just returned) keeps its original
            // outcome.
            if (!_outcomes.TryGetValue(active, out var existing) ||
                existing.Outcome == PairStatusOutcome.Pending)
            {
                _outcomes[active] = new PairStatusResult(PairStatusOutcome.Expired, null, null);
            }
        }

        // Tear the approval prompt down after the lock is released so the
        // WPF dialog can complete the dialog closing handshake without
        // contending with the pairing-state lock.
        disposedApprovalCancellation?.Cancel();
        disposedApprovalCancellation?.Dispose();
    }

    /// <summary>
    /// Unknown or never-recorded ids report NotFound rather than throwing.
    /// </summary>
    public Task<PairStatusResult> GetStatusAsync(Guid pairingId)
    {
        return Task.FromResult(
            _outcomes.TryGetValue(pairingId, out var result)
                ? result
                : new PairStatusResult(PairStatusOutcome.NotFound, null, null));
    }

    /// <summary>
    /// An existing session for the same device is replaced, not kept alongside.
    /// </summary>
    public void RegisterSession(Guid deviceId, SecureSession session)
    {
        _liveSessions[deviceId] = session;
    }

    public bool TryGetSession(Guid deviceId, out SecureSession? session)
    {
        return _liveSessions.TryGetValue(deviceId, out session);
    }

    public async Task<string> GetDesktopIdentityPublicKeyBase64Async()
    {
        if (string.IsNullOrEmpty(DesktopIdentityPublicKeyBase64Cache))
        {
            var identity = await _identityProvider.GetOrCreateAsync();
            DesktopIdentityPublicKeyBase64Cache = identity.ExportPublicKeyBase64();
        }

        return DesktopIdentityPublicKeyBase64Cache;
    }

    public ITrustedDeviceService TrustedDeviceService => _trustedDeviceService;

    public async Task<DeviceSigningKey> GetIdentityAsync()
    {
        return await _identityProvider.GetOrCreateAsync();
    }

    /// <summary>
    /// The revocation is persisted first; if it throws, the live session is left in place.
    /// </summary>
    public async Task RevokeAsync(Guid deviceId)
    {
        await _trustedDeviceService.RevokeAsync(deviceId);
        _liveSessions.TryRemove(deviceId, out _);
    }
}
