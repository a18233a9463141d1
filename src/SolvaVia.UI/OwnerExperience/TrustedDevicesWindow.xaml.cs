/*
 * Code-behind for a security settings window whose root content can also be detached and shown by
 * an embedded host. The constructors choose an initial SecurityPage, select it on the view model,
 * build the XAML and register the window and its first focus target with the accessibility
 * service. Most click handlers read a Guid or TrustPolicyLevel from the sender's Tag. They call
 * the matching view model operation, some only after a confirmation dialog. Many then announce the
 * view model's status message assertively. Flows that can add devices or recovery media snapshot a
 * count first and trigger an ambient background reaction only if it grew.
 */
using System.Windows;
using System.Windows.Controls;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Localization;
using SolvaVia.UI.Accessibility;
using SolvaVia.UI.DesignSystem;
using SolvaVia.UI.Lifetime;
using SolvaVia.UI.Pairing;

namespace SolvaVia.UI.OwnerExperience;

public partial class TrustedDevicesWindow : Window
{
    private readonly TrustedDevicesViewModel _viewModel;
    private readonly AccessibilityService _accessibility;
    private readonly DesktopPairingService _pairingService;
    private readonly SecurityPage _initialPage;
    /// <summary>
    /// Set by the first TakeContentForEmbeddedHost call; while non-null, dialogs are owned by the
    /// window that now contains this element.
    /// </summary>
    private FrameworkElement? _embeddedContent;
    internal bool IsEmbedded { get; private set; }
    /// <summary>
    /// Read and set only by InitializeContentAsync; Window_Loaded and the add-device handlers
    /// reload without consulting it.
    /// </summary>
    private bool _contentInitialized;

    /// <summary>
    /// Convenience overload: true opens AccessMethods, false opens TrustedDevices, then everything
    /// runs through the SecurityPage constructor.
    /// </summary>
    public TrustedDevicesWindow(
        TrustedDevicesViewModel viewModel,
        AccessibilityService accessibility,
        DesktopPairingService pairingService,
        bool focusSecurityKeysOnLoad = false)
        : this(
            viewModel,
            accessibility,
            pairingService,
            focusSecurityKeysOnLoad ? SecurityPage.AccessMethods : SecurityPage.TrustedDevices)
    {
    }

    public TrustedDevicesWindow(
        TrustedDevicesViewModel viewModel,
        AccessibilityService accessibility,
        DesktopPairingService pairingService,
        SecurityPage initialPage)
    {
        _viewModel = viewModel;
        _accessibility = accessibility;
        _pairingService = pairingService;
        _initialPage = initialPage;
        // Selects the page directly on the view model rather than through SelectPage, because
        // SelectPage touches SecurityPagesScrollViewer, which does not exist until
        // InitializeComponent runs.
        _viewModel.SelectPage(initialPage);
        InitializeComponent();
        DataContext = viewModel;
        // GetInitialFocus returns named XAML elements, so this registration has to follow
        // InitializeComponent.
        _accessibility.RegisterWindow(this, GetInitialFocus(initialPage), true);
    }

    /// <summary>
    /// Opens the add-device dialog in temporary web-companion mode; ShowDialog blocks until it
    /// closes, then the list is reloaded and compared with the earlier device count.
    /// </summary>
    private async void AddDeviceViaQr_Click(object sender, RoutedEventArgs eventArgs)
    {
        var previousCount = _viewModel.Devices.Count;
        var addDeviceViewModel = new AddDeviceViewModel(
            _pairingService,
            AddDevicePairingMode.WebCompanionTemporary);
        var window = new AddDeviceWindow(addDeviceViewModel, _accessibility)
        {
            Owner = GetDialogOwner()
        };

        window.ShowDialog();
        await _viewModel.InitializeAsync();
        ReactToNewDevice(previousCount);
    }

