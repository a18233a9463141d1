/*
 * Drives the add-device dialog through pairing: it asks the pairing service for a challenge, shows
 * its QR and short code, then polls the coordinator on a dispatcher timer until the request is
 * approved, denied or expires. In the permanent installed-companion mode it first shows a QR for
 * installing the companion and waits for the user to continue before asking for a challenge. Many
 * computed properties read State or QrImage, so each change to those re-raises notifications for
 * the properties derived from them. The window calls InitializeAsync on load, and CancelAsync then
 * Dispose on close; Dispose makes a start that finishes later end its session instead of showing
 * it.
 */
using System.ComponentModel;
using System.IO;
using System.Windows.Media.Imaging;
using SolvaVia.Core.Localization;
using SolvaVia.Core.Models;
using SolvaVia.Desktop.Pairing.Hosting;
using SolvaVia.Desktop.Pairing.Presentation;
using SolreVan.TrustedDeviceProtocol.Pairing;

namespace SolvaVia.UI.Pairing;

public sealed class AddDeviceViewModel : INotifyPropertyChanged, IDisposable
{
    public const string CompanionInstallationUrl = "https://companion-download.example/companion";
    /// <summary>
    /// The larger dialog sizes apply only while the installed-companion pairing QR is shown; the
    /// installation step and web mode use the standard size.
    /// </summary>
    private const double StandardDialogWidth = 460;
    private const double StandardDialogHeight = 650;
    private const double PermanentPairingDialogWidth = 540;
    private const double PermanentPairingDialogHeight = 780;
    private const double StandardQrDisplaySize = 200;
    /// <summary>
    /// Added to the QR edge to get the frame edge, so the frame is always 20 units wider than the
    /// QR.
    /// </summary>
    private const double QrFramePadding = 20;
    private const double PermanentQrDisplayPixelsPerModule = 4;
    private readonly DesktopPairingService _pairingService;
    private readonly AddDevicePairingMode _pairingMode;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    /// <summary>
    /// True while a tick is awaiting TickAsync, so timer ticks that fire in the meantime are
    /// skipped.
    /// </summary>
    private bool _ticking;
    private bool _disposed;
    private PairingChallenge? _challenge;
    /// <summary>
    /// Guid.Empty means there is no server-side session to end; CancelAsync checks for this.
    /// </summary>
    private Guid _pairingId;
    /// <summary>
    /// True only when the approved device was found in the trusted device list, meaning the pairing
    /// was stored rather than used for a single session.
    /// </summary>
    private bool _persistedApproval;
    private AddDeviceUiState _state;
    private BitmapImage? _qrImage;

    public event PropertyChangedEventHandler? PropertyChanged;

    public AddDeviceViewModel(
        DesktopPairingService pairingService,
        AddDevicePairingMode pairingMode = AddDevicePairingMode.WebCompanionTemporary)
    {
        _pairingService = pairingService;
        _pairingMode = pairingMode;
        // The interval sets both how often the countdown label refreshes and how often the
        // coordinator is polled for status.
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        _timer.Tick += async (_, _) =>
        {
            // DispatcherTimer keeps firing while TickAsync awaits the status call, so without this
            // guard a slow call would lead to overlapping polls and out-of-order state changes.
            // The finally clears the flag even when the tick throws.
            if (_ticking) return;
            _ticking = true;
            try { await TickAsync(); }
            finally { _ticking = false; }
        };
    }

    public AddDeviceUiState State
    {
        get => _state;
        private set
        {
            // Dependents are notified only on a real change. Every computed property that reads
            // State is listed here, so a new state-dependent property must be added to this list
            // or its bindings go stale.
            if (!SetField(ref _state, value)) return;
            OnPropertyChanged(nameof(IsQrVisible));
            OnPropertyChanged(nameof(IsPairingMetadataVisible));
            OnPropertyChanged(nameof(IsInstallationStep));
            OnPropertyChanged(nameof(IsInstallContinueVisible));
            OnPropertyChanged(nameof(IsRetryVisible));
            OnPropertyChanged(nameof(CloseButtonLabel));
            OnPropertyChanged(nameof(IsNextStepsHintVisible));
            OnPropertyChanged(nameof(StepTitle));
            OnPropertyChanged(nameof(Description));
            OnPropertyChanged(nameof(QrAutomationName));
            OnPropertyChanged(nameof(IsInstalledCompanionPairingQrVisible));
            OnPropertyChanged(nameof(QrDisplaySize));
            OnPropertyChanged(nameof(QrFrameSize));
            OnPropertyChanged(nameof(DialogWidth));
            OnPropertyChanged(nameof(DialogHeight));
        }
    }

