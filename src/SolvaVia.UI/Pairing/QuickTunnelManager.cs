/*
 * Launches and supervises an external tunnel executable that publishes a local loopback HTTP
 * origin at a public HTTPS address. EnsureStartedAsync runs under a one-slot semaphore and returns
 * the cached address while the owned process is alive. Otherwise it checks the executable's
 * SHA-256, kills leftover copies of the same file once per instance, stops any previous owned
 * process, and starts a new one with arguments from BuildArguments. The address comes from the
 * stable configuration or from a trycloudflare.com URL read from the process output, and it is
 * returned only after a registration line appears and a /health probe succeeds. Failure and
 * disposal both stop and dispose the owned process.
 */
namespace SolvaVia.UI.Pairing;

using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

public sealed partial class QuickTunnelManager : IWebCompanionTunnel, IAsyncDisposable
{
    /// <summary>
    /// Hex SHA-256 digest that the executable file must match before each launch;
    /// ValidateExecutable compares it case-insensitively with Convert.ToHexString output.
    /// </summary>
    internal const string ExpectedSha256 = "CDB5D4432F6AE1595654A692A51308B69D2BF7AF961F5578D9391837CF072DF9";

    /// <summary>
    /// Absolute path fixed at construction, used for hashing, launching and recognising orphans by
    /// name and full path.
    /// </summary>
    private readonly string _executablePath;
    /// <summary>
    /// When set, the public origin is known in advance and the process runs with a token file; when
    /// null, the address is read from the process output.
    /// </summary>
    private readonly StableWebTunnelConfiguration? _stableConfiguration;
    /// <summary>
    /// Serializes EnsureStartedAsync and DisposeAsync so only one start or stop changes _process
    /// and _publicUri at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Owned process and its verified address; StopOwnedProcessAsync clears both together.
    /// </summary>
    private Process? _process;
    private Uri? _publicUri;
    /// <summary>
    /// Set on the first attempt even if listing processes fails, so the sweep runs at most once per
    /// instance.
    /// </summary>
    private bool _orphansReaped;

    public QuickTunnelManager(string executablePath, StableWebTunnelConfiguration? stableConfiguration = null)
    {
        _executablePath = Path.GetFullPath(executablePath);
        _stableConfiguration = stableConfiguration;
    }

    public bool IsStableOriginConfigured => _stableConfiguration is not null;

    internal bool UsesStableOrigin => IsStableOriginConfigured;