    /// <summary>
    /// Same flow as the QR handler, differing only in the permanent installed-companion pairing
    /// mode.
    /// </summary>
    private async void AddInstalledCompanion_Click(
        object sender,
        RoutedEventArgs eventArgs)
    {
        var previousCount = _viewModel.Devices.Count;
        var addDeviceViewModel = new AddDeviceViewModel(
            _pairingService,
            AddDevicePairingMode.InstalledCompanionPermanent);
        var window = new AddDeviceWindow(addDeviceViewModel, _accessibility)
        {
            Owner = GetDialogOwner()
        };

        window.ShowDialog();
        await _viewModel.InitializeAsync();
        ReactToNewDevice(previousCount);
    }

    /// <summary>
    /// Loads data first, then focuses the element mapped to the page chosen at construction.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs eventArgs)
    {
        await _viewModel.InitializeAsync();
        await _accessibility.FocusAsync(GetInitialFocus(_initialPage));
    }

    /// <summary>
    /// Switches to AccessMethods, scrolls the hardware key section into view, then focuses the key
    /// name input.
    /// </summary>
    public async Task FocusSecurityKeysAsync()
    {
        SelectPage(SecurityPage.AccessMethods);
        HardwareSecurityKeySection.BringIntoView();
        await _accessibility.FocusAsync(NewHardwareKeyNameInput);
    }

    /// <summary>
    /// Repeated calls return the same element. Throws InvalidOperationException when the window's
    /// Content is not a FrameworkElement, for example when it is already null.
    /// </summary>
    internal FrameworkElement TakeContentForEmbeddedHost()
    {
        if (_embeddedContent is not null)
        {
            return _embeddedContent;
        }

        _embeddedContent = Content as FrameworkElement
            ?? throw new InvalidOperationException(
                "Le contenu Appareils liés est introuvable.");
        // Clearing Content detaches the element from the window, since a WPF element can have only
        // one logical parent.
        Content = null;
        IsEmbedded = true;
        AmbientBackground.Visibility = Visibility.Collapsed;
        EmbeddedWindowActions.Visibility = Visibility.Collapsed;
        // Once detached, the element no longer inherits the window's DataContext, so it gets the
        // view model explicitly.
        _embeddedContent.DataContext = _viewModel;
        _embeddedContent.HorizontalAlignment = HorizontalAlignment.Stretch;
        _embeddedContent.VerticalAlignment = VerticalAlignment.Stretch;
        return _embeddedContent;
    }

    /// <summary>
    /// Loading entry point for embedded use; after one load finishes, further calls return without
    /// reloading.
    /// </summary>
    internal Task InitializeEmbeddedAsync()
    {
        return InitializeContentAsync();
    }

    internal FrameworkElement GetInitialFocus(bool focusSecurityKeys)
    {
        return GetInitialFocus(
            focusSecurityKeys ? SecurityPage.AccessMethods : SecurityPage.TrustedDevices);
    }

    /// <summary>
    /// Any value outside the listed pages falls back to the standard trust policy button, the same
    /// target as ProtectionLevel.
    /// </summary>
    internal FrameworkElement GetInitialFocus(SecurityPage page)
    {
        return page switch
        {
            SecurityPage.ProtectionLevel => SelectTrustPolicyStandardButton,
            SecurityPage.AccessMethods => AccessMethodsPageHeading,
            SecurityPage.TrustedDevices => AddDeviceViaQrButton,
            SecurityPage.RecoveryMedia => CreateRecoveryMediaButton,
            SecurityPage.TemporaryAccess => TemporaryRecoveryGrantMediaPicker,
            _ => SelectTrustPolicyStandardButton
        };
    }

