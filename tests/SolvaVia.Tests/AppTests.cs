using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Localization;
using SolvaVia.Core.Models;
using SolvaVia.Infrastructure.Diagnostics;
using SolvaVia.Infrastructure.Storage;
using SolvaVia.Infrastructure.Time;
using SolvaVia.Infrastructure.WindowsHello;
using SolvaVia.Infrastructure.TrustPolicy;
using SolvaVia.Services.HardwareSecurity;
using SolvaVia.Services.Monitoring;
using SolvaVia.Services.Orchestration;
using SolvaVia.Services.OwnerExperience;
using SolvaVia.Services.Unlock;
using SolvaVia.UI.Diagnostics;
using SolvaVia.UI.OwnerExperience;
using SolvaVia.UI.Settings;
using SolvaVia.UI.Unlock;

namespace SolvaVia.Tests;

public sealed class AppTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("solvavia-app-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private async Task<TrustedDeviceService> TrustedDevicesAsync()
    {
        var service = new TrustedDeviceService(new JsonTrustedDeviceRepository(_root));
        await service.InitializeAsync();
        return service;
    }

    [Fact]
    public async Task Unlock_PasswordThroughTheController_AndMethodsOfferedOnlyWhenAvailable()
    {
        var engine = InfrastructureCredentialTests.NewEngine(Path.Combine(_root, "credential.dat"));
        await engine.InitializeAsync("owner password".AsMemory(), "owner password".AsMemory());
        var trusted = await TrustedDevicesAsync();
        await using var logger = new ApplicationLogger(new DiagnosticSettings(Path.Combine(_root, "logs")));
        var keys = new HardwareSecurityKeyService(trusted, [new TouchedSecurityKey()], logger);
        IAuthenticationProvider[] providers =
            [new PasswordAuthenticationProvider(engine), new HardwareSecurityKeyAuthenticationProvider(keys, trusted)];
        var hello = new WindowsHelloService(new NoWindowsHello(),
            new WindowsHelloSettingsStore(new WindowsHelloConfiguration(Path.Combine(_root, "hello.dat"))));
        var viewModel = new UnlockViewModel(new UnlockController(providers), new SystemClock(),
            new AuthenticationMethodCoordinator(providers, hello, keys));

        viewModel.BeginSession();
        await viewModel.RefreshAuthenticationMethodsAsync();
        Assert.False(viewModel.CanUseWindowsHello);
        Assert.False(viewModel.CanUseHardwareSecurityKey);

        await keys.EnrollAsync("Blue key");
        await viewModel.RefreshAuthenticationMethodsAsync();
        Assert.True(viewModel.CanUseHardwareSecurityKey);
        Assert.False(viewModel.CanUseWindowsHello);
        var key = await viewModel.SubmitHardwareSecurityKeyAsync();
        Assert.Equal((UnlockResultStatus.Failure, "not touched"), (key.Status, key.Message));

        Assert.Equal(UnlockResultStatus.Failure, (await viewModel.SubmitAsync("not the password".AsMemory())).Status);
        Assert.Equal(UiStrings.Get("Unlock_RequestDenied"), viewModel.StatusMessage);

        Assert.Equal(UnlockResultStatus.Success, (await viewModel.SubmitAsync("owner password".AsMemory())).Status);
        Assert.Equal(UnlockResultStatus.Success, viewModel.LastResultStatus);
    }

    [Fact]
    public void Settings_TheOwnersChangesBuildTheSavedSettings_AndAnInvalidDelayIsRefused()
    {
        var form = new SettingsFormViewModel(ApplicationSettings.CreateDefault());
        form.SetWindowsHelloAvailability(true, false, string.Empty);
        form.SelectedDelay = form.DelayOptions.Single(option => option.Duration == TimeSpan.FromMinutes(10));
        form.WindowsHelloEnabled = true;
        form.SelectedAmbientPreset = form.AmbientPresetOptions.Single(option => option.Value == AmbientVisualPreset.High);

        Assert.True(form.TryBuild(true, out var settings));
        Assert.Equal(TimeSpan.FromMinutes(10), settings!.InactivityDelay);
        Assert.True(settings.WindowsHelloEnabled);
        Assert.Equal(AmbientVisualPreset.High, settings.AmbientVisualPreset);

        form.WindowsHelloEnabled = false;
        Assert.True(form.TryBuild(true, out settings));
        Assert.False(settings!.WindowsHelloEnabled);

        form.SelectedDelay = form.DelayOptions.Single(option => option.IsCustom);
        form.CustomMinutes = "abc";
        Assert.False(form.TryBuild(true, out settings));
        Assert.Null(settings);
        Assert.Equal(UiStrings.Get("Settings_InvalidMinutes"), form.ValidationMessage);
    }

    [Fact]
    public async Task LockTwice_TheMainViewModelShowsTheOverlayOnTheSecondLockToo()
    {
        var stateMachine = new ProtectionStateMachine();
        var clock = new SystemClock();
        var monitor = new InactivityMonitor(new ServicesProtectionTests.IdleDouble(), clock, stateMachine);
        var input = new ServicesProtectionTests.InputHooksDouble();
        await using var coordinator = new LockCoordinator(monitor, stateMachine, input, input, input, input);
        var overlay = new OverlayWindows();
        var hello = new WindowsHelloService(new NoWindowsHello(),
            new WindowsHelloSettingsStore(new WindowsHelloConfiguration(Path.Combine(_root, "hello.dat"))));
        var trust = new TrustEngine(new TrustPolicySettingsService(new JsonTrustPolicySettingsRepository(Path.Combine(_root, "trust.json"))));
        await using var main = new Mission105MainViewModel(monitor, coordinator, overlay, trust,
            new UnlockViewModel(new UnlockController([]), clock), hello,
            new OwnerExperienceSettingsService(new JsonOwnerExperienceSettingsRepository(_root)), stateMachine,
            TimeSpan.FromMinutes(5), false, new SynchronizationContext());
        await main.StartAsync();

        Assert.True(coordinator.TryLockNow());
        coordinator.CompleteAuthenticatedUnlock();
        Assert.True(coordinator.TryLockNow());

        Assert.Equal(2, overlay.Shown);
    }

    [Fact]
    public async Task TrustedDevices_ThePermissionsChosenAreSavedThroughTheService()
    {
        var trusted = await TrustedDevicesAsync();
        var phone = await trusted.AddAsync("Phone", TrustedDeviceType.Mobile, true, null, TrustedDevicePermissions.Unlock);
        var permissions = new ManagePermissionsViewModel(trusted, phone.DeviceId, phone.FriendlyName, phone.DevicePermissions)
        {
            AllowUnlock = false,
            AllowLock = true,
            AllowViewStatus = true,
        };

        await permissions.SaveAsync();

        Assert.True(permissions.SavedSuccessfully);
        var reloaded = await TrustedDevicesAsync();
        Assert.Equal(TrustedDevicePermissions.Lock | TrustedDevicePermissions.ViewProtectionStatus,
            reloaded.Devices.Single().DevicePermissions);
    }

    // The security key the owner touches (a device).
    internal sealed class TouchedSecurityKey : IHardwareSecurityKeyProvider
    {
        public string ProviderName => "test key";

        public Task<HardwareSecurityKeyPlatformAvailability> GetAvailabilityAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(new HardwareSecurityKeyPlatformAvailability(true, HardwareSecurityKeyCapability.Fido2, string.Empty));

        public Task<HardwareSecurityKeyEnrollmentResult> EnrollAsync(
            HardwareSecurityKeyEnrollmentRequest request, CancellationToken cancellationToken = default) =>
            Task.FromResult(new HardwareSecurityKeyEnrollmentResult(true,
                new HardwareSecurityKeyDescriptor("Y3JlZA==", "cHVi", "test", HardwareSecurityKeyCapability.Fido2, "dXNlcg=="),
                string.Empty));

        public Task<HardwareSecurityKeyAssertionResult> VerifyAsync(
            HardwareSecurityKeyAssertionRequest request, CancellationToken cancellationToken = default) =>
            Task.FromResult(new HardwareSecurityKeyAssertionResult(false, "not touched"));
    }

    // The overlay windows on the displays (Windows): counts the times they are shown.
    private sealed class OverlayWindows : IOverlayEngine
    {
        public int Shown { get; private set; }
        public bool IsVisible => false;
        public OverlaySession? CurrentSession => null;
        public string? LastError => null;
        public event EventHandler<OverlaySessionChangedEventArgs>? SessionChanged { add { } remove { } }
        public Task ShowAsync(CancellationToken cancellationToken = default) { Shown++; return Task.CompletedTask; }
        public Task HideAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task RefreshAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    // Windows Hello not set up on this machine (Windows).
    private sealed class NoWindowsHello : IWindowsHelloPlatformAdapter
    {
        public Task<WindowsHelloAvailability> CheckAvailabilityAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(new WindowsHelloAvailability(WindowsHelloAvailabilityStatus.NotConfiguredForUser, string.Empty));

        public Task<WindowsHelloVerificationResult> RequestVerificationAsync(string message, CancellationToken cancellationToken = default) =>
            Task.FromResult(new WindowsHelloVerificationResult(WindowsHelloVerificationStatus.NotSupported, string.Empty));
    }
}
