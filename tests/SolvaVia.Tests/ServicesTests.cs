/*
 * Tests the owner-facing services. These cover protection level availability, persistence of
 * trusted devices, recovery media and temporary grants on a temporary folder standing in for a
 * removable drive, and the order of the exit steps. Time-sensitive tests inject FakeTimeProvider
 * and advance it by hand, so expiry of phone trust and grants is deterministic.
 * NewRecoveryMediaAsync wires one grant service and one media service over a shared artifact store
 * and the same drive double. ShutdownSteps records the name of each adapter call, so tests can
 * compare the exact order.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Time.Testing;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;
using SolvaVia.Infrastructure.RecoveryMedia;
using SolvaVia.Infrastructure.Storage;
using SolvaVia.Services.Lifetime;
using SolvaVia.Services.OwnerExperience;
using SolvaVia.Services.RecoveryMedia;

namespace SolvaVia.Tests;

public sealed class ServicesTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("solvavia-services-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task ProtectionLevel_MaximumIsUnavailableToAPasswordAndASecurityKey_EnhancedIsAvailable()
    {
        // The Protection level page saves only a level this reports available: password and key score 5 of 6 points.
        await using var app = await AppTests.Graph.StartAsync(_root);
        // Enrolls a security key next to the password before availability is refreshed.
        await app.Keys.EnrollAsync("Clé bleue");
        await app.Availability.RefreshAsync();

        Assert.True(app.Availability.GetAvailability().IsAvailable(TrustPolicyLevel.Enhanced));
        Assert.False(app.Availability.GetAvailability().IsAvailable(TrustPolicyLevel.Maximum));
    }

    [Fact]
    public async Task ProtectionLevel_APhoneCountsUntilItsTrustEnds_NotAfter()
    {
        // Fake time starts at the real current time and moves only when advanced.
        var time = new FakeTimeProvider(DateTimeOffset.UtcNow);
        await using var app = await AppTests.Graph.StartAsync(_root, time);
        // The phone is trusted for 12 hours, not permanently.
        await app.TrustedDevices.AddAsync("Téléphone", TrustedDeviceType.Mobile, permanentTrust: false, TimeSpan.FromHours(12));
        // The password and the phone meet the enhanced level: 4 points from 2 families.
        Assert.True(app.Availability.GetAvailability().IsAvailable(TrustPolicyLevel.Enhanced));

        // Thirteen hours is past the phone's 12-hour trust, so it no longer counts and Enhanced
        // becomes unavailable.
        time.Advance(TimeSpan.FromHours(13));
        Assert.False(app.Availability.GetAvailability().IsAvailable(TrustPolicyLevel.Enhanced));
    }

    [Fact]
    public async Task TrustedDevices_EveryChangeIsSavedAndAnnounced()
    {
        var service = new TrustedDeviceService(new JsonTrustedDeviceRepository(_root));
        await service.InitializeAsync();
        var changes = 0;
        // Counts DevicesChanged events across all the mutating calls below.
        service.DevicesChanged += (_, _) => changes++;

        // Eight mutating calls in all, counting the delete further down, and the test expects
        // exactly eight announcements.
        var phone = await service.AddAsync(
            "Téléphone", TrustedDeviceType.Mobile, permanentTrust: true, trustDuration: null,
            biometricAvailability: TrustedDeviceBiometricAvailability.Available);
        await service.RenameAsync(phone.DeviceId, "Téléphone de Léa");
        await service.UpdatePermissionsAsync(phone.DeviceId, TrustedDevicePermissions.Unlock | TrustedDevicePermissions.Lock);
        await service.UpdateProtectionLevelAsync(phone.DeviceId, TrustedDeviceProtectionLevel.Biometric);
        await service.SuspendAsync(phone.DeviceId);
        await service.ResumeAsync(phone.DeviceId);
        await service.RevokeAsync(phone.DeviceId);

        // A second service reads the same folder independently. The revoked device is still
        // listed, with its new name, permissions and level.
        var reread = new TrustedDeviceService(new JsonTrustedDeviceRepository(_root));
        await reread.InitializeAsync();
        var saved = Assert.Single(reread.Devices);
        Assert.Equal(("Téléphone de Léa", TrustedDevicePermissions.Unlock | TrustedDevicePermissions.Lock),
            (saved.FriendlyName, saved.DevicePermissions));
        Assert.Equal((TrustedDeviceProtectionLevel.Biometric, TrustedDeviceStatus.Revoked),
            (saved.ProtectionLevel, saved.DeviceStatus));

        // The delete goes through the first service. The reread service sees it only after it is
        // initialized again.
        await service.DeleteAsync(phone.DeviceId);
        Assert.Equal(8, changes);
        await reread.InitializeAsync();
        Assert.Empty(reread.Devices);
    }

    [Fact]
    public async Task RecoveryMedia_CreatedOnADrive_Unlocks_ThenWrongRevokedAndDeletedOnesDoNot()
    {
        // Real time is enough here, since nothing depends on a duration.
        var (media, drive, _) = await NewRecoveryMediaAsync(TimeProvider.System);
        var created = await media.CreateAsync(drive.Letter, "Clé USB");
        Assert.True(created.Succeeded, created.Message);
        Assert.True((await media.ValidateAnyAsync()).Succeeded);

        var artifacts = new FileRecoveryMediaArtifactStore();
        // Overwrites the drive's artifact with one carrying the same artifact id but different
        // credential bytes, which is expected to be reported as a mismatch.
        await artifacts.WriteAsync(drive.Letter, new RecoveryMediaArtifact(1, created.Record!.ArtifactId, new byte[32]));
        Assert.Equal(RecoveryMediaValidationOutcome.CredentialMismatch, (await media.ValidateAnyAsync()).Outcome);

        // Once the record is revoked, the matching drive is reported as revoked media.
        await media.RevokeAsync(created.Record.RecordId);
        Assert.Equal(RecoveryMediaValidationOutcome.RevokedMedia, (await media.ValidateAnyAsync()).Outcome);

        // Deleting removes the record and also the artifact on the drive.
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

        // A one-hour grant validates at first. Two hours later it is denied, and asking a second
        // time must still deny.
        var grant = await media.CreateTemporaryGrantAsync(record.RecordId, TemporaryRecoveryGrantDuration.OneHour);
        Assert.True(grant.Succeeded, grant.Message);
        Assert.True((await media.ValidateAnyAsync()).Succeeded);
        time.Advance(TimeSpan.FromHours(2));
        Assert.Equal(RecoveryMediaValidationOutcome.TemporaryGrantDenied, (await media.ValidateAnyAsync()).Outcome);
        Assert.Equal(RecoveryMediaValidationOutcome.TemporaryGrantDenied, (await media.ValidateAnyAsync()).Outcome);

        // A grant without a time limit validates until it is revoked.
        var revoked = await media.CreateTemporaryGrantAsync(record.RecordId, TemporaryRecoveryGrantDuration.UntilRevoked);
        Assert.True((await media.ValidateAnyAsync()).Succeeded);
        var grantFile = Path.Combine(drive.Letter, "SolvaVia", "recovery-grant.json");
        // The grant file is copied before revocation and written back afterwards. The grant
        // service still reports Revoked, so revocation does not rest on the file being absent.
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
        // Refused authorization stops after Confirm and Authorize, with no shutdown step.
        var refused = new ShutdownSteps(ShutdownAuthorizationResult.Failed);
        Assert.Equal(ApplicationExitResult.AuthenticationFailed,
            await new ApplicationLifetimeService(refused).RequestExitAsync());
        Assert.Equal(new[] { "Confirm", "Authorize" }, refused.Steps);

        var authorized = new ShutdownSteps(ShutdownAuthorizationResult.Authorized);
        Assert.Equal(ApplicationExitResult.Completed, await new ApplicationLifetimeService(authorized).RequestExitAsync());
        Assert.Equal(new[] { "Confirm", "Authorize", "StopProtection", "CloseWindows", "DisposeTray", "Shutdown" }, authorized.Steps);
    }

    [Fact]
    public async Task Exit_TheSessionEndingWhileTheOwnerIsAsked_ShutsDownEvenWhenTheOwnerCancels()
    {
        // The owner's answer stays pending until SetResult, so the session-ending request arrives
        // while the owner is still being asked.
        var owner = new TaskCompletionSource<ShutdownAuthorizationResult>();
        var steps = new ShutdownSteps(owner.Task);
        var lifetime = new ApplicationLifetimeService(steps);
        var ownerExit = lifetime.RequestExitAsync();
        var sessionEnding = lifetime.ShutdownForSessionEndingAsync();

        // The owner cancels only after the session-ending request has started.
        owner.SetResult(ShutdownAuthorizationResult.Cancelled);

        // The owner's request reports Cancelled, yet the session-ending request completes the full
        // shutdown. Each step is recorded exactly once.
        Assert.Equal(ApplicationExitResult.Cancelled, await ownerExit);
        Assert.Equal(ApplicationExitResult.Completed, await sessionEnding);
        Assert.Equal(new[] { "Confirm", "Authorize", "StopProtection", "CloseWindows", "DisposeTray", "Shutdown" }, steps.Steps);
    }

    private async Task<(RecoveryMediaService Media, RemovableDrive Drive, TemporaryRecoveryGrantService Grants)> NewRecoveryMediaAsync(
        TimeProvider time)
    {
        // A real folder named E under the root acts as the drive; its full path serves as the
        // drive letter.
        var drive = new RemovableDrive(Directory.CreateDirectory(Path.Combine(_root, "E")).FullName);
        var artifacts = new FileRecoveryMediaArtifactStore();
        // The drive double is passed twice, once as the detection service and once as the binding
        // provider. The artifact store is shared with the media service below.
        var grants = new TemporaryRecoveryGrantService(
            new JsonTemporaryRecoveryGrantRepository(_root),
            new FileTemporaryRecoveryGrantArtifactStore(),
            artifacts,
            drive,
            drive,
            timeProvider: time);
        // Also uses the grant service, which is how the media validations above see grant
        // outcomes.
        var media = new RecoveryMediaService(
            new JsonRecoveryMediaRepository(_root), artifacts, drive, timeProvider: time, temporaryGrantService: grants);
        await media.InitializeAsync();
        return (media, drive, grants);
    }

    // Drive detection and volume binding of one removable drive (a temporary folder).
    internal sealed class RemovableDrive(string letter) : IExternalStorageDetectionService, IRecoveryMediaBindingProvider
    {
        public string Letter { get; } = letter;

        public Task<IReadOnlyList<RecoveryMediaDeviceCandidate>> DiscoverCandidatesAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<RecoveryMediaDeviceCandidate>>(
                [new RecoveryMediaDeviceCandidate(Letter, "USB", RecoveryMediaKind.UsbFlash, 8_000_000_000, true, true)]);

        public Task<IReadOnlyList<string>> ScanPresentDriveLettersAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<string>>([Letter]);

        public Task<IReadOnlyList<string>> ScanForArtifactDriveLettersAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<string>>([Letter]);

        /// <summary>
        /// The binding is a SHA-256 hash of the folder path, so it stays the same across calls.
        /// </summary>
        public Task<RecoveryMediaBinding?> GetBindingAsync(string driveLetter, CancellationToken cancellationToken = default) =>
            Task.FromResult<RecoveryMediaBinding?>(new RecoveryMediaBinding(1, Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(Letter)))));
    }

    // The WPF shell's shutdown adapter: the owner confirms and authorizes.
    private sealed class ShutdownSteps(Task<ShutdownAuthorizationResult> authorization) : IApplicationShutdownAdapter
    {
        /// <summary>
        /// Wraps a fixed result in a completed task for tests that do not need a pending answer.
        /// </summary>
        public ShutdownSteps(ShutdownAuthorizationResult authorization) : this(Task.FromResult(authorization)) { }

        public List<string> Steps { get; } = [];

        public Task<bool> ConfirmExitAsync(CancellationToken cancellationToken = default) => Step("Confirm", true);
        /// <summary>
        /// Step wraps the authorization task in another task. Unwrap returns the authorization task
        /// itself, so a pending answer stays pending after "Authorize" is recorded.
        /// </summary>
        public Task<ShutdownAuthorizationResult> AuthorizeExitAsync(CancellationToken cancellationToken = default) =>
            Step("Authorize", authorization).Unwrap();
        public Task StopProtectionAsync(CancellationToken cancellationToken = default) => Step("StopProtection", 0);
        public Task CloseWindowsAsync(CancellationToken cancellationToken = default) => Step("CloseWindows", 0);
        public Task DisposeTrayAsync(CancellationToken cancellationToken = default) => Step("DisposeTray", 0);
        public Task ShutdownApplicationAsync(CancellationToken cancellationToken = default) => Step("Shutdown", 0);

        /// <summary>
        /// Records the name synchronously before returning, so Steps follows call order even when a
        /// result is still pending.
        /// </summary>
        private Task<T> Step<T>(string name, T result)
        {
            Steps.Add(name);
            return Task.FromResult(result);
        }
    }
}