    /// <summary>
    /// Scrolls to the top before switching and again at Loaded dispatcher priority, so the offset
    /// is also reset after the new page's layout pass has run.
    /// </summary>
    internal void SelectPage(SecurityPage page)
    {
        ResetPageScroll();
        _viewModel.SelectPage(page);
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(ResetPageScroll));
    }

    private void ResetPageScroll()
    {
        SecurityPagesScrollViewer.ScrollToTop();
        SecurityPagesScrollViewer.ScrollToHorizontalOffset(0);
    }

    /// <summary>
    /// The flag is set only after InitializeAsync completes, so a failed load leaves it false and a
    /// later call retries; two overlapping calls both reach InitializeAsync.
    /// </summary>
    private async Task InitializeContentAsync()
    {
        if (_contentInitialized)
        {
            return;
        }

        await _viewModel.InitializeAsync();
        _contentInitialized = true;
    }

    /// <summary>
    /// When embedded, dialogs are owned by whichever window holds the content, falling back to this
    /// window if Window.GetWindow finds none.
    /// </summary>
    private Window GetDialogOwner()
    {
        return _embeddedContent is null
            ? this
            : Window.GetWindow(_embeddedContent) ?? this;
    }

    /// <summary>
    /// Enrollment may add an entry to Devices, so the count is captured first for ReactToNewDevice.
    /// </summary>
    private async void AddHardwareSecurityKey_Click(object sender, RoutedEventArgs eventArgs)
    {
        var previousCount = _viewModel.Devices.Count;
        await _viewModel.EnrollHardwareSecurityKeyAsync();
        ReactToNewDevice(previousCount);
        _accessibility.AnnounceStatus(StatusMessageText, _viewModel.StatusMessage, assertive: true);
    }

    /// <summary>
    /// Non-Button senders or tags that are not a Guid are ignored silently; the permissions dialog
    /// is modal.
    /// </summary>
    private void ManagePermissions_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (!TryGetDeviceId(sender, out var deviceId))
        {
            return;
        }

        var viewModel = _viewModel.CreateManagePermissionsViewModel(deviceId);
        var window = new ManagePermissionsWindow(viewModel)
        {
            Owner = GetDialogOwner()
        };
        window.ShowDialog();
    }

    /// <summary>
    /// Uses TryGetTaggedDeviceId, which accepts any FrameworkElement, whereas TryGetDeviceId
    /// requires a Button.
    /// </summary>
    private async void SelectStandardProtection_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (!TryGetTaggedDeviceId(sender, out var deviceId))
        {
            return;
        }

        await _viewModel.UpdateProtectionLevelAsync(
            deviceId,
            TrustedDeviceProtectionLevel.Standard);
        AnnounceStatus();
    }

    private async void SelectBiometricProtection_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (!TryGetTaggedDeviceId(sender, out var deviceId))
        {
            return;
        }

        await _viewModel.UpdateProtectionLevelAsync(
            deviceId,
            TrustedDeviceProtectionLevel.Biometric);
        AnnounceStatus();
    }

    /// <summary>
    /// Suspend and resume run without confirmation and announce no status.
    /// </summary>
    private async void Suspend_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (TryGetDeviceId(sender, out var deviceId))
        {
            await _viewModel.SuspendAsync(deviceId);
        }
    }

    private async void Resume_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (TryGetDeviceId(sender, out var deviceId))
        {
            await _viewModel.ResumeAsync(deviceId);
        }
    }

    /// <summary>
    /// A cancelled confirmation leaves the device untouched and announces nothing.
    /// </summary>
    private async void Revoke_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (!TryGetDeviceId(sender, out var deviceId))
        {
            return;
        }

        if (!ConfirmDeviceAction(
            deviceId,
            "Trusted_RevokeConfirmTitle",
            "Trusted_RevokeConfirmMessage",
            "Common_ConfirmRevoke"))
        {
            return;
        }

        await _viewModel.RevokeAsync(deviceId);
        AnnounceStatus();
    }

    private async void Delete_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (!TryGetDeviceId(sender, out var deviceId))
        {
            return;
        }

        if (!ConfirmDeviceAction(
            deviceId,
            "Trusted_DeleteConfirmTitle",
            "Trusted_DeleteConfirmMessage",
            "Common_ConfirmDelete"))
        {
            return;
        }

        await _viewModel.DeleteAsync(deviceId);
        AnnounceStatus();
    }

    /// <summary>
    /// An id not found in Devices yields an empty name in the message rather than an error; the
    /// dialog's result decides whether the caller proceeds.
    /// </summary>
    private bool ConfirmDeviceAction(
        Guid deviceId,
        string titleKey,
        string messageKey,
        string confirmKey)
    {
        var device = _viewModel.Devices
            .FirstOrDefault(device => device.DeviceId == deviceId);
        var deviceName = device?.FriendlyName ?? string.Empty;
        return CyberDialogWindow.ShowConfirmation(
            UiStrings.Get(titleKey),
            UiStrings.Format(messageKey, deviceName),
            UiStrings.Get(confirmKey),
            UiStrings.Get("Common_Cancel"),
            GetDialogOwner());
    }

    private void AnnounceStatus()
    {
        _accessibility.AnnounceStatus(StatusMessageText, _viewModel.StatusMessage, assertive: true);
    }

    /// <summary>
    /// The ambient reaction fires only if the recovery media count grew, e.g. 2 before and 3 after.
    /// </summary>
    private async void CreateRecoveryMedia_Click(object sender, RoutedEventArgs eventArgs)
    {
        var previousCount = _viewModel.RecoveryMedia.Count;
        await _viewModel.CreateRecoveryMediaAsync();
        if (_viewModel.RecoveryMedia.Count > previousCount)
        {
            AmbientBackground.React(AmbientReaction.TrustedDeviceDetected);
        }
        _accessibility.AnnounceStatus(StatusMessageText, _viewModel.StatusMessage, assertive: true);
    }

    private async void CreateTemporaryRecoveryGrant_Click(
        object sender,
        RoutedEventArgs eventArgs)
    {
        await _viewModel.CreateTemporaryRecoveryGrantAsync();
        AnnounceStatus();
    }

    /// <summary>
    /// The record id comes from the Button Tag, as for devices; senders without one are ignored.
    /// </summary>
    private async void RevokeTemporaryRecoveryGrant_Click(
        object sender,
        RoutedEventArgs eventArgs)
    {
        if (TryGetRecoveryMediaId(sender, out var recordId))
        {
            await _viewModel.RevokeTemporaryRecoveryGrantAsync(recordId);
            AnnounceStatus();
        }
    }

    private async void DeleteRecoveryMedia_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (!TryGetRecoveryMediaId(sender, out var recordId))
        {
            return;
        }
        if (!CyberDialogWindow.ShowConfirmation(
            UiStrings.Get("RecoveryMedia_DeleteConfirmTitle"),
            UiStrings.Get("RecoveryMedia_DeleteConfirmMessage"),
            UiStrings.Get("Common_ConfirmDelete"),
            UiStrings.Get("Common_Cancel"),
            GetDialogOwner()))
        {
            return;
        }

        await _viewModel.DeleteRecoveryMediaAsync(recordId);
        AnnounceStatus();
    }

    /// <summary>
    /// Recovery media ids follow the same Button Tag convention as device ids.
    /// </summary>
    private static bool TryGetRecoveryMediaId(object sender, out Guid recordId)
    {
        return TryGetDeviceId(sender, out recordId);
    }

    /// <summary>
    /// Returns false with Guid.Empty when the sender is not a Button or its Tag is not a Guid, such
    /// as a null Tag.
    /// </summary>
    private static bool TryGetDeviceId(object sender, out Guid deviceId)
    {
        if (sender is Button { Tag: Guid value })
        {
            deviceId = value;
            return true;
        }

        deviceId = Guid.Empty;
        return false;
    }

    /// <summary>
    /// Accepts any FrameworkElement, so non-button controls carrying a Guid Tag also work.
    /// </summary>
    private static bool TryGetTaggedDeviceId(object sender, out Guid deviceId)
    {
        if (sender is FrameworkElement { Tag: Guid value })
        {
            deviceId = value;
            return true;
        }

        deviceId = Guid.Empty;
        return false;
    }

    /// <summary>
    /// Only growth triggers the reaction; an unchanged or shrunken list produces nothing.
    /// </summary>
    private void ReactToNewDevice(int previousCount)
    {
        if (_viewModel.Devices.Count > previousCount)
        {
            AmbientBackground.React(AmbientReaction.TrustedDeviceDetected);
        }
    }

    /// <summary>
    /// The Button's Tag must hold a TrustPolicyLevel; any other sender or tag is ignored.
    /// </summary>
    private async void SelectTrustPolicyLevel_Click(
        object sender,
        RoutedEventArgs eventArgs)
    {
        if (sender is Button
            {
                Tag: TrustPolicyLevel level
            })
        {
            await _viewModel.SelectTrustPolicyLevelAsync(level);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs eventArgs)
    {
        Close();
    }
}
