/*
 * Tests the updater. A local HTTP channel serves signed manifests for checking, packages are
 * downloaded and verified when staged, an install transaction keeps a backup it can restore, and
 * extraction rejects unsafe zip entries. Further tests cover the update host, the launcher's
 * choice of version, version cleanup and post-update recovery. The constructor creates a P-256 key
 * whose public half configures the channel, and seeds the layout's current folder with a 1.0.0
 * payload. Publish places the manifest, its signature and the package in the channel's file map.
 * Package and WritePayload build payloads whose bridge-payload.json lists a hash for each file.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SolvaVia.UI.Updates;
using SolvaVia.Updater.Abstractions;
using SolvaVia.Updater.Bridge;
using SolvaVia.Updater.Infrastructure;
using SolvaVia.Updater.Models;
using SolvaVia.Updater.Resilience;

namespace SolvaVia.Tests;

public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// Includes a file under lib/, so nested folders are covered by copy, inventory and
    /// verification.
    /// </summary>
    private static readonly string[] PayloadFiles = ["SolvaVia.exe", "SolvaVia.dll", "SolvaVia.Core.dll", "SolvaVia.Updater.dll", "lib/SolvaVia.Services.dll"];
    private readonly string _root = Directory.CreateTempSubdirectory("solvavia-updater-").FullName;
    /// <summary>
    /// Signs every published manifest unless a test passes another signer.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly Channel _channel = new();
    private readonly UpdateChannelConfiguration _configuration;
    private readonly BridgeLayout _layout;

    public UpdaterTests()
    {
        _configuration = UpdateChannelConfiguration.ForTest(
            Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo()), new Uri(_channel.Address + "stable/manifest.json"));
        File.WriteAllText(Path.Combine(_root, "release-bridge-test.marker"), BridgePolicy.InstanceId);
        _layout = new BridgeLayout(_root, _configuration);
        // The installed version is 1.0.0, which the checks below compare offers against.
        WritePayload(_layout.Current, "1.0.0", "old");
    }

    public void Dispose()
    {
        _channel.Dispose();
        _key.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task Check_OffersOnlyASignedNewerManifestOfItsChannel()
    {
        using var client = new BridgeClient(_configuration, new BridgeLog(Path.Combine(_layout.Updates, "update.log.jsonl")));

        // A newer version, correctly signed, is offered.
        Publish("1.1.0", Package("1.1.0"));
        VerifiedOffer? offer = await client.CheckAsync("1.0.0");
        Assert.Equal("1.1.0", offer?.Manifest.LatestVersion);

        // An older version is not an error; the check simply offers nothing.
        Publish("0.9.0", Package("0.9.0"));
        Assert.Null(await client.CheckAsync("1.0.0"));

        // Signed by a key the configuration does not know, so checking throws.
        using (var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            Publish("1.1.0", Package("1.1.0"), signer: stranger);
        await Assert.ThrowsAsync<InvalidDataException>(() => client.CheckAsync("1.0.0"));

        // A channel name that differs only in letter case is also rejected.
        Publish("1.1.0", Package("1.1.0"), channel: "STABLE");
        await Assert.ThrowsAsync<InvalidDataException>(() => client.CheckAsync("1.0.0"));
    }

    [Fact]
    public async Task Download_StagesAPackageThatVerifiedStagedUpdateAccepts_AndRefusesOneWhoseSizeOrHashDiffers()
    {
        using var client = new BridgeClient(_configuration, new BridgeLog(Path.Combine(_layout.Updates, "update.log.jsonl")));
        byte[] package = Package("1.1.0");
        Publish("1.1.0", package);
        VerifiedOffer offer = (await client.CheckAsync("1.0.0"))!;

        // Downloads into a job folder; opening the staged job checks it against the offer.
        string job = await client.DownloadAsync(offer, _layout.Updates);
        using (VerifiedStagedUpdate staged = VerifiedStagedUpdate.Open(_layout, job, "1.0.0", offer))
            Assert.True(staged.IsOpen);

        // Two alterations: one extra trailing zero byte changes the size, and the flipped last
        // byte keeps the size but changes the hash. The offer still carries the original size and
        // hash.
        foreach (byte[] altered in new[] { [.. package, 0], Flip(package) })
        {
            _channel.Files["/stable/package.zip"] = altered;
            string bad = await client.DownloadAsync(offer, _layout.Updates);
            Assert.Throws<InvalidDataException>(() => VerifiedStagedUpdate.Open(_layout, bad, "1.0.0", offer));
        }
    }

    [Fact]
    public void InstallTransaction_ReplacesCurrentWithBackup_RestoresIt_AndLeavesCurrentIntactWhenApplyFails()
    {
        var transaction = new InstallTransaction(_layout, new BridgeLog(Path.Combine(_layout.Updates, "updater.log.jsonl")));
        string zip = Path.Combine(_root, "package.zip");
        File.WriteAllBytes(zip, Package("1.1.0"));

        string job = Guid.NewGuid().ToString("N");
        PayloadInventory next = PackageFiles.Extract(zip, Path.Combine(_layout.Updates, job, "expanded"), "1.1.0");
        // The callback runs during Apply; it is empty here, and the failing case uses it to throw
        // mid-apply. Apply returns the backup folder holding the replaced 1.0.0 files.
        string backup = transaction.Apply(Path.Combine(_layout.Updates, job, "expanded"), job, () => { }, next);
        Assert.Equal("1.1.0", PackageFiles.Inventory(_layout.Current).Version);
        Assert.Equal("1.0.0", PackageFiles.Inventory(backup).Version);

        transaction.Restore(backup);
        Assert.Equal("1.0.0", PackageFiles.Inventory(_layout.Current).Version);

        string failing = Guid.NewGuid().ToString("N");
        next = PackageFiles.Extract(zip, Path.Combine(_layout.Updates, failing, "expanded"), "1.1.0");
        // The injected failure must leave current as 1.0.0, and every file must still match its
        // inventory.
        Assert.Throws<IOException>(() => transaction.Apply(Path.Combine(_layout.Updates, failing, "expanded"), failing,
            () => throw new IOException("INJECTED"), next));
        PayloadInventory current = PackageFiles.Inventory(_layout.Current);
        Assert.Equal("1.0.0", current.Version);
        PackageFiles.VerifyTree(_layout.Current, current);
    }

    [Fact]
    public void Extract_RefusesAnEntryThatEscapesItsFolder()
    {
        string zip = Path.Combine(_root, "escape.zip");
        // The entry "../escaped.txt" would land in job, beside expanded, if extraction followed
        // it.
        using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("../escaped.txt").Open()))
                writer.Write("x");

        Assert.Throws<InvalidDataException>(() => PackageFiles.Extract(zip, Path.Combine(_root, "job", "expanded"), "1.1.0"));
        Assert.False(File.Exists(Path.Combine(_root, "job", "escaped.txt")));
    }

    [Fact]
    public void Host_ExitsWhenTheBuildCarriesNoUpdateChannel()
    {
        MethodInfo entry = Assembly.Load("SolvaVia.UpdateHost").EntryPoint!;
        // The update host's entry point is called in-process through reflection with two
        // arguments, and a fixed exit code is expected.
        Assert.Equal(14, entry.Invoke(null, [new[] { "SolvaVia-Update-x", "1" }]));
    }

    [Fact]
    [UnsupportedOSPlatform("windows")] // the last known good SolvaVia.exe is a shell script with the run bit
    public async Task Launcher_StartsTheActiveVersion_ElseTheLastKnownGood_AndRefusesWithTheReasonWhenNoneCanStart()
    {
        // With nothing installed under the root, the launcher cannot start anything.
        Assert.Equal(LauncherDecision.CannotStart, LauncherResolver.Resolve(_root).Decision);

        Directory.CreateDirectory(Path.GetDirectoryName(LauncherResolver.ExecutablePathFor(_root, "1.0.0"))!);
        // The 1.0.0 executable is a shell script that creates "started". The test later expects
        // that file in the version's own folder.
        File.WriteAllText(LauncherResolver.ExecutablePathFor(_root, "1.0.0"), "#!/bin/sh\ntouch started\n");
        File.SetUnixFileMode(LauncherResolver.ExecutablePathFor(_root, "1.0.0"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        // State names 1.1.0 as active and 1.0.0 as last known good. 1.1.0 has no executable yet,
        // so the fallback is chosen.
        var state = ApplicationActivationState.Initial("1.1.0", DateTimeOffset.UtcNow) with { LastKnownGoodVersion = "1.0.0" };
        File.WriteAllText(Path.Combine(_root, "activation.json"), JsonSerializer.Serialize(state, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        LauncherResolution fallback = LauncherResolver.Resolve(_root);
        Assert.Equal((LauncherDecision.StartLastKnownGood, "1.0.0"), (fallback.Decision, fallback.Version));

        Directory.CreateDirectory(Path.GetDirectoryName(LauncherResolver.ExecutablePathFor(_root, "1.1.0"))!);
        // Once the file for 1.1.0 exists, even without the run bit, resolution picks the active
        // version.
        File.WriteAllText(LauncherResolver.ExecutablePathFor(_root, "1.1.0"), "exe");
        LauncherResolution active = LauncherResolver.Resolve(_root);
        Assert.Equal((LauncherDecision.StartActive, LauncherResolver.ExecutablePathFor(_root, "1.1.0")), (active.Decision, active.ExecutablePath));

        // The launcher installed as <root>\launcher; 1.1.0's SolvaVia.exe exists but cannot start (no run bit).
        string launcher = Path.Combine(_root, "launcher");
        Directory.CreateDirectory(launcher);
        foreach (string file in new[] { "SolvaVia.Launcher.dll", "SolvaVia.Launcher.runtimeconfig.json", "SolvaVia.Updater.dll" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(launcher, file));
        // Exit code 0: 1.1.0 cannot start, so the launcher is expected to fall back and run the
        // 1.0.0 script.
        Assert.Equal(0, (await RunAsync("dotnet", Path.Combine(launcher, "SolvaVia.Launcher.dll"))).ExitCode);
        string started = Path.Combine(_root, "versions", "1.0.0", "started");
        await ServicesProtectionTests.Eventually(() => File.Exists(started));

        // With the last known good version cleared there is no fallback. The launcher exits with 1
        // and its error output names the 1.1.0 path.
        File.WriteAllText(Path.Combine(_root, "activation.json"), JsonSerializer.Serialize(state with { LastKnownGoodVersion = null }, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        var (exitCode, error) = await RunAsync("dotnet", Path.Combine(launcher, "SolvaVia.Launcher.dll"));
        Assert.Equal(1, exitCode);
        Assert.Contains(LauncherResolver.ExecutablePathFor(_root, "1.1.0"), error);
    }

    [Fact]
    public async Task VersionStore_RemovesAnUnreferencedVersion_AndNoneWhileTheActivationStateCannotBeRead()
    {
        var versions = new ApplicationVersionStore(_layout.Updates);
        // Initialised with 1.1.0, so 1.0.0 is unreferenced and can be removed.
        await versions.EnsureInitialisedAsync("1.1.0");
        foreach (string version in new[] { "1.0.0", "1.1.0" })
            WritePayload(versions.DirectoryForVersion(version), version, "payload");
        Assert.True(await versions.TryRemoveVersionAsync("1.0.0"));

        // Cutting the state file to its first 20 characters makes it unreadable, and removal is
        // then refused.
        File.WriteAllText(versions.StateFilePath, File.ReadAllText(versions.StateFilePath)[..20]);
        Assert.False(await versions.TryRemoveVersionAsync("1.1.0"));
        Assert.True(versions.VersionExists("1.1.0"));
    }

    [Theory]
    [InlineData(false, UpdateOutcomeStatus.RolledBack, UpdateStage.RolledBack, "1.0.0")]
    [InlineData(true, UpdateOutcomeStatus.Committed, UpdateStage.Committed, "1.1.0")]
    public async Task StartupRecovery_RollsBackAnUnhealthyUpdate_AndCommitsAHealthyOne(bool healthy, UpdateOutcomeStatus expected, UpdateStage stage, string lastKnownGood)
    {
        // The journal records an update from 1.0.0 to 1.1.0 awaiting its health check after one
        // startup attempt.
        var journal = new FileUpdateJournal(Path.Combine(_root, "update.journal.json"));
        var store = new FileLastKnownGoodStore(Path.Combine(_root, "lastknowngood.json"));
        var settings = new SettingsSnapshot();
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Last known good is 1.0.0, with a settings snapshot and that snapshot's hash.
        await store.SaveAsync(new LastKnownGoodRecord("1.0.0", "{\"old\":1}", FileLastKnownGoodStore.ComputeSnapshotHash("{\"old\":1}"), now, now));
        await journal.WriteAsync(new UpdateJournalEntry(UpdateStage.AwaitingHealthCheck, "1.0.0", "1.1.0", null, null, now, StartupAttempts: 1));
        var coordinator = new UpdateResilienceCoordinator(journal, store, settings,
            new FixedHealth(healthy ? PostUpdateHealthResult.Healthy() : PostUpdateHealthResult.Unhealthy("broken", "Settings")),
            new ProcessUpdateInstaller(), new JsonLineUpdateLogger(Path.Combine(_root, "update.log.jsonl")));

        // Healthy means committed, 1.1.0 becomes last known good and nothing is restored.
        // Unhealthy means rolled back and the old snapshot is restored.
        UpdateOutcome outcome = await coordinator.ResolvePendingUpdateAsync("1.1.0");

        Assert.Equal(expected, outcome.Status);
        Assert.Equal(stage, (await journal.ReadAsync())!.Stage);
        Assert.Equal(lastKnownGood, (await store.ReadAsync())!.Version);
        Assert.Equal(healthy ? null : "{\"old\":1}", settings.Restored);
    }

    /// <summary>
    /// Replaces the manifest, signature and package together, so a later Publish overrides an
    /// earlier one. The manifest carries the package's SHA-256 and length. Its exact bytes are
    /// signed in IEEE P1363 fixed-field format.
    /// </summary>
    private void Publish(string version, byte[] package, string channel = BridgePolicy.Channel, ECDsa? signer = null)
    {
        byte[] manifest = JsonSerializer.SerializeToUtf8Bytes(new BridgeManifest(1, "SolvaVia", channel, version,
            DateTimeOffset.UtcNow.AddMinutes(-1), _channel.Address + "stable/package.zip", Convert.ToHexString(SHA256.HashData(package)),
            package.Length, _channel.Address + "stable/notes.html", "NORMAL"), BridgePolicy.Json);
        _channel.Files["/stable/manifest.json"] = manifest;
        _channel.Files["/stable/manifest.sig"] = (signer ?? _key).SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        _channel.Files["/stable/package.zip"] = package;
    }

    private static byte[] Package(string version)
    {
        // The payload is written to a temporary folder and zipped next to it. The bytes are read
        // back, then both are removed.
        string folder = Directory.CreateTempSubdirectory("solvavia-package-").FullName;
        try
        {
            WritePayload(folder, version, "new " + version);
            string zip = folder + ".zip";
            ZipFile.CreateFromDirectory(folder, zip);
            byte[] bytes = File.ReadAllBytes(zip);
            File.Delete(zip);
            return bytes;
        }
        finally { Directory.Delete(folder, recursive: true); }
    }

    private static void WritePayload(string folder, string version, string content)
    {
        var files = new Dictionary<string, string>();
        foreach (string name in PayloadFiles)
        {
            string path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, content + " " + name);
            files[name] = BridgePolicy.Hash(path);
        }
        // The inventory is written after the loop, so it is not among the hashed files.
        File.WriteAllText(Path.Combine(folder, "bridge-payload.json"), JsonSerializer.Serialize(new PayloadInventory(1, version, files), BridgePolicy.Json));
    }

    private static byte[] Flip(byte[] bytes)
    {
        byte[] copy = [.. bytes];
        // Flips every bit of the last byte, keeping the length.
        copy[^1] ^= 0xFF;
        return copy;
    }

    private static async Task<(int ExitCode, string Error)> RunAsync(string file, params string[] arguments)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        using Process process = Process.Start(start)!;
        // Both streams are read at once, before waiting for exit, so a full output pipe cannot
        // block the child. Only the error text is returned.
        Task<string> output = process.StandardOutput.ReadToEndAsync(), error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, await error);
    }

    /// <summary>The update channel: a local HTTP server on 127.0.0.1 with a free port serving fixed files.</summary>
    private sealed class Channel : IDisposable
    {
        private readonly HttpListener _listener = new();

        public Channel()
        {
            // Binds port 0 to get a free loopback port, then releases it for HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Address = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Address);
            _listener.Start();
            // The serve loop runs in the background for the channel's lifetime.
            _ = ServeAsync();
        }

        public string Address { get; }
        public Dictionary<string, byte[]> Files { get; } = new();

        /// <summary>
        /// Serves until the listener is closed; GetContextAsync then throws, which ends the loop.
        /// Paths found in Files return their bytes, anything else returns 404.
        /// </summary>
        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                if (Files.TryGetValue(context.Request.Url!.AbsolutePath, out byte[]? body))
                    await context.Response.OutputStream.WriteAsync(body);
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }

    private sealed class FixedHealth(PostUpdateHealthResult result) : IPostUpdateHealthCheck
    {
        public Task<PostUpdateHealthResult> EvaluateAsync(CancellationToken cancellationToken = default) => Task.FromResult(result);
    }

    /// <summary>
    /// Capture always returns a fixed snapshot, and Restore records what it was given so tests can
    /// check for a rollback.
    /// </summary>
    private sealed class SettingsSnapshot : IConfigurationSnapshotService
    {
        public string? Restored { get; private set; }

        public Task<string?> CaptureAsync(CancellationToken cancellationToken = default) => Task.FromResult<string?>("{\"new\":1}");

        public Task RestoreAsync(string snapshotJson, CancellationToken cancellationToken = default)
        {
            Restored = snapshotJson;
            return Task.CompletedTask;
        }
    }
}
