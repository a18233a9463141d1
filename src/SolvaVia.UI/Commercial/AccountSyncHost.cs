/*
 * Signs an account in by running a child process twice, first a bind phase and then a sync phase,
 * and turns each child's exit code and one-line output into a status. The email and password
 * travel as one JSON line on the child's standard input. RunAsync checks the input, claims a
 * process-wide busy flag and starts RunCoreAsync on the thread pool. RunCoreAsync runs bind, runs
 * sync only when bind reports Binding, then clears its state. RunProcessAsync registers each child
 * under _gate so Cancel, DetachUiOperation and Dispose can stop it, and ExchangeAsync writes the
 * credentials and drains both output streams under a size bound.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SolvaVia.UI.Commercial;

public sealed class AccountSyncHost : IDisposable
{
    /// <summary>
    /// Passed to the child in both phases, right after the --origin argument.
    /// </summary>
    public const string AccountOrigin = "https://account.vendor.example";
    /// <summary>
    /// Limit for one whole run, covering both phases; it becomes each operation's Deadline.
    /// </summary>
    internal static readonly TimeSpan OperationTimeout = TimeSpan.FromSeconds(180);
    /// <summary>
    /// Longest wait for a cancelled phase's child to finish its exchange, further capped by
    /// whatever remains of the timeout.
    /// </summary>
    internal static readonly TimeSpan CancellationGrace = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Cap for each captured output stream and for the password length; 4096 characters pass and
    /// 4097 fail.
    /// </summary>
    internal const int MaximumCapturedCharacters = 4096;
    /// <summary>
    /// Static, so at most one run exists across all instances: 1 is claimed by RunAsync through
    /// CompareExchange and goes back to 0 only in RunCoreAsync's finally block.
    /// </summary>
    private static int _globalBusy;

    private readonly string _commercialDirectory;
    private readonly Func<ProcessStartInfo, IAccountSyncChild> _startChild;
    private readonly TimeSpan _timeout;
    private readonly TimeSpan _cancelGrace;
    /// <summary>
    /// Guards _operation, _child and _disposed, which the worker thread and the calling threads
    /// both touch.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// The current run, or null when idle; RunCoreAsync's finally block resets it.
    /// </summary>
    private Operation? _operation;
    /// <summary>
    /// The child of the phase now running, kept so Dispose can kill it; each phase clears it when
    /// it ends.
    /// </summary>
    private IAccountSyncChild? _child;
    private bool _disposed;
    /// <summary>
    /// Holds an AccountSyncHostStatus as an int so it can be read and written with Volatile.
    /// </summary>
    private int _status;
    /// <summary>
    /// Static, so a subscriber hears state changes raised by every instance, to match the shared
    /// busy flag.
    /// </summary>
    private static event EventHandler? GlobalStateChanged;

    public AccountSyncHost(string commercialDirectory)
        : this(commercialDirectory, AccountSyncChild.Start, OperationTimeout, CancellationGrace)
    {
    }

    internal AccountSyncHost(
        string commercialDirectory,
        Func<ProcessStartInfo, IAccountSyncChild> startChild,
        TimeSpan timeout,
        TimeSpan cancelGrace)
    {
        // Relative paths are rejected rather than resolved against the current directory; the
        // normalized path goes to the child as an argument.
        if (!Path.IsPathFullyQualified(commercialDirectory))
        {
            throw new ArgumentException("An absolute commercial directory is required.", nameof(commercialDirectory));
        }

        _commercialDirectory = Path.GetFullPath(commercialDirectory);
        _startChild = startChild;
        _timeout = timeout;
        _cancelGrace = cancelGrace;
    }

    /// <summary>
    /// Reads the process-wide flag, so it is true while a different instance is running.
    /// </summary>
    public bool IsBusy => Volatile.Read(ref _globalBusy) != 0;
    public AccountSyncHostStatus Status => (AccountSyncHostStatus)Volatile.Read(ref _status);
    /// <summary>
    /// Forwards to the static event, so a handler added here stays subscribed after Dispose until
    /// it is removed.
    /// </summary>
    public event EventHandler? StateChanged
    {
        add => GlobalStateChanged += value;
        remove => GlobalStateChanged -= value;
    }

    /// <summary>
    /// Returns an already completed task and starts nothing in four cases: Cancelled when disposed
    /// or already cancelled, SessionRequired for empty or oversized credentials, and Busy when
    /// another run holds the flag. Otherwise the returned task is the one stored in operation.Task,
    /// which Cancel and DetachUiOperation compare against.
    /// </summary>
    public Task<AccountSyncHostStatus> RunAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        Operation operation;
        lock (_gate)
        {
            if (_disposed || cancellationToken.IsCancellationRequested)
            {
                return Task.FromResult(AccountSyncHostStatus.Cancelled);
            }
            // A whitespace-only email is rejected, but the password is rejected only when empty.
            if (string.IsNullOrWhiteSpace(email) ||
                string.IsNullOrEmpty(password) ||
                email.Length > 320 ||
                password.Length > MaximumCapturedCharacters)
            {
                return Task.FromResult(AccountSyncHostStatus.SessionRequired);
            }
            if (Interlocked.CompareExchange(ref _globalBusy, 1, 0) != 0)
            {
                return Task.FromResult(AccountSyncHostStatus.Busy);
            }

            // The deadline stopwatch and token start here, before any child starts, so both phases
            // share one 180-second budget.
            _operation = new Operation(
                JsonSerializer.Serialize(new { email, password }),
                cancellationToken,
                _timeout);
            operation = _operation;
            // The event fires while _gate is held, so handlers run on the caller's thread inside
            // the lock.
            SetStatus(AccountSyncHostStatus.Binding);
            // Task is assigned inside the lock, so Cancel or DetachUiOperation never see the
            // operation without it, and RunCoreAsync's finally block waits for the lock to be
            // released.
            operation.Task = Task.Run(() => RunCoreAsync(operation));
            return operation.Task;
        }
    }

    /// <summary>
    /// Given a task, this acts only if it is the current run's task, so a stale caller cannot
    /// cancel a newer run; given null, it cancels whatever is running. Clearing the credentials
    /// first makes a phase that has not started return Cancelled, and a write still pending throws.
    /// </summary>
    public void Cancel(Task<AccountSyncHostStatus>? ownedOperation = null)
    {
        lock (_gate)
        {
            if (ownedOperation is not null && !ReferenceEquals(_operation?.Task, ownedOperation))
            {
                return;
            }
            _operation?.Credentials.Clear();
            _operation?.Cancellation.Cancel();
        }
    }

    /// <summary>
    /// Unlike Cancel, this leaves the token alone: the running phase finishes, but no further phase
    /// starts. A phase that has not yet written its credentials line ends as Cancelled.
    /// </summary>
    public void DetachUiOperation(Task<AccountSyncHostStatus>? ownedOperation = null)
    {
        lock (_gate)
        {
            if (ownedOperation is not null && !ReferenceEquals(_operation?.Task, ownedOperation))
            {
                return;
            }
            if (_operation is not null)
            {
                _operation.StopAfterPhase = true;
                _operation.Credentials.Clear();
            }
        }
    }

    /// <summary>
    /// Kills the running child outside the lock; the run then ends through its cancellation path
    /// and still releases the busy flag. A second call does nothing.
    /// </summary>
    public void Dispose()
    {
        IAccountSyncChild? child;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _operation?.Credentials.Clear();
            _operation?.Cancellation.Cancel();
            child = _child;
        }
        if (child is not null)
        {
            TryKill(child);
        }
    }

    /// <summary>
    /// Only "bind" and "sync" are accepted. The executable sits under the application base
    /// directory and runs in its own folder. Standard input is UTF-8 without a byte-order mark, so
    /// the first bytes the child reads are the JSON text.
    /// </summary>
    internal ProcessStartInfo CreateStartInfo(string phase)
    {
        if (phase is not "bind" and not "sync")
        {
            throw new ArgumentOutOfRangeException(nameof(phase));
        }
        var executable = Path.GetFullPath(Path.Combine(
            AppContext.BaseDirectory,
            "AccountSync",
            "SolvaVia.AccountSync.exe"));
        return new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = Path.GetDirectoryName(executable)!,
            ArgumentList =
            {
                phase,
                "--origin",
                AccountOrigin,
                "--commercial-directory",
                _commercialDirectory
            }
        };
    }

    /// <summary>
    /// Any result from bind other than Binding, such as SessionRefused, is final. The finally block
    /// clears the credentials, drops the operation and child, publishes the status, releases the
    /// busy flag and only then raises the event, so a listener may start a new run.
    /// </summary>
    private async Task<AccountSyncHostStatus> RunCoreAsync(Operation operation)
    {
        var result = AccountSyncHostStatus.Unavailable;
        try
        {
            result = await RunProcessAsync("bind", operation).ConfigureAwait(false);
            if (result == AccountSyncHostStatus.Binding)
            {
                // A detach or cancellation that lands between the phases yields Cancelled, or
                // TimedOut if the deadline fired.
                if (operation.StopAfterPhase || operation.Cancellation.IsCancellationRequested)
                {
                    result = CancelResult(operation);
                    return result;
                }
                SetStatus(AccountSyncHostStatus.Syncing);
                result = await RunProcessAsync("sync", operation).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            result = CancelResult(operation);
        }
        catch
        {
            // Other failures, such as the child failing to start, map to Unavailable.
            result = AccountSyncHostStatus.Unavailable;
        }
        finally
        {
            operation.Credentials.Clear();
            lock (_gate)
            {
                _operation = null;
                _child = null;
                // The operation is disposed under the lock so Cancel and Dispose, which also lock,
                // find _operation null instead of disposed token sources.
                operation.Dispose();
            }
            Volatile.Write(ref _status, (int)result);
            Volatile.Write(ref _globalBusy, 0);
            NotifyStateChanged();
        }
        return result;
    }

    /// <summary>
    /// A cancelled token throws here and RunCoreAsync maps it. A disposed host, a detach or cleared
    /// credentials instead return Cancelled before any child starts.
    /// </summary>
    private async Task<AccountSyncHostStatus> RunProcessAsync(string phase, Operation operation)
    {
        lock (_gate)
        {
            operation.Cancellation.Token.ThrowIfCancellationRequested();
            if (_disposed || operation.StopAfterPhase || !operation.Credentials.HasValue)
            {
                return AccountSyncHostStatus.Cancelled;
            }
        }

        // The child is disposed on return. Registering it and re-checking under the lock covers a
        // Cancel or Dispose that ran while it was starting and so found _child null.
        using var child = _startChild(CreateStartInfo(phase));
        bool stop;
        lock (_gate)
        {
            _child = child;
            stop = _disposed || operation.StopAfterPhase || operation.Cancellation.IsCancellationRequested;
        }
        if (stop)
        {
            TryKill(child);
            lock (_gate)
            {
                if (ReferenceEquals(_child, child))
                {
                    _child = null;
                }
            }
            return CancelResult(operation);
        }

        // This token only stops the reads and the exit wait during cleanup; the operation token
        // governs the credentials write and the wait below.
        using var captureCancellation = new CancellationTokenSource();
        Task<ChildCapture>? exchange = null;
        try
        {
            exchange = ExchangeAsync(
                child,
                operation.Credentials,
                phase == "sync",
                captureCancellation.Token,
                operation.Cancellation.Token);
            // WaitAsync returns on cancellation even if the child keeps running; the exchange
            // continues until the finally block kills it.
            var capture = await exchange.WaitAsync(operation.Cancellation.Token).ConfigureAwait(false);
            // A cancellation that arrives as the capture completes still wins over the child's
            // answer.
            if (operation.Cancellation.IsCancellationRequested)
            {
                return CancelResult(operation);
            }
            return DecodeResult(phase, capture.ExitCode, capture.Stdout, capture.Stderr);
        }
        catch (OperationCanceledException) when (operation.Cancellation.IsCancellationRequested)
        {
            // Gives the child a short grace period before reporting cancellation. For example,
            // with 178 of 180 seconds elapsed the grace is 2 seconds, and with 170 seconds elapsed
            // it is the full 5. There is no grace after a deadline expiry or a Dispose, and the
            // outcome is ignored.
            operation.Credentials.Clear();
            var remaining = _timeout - operation.Elapsed.Elapsed;
            var grace = remaining < _cancelGrace ? remaining : _cancelGrace;
            if (!operation.Deadline.IsCancellationRequested && !_disposed && grace > TimeSpan.Zero && exchange is not null)
            {
                try
                {
                    await exchange.WaitAsync(grace).ConfigureAwait(false);
                }
                catch
                {
                }
            }
            return CancelResult(operation);
        }
        catch (OperationCanceledException)
        {
            // Reached, for instance, when a detach cleared the credentials and
            // SendCredentialsAsync threw without the token being cancelled.
            return AccountSyncHostStatus.Cancelled;
        }
        catch
        {
            // Covers output exceeding the bound and any other exchange failure.
            return AccountSyncHostStatus.UnexpectedResult;
        }
        finally
        {
            // Kills a child that is still running, stops its reads, and observes any later fault
            // so it does not surface as unobserved.
            if (exchange is not null && !exchange.IsCompleted)
            {
                TryKill(child);
            }
            captureCancellation.Cancel();
            if (exchange is not null)
            {
                _ = exchange.ContinueWith(
                    static task => _ = task.Exception,
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
            lock (_gate)
            {
                if (ReferenceEquals(_child, child))
                {
                    _child = null;
                }
            }
        }
    }

    /// <summary>
    /// The reads and the exit wait start before the write, so a child that writes early cannot
    /// block on a full pipe. The loop rethrows a failed or cancelled stream at once, such as an
    /// overflow, instead of waiting for the process to exit. The final await also waits for the
    /// exit.
    /// </summary>
    private static async Task<ChildCapture> ExchangeAsync(
        IAccountSyncChild child,
        Credentials credentials,
        bool lastSend,
        CancellationToken cancellationToken,
        CancellationToken sendCancellationToken)
    {
        var stdout = CaptureAsync(child.StandardOutput, cancellationToken);
        var stderr = CaptureAsync(child.StandardError, cancellationToken);
        var wait = child.WaitForExitAsync(cancellationToken);
        try
        {
            await SendCredentialsAsync(child.StandardInput, credentials, lastSend, sendCancellationToken).ConfigureAwait(false);
            var all = Task.WhenAll(stdout, stderr, wait);
            while (!all.IsCompleted)
            {
                var finished = await Task.WhenAny(all, stdout, stderr).ConfigureAwait(false);
                if (finished.IsFaulted || finished.IsCanceled)
                {
                    await finished.ConfigureAwait(false);
                }
                // Both streams have finished, or everything has, so only the exit wait remains.
                if ((stdout.IsCompletedSuccessfully && stderr.IsCompletedSuccessfully) || ReferenceEquals(finished, all))
                {
                    break;
                }
                // One stream has finished while the other has not; this waits on the remaining one
                // next.
                var pending = stdout.IsCompleted ? stderr : stdout;
                await Task.WhenAny(all, pending).ConfigureAwait(false);
                if (pending.IsFaulted || pending.IsCanceled)
                {
                    await pending.ConfigureAwait(false);
                }
                if (pending.IsCompleted)
                {
                    break;
                }
            }
            await all.ConfigureAwait(false);
            return new ChildCapture(child.ExitCode, await stdout.ConfigureAwait(false), await stderr.ConfigureAwait(false));
        }
        catch
        {
            // On any failure, kills the child and observes leftover faults before rethrowing.
            TryKill(child);
            _ = Task.WhenAll(stdout, stderr, wait).ContinueWith(
                static task => _ = task.Exception,
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            throw;
        }
    }

    /// <summary>
    /// A null line means the credentials were cleared and is reported as cancellation. Standard
    /// input is closed in every case, ending the child's input. After the sync write the
    /// credentials are cleared because no later phase needs them.
    /// </summary>
    private static async Task SendCredentialsAsync(
        TextWriter stdin,
        Credentials credentials,
        bool lastSend,
        CancellationToken cancellationToken)
    {
        var line = credentials.Read();
        try
        {
            if (line is null)
            {
                throw new OperationCanceledException();
            }
            await stdin.WriteLineAsync(line.AsMemory(), cancellationToken).ConfigureAwait(false);
            await stdin.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            line = null;
            if (lastSend)
            {
                credentials.Clear();
            }
            stdin.Close();
        }
    }

    /// <summary>
    /// Reads in 256-character chunks and checks before appending, so 4000 captured characters plus
    /// a full chunk throws. The buffers are cleared on exit.
    /// </summary>
    internal static async Task<string> CaptureAsync(TextReader reader, CancellationToken cancellationToken)
    {
        var buffer = new char[256];
        var text = new StringBuilder();
        try
        {
            int read;
            while ((read = await reader.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) != 0)
            {
                if (text.Length + read > MaximumCapturedCharacters)
                {
                    throw new InvalidDataException("AccountSync output exceeded its bound.");
                }
                text.Append(buffer, 0, read);
            }
            return text.ToString();
        }
        finally
        {
            Array.Clear(buffer);
            text.Clear();
        }
    }

    /// <summary>
    /// Strips one trailing CRLF or LF from each stream, then matches exactly and ordinally. For
    /// example, exit 1, empty stdout and stderr "ACCOUNT_SYNC_UNAVAILABLE\n" gives Unavailable, and
    /// any other non-empty stderr gives UnexpectedResult.
    /// </summary>
    internal static AccountSyncHostStatus DecodeResult(string phase, int exitCode, string stdout, string stderr)
    {
        static string Line(string value)
            => value.EndsWith("\r\n", StringComparison.Ordinal)
               ? value[..^2]
               : value.EndsWith('\n')
                   ? value[..^1]
                   : value;

        // Guards direct callers, since captured streams are already bounded.
        if (stdout.Length > MaximumCapturedCharacters || stderr.Length > MaximumCapturedCharacters)
        {
            return AccountSyncHostStatus.UnexpectedResult;
        }
        stdout = Line(stdout);
        stderr = Line(stderr);
        if (exitCode == 1 && stdout.Length == 0 && stderr == "ACCOUNT_SYNC_UNAVAILABLE")
        {
            return AccountSyncHostStatus.Unavailable;
        }
        if (stderr.Length != 0)
        {
            return AccountSyncHostStatus.UnexpectedResult;
        }
        // Only the success rows check the phase. For example, bind exiting 0 with
        // "ENTITLEMENT_DELIVERED" gives UnexpectedResult, and bind's Binding tells RunCoreAsync to
        // continue with sync.
        return (phase, exitCode, stdout) switch
        {
            ("bind", 0, "INSTALLATION_BOUND") => AccountSyncHostStatus.Binding,
            ("sync", 0, "ENTITLEMENT_DELIVERED") => AccountSyncHostStatus.EntitlementDelivered,
            (_, 2, "ACCOUNT_SESSION_REFUSED") => AccountSyncHostStatus.SessionRefused,
            (_, 3, "ACCOUNT_SYNC_REFUSED") => AccountSyncHostStatus.SyncRefused,
            (_, 3, "ENTITLEMENT_RESPONSE_INVALID") => AccountSyncHostStatus.ResponseInvalid,
            (_, 3, "ACCOUNT_SYNC_UNAVAILABLE") => AccountSyncHostStatus.Unavailable,
            (_, 3, "ACCOUNT_SESSION_REQUIRED") => AccountSyncHostStatus.SessionRequired,
            _ => AccountSyncHostStatus.UnexpectedResult
        };
    }

    /// <summary>
    /// Both paths cancel the linked token, so only the Deadline source tells a timeout from a
    /// caller cancellation.
    /// </summary>
    private static AccountSyncHostStatus CancelResult(Operation operation)
        => operation.Deadline.IsCancellationRequested
            ? AccountSyncHostStatus.TimedOut
            : AccountSyncHostStatus.Cancelled;

    /// <summary>
    /// Kill failures are ignored, for example when the child exits between the exit check and the
    /// kill.
    /// </summary>
    private static void TryKill(IAccountSyncChild child)
    {
        try
        {
            child.Kill();
        }
        catch
        {
        }
    }

    private void SetStatus(AccountSyncHostStatus status)
    {
        Volatile.Write(ref _status, (int)status);
        NotifyStateChanged();
    }

    /// <summary>
    /// Calls each handler separately so one that throws does not stop the others; the thread is the
    /// caller's or a worker's.
    /// </summary>
    private void NotifyStateChanged()
    {
        var handlers = GlobalStateChanged;
        if (handlers is null)
        {
            return;
        }
        foreach (var handler in handlers.GetInvocationList().Cast<EventHandler>())
        {
            try
            {
                handler(this, EventArgs.Empty);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Holds the JSON line; Clear swaps it to null atomically, so a reader gets the whole line or
    /// null.
    /// </summary>
    private sealed class Credentials(string line)
    {
        internal bool HasValue => Volatile.Read(ref line) is not null;
        internal string? Read() => Volatile.Read(ref line);
        internal void Clear() => Interlocked.Exchange(ref line, null);
    }

    /// <summary>
    /// State for one run: Deadline fires after the timeout, and Cancellation is linked to both the
    /// caller's token and Deadline.
    /// </summary>
    private sealed class Operation : IDisposable
    {
        internal readonly Credentials Credentials;
        internal readonly CancellationTokenSource Deadline;
        internal readonly CancellationTokenSource Cancellation;
        internal readonly Stopwatch Elapsed = Stopwatch.StartNew();
        internal Task<AccountSyncHostStatus>? Task;
        /// <summary>
        /// Set by DetachUiOperation and read on the worker thread without the lock.
        /// </summary>
        internal volatile bool StopAfterPhase;

        internal Operation(string line, CancellationToken external, TimeSpan timeout)
        {
            Credentials = new Credentials(line);
            Deadline = new CancellationTokenSource(timeout);
            Cancellation = CancellationTokenSource.CreateLinkedTokenSource(external, Deadline.Token);
        }

        public void Dispose()
        {
            Credentials.Clear();
            Cancellation.Dispose();
            Deadline.Dispose();
        }
    }

    private sealed record ChildCapture(int ExitCode, string Stdout, string Stderr);

    /// <summary>
    /// Start disposes the process if starting returns false or throws, so no handle leaks.
    /// </summary>
    private sealed class AccountSyncChild(Process process) : IAccountSyncChild
    {
        internal static IAccountSyncChild Start(ProcessStartInfo start)
        {
            var process = new Process { StartInfo = start };
            try
            {
                if (!process.Start())
                {
                    throw new InvalidOperationException("AccountSync did not start.");
                }
                return new AccountSyncChild(process);
            }
            catch
            {
                process.Dispose();
                throw;
            }
        }

        public TextWriter StandardInput => process.StandardInput;
        public TextReader StandardOutput => process.StandardOutput;
        public TextReader StandardError => process.StandardError;
        public int ExitCode => process.ExitCode;
        public Task WaitForExitAsync(CancellationToken cancellationToken)
            => process.WaitForExitAsync(cancellationToken);
        /// <summary>
        /// Kills only the direct child, not its descendants.
        /// </summary>
        public void Kill()
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: false);
            }
        }
        public void Dispose() => process.Dispose();
    }

    /// <summary>
    /// The host uses only these members, so any factory passed to the internal constructor can
    /// supply a different child.
    /// </summary>
    internal interface IAccountSyncChild : IDisposable
    {
        TextWriter StandardInput { get; }
        TextReader StandardOutput { get; }
        TextReader StandardError { get; }
        int ExitCode { get; }
        Task WaitForExitAsync(CancellationToken cancellationToken);
        void Kill();
    }
}
