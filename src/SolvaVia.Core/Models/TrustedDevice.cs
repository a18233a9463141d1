using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

/// <summary>
/// Appareil associé de confiance. Sémantique de persistance :
/// identifiant stable, nom, type, date d'association, dernier contact,
/// durée de confiance (ou permanence), statut, permissions.
/// </summary>
public sealed record TrustedDevice
{
    /// <summary>
    /// With, FromRecord and CreateNew all build through this constructor, so its checks hold for
    /// every instance.
    /// </summary>
    public TrustedDevice(
        Guid deviceId,
        string friendlyName,
        TrustedDeviceType deviceType,
        DateTimeOffset associationDate,
        DateTimeOffset? lastSeen,
        TimeSpan? trustDuration,
        bool permanentTrust,
        TrustedDeviceStatus deviceStatus,
        TrustedDevicePermissions devicePermissions,
        string? publicKeyBase64 = null,
        string? credentialIdBase64 = null,
        string? fido2UserHandleBase64 = null,
        uint fido2SignatureCounter = 0,
        TrustedDeviceProtectionLevel protectionLevel = TrustedDeviceProtectionLevel.Standard,
        TrustedDeviceBiometricAvailability biometricAvailability = TrustedDeviceBiometricAvailability.Unknown,
        string? biometricPublicKeyBase64 = null)
    {
        // An empty Guid is rejected; CreateNew generates a fresh one when no id is given.
        if (deviceId == Guid.Empty)
        {
            throw new ArgumentException("L'identifiant de l'appareil est obligatoire.", nameof(deviceId));
        }

        if (string.IsNullOrWhiteSpace(friendlyName))
        {
            throw new ArgumentException("Le nom convivial de l'appareil est obligatoire.", nameof(friendlyName));
        }

        // Only non-permanent trust needs a strictly positive duration. With permanent trust any
        // duration, even zero or negative, is accepted and then dropped.
        if (!permanentTrust && (trustDuration is null || trustDuration <= TimeSpan.Zero))
        {
            throw new ArgumentException(
                "Une duree de confiance positive est requise lorsque la confiance n'est pas permanente.",
                nameof(trustDuration));
        }

        DeviceId = deviceId;
        // Validation above rejects blank names, so the trimmed name is never empty.
        FriendlyName = friendlyName.Trim();
        DeviceType = deviceType;
        AssociationDate = associationDate;
        LastSeen = lastSeen;
        PermanentTrust = permanentTrust;
        // The duration is dropped under permanent trust, so ExpiresAt stays null and ToRecord
        // stores null ticks for permanent devices.
        TrustDuration = permanentTrust ? null : trustDuration;
        DeviceStatus = deviceStatus;
        DevicePermissions = devicePermissions;
        PublicKeyBase64 = publicKeyBase64;
        CredentialIdBase64 = credentialIdBase64;
        Fido2UserHandleBase64 = fido2UserHandleBase64;
        Fido2SignatureCounter = fido2SignatureCounter;
        ProtectionLevel = protectionLevel;
        BiometricAvailability = biometricAvailability;
        BiometricPublicKeyBase64 = biometricPublicKeyBase64;
    }

    public Guid DeviceId { get; }
    public string FriendlyName { get; }
    public TrustedDeviceType DeviceType { get; }
    public DateTimeOffset AssociationDate { get; }
    public DateTimeOffset? LastSeen { get; }
    public TimeSpan? TrustDuration { get; }
    public bool PermanentTrust { get; }
    public TrustedDeviceStatus DeviceStatus { get; }
    public TrustedDevicePermissions DevicePermissions { get; }

    /// <summary>
    /// Cle publique de l'appareil pour l'execution a distance signee
    /// (courant ou materiel). Jamais de cle privee. <c>null</c> si inconnue.
    /// </summary>
    public string? PublicKeyBase64 { get; }

    /// <summary>
    /// Identifiant de la credential du materiel securise. <c>null</c> pour
    /// les appareils a cle courante.
    /// </summary>
    public string? CredentialIdBase64 { get; }

    /// <summary>
    /// <c>user.id</c> WebAuthn exact envoye a l'authentificateur a
    /// l'association. Conserve car le materiel exige de le fournir a chaque
    /// signature. <c>null</c> pour les appareils a cle courante ou si
    /// l'information n'est pas disponible.
    /// </summary>
    public string? Fido2UserHandleBase64 { get; }

    /// <summary>
    /// Compteur de signature du materiel securise, fourni par le materiel
    /// lui-meme a chaque signature. Le courant n'en a pas besoin (nonce
    /// frais a chaque signature suffit) et le conserve a 0.
    /// </summary>
    public uint Fido2SignatureCounter { get; }

    /// <summary>
    /// Niveau de preuve du stockage reel de la cle (cf.
    /// <see cref="TrustedDeviceProtectionLevel"/>).
    /// </summary>
    public TrustedDeviceProtectionLevel ProtectionLevel { get; }

    /// <summary>
    /// Disponibilite biometrique rapportee par l'appareil a l'association
    /// (cf. <see cref="TrustedDeviceBiometricAvailability"/>). Distincte de
    /// <see cref="DevicePermissions"/> : cette information n'octroie aucune
    /// permission, l'utilisateur conserve le controle des permissions.
    /// </summary>
    public TrustedDeviceBiometricAvailability BiometricAvailability { get; }

    /// <summary>
    /// Cle publique du materiel securise dont la signature par
    /// authentification utilisateur a ete effectivement verifiee. <c>null</c>
    /// tant que la confiance biometrique n'est pas etablie, ce meme quand
    /// <see cref="BiometricAvailability"/> prend une valeur autre que
    /// <see cref="TrustedDeviceBiometricAvailability.Unknown"/>.
    /// </summary>
    public string? BiometricPublicKeyBase64 { get; }

