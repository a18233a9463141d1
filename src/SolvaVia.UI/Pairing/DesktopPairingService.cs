/*
 * Starts pairing sessions on demand. Any start failure is logged and then thrown as a
 * PairingStartException that carries the transport and the reason. Every path first calls
 * EnsureServerStartedAsync, which starts the local server on the configured port, loads the device
 * identity once and starts the LAN beacon. A web session then publishes the server's loopback
 * origin through the tunnel, starts the supervisor and renders a QR code for the companion URL. A
 * LAN session resolves the LAN host before anything starts and passes its purpose to the
 * coordinator. StopAsync disposes the supervisor, the beacon, the server and, when it is
 * disposable, the tunnel.
 */
using System.IO;
using SolreVan.SharedSecuritySDK.Signatures;
using SolreVan.TrustedDeviceProtocol.Pairing;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;
using SolvaVia.Desktop.Pairing.Hosting;
using SolvaVia.Desktop.Pairing.Networking;
using SolvaVia.Desktop.Pairing.Presentation;

namespace SolvaVia.UI.Pairing;

/// <summary>
/// The app's pairing entry point: starts the local pairing server and its LAN beacon on first
/// use, publishes it through the web tunnel (kept up by its supervisor) for the browser
/// companion, and opens pairing challenges on the coordinator for the "add a device" window.
/// </summary>
public sealed class DesktopPairingService
{
    private readonly LocalPairingServer _server;
    private readonly IWebCompanionTunnel _tunnel;
    private readonly WebTunnelSupervisor _supervisor;
    private readonly LocalBeaconBroadcaster _beacon;
    /// <summary>
    /// The port asked of the server at start. Every address handed out reads _server.Port instead,
    /// as the server reports it.
    /// </summary>
    private readonly int _port;
    private readonly IApplicationEventLogger? _applicationLogger;
    /// <summary>
    /// Set by EnsureServerStartedAsync before the beacon starts. The beacon's identity callback
    /// reads it with the null-forgiving operator.
    /// </summary>
    private DeviceSigningKey? _identity;

    public DesktopPairingService(
        PairingCoordinator coordinator,
        LocalPairingServer server,
        IWebCompanionTunnel tunnel,
        int port = 47291,
        IApplicationEventLogger? applicationLogger = null)
    {
        Coordinator = coordinator;
        _server = server;
        _tunnel = tunnel;
        _port = port;
        _applicationLogger = applicationLogger;
        // The supervisor gets an origin callback rather than a fixed Uri. The callback yields null
        // while the server isn't started.
        _supervisor = new WebTunnelSupervisor(tunnel, () => server.IsStarted ? LocalOrigin : null);
        // The beacon's identity callback is synchronous: the key is loaded before the beacon starts.
        _beacon = new LocalBeaconBroadcaster(() => _identity!, () => server.IsStarted ? (server.Host, server.Port) : null);
    }

    public PairingCoordinator Coordinator { get; }

    private Uri LocalOrigin => new($"http://127.0.0.1:{_server.Port}");

    public async Task<(PairingChallenge Challenge, byte[] QrPng, string ShortCode, string CompanionUrl)> StartWebPairingSessionAsync(
        CancellationToken cancellationToken = default)
    {
        // The server must be up first, because the tunnel is asked to publish its loopback origin.
        await EnsureServerStartedAsync(PairingTransportKind.WebCompanion, cancellationToken).ConfigureAwait(false);
        Uri publicOrigin;
        try
        {
            publicOrigin = await _tunnel.EnsureStartedAsync(LocalOrigin, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Without a configured stable origin any tunnel fault sends the owner to the LAN.
            var reason = !_tunnel.IsStableOriginConfigured
                ? PairingStartFailureReason.WebTunnelUnavailable
                : ex switch
                {
                    FileNotFoundException => PairingStartFailureReason.WebComponentMissing,
                    InvalidDataException => PairingStartFailureReason.WebComponentInvalid,
                    _ => PairingStartFailureReason.WebTunnelUnavailable
                };
            // FailAsync logs and returns the exception, and it is thrown here. With a stable
            // origin configured, FileNotFoundException becomes WebComponentMissing and
            // InvalidDataException becomes WebComponentInvalid. Cancellation isn't caught.
            throw await FailAsync(DiagnosticEventId.PairingWebFailed, PairingTransportKind.WebCompanion, reason, ex, cancellationToken).ConfigureAwait(false);
        }

        // The supervisor starts only after the tunnel has returned a public origin.
        await _supervisor.StartAsync().ConfigureAwait(false);
        // The coordinator's own QR image is discarded. The returned QR encodes the companion URL
        // built from the public origin and the challenge.
        var (challenge, _, shortCode) = await Coordinator.CreateChallengeAsync(_server.Host.ToString(), _server.Port).ConfigureAwait(false);
        var companionUrl = WebCompanionUrlBuilder.Create(publicOrigin, challenge);
        await LogAsync(DiagnosticEventId.PairingWebStarted, ApplicationEventLevel.Information, "Started", null, cancellationToken).ConfigureAwait(false);
        return (challenge, QrCodeRenderer.RenderPng(companionUrl), shortCode, companionUrl);
    }

    /// <summary>
    /// Opens a LAN session with the WebCompanionTemporary purpose. The installed-companion variant
    /// differs only in passing InstalledCompanionPermanent.
    /// </summary>
    public Task<(PairingChallenge Challenge, byte[] QrPng, string ShortCode, string Host, int Port)> StartPairingSessionAsync(
        CancellationToken cancellationToken = default) =>
        StartLanPairingSessionAsync(PairingPurpose.WebCompanionTemporary, cancellationToken);

    public Task<(PairingChallenge Challenge, byte[] QrPng, string ShortCode, string Host, int Port)> StartInstalledCompanionPairingSessionAsync(
        CancellationToken cancellationToken = default) =>
        StartLanPairingSessionAsync(PairingPurpose.InstalledCompanionPermanent, cancellationToken);

    /// <summary>
    /// Cancels the coordinator's active pairing for this id synchronously and returns a completed
    /// task.
    /// </summary>
    public Task EndPairingUiSessionAsync(Guid pairingId)
    {
        Coordinator.CancelActivePairing(pairingId);
        return Task.CompletedTask;
    }

    /// <summary>Starts the server and its beacon for the paired devices, and the tunnel's supervisor.</summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Uses the NativeLan transport, so a server failure here is logged as PairingLanFailed.
        await EnsureServerStartedAsync(PairingTransportKind.NativeLan, cancellationToken).ConfigureAwait(false);
        await _supervisor.StartAsync().ConfigureAwait(false);
    }

