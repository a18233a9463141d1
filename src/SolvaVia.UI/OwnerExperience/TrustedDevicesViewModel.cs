/*
 * Backs a five-page security screen: protection level, access methods, trusted devices, recovery
 * media and temporary access. It mirrors service state into observable row collections and exposes
 * flags for the view to bind to. The constructor captures the current thread's dispatcher,
 * subscribes to device and media change events and fills the rows at once. InitializeAsync then
 * loads the services, discovers drive candidates and takes a trust policy snapshot. Each refresh
 * rebuilds its collection, raises PropertyChanged for the flags derived from it and re-reads
 * availability. Commands keep a busy flag across their awaits and send device actions to the
 * hardware key service or the device service, depending on device type.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using System.Linq;
using System.Windows.Threading;
using SolvaVia.Core.Localization;
using SolvaVia.Core.Models;

namespace SolvaVia.UI.OwnerExperience;

public sealed class TrustedDevicesViewModel : INotifyPropertyChanged
{
    private readonly ITrustedDeviceService _service;
    private readonly IHardwareSecurityKeyService _hardwareSecurityKeyService;
    private readonly IRecoveryMediaService _recoveryMediaService;
    private readonly ITrustPolicySettingsService _trustPolicySettingsService;
    private readonly ITrustPolicyAvailabilityService _trustPolicyAvailabilityService;
    /// <summary>
    /// Dispatcher of the constructing thread; change events may arrive on other threads, so both
    /// handlers use it to rebuild the observable collections on this thread.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    private bool _isHardwareKeyOperationBusy;
    private RecoveryMediaCandidateOptionViewModel? _selectedRecoveryMediaCandidate;
    private bool _isRecoveryMediaOperationBusy;
    /// <summary>
    /// Set only after a successful creation, and cleared whenever the selected candidate changes.
    /// </summary>
    private bool _recoveryMediaJustCreated;
    private RecoveryMediaRowViewModel? _selectedTemporaryGrantMedia;
    private TemporaryRecoveryGrantDurationOptionViewModel? _selectedTemporaryGrantDuration;
    private TrustPolicyLevel _selectedTrustPolicyLevel;
    private bool _isTrustPolicyOperationBusy;
    private SecurityPage _selectedPage;
    private string _newHardwareKeyFriendlyName = string.Empty;
    private string _statusMessage = string.Empty;
    private string _newRecoveryMediaFriendlyName = string.Empty;
    /// <summary>
    /// Empty placeholder; it is replaced during construction because RefreshRows calls
    /// RefreshTrustPolicyAvailability, so only code running earlier than that could see it.
    /// </summary>
    private TrustPolicyAvailability _trustPolicyAvailability = new(0, 0, new Dictionary<TrustPolicyLevel, bool>());
    private string _trustPolicyStatusMessage = string.Empty;

    /// <summary>
    /// Rebuilt wholesale by RefreshRows, newest association date first; rows are new objects on
    /// every rebuild.
    /// </summary>
    public ObservableCollection<TrustedDeviceRowViewModel> Devices { get; } = [];

    public ObservableCollection<RecoveryMediaRowViewModel> RecoveryMedia { get; } = [];

    public ObservableCollection<RecoveryMediaCandidateOptionViewModel> RecoveryMediaCandidates { get; } = [];

    public ObservableCollection<TemporaryRecoveryGrantRowViewModel> TemporaryRecoveryGrants { get; } = [];

    /// <summary>
    /// Labels are resolved once, when the view model is created, so a later language change does
    /// not relabel them; the constructor selects index 0, the one-hour option, as the default.
    /// </summary>
    public IReadOnlyList<TemporaryRecoveryGrantDurationOptionViewModel> TemporaryGrantDurations { get; } =
    [
        new(TemporaryRecoveryGrantDuration.OneHour, UiStrings.Get("RecoveryGrant_Duration1h")),
        new(TemporaryRecoveryGrantDuration.TwoHours, UiStrings.Get("RecoveryGrant_Duration2h")),
        new(TemporaryRecoveryGrantDuration.EightHours, UiStrings.Get("RecoveryGrant_Duration8h")),
        new(TemporaryRecoveryGrantDuration.TwentyFourHours, UiStrings.Get("RecoveryGrant_Duration24h")),
        new(TemporaryRecoveryGrantDuration.UntilRevoked, UiStrings.Get("RecoveryGrant_DurationUntilRevoked"))
    ];

    /// <summary>
    /// Dependencies are stored before the event subscriptions, so a handler that fires early finds
    /// every service set. The two refresh calls read whatever the services hold at this point,
    /// which may be empty until InitializeAsync has run.
    /// </summary>
    public TrustedDevicesViewModel(
        ITrustedDeviceService service,
        IHardwareSecurityKeyService hardwareSecurityKeyService,
        IRecoveryMediaService recoveryMediaService,
        ITrustPolicySettingsService trustPolicySettingsService,
        ITrustPolicyAvailabilityService trustPolicyAvailabilityService)
    {
        _service = service;
        _hardwareSecurityKeyService = hardwareSecurityKeyService;
        _recoveryMediaService = recoveryMediaService;
        _trustPolicySettingsService = trustPolicySettingsService;
        _trustPolicyAvailabilityService = trustPolicyAvailabilityService;
        // CurrentDispatcher belongs to the calling thread, so building this object off the UI
        // thread would make the change handlers marshal to the wrong thread.
        _dispatcher = Dispatcher.CurrentDispatcher;
        _service.DevicesChanged += OnDevicesChanged;
        _recoveryMediaService.MediaChanged += OnRecoveryMediaChanged;
        // Written to the backing field so construction raises no PropertyChanged and triggers no
        // save.
        _selectedTrustPolicyLevel = _trustPolicySettingsService.CurrentLevel;
        _selectedTemporaryGrantDuration = TemporaryGrantDurations[0];
        RefreshRows();
        RefreshRecoveryMediaRows();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public SecurityPage SelectedPage
    {
        get => _selectedPage;
        // Private setter; SelectPage is the public way in. The early return keeps the seven
        // dependent notifications from firing when the same page is chosen again.
        private set
        {
            if (_selectedPage == value)
            {
                return;
            }

            SetField(ref _selectedPage, value);
            OnPropertyChanged(nameof(IsProtectionLevelPage));
            OnPropertyChanged(nameof(IsAccessMethodsPage));
            OnPropertyChanged(nameof(IsTrustedDevicesPage));
            OnPropertyChanged(nameof(IsRecoveryMediaPage));
            OnPropertyChanged(nameof(IsTemporaryAccessPage));
            OnPropertyChanged(nameof(PageTitle));
            OnPropertyChanged(nameof(PageDescription));
        }
    }
    public bool IsProtectionLevelPage => SelectedPage == SecurityPage.ProtectionLevel;
    public bool IsAccessMethodsPage => SelectedPage == SecurityPage.AccessMethods;
    public bool IsTrustedDevicesPage => SelectedPage == SecurityPage.TrustedDevices;
    public bool IsRecoveryMediaPage => SelectedPage == SecurityPage.RecoveryMedia;
    public bool IsTemporaryAccessPage => SelectedPage == SecurityPage.TemporaryAccess;
    public void SelectPage(SecurityPage page) => SelectedPage = page;

    /// <summary>
    /// An enum value without its own case falls back to the protection level key; PageDescription
    /// below does the same.
    /// </summary>
    public string PageTitle => UiStrings.Get(SelectedPage switch
    {
        SecurityPage.ProtectionLevel => "Security_ProtectionLevelTitle",
        SecurityPage.AccessMethods => "Security_AccessMethodsTitle",
        SecurityPage.TrustedDevices => "Security_TrustedDevicesTitle",
        SecurityPage.RecoveryMedia => "Security_RecoveryMediaTitle",
        SecurityPage.TemporaryAccess => "Security_TemporaryAccessTitle",
        _ => "Security_ProtectionLevelTitle"
    });

    public string PageDescription => UiStrings.Get(SelectedPage switch
    {
        SecurityPage.ProtectionLevel => "Security_ProtectionLevelDescription",
        SecurityPage.AccessMethods => "Security_AccessMethodsDescription",
        SecurityPage.TrustedDevices => "Security_TrustedDevicesDescription",
        SecurityPage.RecoveryMedia => "Security_RecoveryMediaDescription",
        SecurityPage.TemporaryAccess => "Security_TemporaryAccessDescription",
        _ => "Security_ProtectionLevelDescription"
    });

    public bool HasDevices => Devices.Count > 0;

    public bool HasNoDevices => Devices.Count == 0;

    /// <summary>
    /// Counts only rows flagged as mobile, so a list holding only security keys gives HasDevices
    /// true but HasTrustedDevices false.
    /// </summary>
    public bool HasTrustedDevices => Devices.Any(device => device.IsMobileCategory);

    public bool HasNoTrustedDevices => !HasTrustedDevices;

    public bool HasHardwareSecurityKeys => Devices.Any(device => device.IsHardwareSecurityKey);

    public bool HasNoHardwareSecurityKeys => !HasHardwareSecurityKeys;

    public string NewHardwareKeyFriendlyName
    {
        get => _newHardwareKeyFriendlyName;
        set => SetField(ref _newHardwareKeyFriendlyName, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    /// <summary>
    /// Uses a hand-written setter instead of SetField because CanEnrollHardwareSecurityKey has to
    /// be re-notified along with it.
    /// </summary>
    public bool IsHardwareKeyOperationBusy
    {
        get => _isHardwareKeyOperationBusy;
        private set
        {
            if (_isHardwareKeyOperationBusy == value)
            {
                return;
            }

            _isHardwareKeyOperationBusy = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanEnrollHardwareSecurityKey));
        }
    }

    public bool CanEnrollHardwareSecurityKey => !IsHardwareKeyOperationBusy;

    /// <summary>
    /// Compares references: RefreshRecoveryMediaRows creates new row objects, so selecting the new
    /// row for the same record still counts as a change and re-raises CanCreateTemporaryGrant.
    /// </summary>
    public RecoveryMediaRowViewModel? SelectedTemporaryGrantMedia
    {
        get => _selectedTemporaryGrantMedia;
        set
        {
            if (ReferenceEquals(_selectedTemporaryGrantMedia, value))
            {
                return;
            }

            _selectedTemporaryGrantMedia = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanCreateTemporaryGrant));
        }
    }

    public TemporaryRecoveryGrantDurationOptionViewModel? SelectedTemporaryGrantDuration
    {
        get => _selectedTemporaryGrantDuration;
        set => SetField(ref _selectedTemporaryGrantDuration, value);
    }

    public bool HasTemporaryRecoveryGrants => TemporaryRecoveryGrants.Count > 0;

    /// <summary>
    /// The "== true" turns a null selection into false, so a grant needs a selected media row whose
    /// CanRevoke is true and no media operation in progress.
    /// </summary>
    public bool CanCreateTemporaryGrant =>
        !IsRecoveryMediaOperationBusy && SelectedTemporaryGrantMedia?.CanRevoke == true;

    public bool HasRecoveryMedia => RecoveryMedia.Count > 0;

    public bool HasNoRecoveryMedia => RecoveryMedia.Count == 0;

    public bool HasRecoveryMediaCandidates => RecoveryMediaCandidates.Count > 0;

    public bool HasNoRecoveryMediaCandidates => RecoveryMediaCandidates.Count == 0;

    public bool HasSingleRecoveryMediaCandidate => RecoveryMediaCandidates.Count == 1;

    public bool HasMultipleRecoveryMediaCandidates => RecoveryMediaCandidates.Count > 1;

    public bool RecoveryMediaJustCreated
    {
        get => _recoveryMediaJustCreated;
        private set => SetField(ref _recoveryMediaJustCreated, value);
    }

    public string NewRecoveryMediaFriendlyName
    {
        get => _newRecoveryMediaFriendlyName;
        set => SetField(ref _newRecoveryMediaFriendlyName, value);
    }

    /// <summary>
    /// Any change to the selection hides the "just created" state, so that state only applies to
    /// the candidate that was in place when creation finished.
    /// </summary>
    public RecoveryMediaCandidateOptionViewModel? SelectedRecoveryMediaCandidate
    {
        get => _selectedRecoveryMediaCandidate;
        set
        {
            if (ReferenceEquals(_selectedRecoveryMediaCandidate, value))
            {
                return;
            }

            _selectedRecoveryMediaCandidate = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanCreateRecoveryMedia));
            RecoveryMediaJustCreated = false;
        }
    }

    /// <summary>
    /// Both dependent Can* flags are re-notified because each of them reads this busy state.
    /// </summary>
    public bool IsRecoveryMediaOperationBusy
    {
        get => _isRecoveryMediaOperationBusy;
        private set
        {
            if (_isRecoveryMediaOperationBusy == value)
            {
                return;
            }

            _isRecoveryMediaOperationBusy = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanCreateRecoveryMedia));
            OnPropertyChanged(nameof(CanCreateTemporaryGrant));
        }
    }

    /// <summary>
    /// The limit comes from the service count. For example, 3 active media against the maximum of 3
    /// blocks creation, while 2 allows it once no operation is busy.
    /// </summary>
    public bool CanCreateRecoveryMedia => !IsRecoveryMediaOperationBusy && !IsRecoveryMediaLimitReached;

    /// <summary>
    /// Read live from the service rather than from RecoveryMedia.Count, so it can differ from the
    /// number of listed rows.
    /// </summary>
    public int ActiveRecoveryMediaCount => _recoveryMediaService.ActiveMediaCount;

    public int MaximumRecoveryMediaCount => 3;

    public bool IsRecoveryMediaLimitReached => ActiveRecoveryMediaCount >= MaximumRecoveryMediaCount;

    /// <summary>
    /// Formatted with the current culture; with 2 active media it fills the resource format with 2
    /// and 3.
    /// </summary>
    public string RecoveryMediaCountLabel => string.Format(
        System.Globalization.CultureInfo.CurrentCulture,
        UiStrings.Get("RecoveryMedia_CountFormat"),
        ActiveRecoveryMediaCount,
        MaximumRecoveryMediaCount);

    /// <summary>
    /// Only SelectTrustPolicyLevelAsync changes this, after a save succeeds; the three Is*Selected
    /// flags are re-notified with it.
    /// </summary>
    public TrustPolicyLevel SelectedTrustPolicyLevel
    {
        get => _selectedTrustPolicyLevel;
        private set
        {
            if (_selectedTrustPolicyLevel == value)
            {
                return;
            }

            SetField(ref _selectedTrustPolicyLevel, value);
            OnPropertyChanged(nameof(IsStandardSelected));
            OnPropertyChanged(nameof(IsEnhancedSelected));
            OnPropertyChanged(nameof(IsMaximumSelected));
        }
    }

    public bool IsStandardSelected => SelectedTrustPolicyLevel == TrustPolicyLevel.Standard;

    public bool IsEnhancedSelected => SelectedTrustPolicyLevel == TrustPolicyLevel.Enhanced;

    public bool IsMaximumSelected => SelectedTrustPolicyLevel == TrustPolicyLevel.Maximum;

    /// <summary>
    /// These read the cached snapshot, so they only change after RefreshTrustPolicyAvailability
    /// replaces it.
    /// </summary>
    public bool IsStandardAvailable => _trustPolicyAvailability.IsAvailable(TrustPolicyLevel.Standard);

    public bool IsEnhancedAvailable => _trustPolicyAvailability.IsAvailable(TrustPolicyLevel.Enhanced);

    public bool IsMaximumAvailable => _trustPolicyAvailability.IsAvailable(TrustPolicyLevel.Maximum);

    public bool IsEnhancedUnavailable => !IsEnhancedAvailable;

    public bool IsMaximumUnavailable => !IsMaximumAvailable;

    public string PasswordMethodStatus => GetAuthenticationMethodStatus(AuthenticationFactorFamily.Password);

    public string Fido2MethodStatus => GetAuthenticationMethodStatus(AuthenticationFactorFamily.Fido2);

    public string TrustedDeviceMethodStatus => GetAuthenticationMethodStatus(AuthenticationFactorFamily.TrustedDevice);

    public string RecoveryMediaMethodStatus => GetAuthenticationMethodStatus(AuthenticationFactorFamily.RecoveryMedia);

    /// <summary>
    /// A new list is built on every read, so notifying AuthenticationMethods makes the view pick up
    /// fresh items carrying the current status strings.
    /// </summary>
    public IReadOnlyList<AuthenticationMethodStatusViewModel> AuthenticationMethods =>
    [
        new("AccessMethodPasswordCard", UiStrings.Get("FactorFamily_Password"), PasswordMethodStatus),
        new("AccessMethodFido2Card", UiStrings.Get("FactorFamily_Fido2"), Fido2MethodStatus),
        new("AccessMethodTrustedDeviceCard", UiStrings.Get("FactorFamily_TrustedDevice"), TrustedDeviceMethodStatus),
        new("AccessMethodRecoveryMediaCard", UiStrings.Get("FactorFamily_RecoveryMedia"), RecoveryMediaMethodStatus)
    ];

    public bool IsTrustPolicyOperationBusy
    {
        get => _isTrustPolicyOperationBusy;
        private set => SetField(ref _isTrustPolicyOperationBusy, value);
    }

    public string TrustPolicyStatusMessage
    {
        get => _trustPolicyStatusMessage;
        private set => SetField(ref _trustPolicyStatusMessage, value);
    }

    /// <summary>
    /// Ignores the call while another change is running or when the level is already selected.
    /// Otherwise it checks availability, saves, refreshes the snapshot and reports the result
    /// through TrustPolicyStatusMessage.
    /// </summary>
    public async Task SelectTrustPolicyLevelAsync(TrustPolicyLevel level, CancellationToken cancellationToken = default)
    {
        if (IsTrustPolicyOperationBusy || level == SelectedTrustPolicyLevel)
        {
            return;
        }

        IsTrustPolicyOperationBusy = true;
        try
        {
            // Short-circuits: the level is checked against a fresh availability snapshot first,
            // and if it is unavailable TrySaveAsync is never called and saved is false.
            var saved = _trustPolicyAvailabilityService.GetAvailability().IsAvailable(level)
                && await _trustPolicySettingsService.TrySaveAsync(level, cancellationToken).ConfigureAwait(true);
            // Runs whether or not the save succeeded, so the availability flags shown next to the
            // message are current.
            RefreshTrustPolicyAvailability();
            if (saved)
            {
                SelectedTrustPolicyLevel = level;
                TrustPolicyStatusMessage = UiStrings.Get("Trust_LevelUpdated");
            }
            else
            {
                TrustPolicyStatusMessage = UiStrings.Get("Trust_LevelUnavailable");
            }
        }
        finally
        {
            // Clears the busy flag even when TrySaveAsync throws; the exception then reaches the
            // caller and the selected level stays as it was.
            IsTrustPolicyOperationBusy = false;
        }
    }

    /// <summary>
    /// Replaces the cached snapshot and re-raises every property derived from it, including the
    /// per-family status strings and the card list.
    /// </summary>
    private void RefreshTrustPolicyAvailability()
    {
        _trustPolicyAvailability = _trustPolicyAvailabilityService.GetAvailability();
        OnPropertyChanged(nameof(IsStandardAvailable));
        OnPropertyChanged(nameof(IsEnhancedAvailable));
        OnPropertyChanged(nameof(IsMaximumAvailable));
        OnPropertyChanged(nameof(IsEnhancedUnavailable));
        OnPropertyChanged(nameof(IsMaximumUnavailable));
        OnPropertyChanged(nameof(PasswordMethodStatus));
        OnPropertyChanged(nameof(Fido2MethodStatus));
        OnPropertyChanged(nameof(TrustedDeviceMethodStatus));
        OnPropertyChanged(nameof(RecoveryMediaMethodStatus));
        OnPropertyChanged(nameof(AuthenticationMethods));
    }

    /// <summary>
    /// AvailableNow wins over Registered. A family present in both shows "available now"; a family
    /// in neither shows "not configured".
    /// </summary>
    private string GetAuthenticationMethodStatus(AuthenticationFactorFamily family)
    {
        if (_trustPolicyAvailability.AvailableNow.Contains(family))
        {
            return UiStrings.Get("AccessMethods_AvailableNow");
        }

        return _trustPolicyAvailability.Registered.Contains(family)
            ? UiStrings.Get("AccessMethods_Registered")
            : UiStrings.Get("AccessMethods_NotConfigured");
    }

    /// <summary>
    /// The order is devices, recovery media, candidates, then availability. The snapshot is taken
    /// last so it reflects the state after the availability service's own RefreshAsync.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await _service.InitializeAsync(cancellationToken).ConfigureAwait(true);
        await _recoveryMediaService.InitializeAsync(cancellationToken).ConfigureAwait(true);
        await RefreshRecoveryMediaCandidatesAsync(cancellationToken).ConfigureAwait(true);
        await _trustPolicyAvailabilityService.RefreshAsync(cancellationToken).ConfigureAwait(true);
        RefreshTrustPolicyAvailability();
    }

    /// <summary>
    /// Keeps the previous selection when its drive letter is still offered, falls back to the first
    /// candidate, and ends with null when no candidate can be enrolled.
    /// </summary>
    public async Task RefreshRecoveryMediaCandidatesAsync(CancellationToken cancellationToken = default)
    {
        // Captured before the await and the Clear, since the old option object is not part of the
        // rebuilt list.
        var previousDriveLetter = SelectedRecoveryMediaCandidate?.DriveLetter;
        var candidates = await _recoveryMediaService.DiscoverEnrollmentCandidatesAsync(cancellationToken)
            .ConfigureAwait(true);
        RecoveryMediaCandidates.Clear();
        // Candidates that cannot be enrolled are dropped, so the count flags below only count ones
        // that can.
        foreach (var candidate in candidates.Where(item => item.CanEnroll))
        {
            RecoveryMediaCandidates.Add(new RecoveryMediaCandidateOptionViewModel(candidate));
        }

        // Example: with E selected before and D and E discovered now, E stays selected. If E is
        // gone, D is chosen. With no candidates the selection becomes null, which also clears
        // RecoveryMediaJustCreated.
        SelectedRecoveryMediaCandidate = RecoveryMediaCandidates
                                             .FirstOrDefault(option => option.DriveLetter == previousDriveLetter)
                                         ?? RecoveryMediaCandidates.FirstOrDefault();
        OnPropertyChanged(nameof(HasRecoveryMediaCandidates));
        OnPropertyChanged(nameof(HasNoRecoveryMediaCandidates));
        OnPropertyChanged(nameof(HasSingleRecoveryMediaCandidate));
        OnPropertyChanged(nameof(HasMultipleRecoveryMediaCandidates));
    }

    public async Task CreateRecoveryMediaAsync(CancellationToken cancellationToken = default)
    {
        if (IsRecoveryMediaOperationBusy)
        {
            return;
        }

        // Busy from the candidate refresh on, so a second click cannot create the media again.
        IsRecoveryMediaOperationBusy = true;
        try
        {
            // Rediscovers drives right before creating, so the drive letter used is current; the
            // selection may move to another drive if the previous one disappeared.
            await RefreshRecoveryMediaCandidatesAsync(cancellationToken).ConfigureAwait(true);
            var selectedCandidate = SelectedRecoveryMediaCandidate;
            if (selectedCandidate is null)
            {
                StatusMessage = UiStrings.Get("RecoveryMedia_NoCandidateSelected");
                return;
            }

            // A blank or whitespace-only name falls back to the candidate's display label.
            var friendlyName = string.IsNullOrWhiteSpace(NewRecoveryMediaFriendlyName)
                ? selectedCandidate.DisplayLabel
                : NewRecoveryMediaFriendlyName;
            var result = await _recoveryMediaService
                .CreateAsync(selectedCandidate.DriveLetter, friendlyName, cancellationToken).ConfigureAwait(true);
            // The service's message is shown on both success and failure.
            StatusMessage = result.Message;
            if (result.Succeeded)
            {
                NewRecoveryMediaFriendlyName = string.Empty;
                // The refresh runs before the flag is set because its selection change clears
                // RecoveryMediaJustCreated; in the reverse order the flag would be lost.
                await RefreshRecoveryMediaCandidatesAsync(cancellationToken).ConfigureAwait(true);
                RecoveryMediaJustCreated = true;
            }
        }
        finally
        {
            IsRecoveryMediaOperationBusy = false;
        }
    }

    public async Task CreateTemporaryRecoveryGrantAsync(CancellationToken cancellationToken = default)
    {
        // The same select-media prompt is shown for every failed precondition, including a busy
        // media operation.
        if (!CanCreateTemporaryGrant || SelectedTemporaryGrantMedia is null)
        {
            StatusMessage = UiStrings.Get("RecoveryGrant_SelectMedia");
            return;
        }

        IsRecoveryMediaOperationBusy = true;
        try
        {
            var result = await _recoveryMediaService.CreateTemporaryGrantAsync(
                    SelectedTemporaryGrantMedia.RecordId,
                    SelectedTemporaryGrantDuration.Duration,
                    cancellationToken)
                .ConfigureAwait(true);
            // On success a fixed localized message replaces the service's message; on failure the
            // service's message is shown.
            StatusMessage = result.Succeeded ? UiStrings.Get("RecoveryGrant_Created") : result.Message;
            // Rebuilds only the grant rows from the service's current grant list; the media rows
            // are left to the change event.
            RefreshTemporaryGrantRows();
        }
        finally
        {
            IsRecoveryMediaOperationBusy = false;
        }
    }

    /// <summary>
    /// No busy flag is used here. Only InvalidOperationException is turned into a status message;
    /// other exceptions reach the caller.
    /// </summary>
    public async Task RevokeTemporaryRecoveryGrantAsync(Guid grantId, CancellationToken cancellationToken = default)
    {
        try
        {
            await _recoveryMediaService.RevokeTemporaryGrantAsync(grantId, cancellationToken).ConfigureAwait(true);
            StatusMessage = UiStrings.Get("RecoveryGrant_Revoked");
            RefreshTemporaryGrantRows();
        }
        catch (InvalidOperationException exception)
        {
            StatusMessage = exception.Message;
        }
    }

    public async Task RevokeRecoveryMediaAsync(Guid recordId, CancellationToken cancellationToken = default)
    {
        try
        {
            await _recoveryMediaService.RevokeAsync(recordId, cancellationToken).ConfigureAwait(true);
            StatusMessage = UiStrings.Get("RecoveryMedia_Revoked");
            // Candidates are refreshed explicitly because this method does not rebuild them; the
            // media rows update through the MediaChanged handler.
            await RefreshRecoveryMediaCandidatesAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (InvalidOperationException exception)
        {
            StatusMessage = exception.Message;
        }
    }

    public async Task DeleteRecoveryMediaAsync(Guid recordId, CancellationToken cancellationToken = default)
    {
        try
        {
            await _recoveryMediaService.DeleteAsync(recordId, cancellationToken).ConfigureAwait(true);
            StatusMessage = UiStrings.Get("RecoveryMedia_Deleted");
            await RefreshRecoveryMediaCandidatesAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (InvalidOperationException exception)
        {
            StatusMessage = exception.Message;
        }
    }

    /// <summary>
    /// Invoke is synchronous, so a background thread raising the event waits until the rows have
    /// been rebuilt on the dispatcher thread.
    /// </summary>
    private void OnRecoveryMediaChanged(object? sender, EventArgs eventArgs)
    {
        if (_dispatcher.CheckAccess())
        {
            RefreshRecoveryMediaRows();
        }
        else
        {
            _dispatcher.Invoke(RefreshRecoveryMediaRows);
        }
    }

    /// <summary>
    /// Rebuilds the media rows, tries to keep the temporary-grant media selection, rebuilds the
    /// grant rows and re-notifies every count and limit flag.
    /// </summary>
    private void RefreshRecoveryMediaRows()
    {
        var selectedGrantMediaId = SelectedTemporaryGrantMedia?.RecordId;
        RecoveryMedia.Clear();
        // Newest record first, by CreatedAt.
        foreach (var record in _recoveryMediaService.Media.OrderByDescending(record => record.CreatedAt))
        {
            RecoveryMedia.Add(new RecoveryMediaRowViewModel(record));
        }

        // Keeps the previously selected record if it is still revocable, otherwise takes the first
        // revocable row; with none, the selection becomes null and grant creation is disabled.
        var selectedGrantMedia = RecoveryMedia.FirstOrDefault(row =>
                                     row.RecordId == selectedGrantMediaId && row.CanRevoke)
                                 ?? RecoveryMedia.FirstOrDefault(row => row.CanRevoke);
        SelectedTemporaryGrantMedia = selectedGrantMedia;
        RefreshTemporaryGrantRows();
        OnPropertyChanged(nameof(HasRecoveryMedia));
        OnPropertyChanged(nameof(HasNoRecoveryMedia));
        OnPropertyChanged(nameof(ActiveRecoveryMediaCount));
        OnPropertyChanged(nameof(IsRecoveryMediaLimitReached));
        OnPropertyChanged(nameof(RecoveryMediaCountLabel));
        OnPropertyChanged(nameof(CanCreateRecoveryMedia));
        // Media changes can change which factor families count as registered or available, so the
        // snapshot is re-read.
        RefreshTrustPolicyAvailability();
    }

    private void RefreshTemporaryGrantRows()
    {
        TemporaryRecoveryGrants.Clear();
        foreach (var grant in _recoveryMediaService.TemporaryGrants.OrderByDescending(item =>
                     item.Artifact.CreatedAtUtc))
        {
            // Grants whose media record is no longer in the service list get the localized
            // unknown-media label instead of a name.
            var mediaName = _recoveryMediaService.Media.FirstOrDefault(media => media.RecordId == grant.RecoveryMediaId)
                ?.FriendlyName ?? UiStrings.Get("RecoveryGrant_UnknownMedia");
            // Each row receives the UTC time of this rebuild, so anything a row derives from that
            // instant stays fixed until the next rebuild.
            TemporaryRecoveryGrants.Add(new TemporaryRecoveryGrantRowViewModel(grant, mediaName, DateTimeOffset.UtcNow));
        }

        OnPropertyChanged(nameof(HasTemporaryRecoveryGrants));
        OnPropertyChanged(nameof(CanCreateTemporaryGrant));
    }

    /// <summary>
    /// The name check comes before the busy check, so an empty name is reported even while an
    /// enrollment is already running.
    /// </summary>
    public async Task EnrollHardwareSecurityKeyAsync(CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(NewHardwareKeyFriendlyName))
        {
            StatusMessage = UiStrings.Get("Trusted_KeyNameRequired");
            return;
        }

        if (IsHardwareKeyOperationBusy)
        {
            return;
        }

        IsHardwareKeyOperationBusy = true;
        // Shown during the whole wait on the key, until success, cancellation or a caught error
        // replaces it.
        StatusMessage = "Insérez votre clé de sécurité et touchez-la lorsque Windows le demande.";
        try
        {
            await _hardwareSecurityKeyService.EnrollAsync(NewHardwareKeyFriendlyName, cancellationToken)
                .ConfigureAwait(true);
            // The name field is cleared only after the service returns without throwing.
            NewHardwareKeyFriendlyName = string.Empty;
            StatusMessage = UiStrings.Get("Trusted_KeyAdded");
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Ajout de la clé annulé. Aucune modification n'a été effectuée.";
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            StatusMessage = exception.Message;
        }
        finally
        {
            IsHardwareKeyOperationBusy = false;
        }
    }

    /// <summary>
    /// Routing depends on the device type in the service's list. There is no catch here, so a
    /// failing call propagates and the status message stays unchanged.
    /// </summary>
    public async Task SuspendAsync(Guid deviceId, CancellationToken cancellationToken = default)
    {
        if (IsHardwareSecurityKey(deviceId))
        {
            await _hardwareSecurityKeyService.SuspendAsync(deviceId, cancellationToken).ConfigureAwait(true);
        }
        else
        {
            await _service.SuspendAsync(deviceId, cancellationToken).ConfigureAwait(true);
        }

        StatusMessage = UiStrings.Get("Trusted_DeviceSuspended");
    }

    /// <summary>
    /// Security keys go through ReactivateAsync and other devices through ResumeAsync; an
    /// InvalidOperationException from either becomes the status message.
    /// </summary>
    public async Task ResumeAsync(Guid deviceId, CancellationToken cancellationToken = default)
    {
        try
        {
            if (IsHardwareSecurityKey(deviceId))
            {
                await _hardwareSecurityKeyService.ReactivateAsync(deviceId, cancellationToken).ConfigureAwait(true);
            }
            else
            {
                await _service.ResumeAsync(deviceId, cancellationToken).ConfigureAwait(true);
            }
            StatusMessage = UiStrings.Get("Trusted_DeviceResumed");
        }
        catch (InvalidOperationException exception)
        {
            StatusMessage = exception.Message;
        }
    }

    public async Task RevokeAsync(Guid deviceId, CancellationToken cancellationToken = default)
    {
        if (IsHardwareSecurityKey(deviceId))
        {
            await _hardwareSecurityKeyService.RevokeAsync(deviceId, cancellationToken).ConfigureAwait(true);
        }
        else
        {
            await _service.RevokeAsync(deviceId, cancellationToken).ConfigureAwait(true);
        }

        StatusMessage = UiStrings.Get("Trusted_DeviceRevoked");
    }

    /// <summary>
    /// First throws InvalidOperationException when the id is not among the current rows. The new
    /// view model receives the row's name and permissions as they were at the last rebuild.
    /// </summary>
    public ManagePermissionsViewModel CreateManagePermissionsViewModel(Guid deviceId)
    {
        var device = Devices.First(device => device.DeviceId == deviceId);
        return new ManagePermissionsViewModel(_service, deviceId, device.FriendlyName, device.Permissions);
    }

    public async Task UpdateProtectionLevelAsync(
        Guid deviceId,
        TrustedDeviceProtectionLevel protectionLevel,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await _service.UpdateProtectionLevelAsync(deviceId, protectionLevel, cancellationToken).ConfigureAwait(true);
            // Any level other than Biometric reports the standard-protection message.
            StatusMessage = protectionLevel == TrustedDeviceProtectionLevel.Biometric
                ? UiStrings.Get("Trusted_ProtectionBiometricSelected")
                : UiStrings.Get("Trusted_ProtectionStandardSelected");
        }
        catch (InvalidOperationException exception)
        {
            StatusMessage = exception.Message;
        }
    }

    /// <summary>
    /// Looks the id up in the service's list, not in the row collection. An unknown id yields
    /// false, so the call is sent to the device service.
    /// </summary>
    private bool IsHardwareSecurityKey(Guid deviceId)
    {
        var device = _service.Devices.FirstOrDefault(device => device.DeviceId == deviceId);
        return device?.DeviceType == TrustedDeviceType.SecurityKey;
    }

    public async Task DeleteAsync(Guid deviceId, CancellationToken cancellationToken = default)
    {
        if (IsHardwareSecurityKey(deviceId))
        {
            await _hardwareSecurityKeyService.DeleteAsync(deviceId, cancellationToken).ConfigureAwait(true);
        }
        else
        {
            await _service.DeleteAsync(deviceId, cancellationToken).ConfigureAwait(true);
        }

        StatusMessage = UiStrings.Get("Trusted_DeviceDeleted");
    }

    private void OnDevicesChanged(object? sender, EventArgs eventArgs)
    {
        if (_dispatcher.CheckAccess())
        {
            RefreshRows();
        }
        else
        {
            _dispatcher.Invoke(RefreshRows);
        }
    }

    /// <summary>
    /// Rebuilds device rows newest association first, re-notifies all six device flags and then
    /// refreshes availability, because the registered factors can depend on which devices exist.
    /// </summary>
    private void RefreshRows()
    {
        Devices.Clear();
        foreach (var device in _service.Devices.OrderByDescending(device => device.AssociationDate))
        {
            Devices.Add(new TrustedDeviceRowViewModel(device));
        }

        OnPropertyChanged(nameof(HasDevices));
        OnPropertyChanged(nameof(HasNoDevices));
        OnPropertyChanged(nameof(HasTrustedDevices));
        OnPropertyChanged(nameof(HasNoTrustedDevices));
        OnPropertyChanged(nameof(HasHardwareSecurityKeys));
        OnPropertyChanged(nameof(HasNoHardwareSecurityKeys));
        RefreshTrustPolicyAvailability();
    }

    /// <summary>
    /// Does nothing when the default equality comparer finds the values equal; otherwise it stores
    /// the value and raises PropertyChanged under the calling property's name.
    /// </summary>
    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        OnPropertyChanged(propertyName);
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