    /// <summary>
    /// _persistedApproval raises no notification of its own. TickAsync sets it before State becomes
    /// Approved, so the State notification picks up the new value.
    /// </summary>
    public bool IsNextStepsHintVisible => State == AddDeviceUiState.Approved && _persistedApproval;

    public BitmapImage? QrImage
    {
        get => _qrImage;
        private set
        {
            // QrDisplaySize reads the image's pixel width, so replacing the image must re-raise
            // the size properties too.
            if (!SetField(ref _qrImage, value)) return;
            OnPropertyChanged(nameof(QrDisplaySize));
            OnPropertyChanged(nameof(QrFrameSize));
        }
    }

    private string _shortCode = string.Empty;
    public string ShortCode
    {
        get => _shortCode;
        private set => SetField(ref _shortCode, value);
    }

    private string _remainingLabel = string.Empty;
    public string RemainingLabel
    {
        get => _remainingLabel;
        private set => SetField(ref _remainingLabel, value);
    }

    /// <summary>
    /// Starts with the generating message, which StartAsync and ContinueToPairingAsync set again
    /// when they enter Loading.
    /// </summary>
    private string _statusMessage = UiStrings.Get("Pairing_Generating");
    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    /// <summary>
    /// In installed mode the installation step has its own wording, after which the installed
    /// pairing wording applies; web mode always uses the standard wording.
    /// </summary>
    public string StepTitle =>
        UiStrings.Get(IsInstallationStep ? "Install_Title" :
            _pairingMode == AddDevicePairingMode.InstalledCompanionPermanent ? "Pairing_InstalledTitle" : "Pairing_Title");

    public string Description =>
        UiStrings.Get(IsInstallationStep ? "Install_Description" :
            _pairingMode == AddDevicePairingMode.InstalledCompanionPermanent ? "Pairing_InstalledDescription" : "Pairing_Description");

    public string QrAutomationName =>
        UiStrings.Get(IsInstallationStep ? "Install_QrAutomation" : "Pairing_QrAutomation");

    /// <summary>
    /// Loading keeps the QR area visible. The short code and countdown appear only once a challenge
    /// exists.
    /// </summary>
    public bool IsQrVisible => State is AddDeviceUiState.Loading or
        AddDeviceUiState.WaitingForScan or
        AddDeviceUiState.WaitingForApproval;

    public bool IsPairingMetadataVisible => State is AddDeviceUiState.WaitingForScan or
        AddDeviceUiState.WaitingForApproval;

    public bool IsInstalledCompanionPairingQrVisible => _pairingMode ==
        AddDevicePairingMode.InstalledCompanionPermanent && IsPairingMetadataVisible;

    /// <summary>
    /// Sizes the permanent-mode QR from its bitmap width: a 330-pixel-wide PNG gives 330 / 10 * 4 =
    /// 132, and a frame of 152. If there is no image, the width is zero, or the installed pairing
    /// QR is not visible, the fixed 200 is used.
    /// </summary>
    public double QrDisplaySize => IsInstalledCompanionPairingQrVisible && QrImage?.PixelWidth > 0
        ? QrImage.PixelWidth / 10d * PermanentQrDisplayPixelsPerModule
        : StandardQrDisplaySize;

    public double QrFrameSize => QrDisplaySize + QrFramePadding;

    public double DialogWidth => IsInstalledCompanionPairingQrVisible ? PermanentPairingDialogWidth : StandardDialogWidth;

    public double DialogHeight => IsInstalledCompanionPairingQrVisible ? PermanentPairingDialogHeight : StandardDialogHeight;

    public bool IsInstallationStep => _pairingMode == AddDevicePairingMode.InstalledCompanionPermanent &&
                                      State == AddDeviceUiState.ShowingInstallQr;

    public bool IsInstallContinueVisible => IsInstallationStep;

    public bool IsRetryVisible => State is AddDeviceUiState.Expired or AddDeviceUiState.Error or AddDeviceUiState.Denied;

    /// <summary>
    /// Approved and Denied are final outcomes, so the button reads Close. In every other state,
    /// including Expired and Error, it reads Cancel.
    /// </summary>
    public string CloseButtonLabel =>
        State is AddDeviceUiState.Approved or AddDeviceUiState.Denied
            ? UiStrings.Get("Common_Close")
            : UiStrings.Get("Common_Cancel");