    /// <summary>
    /// Compares normalized full paths ignoring case, so C:\Tools\x.exe and c:\tools\..\tools\X.EXE
    /// match; a null, empty or whitespace candidate never matches.
    /// </summary>
    internal static bool IsOwnedOrphan(string? candidateExecutablePath, string ownedExecutablePath)
    {
        if (string.IsNullOrWhiteSpace(candidateExecutablePath))
        {
            return false;
        }

        return string.Equals(
            Path.GetFullPath(candidateExecutablePath),
            Path.GetFullPath(ownedExecutablePath),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Kills processes with the executable's file name whose main module resolves to the same file,
    /// skipping the current process; every handle is disposed whether or not it was killed.
    /// </summary>
    private void ReapOrphansOnce()
    {
        if (_orphansReaped)
        {
            return;
        }

        _orphansReaped = true;
        Process[] siblings;
        try
        {
            // Matching by name without extension only finds candidates; the path check below
            // narrows them to copies of this exact file.
            siblings = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(_executablePath));
        }
        catch (Exception)
        {
            return;
        }

        foreach (var orphan in siblings)
        {
            try
            {
                if (orphan.Id == Environment.ProcessId)
                {
                    continue;
                }

                string? orphanPath;
                try
                {
                    orphanPath = orphan.MainModule?.FileName;
                }
                catch (Exception)
                {
                    // Cannot inspect this process; never reap a file we
                    // cannot attribute to ourselves.
                    continue;
                }

                if (IsOwnedOrphan(orphanPath, _executablePath))
                {
                    // Kills the whole tree and waits up to five seconds; a process still running
                    // after that is left without error.
                    orphan.Kill(entireProcessTree: true);
                    orphan.WaitForExit(5000);
                }
            }
            catch (Exception)
            {
                // Best-effort orphan cleanup never masks the tunnel start.
            }
            finally
            {
                orphan.Dispose();
            }
        }
    }

    /// <summary>
    /// Returns the public HTTPS address for a loopback HTTP origin, reusing the running tunnel when
    /// it is still alive.
    /// </summary>
    public async Task<Uri> EnsureStartedAsync(Uri originUri, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(originUri);

        var originAddress = IPAddress.Parse(originUri.Host);
        if (!IPAddress.IsLoopback(originAddress) || originUri.Scheme != Uri.UriSchemeHttp)
        {
            throw new ArgumentException(
                "The tunnel origin must be a local HTTP loopback endpoint.",
                nameof(originUri));
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A live process with a verified address is reused; an exited process falls through to
            // a fresh launch.
            if (_process is { HasExited: false } && _publicUri is not null)
            {
                return _publicUri;
            }

            ValidateExecutable();
            // Only before the first tunnel launch: a later restart must not
            // kill this instance's own still-managed process.
            ReapOrphansOnce();
            // Clears a previous process that has exited before the new one replaces it.
            await StopOwnedProcessAsync().ConfigureAwait(false);

            // discovered carries the public address and connected marks the registration log line;
            // asynchronous continuations keep awaiting code off the output-reading threads.
            var discovered = new TaskCompletionSource<Uri>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            var connected = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // With a stable origin the address is known up front, so the output only has to show
            // the registration line.
            if (_stableConfiguration is not null)
            {
                discovered.TrySetResult(_stableConfiguration.PublicOrigin);
            }
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = _executablePath,
                    // Windows quoting of interpolated loopback origins is a
                    // command-line injection surface. The process must never
                    // inherit a command shell or profile environment.
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                },
                EnableRaisingEvents = true
            };
            // Each argument is added to ArgumentList on its own, so the runtime quotes it and no
            // single command string is assembled.
            foreach (var argument in BuildArguments(originUri, _stableConfiguration))
            {
                process.StartInfo.ArgumentList.Add(argument);
            }
            // Handles both stdout and stderr lines; TrySet calls ignore repeats, so the first
            // matching URL wins, and in stable mode any scraped URL is ignored because discovered
            // is already set.
            DataReceivedEventHandler outputHandler = (_, eventArgs) =>
            {
                if (eventArgs.Data is null)
                {
                    return;
                }

                var match = QuickTunnelUrl().Match(eventArgs.Data);
                if (match.Success
                    && Uri.TryCreate(match.Value, UriKind.Absolute, out var parsed))
                {
                    discovered.TrySetResult(parsed);
                }

                if (eventArgs.Data.Contains(
                        "Registered tunnel connection",
                        StringComparison.OrdinalIgnoreCase))
                {
                    connected.TrySetResult();
                }
            };
            process.OutputDataReceived += outputHandler;
            process.ErrorDataReceived += outputHandler;
            // If the process exits before either signal, both fail with the same error; once they
            // have completed, TrySetException has no effect.
            process.Exited += (_, _) =>
            {
                var exception = new InvalidOperationException(
                    "Le transport HTTPS s'est arrêté avant d'être prêt.");
                discovered.TrySetException(exception);
                connected.TrySetException(exception);
            };

            if (!process.Start())
            {
                process.Dispose();
                throw new InvalidOperationException(
                    "Le transport HTTPS n'a pas pu démarrer.");
            }

            // Stored before reading starts so the catch below can stop it through
            // StopOwnedProcessAsync.
            _process = process;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            try
            {
                // Each wait has its own 45-second limit, so discovery plus registration can take
                // up to 90 seconds before the probe; running out throws TimeoutException.
                var publicUri = await discovered.Task
                    .WaitAsync(TimeSpan.FromSeconds(45), cancellationToken)
                    .ConfigureAwait(false);
                // A published quick tunnel becomes DNS-resolvable only after
                // the connector registers; retain a bounded settle period.
                await connected.Task
                    .WaitAsync(TimeSpan.FromSeconds(45), cancellationToken)
                    .ConfigureAwait(false);
                if (_stableConfiguration is null)
                {
                    // The extra five-second pause applies only to scraped quick tunnel addresses.
                    await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
                }
                await WaitUntilReachableAsync(publicUri, cancellationToken).ConfigureAwait(false);
                // Cached only after the health probe has succeeded.
                _publicUri = publicUri;
                return publicUri;
            }
            catch
            {
                // Any failure, including timeout or cancellation, kills the new process so no
                // unverified tunnel keeps running.
                await StopOwnedProcessAsync().ConfigureAwait(false);
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Throws if the file is missing or its digest differs from ExpectedSha256, then checks the
    /// stable token file when one is configured; runs before every launch, not only the first.
    /// </summary>
    private void ValidateExecutable()
    {
        if (!File.Exists(_executablePath))
        {
            throw new FileNotFoundException("Le composant de transport HTTPS est absent.", _executablePath);
        }

        using var stream = File.OpenRead(_executablePath);
        var digest = Convert.ToHexString(SHA256.HashData(stream));
        if (!string.Equals(digest, ExpectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("L'intégrité du composant de transport HTTPS est invalide.");
        }

        _stableConfiguration?.ValidateForStart();
    }

    internal static IReadOnlyList<string> BuildArguments(
        Uri originUri,
        StableWebTunnelConfiguration? stableConfiguration)
    {
        var arguments = new List<string>
        {
            "tunnel",
            "--no-autoupdate",
            "--protocol",
            "http2",
            "--loglevel",
            "info"
        };

        if (stableConfiguration is not null)
        {
            arguments.Add("run");
            // Credential content is never placed on a command line: the
            // process reads only this private protected runtime file.
            arguments.Add("--token-file");
            arguments.Add(stableConfiguration.TokenFilePath);
        }

        arguments.Add("--url");
        // AbsoluteUri always ends in a slash for a root origin, which is trimmed so only scheme,
        // host and port are passed.
        arguments.Add(originUri.AbsoluteUri.TrimEnd('/'));
        arguments.Add("--http-host-header");
        arguments.Add("solrevan-web-relay.local");
        return arguments;
    }

    /// <summary>
    /// Polls /health up to 90 times, each request capped at five seconds and followed by a 500 ms
    /// pause, and returns on the first success status; a non-success response retries without being
    /// recorded.
    /// </summary>
    private static async Task WaitUntilReachableAsync(Uri publicUri, CancellationToken cancellationToken)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        // Combining with a rooted relative path replaces any path in publicUri, so the probe
        // always targets /health at the root.
        var healthUri = new Uri(publicUri, "/health");
        Exception? lastError = null;
        for (var attempt = 0; attempt < 90; attempt++)
        {
            try
            {
                using var response = await http.GetAsync(healthUri, cancellationToken).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    return;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // A cancelled caller token also lands here, but the Delay that follows then throws
                // and ends the loop.
                lastError = ex;
            }

            await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken).ConfigureAwait(false);
        }

        // The last transport error becomes the inner exception; it is null if only non-success
        // statuses were seen.
        throw new InvalidOperationException("Le Web Companion HTTPS n'est pas joignable.", lastError);
    }

    /// <summary>
    /// Detaches and clears the process and address first, then kills the process tree with a
    /// five-second wait and disposes it; the work is synchronous despite the Task return type.
    /// </summary>
    private Task StopOwnedProcessAsync()
    {
        var process = _process;
        _process = null;
        _publicUri = null;
        if (process is null)
        {
            return Task.CompletedTask;
        }

        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(5000);
            }
        }
        catch (InvalidOperationException)
        {
            // The process exited between validation and termination.
        }
        finally
        {
            process.Dispose();
        }

        return Task.CompletedTask;
    }

    [GeneratedRegex("https://[a-z0-9-]+\\.trycloudflare\\.com", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex QuickTunnelUrl();

    /// <summary>
    /// Waits without cancellation for any start in progress, stops the owned process, then disposes
    /// the gate itself.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopOwnedProcessAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
            _gate.Dispose();
        }
    }
}
