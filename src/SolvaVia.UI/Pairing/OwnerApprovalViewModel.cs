using SolvaVia.Core.Enums;
using SolvaVia.Core.Localization;
using SolvaVia.Desktop.Pairing.Hosting;
using SolreVan.TrustedDeviceProtocol.DeviceIdentity;

namespace SolvaVia.UI.Pairing;

/// <summary>
/// One pairing request put to the owner: the trust duration, the permissions the request
/// asks for, approve or refuse. Anything but Approve refuses.
/// </summary>
public sealed class OwnerApprovalViewModel
{
    private readonly PairingApprovalRequest _request;
    private bool _approved;

    public OwnerApprovalViewModel(PairingApprovalRequest request)
    {
        _request = request;
        // The checkboxes start from the permissions that a default, unapproved decision carries.
        var requested = new OwnerApprovalDecision(false, TrustDuration.SingleSession).Permissions;
        AllowUnlock = requested.HasFlag(TrustedDevicePermissions.Unlock);
        AllowLock = requested.HasFlag(TrustedDevicePermissions.Lock);
        AllowViewStatus = requested.HasFlag(TrustedDevicePermissions.ViewProtectionStatus);
        AllowViewDevices = requested.HasFlag(TrustedDevicePermissions.ViewDevices);
    }

    public string Prompt => UiStrings.Format("Approval_PromptFormat", _request.DisplayName, _request.ShortCode);

    // A temporary (QR / web) pairing takes the chosen duration and the full permission set; an installed
    // companion is permanent and takes the chosen permissions (PairingCoordinator). The window shows only those.
    public bool ShowsDuration => _request.Purpose == PairingPurpose.WebCompanionTemporary;

    public bool ShowsPermissions => _request.Purpose == PairingPurpose.InstalledCompanionPermanent;

    public IReadOnlyList<TrustDurationOption> DurationOptions => TrustDurationOption.All;

    public TrustDurationOption SelectedDuration { get; set; } = TrustDurationOption.All[0];

    public bool AllowUnlock { get; set; }

    public bool AllowLock { get; set; }

    public bool AllowViewStatus { get; set; }

    public bool AllowViewDevices { get; set; }

    /// <summary>
    /// Nothing else sets the flag, so closing the window any other way leaves the decision refused.
    /// </summary>
    public void Approve() => _approved = true;

    public OwnerApprovalDecision BuildDecision()
    {
        var permissions = TrustedDevicePermissions.None;
        if (AllowUnlock) permissions |= TrustedDevicePermissions.Unlock;
        if (AllowLock) permissions |= TrustedDevicePermissions.Lock;
        if (AllowViewStatus) permissions |= TrustedDevicePermissions.ViewProtectionStatus;
        if (AllowViewDevices) permissions |= TrustedDevicePermissions.ViewDevices;
        // An installed companion gets Permanent whatever the owner picked, because the duration
        // list is hidden for it.
        var shown = new OwnerApprovalDecision(_approved, ShowsDuration ? SelectedDuration.Duration : TrustDuration.Permanent);
        // Without the permission panel, the decision keeps its own default permissions and the
        // checkboxes are ignored.
        return ShowsPermissions ? shown with { Permissions = permissions } : shown;
    }
}
