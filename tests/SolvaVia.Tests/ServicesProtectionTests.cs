/*
 * Runs the protection services inside the full app graph built by AppTests.Graph in a fresh
 * temporary folder. Doubles stand in only for idle time, displays, overlay presenters and the
 * session lock. InitializeAsync saves a five-minute inactivity delay before each test, so tests
 * can check that the monitor uses the saved value. Tests issue commands such as activate, suspend
 * and lock now, then poll the outcome with Eventually, because overlay and presenter changes
 * arrive asynchronously. The trust engine and licence expiry are tested on the same graph.
 */
using System.Security.Cryptography;
using SolvaVia.Core.Commercial;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;
using SolvaVia.Infrastructure.Storage;
using SolvaVia.Infrastructure.TrustPolicy;
using SolvaVia.Services.Entitlement;
using SolvaVia.Services.Lifetime;
using SolvaVia.Services.Orchestration;
using SolvaVia.Services.Unlock;

namespace SolvaVia.Tests;

public sealed class ServicesProtectionTests : IAsyncLifetime
{
    /// <summary>
    /// Each test instance has its own temporary root, deleted in DisposeAsync after the graph is
    /// disposed.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Marked null! because xUnit calls InitializeAsync before any test body runs.
    /// </summary>
    private AppTests.Graph _app = null!;

    public async Task InitializeAsync()
    {
        _app = await AppTests.Graph.StartAsync(_root);
        await _app.Settings.SaveAsync(_app.Settings.Current.With(inactivityDelay: TimeSpan.FromMinutes(5)));
    }

