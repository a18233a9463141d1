using System.Security.Cryptography;
using System.Threading.Channels;
using SolvaVia.Core.Commercial;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;
using SolvaVia.Infrastructure.Storage;
using SolvaVia.Infrastructure.Settings;
using SolvaVia.Infrastructure.Time;
using SolvaVia.Infrastructure.TrustPolicy;
using SolvaVia.Services.Diagnostics;
using SolvaVia.Services.Display;
using SolvaVia.Services.Entitlement;
using SolvaVia.Services.Monitoring;
using SolvaVia.Services.Orchestration;
using SolvaVia.Services.Presentation;
using SolvaVia.Services.Settings;
using SolvaVia.Services.Unlock;

namespace SolvaVia.Tests;

public sealed class ServicesProtectionTests : IAsyncLifetime
{
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;
    private readonly InputHooksDouble _input = new();
    private readonly IdleDouble _idle = new();
    private readonly PresenterFactoryDouble _presenters = new();
    private readonly CommercialAccessPolicy _access = new();
    private readonly ProtectionStateMachine _stateMachine = new();
    private readonly IClock _clock = new SystemClock();
    private SettingsService _settings = null!;
    private InactivityMonitor _monitor = null!;
    private LockCoordinator _coordinator = null!;
    private OverlayEngine _overlay = null!;
    private ProtectionCommandService _protection = null!;

    public async Task InitializeAsync()
    {
        _settings = new SettingsService(new JsonSettingsRepository(Path.Combine(_root, "settings.json")));
        await _settings.InitializeAsync();
        await _settings.SaveAsync(_settings.Current.With(inactivityDelay: TimeSpan.FromMinutes(5)));
        _monitor = new InactivityMonitor(_idle, _clock, _stateMachine);
        _coordinator = new LockCoordinator(_monitor, _stateMachine, _input, _input, _input, _input);
        var displays = new DisplayManager(new TwoDisplays(), new DisplayChangeDetector(), _clock);
        _overlay = new OverlayEngine(
            new OverlayManager(_presenters), displays,
            new SettingsOverlayPresentationOptionsProvider(_settings), _stateMachine, _clock);
        _protection = new ProtectionCommandService(_coordinator, _stateMachine, _overlay, _settings, _access);
    }

    public async Task DisposeAsync()
    {
        await _protection.DisposeAsync();
        await _overlay.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task Activate_monitors_with_the_saved_delay_and_suspend_stops()
    {
        Assert.Equal(ProtectionCommandStatus.Completed, (await _protection.ActivateAsync()).Status);
        Assert.True(_protection.Snapshot is { IsRunning: true, IsSuspended: false, OfficialState: ProtectionState.Monitoring });
        Assert.Equal(TimeSpan.FromMinutes(5), _monitor.Settings!.Timeout);

        Assert.Equal(ProtectionCommandStatus.Completed, (await _protection.SuspendAsync()).Status);
        Assert.True(_protection.Snapshot is { IsRunning: false, IsSuspended: true, OfficialState: ProtectionState.Active });
    }

    [Fact]
    public async Task Lock_now_shows_a_presenter_on_each_display_and_an_authenticated_unlock_hides_them()
    {
        await _protection.ActivateAsync();
        Assert.Equal(ProtectionCommandStatus.Completed, (await _protection.LockNowAsync()).Status);
        await Eventually(() => _overlay.IsVisible);
        Assert.True(_protection.Snapshot.IsLocked);
        Assert.Equal(["left", "right"], _presenters.Visible.Select(p => p.DisplayId).Order());

        _coordinator.CompleteAuthenticatedUnlock();
        await Eventually(() => !_overlay.IsVisible);
        Assert.Empty(_presenters.Visible);
        Assert.True(_protection.Snapshot is { IsRunning: true, OfficialState: ProtectionState.Monitoring });
    }

    [Fact]
    public async Task Inactivity_past_the_delay_arms_and_the_next_input_shows_the_overlay()
    {
        _idle.Idle = TimeSpan.FromHours(1);
        await _protection.ActivateAsync();
        await Eventually(() => _stateMachine.CurrentState == ProtectionState.ArmedHidden);
        Assert.False(_overlay.IsVisible);

        _input.TryWrite(new InputEngineSignal(InputEngineSignalKind.TriggerLock, DateTimeOffset.UtcNow));
        await Eventually(() => _overlay.IsVisible);
        Assert.Equal(2, _presenters.Visible.Count);
    }

    [Fact]
    public async Task Trust_engine_needs_two_factors_under_enhanced_policy_and_one_official_unlock_per_session()
    {
        var policy = new TrustPolicySettingsService(new JsonTrustPolicySettingsRepository(Path.Combine(_root, "trust.json")));
        await policy.InitializeAsync();
        await policy.TrySaveAsync(TrustPolicyLevel.Enhanced);
        var trust = new TrustEngine(policy);

        var first = trust.SubmitFactorProof(AuthenticationFactorFamily.Password);
        Assert.False(first.IsPolicySatisfied);
        Assert.False(trust.TryBeginOfficialUnlock(first.SessionId));
        Assert.Equal(Guid.Empty, trust.SubmitFactorProof(new VerifiedTrustedDeviceProof(Guid.NewGuid())).SessionId);

        var second = trust.SubmitFactorProof(new VerifiedTrustedDeviceProof(first.SessionId));
        Assert.True(second.IsPolicySatisfied);
        Assert.True(trust.TryBeginOfficialUnlock(second.SessionId));
        Assert.False(trust.TryBeginOfficialUnlock(second.SessionId));
    }

    [Fact]
    public async Task Licence_expiry_while_locked_disengages_protection_and_refuses_new_activation()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var store = new JsonCommercialEntitlementStore(_root);
        var installationId = (await store.GetOrCreateInstallationIdAsync())!;
        var runtime = new CommercialEntitlementRuntime(
            store,
            CommercialEntitlementConfiguration.ForTest(Convert.ToBase64String(key.ExportSubjectPublicKeyInfo())),
            new CommercialEntitlementController(_access, new CommercialSafetyReleaseService(_protection, _protection)),
            _clock);
        var now = DateTimeOffset.UtcNow;
        await runtime.ImportAsync(CoreTests.SignReceipt(key, installationId, now, paidThrough: now.AddDays(30)));
        Assert.Equal(CommercialEntitlementState.Active, runtime.Access.State);
        await _protection.ActivateAsync();
        await _protection.LockNowAsync();
        await Eventually(() => _overlay.IsVisible);

        await runtime.ImportAsync(CoreTests.SignReceipt(key, installationId, now.AddSeconds(1), paidThrough: now.AddDays(-30)));

        Assert.Equal(CommercialEntitlementState.Expired, runtime.Access.State);
        Assert.True(_protection.Snapshot is { IsRunning: false, IsLocked: false });
        Assert.False(_overlay.IsVisible);
        Assert.Empty(_presenters.Visible);
        Assert.False(_input.IsInstalled);
        Assert.Equal(ProtectionCommandStatus.RejectedCommerciallyExpired, (await _protection.ActivateAsync()).Status);
    }