    /// <summary>
    /// Expiry counts only from AssociationDate; LastSeen never extends it. For example, a 30-day
    /// duration expires 30 days after association however recently the device was seen.
    /// </summary>
    public DateTimeOffset? ExpiresAt => PermanentTrust || TrustDuration is null
        ? null
        : AssociationDate + TrustDuration.Value;

    /// <summary>
    /// Categorie ergonomique derivee du type d'affichage (cf.
    /// <see cref="TrustedDeviceClassification"/>).
    /// </summary>
    public TrustedDeviceCategory Category => TrustedDeviceClassification.Categorize(DeviceType);

    /// <summary>
    /// A null argument means "keep the current value", so null can never clear a field here.
    /// LastSeen cannot be reset. TrustDuration is cleared only by switching to permanent trust. The
    /// biometric key is cleared only through clearBiometricPublicKey, which wins over a supplied
    /// key. DeviceId, type, association date and the stored keys, credential and user handle are
    /// always carried over unchanged.
    /// </summary>
    public TrustedDevice With(
        string? friendlyName = null,
        DateTimeOffset? lastSeen = null,
        TimeSpan? trustDuration = null,
        bool? permanentTrust = null,
        TrustedDeviceStatus? deviceStatus = null,
        TrustedDevicePermissions? devicePermissions = null,
        uint? fido2SignatureCounter = null,
        TrustedDeviceProtectionLevel? protectionLevel = null,
        TrustedDeviceBiometricAvailability? biometricAvailability = null,
        string? biometricPublicKeyBase64 = null,
        bool clearBiometricPublicKey = false)
    {
        // Resolved first because it decides whether any duration is passed on. Switching from
        // permanent to non-permanent without a trustDuration passes null and makes the constructor
        // throw.
        var permanent = permanentTrust ?? PermanentTrust;

        return new TrustedDevice(
            DeviceId,
            friendlyName ?? FriendlyName,
            DeviceType,
            AssociationDate,
            lastSeen ?? LastSeen,
            permanent ? null : (trustDuration ?? TrustDuration),
            permanent,
            deviceStatus ?? DeviceStatus,
            devicePermissions ?? DevicePermissions,
            PublicKeyBase64,
            CredentialIdBase64,
            Fido2UserHandleBase64,
            fido2SignatureCounter ?? Fido2SignatureCounter,
            protectionLevel ?? ProtectionLevel,
            biometricAvailability ?? BiometricAvailability,
            clearBiometricPublicKey ? null : (biometricPublicKeyBase64 ?? BiometricPublicKeyBase64));
    }

    /// <summary>
    /// Conversion en enregistrement persistable.
    /// </summary>
    public TrustedDeviceRecord ToRecord() => new(
        DeviceId,
        FriendlyName,
        DeviceType,
        AssociationDate,
        LastSeen,
        TrustDuration?.Ticks,
        PermanentTrust,
        DeviceStatus,
        DevicePermissions,
        PublicKeyBase64,
        CredentialIdBase64,
        Fido2UserHandleBase64,
        Fido2SignatureCounter,
        ProtectionLevel,
        BiometricAvailability,
        BiometricPublicKeyBase64);

    /// <summary>
    /// Rebuilding through the constructor checks stored data again. A record with an empty id, a
    /// blank name, or non-permanent trust without positive ticks throws ArgumentException instead
    /// of loading.
    /// </summary>
    public static TrustedDevice FromRecord(TrustedDeviceRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);

        return new TrustedDevice(
            record.DeviceId,
            record.FriendlyName,
            record.DeviceType,
            record.AssociationDate,
            record.LastSeen,
            record.TrustDurationTicks is { } ticks ? TimeSpan.FromTicks(ticks) : null,
            record.PermanentTrust,
            record.DeviceStatus,
            record.DevicePermissions,
            record.PublicKeyBase64,
            record.CredentialIdBase64,
            record.Fido2UserHandleBase64,
            record.Fido2SignatureCounter,
            record.ProtectionLevel,
            record.BiometricAvailability,
            record.BiometricPublicKeyBase64);
    }

    /// <summary>
    /// Cree un appareil de confiance actif, sans dernier contact. Un nouvel
    /// identifiant est genere si aucun n'est fourni.
    /// </summary>
    public static TrustedDevice CreateNew(
        string friendlyName,
        TrustedDeviceType deviceType,
        DateTimeOffset associationDate,
        bool permanentTrust,
        TimeSpan? trustDuration,
        TrustedDevicePermissions devicePermissions = TrustedDevicePermissions.Unlock,
        string? publicKeyBase64 = null,
        Guid? deviceId = null,
        string? credentialIdBase64 = null,
        string? fido2UserHandleBase64 = null,
        uint fido2SignatureCounter = 0,
        TrustedDeviceProtectionLevel protectionLevel = TrustedDeviceProtectionLevel.Standard,
        TrustedDeviceBiometricAvailability biometricAvailability = TrustedDeviceBiometricAvailability.Unknown,
        string? biometricPublicKeyBase64 = null) => new(
            deviceId ?? Guid.NewGuid(),
            friendlyName,
            deviceType,
            associationDate,
            lastSeen: null,
            trustDuration,
            permanentTrust,
            TrustedDeviceStatus.Active,
            devicePermissions,
            publicKeyBase64,
            credentialIdBase64,
            fido2UserHandleBase64,
            fido2SignatureCounter,
            protectionLevel,
            biometricAvailability,
            biometricPublicKeyBase64);
}