    public async Task StopAsync()
    {
        // The supervisor is disposed before the server and tunnel that its origin callback reads.
        // The beacon is disposed before the server that its endpoint callback reads.
        await _supervisor.DisposeAsync().ConfigureAwait(false);
        await _beacon.DisposeAsync().ConfigureAwait(false);
        await _server.DisposeAsync().ConfigureAwait(false);
        if (_tunnel is IAsyncDisposable tunnel)
        {
            await tunnel.DisposeAsync().ConfigureAwait(false);
        }
    }

    private async Task<(PairingChallenge Challenge, byte[] QrPng, string ShortCode, string Host, int Port)> StartLanPairingSessionAsync(
        PairingPurpose purpose,
        CancellationToken cancellationToken)
    {
        string host;
        try
        {
            // The LAN host is resolved before the server starts, so a missing LAN address fails
            // with LanAddressUnavailable and starts nothing. Only InvalidOperationException is
            // mapped this way.
            host = _server.GetCurrentLanHost().ToString();
        }
        catch (InvalidOperationException ex)
        {
            throw await FailAsync(DiagnosticEventId.PairingLanFailed, PairingTransportKind.NativeLan, PairingStartFailureReason.LanAddressUnavailable, ex, cancellationToken).ConfigureAwait(false);
        }

        await EnsureServerStartedAsync(PairingTransportKind.NativeLan, cancellationToken).ConfigureAwait(false);
        var (challenge, qrPng, shortCode) = await Coordinator.CreateChallengeAsync(host, _server.Port, purpose).ConfigureAwait(false);
        await LogAsync(DiagnosticEventId.PairingLanStarted, ApplicationEventLevel.Information, "Started", null, cancellationToken).ConfigureAwait(false);
        return (challenge, qrPng, shortCode, host, _server.Port);
    }

    private async Task EnsureServerStartedAsync(PairingTransportKind transport, CancellationToken cancellationToken)
    {
        try
        {
            await _server.StartAsync(_port).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The transport only chooses which failure event is logged. The reason is
            // LocalServerUnavailable for every exception.
            var failedEvent = transport == PairingTransportKind.NativeLan ? DiagnosticEventId.PairingLanFailed : DiagnosticEventId.PairingWebFailed;
            throw await FailAsync(failedEvent, transport, PairingStartFailureReason.LocalServerUnavailable, ex, cancellationToken).ConfigureAwait(false);
        }

        // Fetched from the coordinator after the first successful start and reused afterwards. It
        // must be set before the beacon starts.
        _identity ??= await Coordinator.GetIdentityAsync().ConfigureAwait(false);
        await _beacon.StartAsync().ConfigureAwait(false);
    }

    private async Task<PairingStartException> FailAsync(
        DiagnosticEventId eventId,
        PairingTransportKind transport,
        PairingStartFailureReason reason,
        Exception exception,
        CancellationToken cancellationToken)
    {
        // The reason's enum name is logged as the outcome. The exception is returned rather than
        // thrown so that each caller throws it at its own site.
        await LogAsync(eventId, ApplicationEventLevel.Warning, reason.ToString(), exception, cancellationToken).ConfigureAwait(false);
        return new PairingStartException(transport, reason, exception);
    }

    private async Task LogAsync(
        DiagnosticEventId eventId,
        ApplicationEventLevel level,
        string outcome,
        Exception? exception,
        CancellationToken cancellationToken)
    {
        if (_applicationLogger is null)
        {
            return;
        }

        try
        {
            // Only the exception's type name is recorded, not its message. A failure of the logger
            // itself is swallowed.
            await _applicationLogger.WriteAsync(
                new ApplicationEvent(DateTimeOffset.UtcNow, level, eventId.ToString(), nameof(DesktopPairingService), outcome, exception?.GetType().FullName),
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Logging never changes how pairing starts.
        }
    }
}