    [Fact]
    public async Task Self_test_succeeds_only_when_its_isolated_validation_passes()
    {
        var tests = new ProtectionTestService(_clock);

        Assert.True((await tests.RunAsync(ProtectionTestScenario.Password, _ => Task.FromResult(true))).Succeeded);
        Assert.False((await tests.RunAsync(ProtectionTestScenario.Password, _ => Task.FromResult(false))).Succeeded);
        Assert.False((await tests.RunAsync(ProtectionTestScenario.SafeExit, _ => throw new IOException())).Succeeded);
        Assert.Equal(ProtectionState.Active, _stateMachine.CurrentState);
    }

    private static async Task Eventually(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    // Doubles stand only where Windows sits: idle time, input hooks, displays and the overlay windows.
    internal sealed class IdleDouble : IIdleTimeProvider
    {
        public TimeSpan Idle { get; set; }
        public IdleTimeResult GetIdleTime() => IdleTimeResult.Success(Idle);
    }

    internal sealed class InputHooksDouble : IInputGate, IInputSignalChannel, IInputInterceptor, IInputEngineLogger
    {
        private readonly Channel<InputEngineSignal> _signals = Channel.CreateUnbounded<InputEngineSignal>();
        public bool IsInstalled { get; private set; }
        public void Install() => IsInstalled = true;
        public void Uninstall() => IsInstalled = false;
        public void Dispose() => Uninstall();
        public bool TryWrite(InputEngineSignal signal) => _signals.Writer.TryWrite(signal);
        public IAsyncEnumerable<InputEngineSignal> ReadAllAsync(CancellationToken cancellationToken = default) => _signals.Reader.ReadAllAsync(cancellationToken);
        public void Complete() => _signals.Writer.TryComplete();
        public InputDecision Evaluate(InputSignal signal) => InputDecision.Forward;
        public void Synchronize(ProtectionState state) { }
        public void SetUnlockInteractionMode(bool enabled) { }
        public void BeginUnlockTeardown() { }
        public void EnterFailOpen() { }
        public bool TryLog(InputEngineLogEntry entry) => true;
    }

    private sealed class TwoDisplays : IDisplayTopologyProvider
    {
        public IReadOnlyList<DisplayDescriptor> GetDisplays() =>
        [
            new DisplayDescriptor("left", new DisplayBounds(0, 0, 1920, 1080), 96, 96, isPrimary: true),
            new DisplayDescriptor("right", new DisplayBounds(1920, 0, 1920, 1080), 96, 96, isPrimary: false),
        ];
    }

    private sealed class PresenterFactoryDouble : IOverlayPresenterFactory
    {
        private readonly List<PresenterDouble> _created = [];
        public IReadOnlyList<PresenterDouble> Visible { get { lock (_created) return _created.Where(p => p.IsVisible).ToArray(); } }
        public IOverlayPresenter Create(OverlayLayout layout)
        {
            var presenter = new PresenterDouble(layout.Display.Id);
            lock (_created) _created.Add(presenter);
            return presenter;
        }
    }

    private sealed class PresenterDouble(string displayId) : IOverlayPresenter
    {
        public string DisplayId => displayId;
        public bool IsVisible { get; private set; }
        public Task ShowAsync(OverlayLayout layout, CancellationToken cancellationToken = default) { IsVisible = true; return Task.CompletedTask; }
        public Task UpdateAsync(OverlayLayout layout, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task CloseAsync(CancellationToken cancellationToken = default) { IsVisible = false; return Task.CompletedTask; }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
