/*
 * Enrolls and verifies hardware security keys through the first provider that reports support,
 * storing each enrolled key as a trusted device with unlock permission and re-checking that store
 * before accepting an assertion. Providers are asked for availability on every call, in the order
 * supplied. Management calls confirm the target is a security key before delegating the status
 * change to the trusted device service. Most outcomes are written to the event logger, with the
 * device id in 32-digit hex form as correlation where one is known.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;
using System.Security.Cryptography;

namespace SolvaVia.Services.HardwareSecurity;

public sealed class HardwareSecurityKeyService : IHardwareSecurityKeyService
{
    /// <summary>
    /// Sent in both enrollment and assertion requests, so verification uses the same identifier the
    /// credentials were enrolled under.
    /// </summary>
    private const string RelyingPartyId = "solvavia.local";
    private const string RelyingPartyName = "SolvaVia";
    /// <summary>
    /// Used as the component name on every event this service logs.
    /// </summary>
    private const string Component = nameof(HardwareSecurityKeyService);
    private readonly ITrustedDeviceService _trustedDeviceService;
    private readonly IReadOnlyList<IHardwareSecurityKeyProvider> _providers;
    private readonly IApplicationEventLogger _eventLogger;
    private readonly TimeProvider _timeProvider;

    public HardwareSecurityKeyService(
        ITrustedDeviceService trustedDeviceService,
        IEnumerable<IHardwareSecurityKeyProvider> providers,
        IApplicationEventLogger eventLogger,
        TimeProvider? timeProvider = null)
    {
        _trustedDeviceService = trustedDeviceService;
        // Copied once so the provider order is fixed and the sequence is not re-enumerated on each
        // lookup.
        _providers = providers.ToArray();
        _eventLogger = eventLogger;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<HardwareSecurityKeyPlatformAvailability> GetPlatformAvailabilityAsync(
        CancellationToken cancellationToken = default)
    {
        // Overwritten on every unsupported provider, so with providers A and B both unsupported,
        // B's availability is returned.
        HardwareSecurityKeyPlatformAvailability? firstUnavailable = null;
        foreach (var provider in _providers)
        {
            var availability = await provider.GetAvailabilityAsync(cancellationToken)
                .ConfigureAwait(false);
            if (availability.IsSupported)
                return availability;

            firstUnavailable = availability;
        }

        // The default covers an empty provider list; otherwise the last unsupported result is
        // returned.
        return firstUnavailable ?? new HardwareSecurityKeyPlatformAvailability(
            false,
            HardwareSecurityKeyCapability.None,
            "Aucun fournisseur de clé de sécurité n'est disponible sur cet appareil.");
    }

    public async Task<TrustedDevice> EnrollAsync(
        string friendlyName,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(friendlyName))
            throw new ArgumentException("Donnez un nom simple à cette clé.", nameof(friendlyName));

        // Every attempt that passes the name check is logged as started before any provider is
        // consulted.
        await LogEventAsync(
            DiagnosticEventId.HardwareKeyEnrollmentStarted,
            ApplicationEventLevel.Information,
            "Started",
            cancellationToken).ConfigureAwait(false);
        var provider = await FindAvailableProviderAsync(cancellationToken).ConfigureAwait(false);
        if (provider is null)
        {
            await LogEventAsync(
                DiagnosticEventId.HardwareKeyEnrollmentFailed,
                ApplicationEventLevel.Warning,
                "NoProviderAvailable",
                cancellationToken).ConfigureAwait(false);
            throw new InvalidOperationException(
                "Les clés de sécurité ne sont pas disponibles sur cette version de Windows.");
        }

        // Passes every stored security key credential id, whatever its status, to the provider as
        // the exclusion list; blank ids are dropped and Cast only narrows the nullable type.
        var excludedCredentialIdsBase64 = _trustedDeviceService.Devices
            .Where(device => device.DeviceType == TrustedDeviceType.SecurityKey)
            .Select(device => device.CredentialIdBase64)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Cast<string>()
            .ToArray();
        // Two independent 32-byte random values are generated per request, the first passed
        // Base64-encoded, the second as raw bytes.
        var request = new HardwareSecurityKeyEnrollmentRequest(
                RelyingPartyId,
                RelyingPartyName,
                Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                Environment.UserName,
                friendlyName.Trim(),
                RandomNumberGenerator.GetBytes(32),
                excludedCredentialIdsBase64);
        var result = await provider.EnrollAsync(request, cancellationToken)
            .ConfigureAwait(false);
        // A success flag without a descriptor is treated the same as a decline.
        if (!result.Succeeded || result.Descriptor is null)
        {
            // Logged with CancellationToken.None so the failure event is still written when the
            // caller's token has already been canceled.
            await LogEventAsync(
                DiagnosticEventId.HardwareKeyEnrollmentFailed,
                ApplicationEventLevel.Warning,
                result.IsCanceled ? "Canceled" : "ProviderDeclined",
                CancellationToken.None).ConfigureAwait(false);
            // A user cancellation surfaces as OperationCanceledException carrying the caller's
            // token; any other decline becomes InvalidOperationException with the provider's
            // message.
            if (result.IsCanceled)
                throw new OperationCanceledException(result.Message, cancellationToken);
            throw new InvalidOperationException(result.Message);
        }

        var descriptor = result.Descriptor;
        // All three values are required later by TryCreateCredential, so a key stored without them
        // could never be verified; this failure throws without a log event.
        if (string.IsNullOrWhiteSpace(descriptor.CredentialIdBase64)
            || string.IsNullOrWhiteSpace(descriptor.PublicKeyBase64)
            || string.IsNullOrWhiteSpace(descriptor.UserHandleBase64))
            throw new InvalidOperationException("Windows a retourné une identité de clé incomplète.");

        // The key is added with no trust duration and Unlock permission, and the provider's
        // starting signature counter is stored with it.
        var device = await _trustedDeviceService.AddAsync(
                friendlyName.Trim(),
                TrustedDeviceType.SecurityKey,
                true,
                trustDuration: null,
                TrustedDevicePermissions.Unlock,
                descriptor.PublicKeyBase64,
                credentialIdBase64: descriptor.CredentialIdBase64,
                fido2UserHandleBase64: descriptor.UserHandleBase64,
                fido2SignatureCounter: descriptor.SignatureCounter,
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        await LogEventAsync(
            DiagnosticEventId.HardwareKeyEnrolled,
            ApplicationEventLevel.Information,
            "Success",
            cancellationToken,
            device.DeviceId.ToString("N")).ConfigureAwait(false);
        return device;
    }

    public Task<HardwareSecurityKeyAssertionResult> VerifyAsync(
        Guid deviceId,
        CancellationToken cancellationToken = default)
    {
        // A missing id and a device that fails the credential checks both get the same denial.
        var device = _trustedDeviceService.Devices.FirstOrDefault(candidate =>
            candidate.DeviceId == deviceId);
        if (!TryCreateCredential(device, out var credential))
            return DeniedAsync(deviceId, "Cette clé de sécurité n'est pas active.", cancellationToken);

        // The null-forgiving operators hold because TryCreateCredential only returns true for a
        // non-null device and then sets the credential.
        return VerifyCredentialsAsync([device!], [credential!], cancellationToken);
    }

    public Task<HardwareSecurityKeyAssertionResult> VerifyAnyAsync(
        CancellationToken cancellationToken = default)
    {
        // Filters first, then rebuilds credentials in a second pass so the two arrays stay
        // index-aligned, one credential per candidate device.
        var candidateDevices = _trustedDeviceService.Devices
            .Where(device => TryCreateCredential(device, out _))
            .ToArray();
        var credentials = candidateDevices
            .Select(device =>
            {
                TryCreateCredential(device, out var credential);
                return credential!;
            })
            .ToArray();
        // With no eligible keys the provider is never called and no event is logged.
        return candidateDevices.Length == 0
            ? Task.FromResult(new HardwareSecurityKeyAssertionResult(
                false,
                "Aucune clé de sécurité active n'est enregistrée.",
                null,
                0,
                false))
            : VerifyCredentialsAsync(candidateDevices, credentials, cancellationToken);
    }

    public async Task SuspendAsync(Guid deviceId, CancellationToken cancellationToken = default)
    {
        // Runs before any change, so an unknown id or a non-key device leaves the trusted device
        // store untouched; the same guard precedes each of the four management calls.
        EnsureIsSecurityKey(deviceId);
        await _trustedDeviceService.SuspendAsync(deviceId, cancellationToken).ConfigureAwait(false);
        await LogEventAsync(
            DiagnosticEventId.HardwareKeySuspended,
            ApplicationEventLevel.Information,
            "Success",
            cancellationToken,
            deviceId.ToString("N")).ConfigureAwait(false);
    }

    public async Task ReactivateAsync(Guid deviceId, CancellationToken cancellationToken = default)
    {
        EnsureIsSecurityKey(deviceId);
        await _trustedDeviceService.ResumeAsync(deviceId, cancellationToken).ConfigureAwait(false);
        await LogEventAsync(
            DiagnosticEventId.HardwareKeyReactivated,
            ApplicationEventLevel.Information,
            "Success",
            cancellationToken,
            deviceId.ToString("N")).ConfigureAwait(false);
    }

    public async Task RevokeAsync(Guid deviceId, CancellationToken cancellationToken = default)
    {
        EnsureIsSecurityKey(deviceId);
        await _trustedDeviceService.RevokeAsync(deviceId, cancellationToken).ConfigureAwait(false);
        await LogEventAsync(
            DiagnosticEventId.HardwareKeyRevoked,
            ApplicationEventLevel.Information,
            "Success",
            cancellationToken,
            deviceId.ToString("N")).ConfigureAwait(false);
    }

    public async Task DeleteAsync(Guid deviceId, CancellationToken cancellationToken = default)
    {
        EnsureIsSecurityKey(deviceId);
        await _trustedDeviceService.DeleteAsync(deviceId, cancellationToken).ConfigureAwait(false);
        // Deletion reuses the revoked event id and is told apart only by the Removed outcome.
        await LogEventAsync(
            DiagnosticEventId.HardwareKeyRevoked,
            ApplicationEventLevel.Information,
            "Removed",
            cancellationToken,
            deviceId.ToString("N")).ConfigureAwait(false);
    }

    private async Task<HardwareSecurityKeyAssertionResult> VerifyCredentialsAsync(
        IReadOnlyList<TrustedDevice> candidateDevices,
        IReadOnlyList<HardwareSecurityKeyCredential> credentials,
        CancellationToken cancellationToken)
    {
        // No available provider gives a plain denial with no log event.
        var provider = await FindAvailableProviderAsync(cancellationToken).ConfigureAwait(false);
        if (provider is null)
        {
            return new HardwareSecurityKeyAssertionResult(
                false,
                "Windows ne peut pas vérifier une clé de sécurité pour le moment.",
                null,
                0,
                false);
        }

        // Each assertion carries a fresh 32-byte random value and offers every candidate
        // credential in one request.
        var result = await provider.VerifyAsync(
            new HardwareSecurityKeyAssertionRequest(
                RelyingPartyId,
                credentials,
                RandomNumberGenerator.GetBytes(32)),
            cancellationToken).ConfigureAwait(false);
        if (!result.Succeeded || string.IsNullOrWhiteSpace(result.CredentialIdBase64))
        {
            await LogEventAsync(
                DiagnosticEventId.HardwareKeyAuthenticationFailed,
                ApplicationEventLevel.Warning,
                result.IsCanceled ? "Canceled" : "Denied",
                CancellationToken.None).ConfigureAwait(false);
            // A provider success without a credential id is converted into a denial; a provider
            // failure, including cancellation, is returned unchanged.
            return result.Succeeded
                ? new HardwareSecurityKeyAssertionResult(
                    false,
                    "Cette clé n'est pas autorisée.",
                    null,
                    0,
                    false)
                : result;
        }

        // Matching is ordinal, so identifiers differing only in case do not match.
        var matchedDevice = candidateDevices.FirstOrDefault(device =>
            string.Equals(device.CredentialIdBase64, result.CredentialIdBase64, StringComparison.Ordinal));
        // The live device list is read again after the provider call, so a key suspended, revoked
        // or stripped of unlock permission while the assertion was pending is refused.
        var liveDevice = matchedDevice is null
            ? null
            : _trustedDeviceService.Devices.FirstOrDefault(device =>
                device.DeviceId == matchedDevice.DeviceId
                && device.DeviceType == TrustedDeviceType.SecurityKey
                && device.DeviceStatus == TrustedDeviceStatus.Active
                && device.DevicePermissions.HasFlag(TrustedDevicePermissions.Unlock)
                && string.Equals(
                    device.CredentialIdBase64,
                    result.CredentialIdBase64,
                    StringComparison.Ordinal));
        // Covers both an unmatched credential id and a matched device that is no longer eligible,
        // logged alike as NoLongerTrusted.
        if (liveDevice is null)
        {
            await LogEventAsync(
                DiagnosticEventId.HardwareKeyAuthenticationFailed,
                ApplicationEventLevel.Warning,
                "NoLongerTrusted",
                CancellationToken.None).ConfigureAwait(false);
            return new HardwareSecurityKeyAssertionResult(
                false,
                "Cette clé n'est pas autorisée.",
                null,
                0,
                false);
        }

        try
        {
            // Records the use with the returned signature counter; an InvalidOperationException
            // here is turned into the same denial without logging a failure event.
            await _trustedDeviceService.RecordSecurityKeyUseAsync(
                    liveDevice.DeviceId,
                    result.CredentialIdBase64,
                    result.SignatureCounter,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (InvalidOperationException)
        {
            return new HardwareSecurityKeyAssertionResult(
                false,
                "Cette clé n'est pas autorisée.",
                null,
                0,
                false);
        }

        await LogEventAsync(
            DiagnosticEventId.HardwareKeyAuthenticationSucceeded,
            ApplicationEventLevel.Information,
            "Success",
            cancellationToken,
            liveDevice.DeviceId.ToString("N")).ConfigureAwait(false);
        // On success the provider's own result is returned to the caller.
        return result;
    }

    private static bool TryCreateCredential(
        TrustedDevice? device,
        out HardwareSecurityKeyCredential? credential)
    {
        credential = null;
        // Eligible keys must be active security keys with unlock permission and all three stored
        // credential values present.
        if (device is null
            || device.DeviceType != TrustedDeviceType.SecurityKey
            || device.DeviceStatus != TrustedDeviceStatus.Active
            || !device.DevicePermissions.HasFlag(TrustedDevicePermissions.Unlock)
            || string.IsNullOrWhiteSpace(device.CredentialIdBase64)
            || string.IsNullOrWhiteSpace(device.PublicKeyBase64)
            || string.IsNullOrWhiteSpace(device.Fido2UserHandleBase64))
            return false;

        credential = new HardwareSecurityKeyCredential(
            device.CredentialIdBase64,
            device.PublicKeyBase64,
            device.Fido2UserHandleBase64,
            device.Fido2SignatureCounter);
        return true;
    }

    private async Task<HardwareSecurityKeyAssertionResult> DeniedAsync(
        Guid deviceId,
        string message,
        CancellationToken cancellationToken)
    {
        // Unlike most failure logs here, this one uses the caller's token and includes the device
        // id.
        await LogEventAsync(
            DiagnosticEventId.HardwareKeyAuthenticationFailed,
            ApplicationEventLevel.Warning,
            "UnknownOrInactive",
            cancellationToken,
            deviceId.ToString("N")).ConfigureAwait(false);
        return new HardwareSecurityKeyAssertionResult(
            false,
            message,
            null,
            0,
            false);
    }

    /// <summary>
    /// Unknown ids throw InvalidOperationException, while a known device of another type throws
    /// ArgumentException naming deviceId.
    /// </summary>
    private void EnsureIsSecurityKey(Guid deviceId)
    {
        var device = _trustedDeviceService.Devices.FirstOrDefault(candidate =>
            candidate.DeviceId == deviceId);
        if (device is null)
            throw new InvalidOperationException("Cette clé de sécurité est introuvable.");
        if (device.DeviceType != TrustedDeviceType.SecurityKey)
            throw new ArgumentException("Cet appareil n'est pas une clé de sécurité.", nameof(deviceId));
    }

    /// <summary>
    /// Availability is queried afresh on each call, with no caching, and the first supporting
    /// provider wins; null means none reported support.
    /// </summary>
    private async Task<IHardwareSecurityKeyProvider?> FindAvailableProviderAsync(
        CancellationToken cancellationToken)
    {
        foreach (var provider in _providers)
        {
            var availability = await provider.GetAvailabilityAsync(cancellationToken)
                .ConfigureAwait(false);
            if (availability.IsSupported)
                return provider;
        }

        return null;
    }

    /// <summary>
    /// Timestamps come from the injected TimeProvider, which defaults to the system clock, and the
    /// event id's enum name is used as the event name.
    /// </summary>
    private Task LogEventAsync(
        DiagnosticEventId eventId,
        ApplicationEventLevel level,
        string outcome,
        CancellationToken cancellationToken,
        string? correlationId = null)
        => _eventLogger.WriteAsync(new ApplicationEvent(
                _timeProvider.GetUtcNow(),
                level,
                eventId.ToString(),
                Component,
                outcome,
                null,
                correlationId: correlationId),
            cancellationToken);
}