    /// <summary>
    /// Installed mode stops at the install QR and returns a completed task, and
    /// ContinueToPairingAsync requests the challenge later. Other modes start pairing right away.
    /// </summary>
    public Task InitializeAsync()
    {
        if (_pairingMode == AddDevicePairingMode.InstalledCompanionPermanent)
        {
            ShowInstallationStep();
            return Task.CompletedTask;
        }

        return StartAsync();
    }

    /// <summary>
    /// Clears any earlier challenge so TickAsync stays idle and CancelAsync has no session to end,
    /// then renders the fixed installation address as a QR.
    /// </summary>
    private void ShowInstallationStep()
    {
        _persistedApproval = false;
        _challenge = null;
        _pairingId = Guid.Empty;
        ShortCode = string.Empty;
        RemainingLabel = string.Empty;
        QrImage = LoadBitmap(QrCodeRenderer.RenderPng(CompanionInstallationUrl));
        State = AddDeviceUiState.ShowingInstallQr;
        StatusMessage = UiStrings.Get("Install_ScanStatus");
    }

    public async Task ContinueToPairingAsync()
    {
        // Works only from the installation step, so another click after leaving that step does
        // nothing.
        if (!IsInstallationStep) return;
        _persistedApproval = false;
        State = AddDeviceUiState.Loading;
        StatusMessage = UiStrings.Get("Pairing_Generating");
        await StartInstalledCompanionAsync();
    }

    /// <summary>
    /// This is also the retry path. In installed mode it goes straight to a new challenge without
    /// showing the installation step again.
    /// </summary>
    public async Task StartAsync()
    {
        _persistedApproval = false;
        State = AddDeviceUiState.Loading;
        StatusMessage = UiStrings.Get("Pairing_Generating");

        if (_pairingMode == AddDevicePairingMode.InstalledCompanionPermanent)
        {
            await StartInstalledCompanionAsync();
            return;
        }

        try
        {
            var (challenge, qrPng, shortCode, _) = await _pairingService.StartWebPairingSessionAsync();
            await CompletePairingStartAsync(challenge, qrPng, shortCode);
        }
        catch (PairingStartException ex) when (ex.Reason == PairingStartFailureReason.WebTunnelUnavailable)
        {
            // Only a tunnel failure falls back to the plain pairing session. This filtered catch
            // must stay ahead of the general PairingStartException catch, or the fallback never
            // runs. A failed fallback reports its own reason, or the generic start-failed message.
            try
            {
                var (challenge, qrPng, shortCode, _, _) = await _pairingService.StartPairingSessionAsync();
                await CompletePairingStartAsync(challenge, qrPng, shortCode);
            }
            catch (PairingStartException serverEx)
            {
                ShowPairingStartFailure(serverEx);
            }
            catch (Exception)
            {
                ShowPairingStartFailure(UiStrings.Get("Pairing_StartFailed"));
            }
        }
        catch (PairingStartException ex)
        {
            // Other web failures, such as a missing or invalid web component, map to their own
            // messages in ShowPairingStartFailure.
            ShowPairingStartFailure(ex);
        }
        catch (Exception)
        {
            // Any exception that is not a PairingStartException gets the web-specific failure
            // message.
            ShowPairingStartFailure(UiStrings.Get("Pairing_WebStartFailed"));
        }
    }

    private async Task StartInstalledCompanionAsync()
    {
        try
        {
            var (challenge, qrPng, shortCode, _, _) = await _pairingService.StartInstalledCompanionPairingSessionAsync();
            await CompletePairingStartAsync(challenge, qrPng, shortCode);
        }
        catch (PairingStartException ex)
        {
            ShowPairingStartFailure(ex);
        }
        catch (Exception)
        {
            ShowPairingStartFailure(UiStrings.Get("Pairing_StartFailed"));
        }
    }

    public Task RestartAsync() => StartAsync();

    private async Task CompletePairingStartAsync(
        PairingChallenge challenge,
        byte[] qrPng,
        string shortCode)
    {
        // If the dialog was disposed while the session was being created, the new session is ended
        // at once and the timer is not started, so no session outlives the window.
        if (_disposed)
        {
            await _pairingService.EndPairingUiSessionAsync(challenge.PairingId);
            return;
        }

        _challenge = challenge;
        _pairingId = challenge.PairingId;
        ShortCode = shortCode;
        QrImage = LoadBitmap(qrPng);
        State = AddDeviceUiState.WaitingForScan;
        StatusMessage = UiStrings.Get(_pairingMode == AddDevicePairingMode.InstalledCompanionPermanent
            ? "Pairing_InstalledScanStatus"
            : "Pairing_ScanStatus");
        // The timer starts only after the challenge is stored, so the first tick already has an
        // expiry and pairing id to work with.
        _timer.Start();
    }

