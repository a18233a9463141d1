using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.Time.Testing;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;
using SolvaVia.Infrastructure.Diagnostics;
using SolvaVia.Infrastructure.RecoveryMedia;
using SolvaVia.Infrastructure.Storage;
using SolvaVia.Infrastructure.Time;
using SolvaVia.Infrastructure.TrustPolicy;
using SolvaVia.Services.HardwareSecurity;
using SolvaVia.Services.Lifetime;
using SolvaVia.Services.Monitoring;
using SolvaVia.Services.Orchestration;
using SolvaVia.Services.OwnerExperience;
using SolvaVia.Services.RecoveryMedia;
using SolvaVia.Services.Unlock;

namespace SolvaVia.Tests;

public sealed class ServicesTests : IDisposable
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private static readonly ReadOnlyMemory<char> Password = "owner password 42".AsMemory();
    private readonly string _root = Directory.CreateTempSubdirectory("solvavia-services-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task AutomaticLock_ArmsPastTheIdleDelay_AndTheInputHookRaisesTheLock()
    {
        await using var stack = await ProtectionStack.StartAsync(_root, TrustPolicyLevel.Standard, TimeSpan.FromMinutes(10));
        await stack.Armed.Task.WaitAsync(Wait);

        stack.Input.TryWrite(new InputEngineSignal(InputEngineSignalKind.TriggerLock, DateTimeOffset.UtcNow));

        await stack.Locked.Task.WaitAsync(Wait);
        Assert.Equal(ProtectionState.LockedVisible, stack.Coordinator.CurrentState);
    }

    [Fact]
    public async Task AutomaticLock_IsRefusedWhenNoUnlockMethodMeetsThePolicy()
    {
        // Only the password (2 points, 1 family) is set up; the enhanced level needs 4 points from 2 families.
        await using var stack = await ProtectionStack.StartAsync(_root, TrustPolicyLevel.Enhanced, TimeSpan.FromMinutes(10));

        var refusal = await stack.Refused.Task.WaitAsync(Wait);

        Assert.Equal(PreLockSafetyStatus.Unsafe, refusal.Status);
        Assert.Equal(ProtectionState.Monitoring, stack.Coordinator.CurrentState);
    }

    [Fact]
    public async Task ProtectionLevel_MaximumIsUnavailableToAPasswordAndASecurityKey_EnhancedIsAvailable()
    {
        // The Protection level page saves only a level this reports available: password and key score 5 of 6 points.
        var devices = new TrustedDeviceService(new JsonTrustedDeviceRepository(_root));
        await devices.InitializeAsync();
        await using var logger = new ApplicationLogger(new DiagnosticSettings(Path.Combine(_root, "logs")));
        var keys = new HardwareSecurityKeyService(devices, [new AppTests.TouchedSecurityKey()], logger);
        await keys.EnrollAsync("Clé bleue");
        var availability = new TrustPolicyAvailabilityService(new AuthenticationMethodCoordinator(
            [new HardwareSecurityKeyAuthenticationProvider(keys, devices)], null!, keys), devices);
        await availability.RefreshAsync();

        Assert.True(availability.GetAvailability().IsAvailable(TrustPolicyLevel.Enhanced));
        Assert.False(availability.GetAvailability().IsAvailable(TrustPolicyLevel.Maximum));
    }

    [Fact]
    public async Task ProtectionLevel_APhoneCountsUntilItsTrustEnds_NotAfter()
    {
        var time = new FakeTimeProvider(DateTimeOffset.UtcNow);
        var devices = new TrustedDeviceService(new JsonTrustedDeviceRepository(_root), time);
        await devices.InitializeAsync();
        await devices.AddAsync("Téléphone", TrustedDeviceType.Mobile, permanentTrust: false, TimeSpan.FromHours(12));
        // The password (always counted) and the phone meet the enhanced level: 4 points from 2 families.
        var availability = new TrustPolicyAvailabilityService(new AuthenticationMethodCoordinator([], null!), devices, time);
        Assert.True(availability.GetAvailability().IsAvailable(TrustPolicyLevel.Enhanced));

        time.Advance(TimeSpan.FromHours(13));
        Assert.False(availability.GetAvailability().IsAvailable(TrustPolicyLevel.Enhanced));
    }

    [Fact]
    public async Task Unlock_RefusesAWrongPassword_AcceptsTheRightOne_AndMonitoringResumes()
    {
        await using var stack = await ProtectionStack.StartAsync(_root, TrustPolicyLevel.Standard, TimeSpan.Zero);
        Assert.True(stack.Coordinator.TryLockNow());
        stack.Coordinator.BeginAuthenticationAttempt();
        var session = UnlockSession.Create(DateTimeOffset.UtcNow);

        using (var wrong = UnlockRequest.Create(session, "not the password"))
        {
            Assert.Equal(UnlockResultStatus.Failure, (await stack.Unlock.AuthenticateAsync(wrong)).Status);
        }

        using var right = UnlockRequest.Create(session, Password.Span);
        Assert.Equal(UnlockResultStatus.Success, (await stack.Unlock.AuthenticateAsync(right)).Status);
        stack.Coordinator.CompleteAuthenticatedUnlock();
        Assert.Equal(ProtectionState.Monitoring, stack.Coordinator.CurrentState);
    }

    [Fact]
    public async Task TrustedDevices_EveryChangeIsSavedAndAnnounced()
    {
        var service = new TrustedDeviceService(new JsonTrustedDeviceRepository(_root));
        await service.InitializeAsync();
        var changes = 0;
        service.DevicesChanged += (_, _) => changes++;

        var phone = await service.AddAsync(
            "Téléphone", TrustedDeviceType.Mobile, permanentTrust: true, trustDuration: null,
            biometricAvailability: TrustedDeviceBiometricAvailability.Available);
        await service.RenameAsync(phone.DeviceId, "Téléphone de Léa");
        await service.UpdatePermissionsAsync(phone.DeviceId, TrustedDevicePermissions.Unlock | TrustedDevicePermissions.Lock);
        await service.UpdateProtectionLevelAsync(phone.DeviceId, TrustedDeviceProtectionLevel.Biometric);
        await service.SuspendAsync(phone.DeviceId);
        await service.ResumeAsync(phone.DeviceId);
        await service.RevokeAsync(phone.DeviceId);

        var reread = new TrustedDeviceService(new JsonTrustedDeviceRepository(_root));
        await reread.InitializeAsync();
        var saved = Assert.Single(reread.Devices);
        Assert.Equal(("Téléphone de Léa", TrustedDevicePermissions.Unlock | TrustedDevicePermissions.Lock),
            (saved.FriendlyName, saved.DevicePermissions));
        Assert.Equal((TrustedDeviceProtectionLevel.Biometric, TrustedDeviceStatus.Revoked),
            (saved.ProtectionLevel, saved.DeviceStatus));

        await service.DeleteAsync(phone.DeviceId);
        Assert.Equal(8, changes);
        await reread.InitializeAsync();
        Assert.Empty(reread.Devices);
    }

    [Fact]
    public async Task RecoveryMedia_CreatedOnADrive_Unlocks_ThenWrongRevokedAndDeletedOnesDoNot()
    {
        var (media, drive, _) = await NewRecoveryMediaAsync(TimeProvider.System);
        var created = await media.CreateAsync(drive.Letter, "Clé USB");
        Assert.True(created.Succeeded, created.Message);
        Assert.True((await media.ValidateAnyAsync()).Succeeded);

        var artifacts = new FileRecoveryMediaArtifactStore();
        await artifacts.WriteAsync(drive.Letter, new RecoveryMediaArtifact(1, created.Record!.ArtifactId, new byte[32]));
        Assert.Equal(RecoveryMediaValidationOutcome.CredentialMismatch, (await media.ValidateAnyAsync()).Outcome);

        await media.RevokeAsync(created.Record.RecordId);
        Assert.Equal(RecoveryMediaValidationOutcome.RevokedMedia, (await media.ValidateAnyAsync()).Outcome);

        await media.DeleteAsync(created.Record.RecordId);
        Assert.Empty(media.Media);
        Assert.False(await artifacts.HasArtifactAsync(drive.Letter));
    }

    [Fact]
    public async Task TemporaryRecoveryGrant_ValidatesWithinItsDuration_NotAfterIt_NorAfterRevocation()
    {
        var time = new FakeTimeProvider(DateTimeOffset.UtcNow);
        var (media, drive, grants) = await NewRecoveryMediaAsync(time);
        var record = (await media.CreateAsync(drive.Letter, "Clé USB")).Record!;

        var grant = await media.CreateTemporaryGrantAsync(record.RecordId, TemporaryRecoveryGrantDuration.OneHour);
        Assert.True(grant.Succeeded, grant.Message);
        Assert.True((await media.ValidateAnyAsync()).Succeeded);
        time.Advance(TimeSpan.FromHours(2));
        Assert.Equal(RecoveryMediaValidationOutcome.TemporaryGrantDenied, (await media.ValidateAnyAsync()).Outcome);
        Assert.Equal(RecoveryMediaValidationOutcome.TemporaryGrantDenied, (await media.ValidateAnyAsync()).Outcome);

        var revoked = await media.CreateTemporaryGrantAsync(record.RecordId, TemporaryRecoveryGrantDuration.UntilRevoked);
        Assert.True((await media.ValidateAnyAsync()).Succeeded);
        var grantFile = Path.Combine(drive.Letter, "SolvaVia", "recovery-grant.json");
        var copy = await File.ReadAllBytesAsync(grantFile);
        await media.RevokeTemporaryGrantAsync(revoked.Grant!.GrantId);
        Assert.Equal(RecoveryMediaValidationOutcome.TemporaryGrantDenied, (await media.ValidateAnyAsync()).Outcome);
        await File.WriteAllBytesAsync(grantFile, copy);
        Assert.Equal(TemporaryRecoveryGrantValidationOutcome.Revoked,
            (await grants.ValidateAsync(record, drive.Letter)).Outcome);
    }

    [Fact]
    public async Task Exit_RunsTheShutdownStepsInOrder_AndStopsWhenAuthorizationIsRefused()
    {
        var refused = new ShutdownSteps(ShutdownAuthorizationResult.Failed);
        Assert.Equal(ApplicationExitResult.AuthenticationFailed,
            await new ApplicationLifetimeService(refused).RequestExitAsync());
        Assert.Equal(new[] { "Confirm", "Authorize" }, refused.Steps);

        var authorized = new ShutdownSteps(ShutdownAuthorizationResult.Authorized);
        Assert.Equal(ApplicationExitResult.Completed, await new ApplicationLifetimeService(authorized).RequestExitAsync());
        Assert.Equal(new[] { "Confirm", "Authorize", "StopProtection", "CloseWindows", "DisposeTray", "Shutdown" }, authorized.Steps);
    }

    private async Task<(RecoveryMediaService Media, RemovableDrive Drive, TemporaryRecoveryGrantService Grants)> NewRecoveryMediaAsync(
        TimeProvider time)
    {
        var drive = new RemovableDrive(Directory.CreateDirectory(Path.Combine(_root, "E")).FullName);
        var artifacts = new FileRecoveryMediaArtifactStore();
        var grants = new TemporaryRecoveryGrantService(
            new JsonTemporaryRecoveryGrantRepository(_root),
            new FileTemporaryRecoveryGrantArtifactStore(),
            artifacts,
            drive,
            drive,
            timeProvider: time);
        var media = new RecoveryMediaService(
            new JsonRecoveryMediaRepository(_root), artifacts, drive, timeProvider: time, temporaryGrantService: grants);
        await media.InitializeAsync();
        return (media, drive, grants);
    }

    // The lock stack as the app joins it; doubles stand only for Windows (idle time, input hook and gate).
    private sealed class ProtectionStack : IAsyncDisposable
    {
        public required LockCoordinator Coordinator { get; init; }
        public required UnlockController Unlock { get; init; }
        public required InputDouble Input { get; init; }
        public TaskCompletionSource Armed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource Locked { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource<PreLockSafetyResult> Refused { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public static async Task<ProtectionStack> StartAsync(string root, TrustPolicyLevel level, TimeSpan idle)
        {
            var engine = InfrastructureCredentialTests.NewEngine(Path.Combine(root, "credential.dat"));
            await engine.InitializeAsync(Password, Password);
            IAuthenticationProvider[] providers = [new PasswordAuthenticationProvider(engine)];
            var devices = new TrustedDeviceService(new JsonTrustedDeviceRepository(root));
            await devices.InitializeAsync();
            // Windows Hello is reported as removed by the coordinator without asking its service.
            var methods = new AuthenticationMethodCoordinator(providers, null!);
            var policy = new TrustPolicySettingsService(new JsonTrustPolicySettingsRepository(Path.Combine(root, "trust-policy.json")));
            await policy.InitializeAsync();
            await policy.TrySaveAsync(level);
            var safety = new DeferredPreLockSafetyCheck();
            safety.SetImplementation(new PreLockSafetyCheck(policy, new TrustPolicyAvailabilityService(methods, devices)));
            var machine = new ProtectionStateMachine();
            var monitor = new InactivityMonitor(new IdleTime(idle), new SystemClock(), machine, safety);
            var input = new InputDouble();
            var stack = new ProtectionStack
            {
                Coordinator = new LockCoordinator(monitor, machine, input, input, input, input),
                Unlock = new UnlockController(providers),
                Input = input
            };
            monitor.InactivityThresholdReached += (_, _) => stack.Armed.TrySetResult();
            monitor.AutomaticLockRefused += (_, result) => stack.Refused.TrySetResult(result);
            stack.Coordinator.LockTriggered += (_, _) => stack.Locked.TrySetResult();
            stack.Coordinator.Configure(new InactivitySettings(TimeSpan.FromMinutes(5), TimeSpan.FromMilliseconds(250), true));
            stack.Coordinator.Start();
            return stack;
        }

        public ValueTask DisposeAsync() => Coordinator.DisposeAsync();
    }

    private sealed class IdleTime(TimeSpan idle) : IIdleTimeProvider
    {
        public IdleTimeResult GetIdleTime() => IdleTimeResult.Success(idle);
    }

    private sealed class InputDouble : IInputGate, IInputSignalChannel, IInputInterceptor, IInputEngineLogger
    {
        private readonly Channel<InputEngineSignal> _signals = Channel.CreateUnbounded<InputEngineSignal>();
        public bool IsInstalled { get; private set; }
        public InputDecision Evaluate(InputSignal signal) => InputDecision.Forward;
        public void Synchronize(ProtectionState state) { }
        public void SetUnlockInteractionMode(bool enabled) { }
        public void BeginUnlockTeardown() { }
        public void EnterFailOpen() { }
        public bool TryWrite(InputEngineSignal signal) => _signals.Writer.TryWrite(signal);
        public IAsyncEnumerable<InputEngineSignal> ReadAllAsync(CancellationToken cancellationToken = default) =>
            _signals.Reader.ReadAllAsync(cancellationToken);
        public void Complete() => _signals.Writer.TryComplete();
        public void Install() => IsInstalled = true;
        public void Uninstall() => IsInstalled = false;
        public void Dispose() { }
        public bool TryLog(InputEngineLogEntry entry) => true;
    }

    // Drive detection and volume binding of one removable drive (a temporary folder).
    private sealed class RemovableDrive(string letter) : IExternalStorageDetectionService, IRecoveryMediaBindingProvider
    {
        public string Letter { get; } = letter;

        public Task<IReadOnlyList<RecoveryMediaDeviceCandidate>> DiscoverCandidatesAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<RecoveryMediaDeviceCandidate>>(
                [new RecoveryMediaDeviceCandidate(Letter, "USB", RecoveryMediaKind.UsbFlash, 8_000_000_000, true, true)]);

        public Task<IReadOnlyList<string>> ScanPresentDriveLettersAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<string>>([Letter]);

        public Task<IReadOnlyList<string>> ScanForArtifactDriveLettersAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<string>>([Letter]);

        public Task<RecoveryMediaBinding?> GetBindingAsync(string driveLetter, CancellationToken cancellationToken = default) =>
            Task.FromResult<RecoveryMediaBinding?>(new RecoveryMediaBinding(1, Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(Letter)))));
    }

    // The WPF shell's shutdown adapter: the owner confirms and authorizes.
    private sealed class ShutdownSteps(ShutdownAuthorizationResult authorization) : IApplicationShutdownAdapter
    {
        public List<string> Steps { get; } = [];

        public Task<bool> ConfirmExitAsync(CancellationToken cancellationToken = default) => Step("Confirm", true);
        public Task<ShutdownAuthorizationResult> AuthorizeExitAsync(CancellationToken cancellationToken = default) =>
            Step("Authorize", authorization);
        public Task StopProtectionAsync(CancellationToken cancellationToken = default) => Step("StopProtection", 0);
        public Task CloseWindowsAsync(CancellationToken cancellationToken = default) => Step("CloseWindows", 0);
        public Task DisposeTrayAsync(CancellationToken cancellationToken = default) => Step("DisposeTray", 0);
        public Task ShutdownApplicationAsync(CancellationToken cancellationToken = default) => Step("Shutdown", 0);

        private Task<T> Step<T>(string name, T result)
        {
            Steps.Add(name);
            return Task.FromResult(result);
        }
    }
}
