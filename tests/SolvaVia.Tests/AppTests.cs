/*
 * Tests the owner-facing flows end to end: unlocking through the view model over the full Graph,
 * settings that survive a restart, the settings forms and the safe exit. Each test instance gets
 * its own temporary folder, shared by Graph, SettingsAsync and the settings repositories, and
 * Dispose deletes it recursively, so saved files carry over between services within one test but
 * not between tests. SettingsAsync reopens settings.json through a new service to check what was
 * actually written. RunKey and NoWindowsHello answer for the registry and Windows Hello.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Localization;
using SolvaVia.Core.Models;
using SolvaVia.Infrastructure.Settings;
using SolvaVia.Infrastructure.Storage;
using SolvaVia.Services.Lifetime;
using SolvaVia.Services.OwnerExperience;
using SolvaVia.Services.Settings;
using SolvaVia.UI.Settings;

namespace SolvaVia.Tests;

public sealed partial class AppTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("solvavia-app-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task Unlock_PasswordThroughTheController_AndMethodsOfferedOnlyWhenAvailable()
    {
        await using var app = await Graph.StartAsync(_root);
        var viewModel = app.UnlockViewModel;

        // Windows Hello stays unavailable because NoWindowsHello reports NotConfiguredForUser; the
        // key flags are checked only after a refresh.
        viewModel.BeginSession();
        await viewModel.RefreshAuthenticationMethodsAsync();
        Assert.False(viewModel.CanUseWindowsHello);
        Assert.False(viewModel.CanUseHardwareSecurityKey);

        // After enrolling, the methods are refreshed again before the key is expected to be
        // offered and to unlock.
        await app.Keys.EnrollAsync("Blue key");
        await viewModel.RefreshAuthenticationMethodsAsync();
        Assert.True(viewModel.CanUseHardwareSecurityKey);
        Assert.False(viewModel.CanUseWindowsHello);
        Assert.Equal(UnlockResultStatus.Success, (await viewModel.SubmitHardwareSecurityKeyAsync()).Status);

        viewModel.BeginSession();
        var canSubmitShown = new List<bool>();  // what the bound Unlock button reads on each notification
        viewModel.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(viewModel.CanSubmit)) canSubmitShown.Add(viewModel.CanSubmit); };
        Assert.Equal(UnlockResultStatus.Failure, (await viewModel.SubmitAsync("not the password".AsMemory())).Status);
        Assert.Equal(UiStrings.Get("Unlock_RequestDenied"), viewModel.StatusMessage);
        // The last recorded value must be true: after a refused password the button is usable
        // again. canSubmitShown[^1] throws if no CanSubmit notification was raised at all.
        Assert.True(canSubmitShown[^1]);

        Assert.Equal(UnlockResultStatus.Success, (await viewModel.SubmitAsync(Graph.Password)).Status);
        Assert.Equal(UnlockResultStatus.Success, viewModel.LastResultStatus);

        // The owner cancels while the key waits for a touch: the attempt ends and the next one can be submitted.
        viewModel.BeginSession(AuthenticationProviderType.YubiKey);
        app.SecurityKey.Touch = new TaskCompletionSource();
        var waiting = viewModel.SubmitHardwareSecurityKeyAsync();
        // Cancel comes before SetResult, so the result must be Cancelled even though the touch
        // completes afterwards.
        viewModel.CancelAuthenticationAttempt();
        app.SecurityKey.Touch.SetResult();
        Assert.Equal(UnlockResultStatus.Cancelled, (await waiting).Status);
        Assert.True(viewModel.CanSubmit);
    }

    [Fact]
    public async Task DiscreetMode_SavedBeforeARestart_HidesThePasswordEntryOfTheFirstLockScreen()
    {
        // A separate service over the same root writes the discreet setting to disk before the
        // Graph starts, so the Graph's OwnerExperience can only see it by loading the file.
        var saved = new OwnerExperienceSettingsService(new JsonOwnerExperienceSettingsRepository(_root));
        await saved.InitializeAsync();
        await saved.SaveAsync(saved.Current with { DiscreetModeEnabled = true });

        await using var app = await Graph.StartAsync(_root);
        app.UnlockViewModel.BeginSession();

        // False here shows the very first session already applies the setting loaded at start.
        Assert.False(app.UnlockViewModel.IsEntryVisible);
    }

    [Fact]
    public void Settings_TheOwnersChangesBuildTheSavedSettings_AndAnInvalidDelayIsRefused()
    {
        // No services or files: the form starts from the default settings only.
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

        // A custom delay with unparsable minutes: TryBuild returns false, sets settings to null
        // and fills the validation message.
        form.SelectedDelay = form.DelayOptions.Single(option => option.IsCustom);
        form.CustomMinutes = "abc";
        Assert.False(form.TryBuild(true, out settings));
        Assert.Null(settings);
        Assert.Equal(UiStrings.Get("Settings_InvalidMinutes"), form.ValidationMessage);
    }

    [Fact]
    public async Task Settings_AReopenedFormShowsTheCurrentSettings_AndItsSaveKeepsTheMainWindowsBackgroundChoice()
    {
        var settings = await SettingsAsync();
        // The main window's "Hidden background" choice, saved as MainWindow saves it.
        await settings.SaveAsync(settings.Current.With(protectionPresentationMode: ProtectionPresentationMode.Confidential));

        // Each opening of Settings builds its form from the settings as they are now.
        var form = new SettingsWindowViewModel(settings.Current, new OwnerExperienceSettings(1, false));
        // The form reflects the Confidential mode saved just above.
        Assert.True(form.ConfidentialProtectionEnabled);
        form.ReducedMotionEnabled = true;
        // Only reduced motion is changed on the form, so saving its result must keep the
        // presentation mode as well.
        Assert.True(form.TryBuild(true, out var saved));
        await settings.SaveAsync(saved!);

        // A new service reloads settings.json, so the asserts check the file rather than the
        // in-memory Current.
        var reloaded = (await SettingsAsync()).Current;
        Assert.Equal(ProtectionPresentationMode.Confidential, reloaded.ProtectionPresentationMode);
        Assert.True(reloaded.ReducedMotionEnabled);
    }

    [Fact]
    public async Task SafeExit_TurnsTheSavedAutostartOff_SoTheNextSaveAndTheNextStartLeaveItOff()
    {
        await using var app = await Graph.StartAsync(_root);
        var settings = app.Settings;
        var runKey = new RunKey();
        // Each saved StartWithWindows is copied into RunKey; SetEnabledAsync completes
        // synchronously, so Enabled is already updated when the event handler returns.
        settings.SettingsChanged += (_, change) => _ = runKey.SetEnabledAsync(change.Current.StartWithWindows);
        await settings.SaveAsync(settings.Current.With(startWithWindows: true, firstRunCompleted: true));
        // Autostart is turned on and first run marked complete, then protection is activated so
        // the exit runs while protection is active.
        await app.Commands.ActivateAsync();

        // With disableAutostart true the exit must write StartWithWindows false into the saved
        // settings, not only into the Run key.
        var exit = await new SafeExitCoordinator(app.Commands, app.Overlay, runKey, settings).RestoreNormalWindowsOperationAsync(disableAutostart: true);

        Assert.True(exit.AutostartDisabled);
        // A form opened after the exit reads the new settings, so saving it must not bring
        // autostart back; RunKey and the reloaded file both stay off.
        var form = new SettingsWindowViewModel(settings.Current, new OwnerExperienceSettings(1, false));
        Assert.True(form.TryBuild(true, out var saved));
        await settings.SaveAsync(saved!);
        Assert.False(runKey.Enabled);
        Assert.False((await SettingsAsync()).Current.StartWithWindows);
    }

    /// <summary>
    /// Each call builds a new service over settings.json, reading the file as a restart would.
    /// </summary>
    private async Task<SettingsService> SettingsAsync()
    {
        var service = new SettingsService(new JsonSettingsRepository(Path.Combine(_root, "settings.json")));
        await service.InitializeAsync();
        return service;
    }

    // The Run key that starts the app with Windows (registry).
    private sealed class RunKey : IStartupRegistrationService
    {
        /// <summary>
        /// Holds only the last value it was given.
        /// </summary>
        public bool Enabled { get; private set; }

        public Task SetEnabledAsync(bool enabled, CancellationToken cancellationToken = default)
        {
            Enabled = enabled;
            return Task.CompletedTask;
        }
    }

    // Windows Hello not set up on this machine (Windows).
    private sealed class NoWindowsHello : IWindowsHelloPlatformAdapter
    {
        /// <summary>
        /// Availability NotConfiguredForUser and verification NotSupported, so the unlock test
        /// expects CanUseWindowsHello to stay false.
        /// </summary>
        public Task<WindowsHelloAvailability> CheckAvailabilityAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(new WindowsHelloAvailability(WindowsHelloAvailabilityStatus.NotConfiguredForUser, string.Empty));

        public Task<WindowsHelloVerificationResult> RequestVerificationAsync(string message, CancellationToken cancellationToken = default) =>
            Task.FromResult(new WindowsHelloVerificationResult(WindowsHelloVerificationStatus.NotSupported, string.Empty));
    }
}
