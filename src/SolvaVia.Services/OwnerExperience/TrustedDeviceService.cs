/*
 * Keeps the trusted-device list in memory, loads it from a repository, and writes back a full-list
 * snapshot after each change. All changes go through MutateAsync. Adding and deleting call it
 * directly. Single-device updates go through ReplaceAsync, which finds one device by id and swaps
 * in a copy made by With. MutateAsync edits a copy, saves it, and only then publishes it to
 * Devices, so a rejected change or a failed save leaves the visible list as it was. DevicesChanged
 * fires after the lock is released, and a best-effort log entry records the operation name and
 * device count. Any change made before InitializeAsync starts from an empty list.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Services.OwnerExperience;

/// <summary>
/// Coordonne l'etat en memoire et la persistance des appareils de confiance.
/// </summary>
public sealed class TrustedDeviceService : ITrustedDeviceService
{
    private readonly ITrustedDeviceRepository _repository;
    private readonly TimeProvider _timeProvider;
    private readonly IApplicationEventLogger? _applicationLogger;
    /// <summary>
    /// Allows one holder at a time, so loading and every copy-change-save sequence run alone and
    /// two concurrent callers cannot both copy the list and lose one update. SemaphoreSlim is not
    /// reentrant, so code running under it must not call back into this service.
    /// </summary>
    private readonly SemaphoreSlim _operationLock = new(1, 1);
    /// <summary>
    /// Always replaced by a new list, never edited once published, so a list obtained earlier from
    /// Devices stays a stable snapshot.
    /// </summary>
    private List<TrustedDevice> _devices = [];

    /// <summary>
    /// Initialise le service de gestion des appareils de confiance.
    /// </summary>
    /// <param name="repository">
    /// Depot de persistance fourni par une implementation injectee.
    /// </param>
    /// <param name="timeProvider">
    /// Source de temps injectable pour les operations testables.
    /// </param>
    /// <param name="applicationLogger">
    /// Journal technique optionnel sans donnee sensible.
    /// </param>
    public TrustedDeviceService(
        ITrustedDeviceRepository repository,
        TimeProvider? timeProvider = null,
        IApplicationEventLogger? applicationLogger = null)
    {
        _repository = repository;
        // The same clock stamps new devices, security-key use and log events.
        _timeProvider = timeProvider ?? TimeProvider.System;
        _applicationLogger = applicationLogger;
    }

    /// <summary>
    /// Notifie les interfaces presentation d'un changement d'etat.
    /// </summary>
    public event EventHandler? DevicesChanged;

    /// <summary>
    /// Obtient une vue en lecture seule des appareils connus en memoire.
    /// </summary>
    public IReadOnlyList<TrustedDevice> Devices => _devices;

    /// <summary>
    /// Charge les appareils depuis le depot configure et previent les vues.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Loading takes the same lock as mutations, so a load cannot interleave with a save.
        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            IReadOnlyList<TrustedDevice> devices = await _repository
                .LoadAsync(cancellationToken)
                .ConfigureAwait(false);
            // Copies into a list owned by the service instead of keeping the collection the
            // repository returned.
            _devices = devices.ToList();
        }
        finally
        {
            _operationLock.Release();
        }

        // Raised outside the lock, so handlers can read Devices or start another operation without
        // waiting on the semaphore.
        DevicesChanged?.Invoke(this, EventArgs.Empty);
        await TryLogAsync("Loaded", _devices.Count).ConfigureAwait(false);
    }

    /// <summary>
    /// Ajoute un nouvel appareil de confiance.
    /// </summary>
    public async Task<TrustedDevice> AddAsync(
        string friendlyName,
        TrustedDeviceType deviceType,
        bool permanentTrust,
        TimeSpan? trustDuration,
        TrustedDevicePermissions devicePermissions = TrustedDevicePermissions.Unlock,
        string? publicKeyBase64 = null,
        Guid? deviceId = null,
        string? credentialIdBase64 = null,
        string? fido2UserHandleBase64 = null,
        uint fido2SignatureCounter = 0,
        TrustedDeviceProtectionLevel protectionLevel = TrustedDeviceProtectionLevel.Standard,
        TrustedDeviceBiometricAvailability biometricAvailability =
            TrustedDeviceBiometricAvailability.Unavailable,
        string? biometricPublicKeyBase64 = null,
        CancellationToken cancellationToken = default)
    {
        // The creation time is read before the lock is awaited, so under contention it is earlier
        // than the moment the device is saved.
        TrustedDevice device = TrustedDevice.CreateNew(
            friendlyName,
            deviceType,
            _timeProvider.GetUtcNow(),
            permanentTrust,
            trustDuration,
            devicePermissions,
            publicKeyBase64,
            deviceId,
            credentialIdBase64,
            fido2UserHandleBase64,
            fido2SignatureCounter,
            protectionLevel,
            biometricAvailability,
            biometricPublicKeyBase64);
        await MutateAsync("Added", devices =>
        {
            // The id may be supplied by the caller, so a clash is possible. Throwing here aborts
            // before SaveAsync, and neither the store nor Devices changes.
            if (devices.Any(existing => existing.DeviceId == device.DeviceId))
            {
                throw new InvalidOperationException(
                    "Un appareil avec cet identifiant existe deja.");
            }

            devices.Add(device);
        }, cancellationToken).ConfigureAwait(false);
        // Returns the same instance that was added to the published list.
        return device;
    }

    /// <summary>
    /// Change le nom affiche sans modifier les secrets ou la cle publique.
    /// </summary>
    public Task RenameAsync(
        Guid deviceId,
        string friendlyName,
        CancellationToken cancellationToken = default)
    {
        return ReplaceAsync(
            "Renamed",
            deviceId,
            device => device.With(
                friendlyName: friendlyName),
            cancellationToken);
    }

    /// <summary>
    /// Remplace les autorisations explicites d'un appareil de confiance.
    /// </summary>
    public Task UpdatePermissionsAsync(
        Guid deviceId,
        TrustedDevicePermissions devicePermissions,
        CancellationToken cancellationToken = default)
    {
        return ReplaceAsync(
            "PermissionsUpdated",
            deviceId,
            device => device.With(devicePermissions: devicePermissions),
            cancellationToken);
    }

    /// <summary>
    /// Configure la politique de connexion d'un profil mobile.
    /// </summary>
    public Task UpdateProtectionLevelAsync(
        Guid deviceId,
        TrustedDeviceProtectionLevel protectionLevel,
        CancellationToken cancellationToken = default)
    {
        return ReplaceAsync(
            "ProtectionLevelUpdated",
            deviceId,
            device =>
            {
                // An exception thrown inside the transform propagates out of MutateAsync before
                // the save, so nothing is persisted.
                if (device.Category != TrustedDeviceCategory.Mobile)
                {
                    throw new InvalidOperationException(
                        "Seul un appareil mobile peut utiliser cette protection.");
                }

                if (protectionLevel == TrustedDeviceProtectionLevel.Biometric &&
                    device.BiometricAvailability !=
                        TrustedDeviceBiometricAvailability.Available)
                {
                    throw new InvalidOperationException(
                        "La biométrie forte est indisponible sur cet appareil.");
                }

                // Returning to Standard also clears the biometric public key. Moving to Biometric
                // keeps whatever key is present. For example, going Biometric to Standard to
                // Biometric leaves no key until RegisterBiometricCredentialAsync runs again.
                return device.With(
                    protectionLevel: protectionLevel,
                    clearBiometricPublicKey: protectionLevel ==
                        TrustedDeviceProtectionLevel.Standard);
            },
            cancellationToken);
    }

    /// <summary>
    /// Enregistre la disponibilite biometrique declaree par un appareil mobile.
    /// </summary>
    public Task ReportBiometricAvailabilityAsync(
        Guid deviceId,
        TrustedDeviceBiometricAvailability availability,
        CancellationToken cancellationToken = default)
    {
        // Changes only the availability field. The protection level and the biometric key are left
        // exactly as they were.
        return ReplaceAsync(
            "BiometricAvailabilityReported",
            deviceId,
            device => device.Category == TrustedDeviceCategory.Mobile
                ? device.With(biometricAvailability: availability)
                : throw new InvalidOperationException(
                    "Seul un appareil mobile peut déclarer une biométrie."),
            cancellationToken);
    }

    /// <summary>
    /// Stores the key only when four conditions all hold: the device is mobile, its level is
    /// Biometric, biometrics are Available, and the key is not blank. Otherwise it throws and
    /// nothing is saved. Because raising the level to Biometric already requires Available, the
    /// working order is: report availability, raise the level, then register.
    /// </summary>
    public Task RegisterBiometricCredentialAsync(
        Guid deviceId,
        string publicKeyBase64,
        CancellationToken cancellationToken = default)
    {
        return ReplaceAsync(
            "BiometricCredentialRegistered",
            deviceId,
            device => device.Category ==
                        TrustedDeviceCategory.Mobile &&
                    device.ProtectionLevel ==
                        TrustedDeviceProtectionLevel.Biometric &&
                    device.BiometricAvailability ==
                        TrustedDeviceBiometricAvailability.Available &&
                    !string.IsNullOrWhiteSpace(publicKeyBase64)
                ? device.With(
                    biometricPublicKeyBase64: publicKeyBase64)
                : throw new InvalidOperationException(
                    "Le profil biométrique de cet appareil ne peut pas être enregistré."),
            cancellationToken);
    }

    /// <summary>
    /// Met a jour le dernier usage et le compteur d'une cle de securite revalidee.
    /// </summary>
    public Task RecordSecurityKeyUseAsync(
        Guid deviceId,
        string credentialIdBase64,
        uint signatureCounter,
        CancellationToken cancellationToken = default)
    {
        // Accepted only for an active SecurityKey device that has the Unlock flag and the same
        // credential id, compared ordinally and so case-sensitively. The signature counter is
        // stored exactly as passed, and the last-seen time comes from the injected clock.
        return ReplaceAsync(
            "SecurityKeyUsed",
            deviceId,
            device => device.DeviceType == TrustedDeviceType.SecurityKey &&
                      device.DeviceStatus == TrustedDeviceStatus.Active &&
                      device.DevicePermissions.HasFlag(
                          TrustedDevicePermissions.Unlock) &&
                      string.Equals(
                          device.CredentialIdBase64,
                          credentialIdBase64,
                          StringComparison.Ordinal)
                ? device.With(
                    lastSeen: _timeProvider.GetUtcNow(),
                    fido2SignatureCounter: signatureCounter)
                : throw new InvalidOperationException(
                    "Cette clé de sécurité n'est plus autorisée."),
            cancellationToken);
    }

    /// <summary>
    /// Suspend localement un appareil sans le supprimer.
    /// </summary>
    public Task SuspendAsync(
        Guid deviceId,
        CancellationToken cancellationToken = default)
    {
        // Sets Suspended whatever the current status is.
        return ReplaceAsync(
            "Suspended",
            deviceId,
            device => device.With(
                deviceStatus: TrustedDeviceStatus.Suspended),
            cancellationToken);
    }

    /// <summary>
    /// Reactive un appareil qui n'a pas ete revoque.
    /// </summary>
    public Task ResumeAsync(
        Guid deviceId,
        CancellationToken cancellationToken = default)
    {
        // Refuses only Revoked devices. Any other status, including one that is already Active,
        // ends as Active.
        return ReplaceAsync(
            "Resumed",
            deviceId,
            device => device.DeviceStatus != TrustedDeviceStatus.Revoked
                ? device.With(deviceStatus: TrustedDeviceStatus.Active)
                : throw new InvalidOperationException(
                    "Un appareil revoque doit etre supprime puis reajoute."),
            cancellationToken);
    }

    /// <summary>
    /// Revoque un appareil tout en conservant son historique minimal.
    /// </summary>
    public Task RevokeAsync(
        Guid deviceId,
        CancellationToken cancellationToken = default)
    {
        // Unlike DeleteAsync, the entry stays in the list and only its status changes.
        return ReplaceAsync(
            "Revoked",
            deviceId,
            device => device.With(
                deviceStatus: TrustedDeviceStatus.Revoked),
            cancellationToken);
    }

    /// <summary>
    /// Supprime completement un appareil de la liste de confiance.
    /// </summary>
    public async Task DeleteAsync(
        Guid deviceId,
        CancellationToken cancellationToken = default)
    {
        await MutateAsync("Deleted", devices =>
        {
            // RemoveAll drops every entry with this id. A count of zero throws before the save, so
            // deleting an unknown id persists nothing.
            if (devices.RemoveAll(device => device.DeviceId == deviceId) == 0)
            {
                throw new InvalidOperationException(
                    "Cet appareil de confiance est introuvable.");
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by all single-device updates. It runs inside MutateAsync's lock, so the transform
    /// must be synchronous. The transform gets the current stored device and returns its
    /// replacement, or throws to reject the change.
    /// </summary>
    private async Task ReplaceAsync(
        string operation,
        Guid deviceId,
        Func<TrustedDevice, TrustedDevice> transform,
        CancellationToken cancellationToken)
    {
        await MutateAsync(operation, devices =>
        {
            int index = devices.FindIndex(device => device.DeviceId == deviceId);
            if (index < 0)
            {
                throw new InvalidOperationException(
                    "Cet appareil de confiance est introuvable.");
            }

            // Writing back at the same index keeps the order of the list unchanged.
            devices[index] = transform(devices[index]);
        }, cancellationToken).ConfigureAwait(false);
    }

    private async Task MutateAsync(
        string operation,
        Action<List<TrustedDevice>> mutation,
        CancellationToken cancellationToken)
    {
        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Works on a copy so a throwing mutation or a failed save never leaves _devices
            // half-changed.
            List<TrustedDevice> working = _devices.ToList();
            mutation(working);
            // Saving comes before publishing. If SaveAsync throws or is cancelled, _devices keeps
            // the previous list and the exception skips the DevicesChanged call below.
            await _repository.SaveAsync(working, cancellationToken).ConfigureAwait(false);
            _devices = working;
            // Runs after the save has succeeded and swallows its own failures, so a logging error
            // cannot turn a completed change into an exception.
            await TryLogAsync(operation, working.Count).ConfigureAwait(false);
        }
        finally
        {
            _operationLock.Release();
        }

        // Only reached when the mutation and save succeeded.
        DevicesChanged?.Invoke(this, EventArgs.Empty);
    }

    private async Task TryLogAsync(string operation, int deviceCount)
    {
        // The logger is optional, and without one, logging is skipped silently.
        if (_applicationLogger is null)
        {
            return;
        }

        try
        {
            // Records only the operation name and the resulting count. For example, deleting one
            // of three devices writes outcome "Deleted" with deviceCount "2", formatted with the
            // invariant culture. CancellationToken.None keeps the caller's token from cancelling a
            // log write that starts after the data is already saved.
            await _applicationLogger.WriteAsync(new ApplicationEvent(
                    _timeProvider.GetUtcNow(),
                    ApplicationEventLevel.Information,
                    "TrustedDeviceStoreMutation",
                    nameof(TrustedDeviceService),
                    outcome: operation,
                    technicalDetails: new Dictionary<string, string>
                    {
                        ["deviceCount"] = deviceCount.ToString(
                            System.Globalization.CultureInfo.InvariantCulture)
                    }),
                CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
            // Le magasin reste la donnee critique; le journal reste best effort.
        }
    }
}