    public async Task DisposeAsync()
    {
        // The graph is disposed before the folder is deleted, so files it still uses are released
        // first.
        await _app.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task Activate_MonitorsWithTheSavedDelay_AndSuspendStops()
    {
        Assert.Equal(ProtectionCommandStatus.Completed, (await _app.Commands.ActivateAsync()).Status);
        Assert.True(_app.Commands.Snapshot is { IsRunning: true, IsSuspended: false, OfficialState: ProtectionState.Monitoring });
        // Five minutes is the delay saved in InitializeAsync, not the default.
        Assert.Equal(TimeSpan.FromMinutes(5), _app.Monitor.Settings!.Timeout);

        Assert.Equal(ProtectionCommandStatus.Completed, (await _app.Commands.SuspendAsync()).Status);
        // Suspending stops the monitor, but the official state stays Active rather than going back
        // to an inactive state.
        Assert.True(_app.Commands.Snapshot is { IsRunning: false, IsSuspended: true, OfficialState: ProtectionState.Active });
    }

    [Fact]
    public async Task LockNow_ShowsAPresenterOnEachDisplay_AnAuthenticatedUnlockHidesThem_AndTheNextLockShowsThemAgain()
    {
        await _app.Commands.ActivateAsync();
        Assert.Equal(ProtectionCommandStatus.Completed, (await _app.Commands.LockNowAsync()).Status);
        await Eventually(() => _app.Overlay.IsVisible);
        Assert.True(_app.Commands.Snapshot.IsLocked);
        // TwoDisplays reports "left" and "right", so one presenter per display is expected. Order
        // makes the check independent of creation order.
        Assert.Equal(["left", "right"], _app.Presenters.Visible.Select(p => p.DisplayId).Order());

        // Completes the unlock directly on the coordinator, without submitting any factor proofs.
        _app.Coordinator.CompleteAuthenticatedUnlock();
        await Eventually(() => !_app.Overlay.IsVisible);
        Assert.Empty(_app.Presenters.Visible);
        Assert.True(_app.Commands.Snapshot is { IsRunning: true, OfficialState: ProtectionState.Monitoring });

        Assert.Equal(ProtectionCommandStatus.Completed, (await _app.Commands.LockNowAsync()).Status);
        // Visible counts only presenters that are currently shown. The presenters closed by the
        // unlock do not count, so 2 means a fresh pair was shown.
        await Eventually(() => _app.Presenters.Visible.Count == 2);
    }

    [Fact]
    public async Task AutomaticLock_ArmsPastTheIdleDelay_AndTheNextInputThroughTheGateShowsTheOverlay()
    {
        // One hour idle is far past the five-minute delay, so activation is expected to reach
        // ArmedHidden without any command.
        _app.Idle.Idle = TimeSpan.FromHours(1);
        await _app.Commands.ActivateAsync();
        await Eventually(() => _app.StateMachine.CurrentState == ProtectionState.ArmedHidden);
        Assert.False(_app.Overlay.IsVisible);

        // Armed but hidden: a simulated keypress on the hook double is what brings up the overlay.
        _app.Hook.Press();

        await Eventually(() => _app.Overlay.IsVisible);
        Assert.Equal(2, _app.Presenters.Visible.Count);
    }

    [Fact]
    public async Task LockWindows_ProtectionResumesEvenWhenWindowsFailsToLock()
    {
        await _app.Commands.ActivateAsync();
        // Built directly over FailingSessionLocker, whose TryLock throws instead of returning
        // false.
        var windowsLock = new WindowsSessionLockService(_app.Commands, _app.Overlay, new FailingSessionLocker());

        await Assert.ThrowsAsync<InvalidOperationException>(() => windowsLock.LockWindowsAsync());

        // The exception still reaches the caller, yet protection is expected to be running and
        // monitoring again afterwards.
        Assert.True(_app.Commands.Snapshot is { IsRunning: true, IsSuspended: false, OfficialState: ProtectionState.Monitoring });
    }

    [Fact]
    public async Task Lock_IsRefusedWhenTheUnlockMethodsCannotMeetThePolicy_AndTheMainWindowSaysWhy()
    {
        // Password and key meet the enhanced level; once the key is revoked the password alone (2 of 4 points) does not.
        var key = await _app.Keys.EnrollAsync("Clé bleue");
        await _app.Methods.RefreshAsync();
        Assert.True(await _app.TrustPolicy.TrySaveAsync(TrustPolicyLevel.Enhanced));
        await _app.Keys.RevokeAsync(key.DeviceId);
        // Evaluated up front only to capture the refusal message that the main window should later
        // show.
        var refusal = new PreLockSafetyCheck(_app.TrustPolicy, _app.Availability).Evaluate();
        Assert.False(refusal.IsSafeToLock);
        // Idle time past the delay means the automatic lock would also try to arm. The assertions
        // below expect the state to stay Monitoring with no overlay.
        _app.Idle.Idle = TimeSpan.FromHours(1);
        await _app.Commands.ActivateAsync();

        Assert.Equal(ProtectionCommandStatus.RejectedUnsafeToLock, (await _app.Commands.LockNowAsync()).Status);
        // LastError is set asynchronously, so it is polled rather than read once.
        await Eventually(() => _app.Main.LastError == refusal.Message);
        Assert.Equal(ProtectionState.Monitoring, _app.StateMachine.CurrentState);
        Assert.False(_app.Overlay.IsVisible);
    }

    [Fact]
    public async Task SettingsSave_WhileProtecting_KeepsProtectionOnWithTheSavedDelay()
    {
        await _app.Main.StartAsync();
        await Eventually(() => _app.Main.IsRunning);

        // The new two-minute delay is saved first, then applied to the running main view model.
        await _app.Settings.SaveAsync(_app.Settings.Current.With(inactivityDelay: TimeSpan.FromMinutes(2)));
        await _app.Main.ApplySettingsAsync(_app.Settings.Current);

        // Applying settings must not leave protection stopped, and the monitor must take the new
        // timeout.
        Assert.True(_app.Coordinator.IsRunning);
        Assert.Equal(TimeSpan.FromMinutes(2), _app.Monitor.Settings!.Timeout);
    }

    [Fact]
    public async Task TrustEngine_NeedsTwoFactorsUnderEnhancedPolicy_AndOneOfficialUnlockPerSession()
    {
        // Its own policy service over a separate trust.json, so this test does not touch the
        // graph's policy.
        var policy = new TrustPolicySettingsService(new JsonTrustPolicySettingsRepository(Path.Combine(_root, "trust.json")));
        await policy.InitializeAsync();
        await policy.TrySaveAsync(TrustPolicyLevel.Enhanced);
        var trust = new TrustEngine(policy);

        var first = trust.SubmitFactorProof(AuthenticationFactorFamily.Password);
        // Under Enhanced a password alone is not enough, so an official unlock on that session is
        // refused.
        Assert.False(first.IsPolicySatisfied);
        Assert.False(trust.TryBeginOfficialUnlock(first.SessionId));
        // A device proof tied to an unknown session is rejected and returns Guid.Empty instead of
        // opening a session.
        Assert.Equal(Guid.Empty, trust.SubmitFactorProof(new VerifiedTrustedDeviceProof(Guid.NewGuid())).SessionId);

        // Tied to the first proof's session, the device proof adds a second factor family and
        // meets the policy.
        var second = trust.SubmitFactorProof(new VerifiedTrustedDeviceProof(first.SessionId));
        Assert.True(second.IsPolicySatisfied);
        Assert.True(trust.TryBeginOfficialUnlock(second.SessionId));
        // A session allows only one official unlock, so a second attempt on it fails.
        Assert.False(trust.TryBeginOfficialUnlock(second.SessionId));
    }

    [Fact]
    public async Task LicenceExpiry_WhileLocked_DisengagesProtection_AndRefusesNewActivation()
    {
        // Signs the test receipts; its public key goes into the entitlement configuration.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var store = new JsonCommercialEntitlementStore(_root);
        var installationId = (await store.GetOrCreateInstallationIdAsync())!;
        // The controller links entitlement changes to the app's access service and to a safety
        // release service that acts on the protection commands.
        var runtime = new CommercialEntitlementRuntime(
            store,
            CommercialEntitlementConfiguration.ForTest(Convert.ToBase64String(key.ExportSubjectPublicKeyInfo())),
            new CommercialEntitlementController(_app.Access, new CommercialSafetyReleaseService(_app.Commands, _app.Commands)),
            new SolvaVia.Infrastructure.Time.SystemClock());
        var now = DateTimeOffset.UtcNow;
        // Paid through 30 days ahead, so access becomes Active.
        await runtime.ImportAsync(CoreTests.SignReceipt(key, installationId, now, paidThrough: now.AddDays(30)));
        Assert.Equal(CommercialEntitlementState.Active, runtime.Access.State);
        await _app.Commands.ActivateAsync();
        await _app.Commands.LockNowAsync();
        await Eventually(() => _app.Overlay.IsVisible);

        // Stamped one second after the first receipt and paid through 30 days in the past, so
        // access turns Expired while the overlay is showing.
        await runtime.ImportAsync(CoreTests.SignReceipt(key, installationId, now.AddSeconds(1), paidThrough: now.AddDays(-30)));

        Assert.Equal(CommercialEntitlementState.Expired, runtime.Access.State);
        // Expiry while locked is expected to release everything: protection stopped, no overlay,
        // no presenters, no input hook.
        Assert.True(_app.Commands.Snapshot is { IsRunning: false, IsLocked: false });
        Assert.False(_app.Overlay.IsVisible);
        Assert.Empty(_app.Presenters.Visible);
        Assert.False(_app.Hook.IsInstalled);
        Assert.Equal(ProtectionCommandStatus.RejectedCommerciallyExpired, (await _app.Commands.ActivateAsync()).Status);
    }

    /// <summary>
    /// Polls up to 100 times at 50 ms intervals, about five seconds in all. It then asserts once
    /// more, so a condition that never holds fails the test.
    /// </summary>
    internal static async Task Eventually(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    // Doubles stand only where Windows sits: idle time, the displays, the overlay windows and the session lock.
    internal sealed class IdleDouble : IIdleTimeProvider
    {
        public TimeSpan Idle { get; set; }
        /// <summary>
        /// Always reports success with whatever Idle the test has set.
        /// </summary>
        public IdleTimeResult GetIdleTime() => IdleTimeResult.Success(Idle);
    }

    internal sealed class TwoDisplays : IDisplayTopologyProvider
    {
        /// <summary>
        /// Two 1920 by 1080 displays side by side; the right one starts at x = 1920.
        /// </summary>
        public IReadOnlyList<DisplayDescriptor> GetDisplays() =>
        [
            new DisplayDescriptor("left", new DisplayBounds(0, 0, 1920, 1080), 96, 96, isPrimary: true),
            new DisplayDescriptor("right", new DisplayBounds(1920, 0, 1920, 1080), 96, 96, isPrimary: false),
        ];
    }

    // LockWorkStation (Windows), failing.
    private sealed class FailingSessionLocker : IWindowsSessionLocker
    {
        /// <summary>
        /// Throws from TryLock, so the failure reaches the caller as an exception.
        /// </summary>
        public bool TryLock() => throw new InvalidOperationException();
    }

    internal sealed class PresenterFactoryDouble : IOverlayPresenterFactory
    {
        private readonly List<PresenterDouble> _created = [];
        /// <summary>
        /// Read under the same lock as Create, because presenters may be created on other threads.
        /// It returns a copied array of those currently shown.
        /// </summary>
        public IReadOnlyList<PresenterDouble> Visible { get { lock (_created) return _created.Where(p => p.IsVisible).ToArray(); } }
        public IOverlayPresenter Create(OverlayLayout layout)
        {
            // Each presenter remembers the display id from its layout, so tests can tell which
            // display it covers.
            var presenter = new PresenterDouble(layout.Display.Id);
            lock (_created) _created.Add(presenter);
            return presenter;
        }
    }

    internal sealed class PresenterDouble(string displayId) : IOverlayPresenter
    {
        public string DisplayId => displayId;
        public bool IsVisible { get; private set; }
        /// <summary>
        /// Show and Close only flip IsVisible; Update leaves it unchanged.
        /// </summary>
        public Task ShowAsync(OverlayLayout layout, CancellationToken cancellationToken = default) { IsVisible = true; return Task.CompletedTask; }
        public Task UpdateAsync(OverlayLayout layout, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task CloseAsync(CancellationToken cancellationToken = default) { IsVisible = false; return Task.CompletedTask; }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