    private void ShowPairingStartFailure(PairingStartException exception)
    {
        // Any reason not listed here falls back to the generic start-failed message.
        var localizationKey = exception.Reason switch
        {
            PairingStartFailureReason.WebComponentMissing => "Pairing_WebComponentMissing",
            PairingStartFailureReason.WebComponentInvalid => "Pairing_WebComponentInvalid",
            PairingStartFailureReason.WebTunnelUnavailable => "Pairing_WebStartFailed",
            _ => "Pairing_StartFailed"
        };
        ShowPairingStartFailure(UiStrings.Get(localizationKey));
    }

    private void ShowPairingStartFailure(string message)
    {
        State = AddDeviceUiState.Error;
        StatusMessage = message;
    }

    public async Task CancelAsync()
    {
        // Polling stops first so no tick changes state while the session is ending. If no
        // challenge was obtained, the id is still Guid.Empty and nothing is sent.
        _timer.Stop();
        if (_pairingId != Guid.Empty)
        {
            await _pairingService.EndPairingUiSessionAsync(_pairingId);
        }
    }

    private async Task TickAsync()
    {
        // During the installation step, or before a challenge arrives, ticks do nothing.
        if (_challenge is null) return;
        var remaining = _challenge.ExpiresAt - DateTimeOffset.UtcNow;
        // Local expiry ends the flow only while waiting for a scan. Once the code is scanned, the
        // label shows expired but polling continues, so the server's outcome decides.
        if (remaining <= TimeSpan.Zero && State == AddDeviceUiState.WaitingForScan)
        {
            _timer.Stop();
            RemainingLabel = UiStrings.Get("Pairing_Expired");
            State = AddDeviceUiState.Expired;
            StatusMessage = UiStrings.Get("Pairing_ExpiredDetail");
            return;
        }

        RemainingLabel = remaining > TimeSpan.Zero
            ? UiStrings.Format("Pairing_ExpiresFormat", remaining)
            : UiStrings.Get("Pairing_Expired");

        var status = await _pairingService.Coordinator.GetStatusAsync(_pairingId);
        switch (status.Outcome)
        {
            case PairStatusOutcome.Pending:
                // Pending means the code was scanned. The message is set once, on entering
                // WaitingForApproval, rather than on every tick.
                if (State != AddDeviceUiState.WaitingForApproval)
                {
                    State = AddDeviceUiState.WaitingForApproval;
                    StatusMessage = UiStrings.Get("Pairing_Scanned");
                }
                break;
            case PairStatusOutcome.Approved:
                _timer.Stop();
                // The device counts as persisted only if its id appears in the trusted device
                // list; otherwise the approval is reported as a single-session success. The flag
                // is set before State so that IsNextStepsHintVisible is correct when State is
                // notified.
                var device = _pairingService.Coordinator.TrustedDeviceService.Devices
                    .FirstOrDefault(d => d.DeviceId == status.DeviceId);
                _persistedApproval = device is not null;
                State = AddDeviceUiState.Approved;
                StatusMessage = device is not null
                    ? UiStrings.Format("Pairing_PairedFormat", device.FriendlyName)
                    : UiStrings.Get("Pairing_SingleSessionSuccess");
                break;
            case PairStatusOutcome.Denied:
                _timer.Stop();
                State = AddDeviceUiState.Denied;
                StatusMessage = UiStrings.Get("Pairing_Denied");
                break;
            case PairStatusOutcome.Expired:
                _timer.Stop();
                State = AddDeviceUiState.Expired;
                StatusMessage = UiStrings.Get("Pairing_RequestExpired");
                break;
        }
    }

    private static BitmapImage LoadBitmap(byte[] png)
    {
        using var ms = new MemoryStream(png);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the whole image during EndInit, which lets the using dispose the stream
        // on return. Freeze makes the bitmap read-only so bindings can share it.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = ms;
        image.EndInit();
        image.Freeze();
        return image;
    }

    public void Dispose()
    {
        // Only marks the object disposed and stops polling. Ending the server session is left to
        // CancelAsync.
        _disposed = true;
        _timer.Stop();
    }

    private bool SetField<T>(ref T field, T value,
        [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // Equal values leave the field unchanged, raise nothing and return false, which the State
        // and QrImage setters use to skip their dependent notifications.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
