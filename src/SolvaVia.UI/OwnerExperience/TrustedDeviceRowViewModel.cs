/*
 * Builds a read-only, display-ready snapshot of one trusted device for a list row. The constructor
 * reads every value once from the TrustedDevice. It turns enums and dates into localized labels
 * through UiStrings, and it derives the boolean flags that gate the suspend, resume, revoke,
 * permission and protection actions. Nothing is recomputed later, so a changed device needs a new
 * row object. FormatDate and FormatPermissions are static helpers that hold no state.
 */
using System.Globalization;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Localization;
using SolvaVia.Core.Models;

namespace SolvaVia.UI.OwnerExperience;

public sealed class TrustedDeviceRowViewModel
{
    public TrustedDeviceRowViewModel(TrustedDevice device)
    {
        // Fails fast on a null device, since every property below is read from it.
        ArgumentNullException.ThrowIfNull(device);

        DeviceId = device.DeviceId;
        FriendlyName = device.FriendlyName;

        // Any device type not listed here falls back to the generic other label instead of
        // throwing.
        DeviceTypeLabel = device.DeviceType switch
        {
            TrustedDeviceType.Desktop => UiStrings.Get("Device_Desktop"),
            TrustedDeviceType.Laptop => UiStrings.Get("Device_Laptop"),
            TrustedDeviceType.Mobile => UiStrings.Get("Device_Mobile"),
            TrustedDeviceType.Tablet => UiStrings.Get("Device_Tablet"),
            TrustedDeviceType.SecurityKey => UiStrings.Get("Device_SecurityKey"),
            _ => UiStrings.Get("Device_Other")
        };

        // Security key suspend is meaningless — the key's presence IS the trust signal.
        IsHardwareSecurityKey = device.DeviceType == TrustedDeviceType.SecurityKey;

        // Heartbeat interval adapts by device class — mobile devices use a much
        // longer cadence so that the timestamp is not shown as perpetually stale.
        IsMobileCategory = device.Category == TrustedDeviceCategory.Mobile;

        // An unlisted status shows its raw enum name, so the row still displays something.
        StatusLabel = device.DeviceStatus switch
        {
            TrustedDeviceStatus.Active => UiStrings.Get("Common_Active"),
            TrustedDeviceStatus.Suspended => UiStrings.Get("Common_Suspended"),
            TrustedDeviceStatus.Revoked => UiStrings.Get("Common_Revoked"),
            _ => device.DeviceStatus.ToString()
        };

        AssociationDateLabel = FormatDate(device.AssociationDate);
        // A null LastSeen shows the never-used text instead of a date.
        LastSeenLabel = device.LastSeen is { } seen ? FormatDate(seen) : UiStrings.Get("Device_NeverUsed");

        // bool PermanentTrust vs TrustDuration? (TimeSpan?)
        TrustLabel = device.PermanentTrust
            ? UiStrings.Get("Trusted_PermanentTrust")
            : device.TrustDuration is { } td
                ? UiStrings.Format("Device_TemporaryTrustDaysFormat", td.TotalDays)
                : UiStrings.Get("Device_TemporaryTrust");

        Permissions = device.DevicePermissions;
        PermissionsLabel = FormatPermissions(device.DevicePermissions);

        // Active allows suspend and revoke, Suspended allows resume and revoke, Revoked allows
        // none, and any other status allows only revoke.
        CanSuspend = device.DeviceStatus == TrustedDeviceStatus.Active;
        CanResume = device.DeviceStatus == TrustedDeviceStatus.Suspended;
        CanRevoke = device.DeviceStatus != TrustedDeviceStatus.Revoked;

        // Permission editing is an owner privilege and stays available for every non-revoked device,
        // whether the trust was issued with a permanent or finite duration.
        CanManagePermissions = device.DeviceStatus != TrustedDeviceStatus.Revoked;

        ProtectionLevel = device.ProtectionLevel;
        IsStandardProtection = device.ProtectionLevel == TrustedDeviceProtectionLevel.Standard;
        IsBiometricProtection = device.ProtectionLevel == TrustedDeviceProtectionLevel.Biometric;
        // Selecting biometrics needs both a non-revoked device and available biometrics, so a
        // suspended device with biometrics available can still choose it.
        CanSelectBiometricProtection = device.DeviceStatus != TrustedDeviceStatus.Revoked
            && device.BiometricAvailability == TrustedDeviceBiometricAvailability.Available;
        // Unlike the selection flag, this ignores status, so a revoked device with biometrics
        // available is flagged as neither unavailable nor selectable.
        IsBiometricProtectionUnavailable = device.BiometricAvailability != TrustedDeviceBiometricAvailability.Available;
        // Every level other than Biometric, Standard included, gets the standard label.
        ProtectionStatusLabel = IsBiometricProtection
            ? UiStrings.Get("Trusted_ProtectionBiometric")
            : UiStrings.Get("Trusted_ProtectionStandard");
    }

    public Guid DeviceId { get; }
    public string FriendlyName { get; }
    public string DeviceTypeLabel { get; }
    public bool IsHardwareSecurityKey { get; }
    public bool IsMobileCategory { get; }
    public string StatusLabel { get; }
    public string AssociationDateLabel { get; }
    public string LastSeenLabel { get; }
    public string TrustLabel { get; }
    public TrustedDevicePermissions Permissions { get; }
    public string PermissionsLabel { get; }
    public bool CanSuspend { get; }
    public bool CanResume { get; }
    public bool CanRevoke { get; }
    public bool CanManagePermissions { get; }
    public TrustedDeviceProtectionLevel ProtectionLevel { get; }
    public bool IsStandardProtection { get; }
    public bool IsBiometricProtection { get; }
    public bool CanSelectBiometricProtection { get; }
    public bool IsBiometricProtectionUnavailable { get; }
    public string ProtectionStatusLabel { get; }

    /// <summary>
    /// Shifts the value to the machine's local offset before formatting, with month names taken
    /// from the current culture.
    /// </summary>
    private static string FormatDate(DateTimeOffset value) =>
        value.ToLocalTime().ToString("d MMMM yyyy", CultureInfo.CurrentCulture);

    /// <summary>
    /// Labels are added in a fixed order (Unlock, Lock, ViewProtectionStatus, ViewDevices), and
    /// flags outside these four get no label.
    /// </summary>
    private static string FormatPermissions(TrustedDevicePermissions permissions)
    {
        var labels = new System.Collections.Generic.List<string>(4);
        if (permissions.HasFlag(TrustedDevicePermissions.Unlock))
        {
            labels.Add(UiStrings.Get("Trusted_PermissionUnlock"));
        }
        if (permissions.HasFlag(TrustedDevicePermissions.Lock))
        {
            labels.Add(UiStrings.Get("Trusted_PermissionLock"));
        }
        if (permissions.HasFlag(TrustedDevicePermissions.ViewProtectionStatus))
        {
            labels.Add(UiStrings.Get("Trusted_PermissionViewStatus"));
        }
        if (permissions.HasFlag(TrustedDevicePermissions.ViewDevices))
        {
            labels.Add(UiStrings.Get("Trusted_PermissionViewDevices"));
        }

        // With no matching flags the none text is used; for example, Lock plus ViewDevices yields
        // the prefix followed by the lock and view-devices labels joined by a comma and space.
        var text = labels.Count == 0
            ? UiStrings.Get("Trusted_PermissionsNone")
            : string.Join(", ", labels);

        return UiStrings.Get("Trusted_PermissionsPrefix") + text;
    }
}
