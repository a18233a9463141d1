/*
 * Routes companion commands from the transport host to the Desktop's unlock, protection and
 * trusted-device services, and records each unlock and lock outcome as an application event.
 * Unlock hands the proof to the unlock-completion service, and lock hands off to the protection
 * commands. Status and device lists are built at once from current snapshots and returned as
 * completed tasks. Both command paths share the optional logger through LogAsync, which keeps any
 * logging failure away from the caller.
 */
using SolreVan.TrustedDeviceProtocol.SecureChannel;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Desktop.Pairing.Hosting;

public sealed class CompanionCommandHandler : ICompanionCommandHandler
{
    private readonly IProtectionCommandService _protectionCommands;
    private readonly ITrustedUnlockCompletion _unlockCompletion;
    private readonly ITrustedDeviceService _trustedDeviceService;
    /// <summary>
    /// Optional. When it is null, LogAsync returns at once and commands run without writing event
    /// records.
    /// </summary>
    private readonly IApplicationEventLogger? _applicationLogger;

    public CompanionCommandHandler(
        IProtectionCommandService protectionCommands,
        ITrustedUnlockCompletion unlockCompletion,
        ITrustedDeviceService trustedDeviceService,
        IApplicationEventLogger? applicationLogger = null)
    {
        _protectionCommands = protectionCommands;
        _unlockCompletion = unlockCompletion;
        _trustedDeviceService = trustedDeviceService;
        _applicationLogger = applicationLogger;
    }

    /// <summary>
    /// Both session members forward to the unlock-completion service. They replace the interface
    /// defaults of an empty id and a check that rejects every session.
    /// </summary>
    public Guid CurrentAuthenticationSessionId => _unlockCompletion.CurrentAuthenticationSessionId;

    public bool IsCurrentAuthenticationSession(Guid sessionId) => _unlockCompletion.IsCurrentAuthenticationSession(sessionId);

    public async Task<bool> UnlockAsync(Guid deviceId, VerifiedTrustedDeviceProof proof, CancellationToken cancellationToken)
    {
        try
        {
            // A false result from the completion service means the proof was rejected. It is
            // logged as a failure and returned as false, not thrown.
            if (!await _unlockCompletion.CompleteAsync(proof, cancellationToken).ConfigureAwait(false))
            {
                await LogAsync(DiagnosticEventId.CompanionCommandFailed, "Unlock", deviceId, cancellationToken).ConfigureAwait(false);
                return false;
            }

            await LogAsync(DiagnosticEventId.CompanionCommandAccepted, "Unlock", deviceId, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException becomes a false result, and its message is kept as
            // the log detail. Any other exception reaches the transport host.
            await LogAsync(DiagnosticEventId.CompanionCommandFailed, "Unlock", deviceId, cancellationToken, ex.Message).ConfigureAwait(false);
            return false;
        }
    }

    public async Task<bool> LockAsync(Guid deviceId, CancellationToken cancellationToken)
    {
        // Unlike unlock, exceptions from LockNowAsync are not caught here. The result's message is
        // logged whether the lock succeeded or failed.
        var result = await _protectionCommands.LockNowAsync(cancellationToken).ConfigureAwait(false);
        await LogAsync(
            result.IsSuccess ? DiagnosticEventId.CompanionCommandAccepted : DiagnosticEventId.CompanionCommandFailed,
            "Lock",
            deviceId,
            cancellationToken,
            result.Message).ConfigureAwait(false);
        return result.IsSuccess;
    }

    public Task<StatusSnapshot> GetStatusAsync(CancellationToken cancellationToken)
    {
        // Suspension takes precedence over running: a snapshot that is both suspended and running
        // reports Paused. A snapshot that is neither reports Stopped.
        var snapshot = _protectionCommands.Snapshot;
        return Task.FromResult(new StatusSnapshot
        {
            Locked = snapshot.IsLocked,
            DesktopDisplayName = Environment.MachineName,
            AsOf = DateTimeOffset.UtcNow,
            ProtectionState = snapshot.IsSuspended
                ? CompanionProtectionState.Paused
                : snapshot.IsRunning
                    ? CompanionProtectionState.Protected
                    : CompanionProtectionState.Stopped
        });
    }

    public Task<IReadOnlyList<DeviceSummary>> GetDevicesAsync(Guid requestingDeviceId, CancellationToken cancellationToken)
    {
        // Builds one summary per entry in Devices, and IsThisDevice marks the caller's own record.
        // Trust text is Permanent for permanent trust. Otherwise it is the TimeSpan text, for
        // example 7.00:00:00 for seven days, or Unknown when no duration is set.
        var summaries = _trustedDeviceService.Devices
            .Select(device => new DeviceSummary
            {
                DeviceId = device.DeviceId,
                DisplayName = device.FriendlyName,
                Platform = device.DeviceType.ToString(),
                PairedAt = device.AssociationDate,
                TrustDuration = device.PermanentTrust ? "Permanent" : device.TrustDuration?.ToString() ?? "Unknown",
                ExpiresAt = device.ExpiresAt,
                IsThisDevice = device.DeviceId == requestingDeviceId
            })
            .ToArray();

        return Task.FromResult<IReadOnlyList<DeviceSummary>>(summaries);
    }

    private async Task LogAsync(
        DiagnosticEventId eventId,
        string command,
        Guid deviceId,
        CancellationToken cancellationToken,
        string? detail = null)
    {
        if (_applicationLogger is null)
        {
            return;
        }

        try
        {
            // The command name is always present. The detail key is added only when a detail is
            // supplied, so an accepted unlock carries just the command key.
            var details = new Dictionary<string, string>
            {
                ["command"] = command
            };

            if (detail is not null)
            {
                details["detail"] = detail;
            }

            // Failure events are written at Warning level and all others at Information. The
            // device id uses the N format, which is 32 hex digits with no hyphens.
            await _applicationLogger.WriteAsync(
                new ApplicationEvent(
                    DateTimeOffset.UtcNow,
                    eventId == DiagnosticEventId.CompanionCommandFailed
                        ? ApplicationEventLevel.Warning
                        : ApplicationEventLevel.Information,
                    eventId.ToString(),
                    nameof(CompanionCommandHandler),
                    command,
                    null,
                    deviceId.ToString("N"),
                    details,
                    null),
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Logging must never fail a companion command.
        }
    }
}
