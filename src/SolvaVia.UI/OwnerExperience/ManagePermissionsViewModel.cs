/*
 * Lets the owner edit one trusted device's permissions as four separate on/off switches and save
 * them as a single flag value. The constructor splits the incoming flags into four booleans. Each
 * setter raises PropertyChanged only when the value really changes. SaveAsync recombines the
 * switches that are on, sends the result to the service for the stored device id, and records the
 * outcome in SavedSuccessfully and StatusMessage for the window to read.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Localization;

namespace SolvaVia.UI.OwnerExperience;

public sealed class ManagePermissionsViewModel : INotifyPropertyChanged
{
    private readonly ITrustedDeviceService _service;
    private readonly Guid _deviceId;
    private bool _allowUnlock;
    private bool _allowLock;
    private bool _allowViewStatus;
    private bool _allowViewDevices;
    private string _statusMessage = string.Empty;

    public ManagePermissionsViewModel(ITrustedDeviceService service, Guid deviceId, string deviceFriendlyName, TrustedDevicePermissions currentPermissions)
    {
        _service = service;
        _deviceId = deviceId;
        DeviceFriendlyName = deviceFriendlyName;
        // HasFlag is true only when all bits of the named flag are set. For example, Unlock|Lock
        // turns on AllowUnlock and AllowLock and leaves both view switches off.
        _allowUnlock = currentPermissions.HasFlag(TrustedDevicePermissions.Unlock);
        _allowLock = currentPermissions.HasFlag(TrustedDevicePermissions.Lock);
        _allowViewStatus = currentPermissions.HasFlag(TrustedDevicePermissions.ViewProtectionStatus);
        _allowViewDevices = currentPermissions.HasFlag(TrustedDevicePermissions.ViewDevices);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string DeviceFriendlyName { get; }

    public bool AllowUnlock { get => _allowUnlock; set => SetField(ref _allowUnlock, value); }

    public bool AllowLock { get => _allowLock; set => SetField(ref _allowLock, value); }

    public bool AllowViewStatus { get => _allowViewStatus; set => SetField(ref _allowViewStatus, value); }

    public bool AllowViewDevices { get => _allowViewDevices; set => SetField(ref _allowViewDevices, value); }

    public string StatusMessage { get => _statusMessage; private set => SetField(ref _statusMessage, value); }

    /// <summary>
    /// Stays false until a save completes, and is set back to false when the service throws
    /// InvalidOperationException.
    /// </summary>
    public bool SavedSuccessfully { get; private set; }

    public async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        // Starting from None means a switch turned off removes its flag. With only AllowViewStatus
        // on, the result is exactly ViewProtectionStatus; with every switch off it is None.
        var newPermissions = TrustedDevicePermissions.None;
        if (AllowUnlock) newPermissions |= TrustedDevicePermissions.Unlock;
        if (AllowLock) newPermissions |= TrustedDevicePermissions.Lock;
        if (AllowViewStatus) newPermissions |= TrustedDevicePermissions.ViewProtectionStatus;
        if (AllowViewDevices) newPermissions |= TrustedDevicePermissions.ViewDevices;

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so a call made from the UI
            // thread updates StatusMessage there.
            await _service.UpdatePermissionsAsync(_deviceId, newPermissions, cancellationToken).ConfigureAwait(true);
            SavedSuccessfully = true;
            StatusMessage = UiStrings.Get("Trusted_PermissionsSaved");
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is caught, and its message is shown. Any other
            // exception, including cancellation, propagates to the caller.
            SavedSuccessfully = false;
            StatusMessage = ex.Message;
        }
    }

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Setting a property to its current value returns false without raising the event.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
