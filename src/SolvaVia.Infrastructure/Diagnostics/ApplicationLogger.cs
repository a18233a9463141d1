using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Infrastructure.Diagnostics;

/// <summary>
/// Redacted application events as JSON lines in one file per day (application-yyyyMMdd.jsonl) under the log
/// directory. Writers never wait: events go to a bounded queue, and an event that finds it full is counted as dropped.
/// </summary>
public sealed class ApplicationLogger : IApplicationLogger
{
    private const string FilePrefix = "application-";
    private const string FileExtension = ".jsonl";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly DiagnosticSettings _settings;
    private readonly IDiagnosticRedactor _redactor;
    private readonly TimeProvider _timeProvider;
    private readonly Channel<LogItem> _queue;
    private readonly SemaphoreSlim _fileLock = new(1, 1);
    private readonly Task _writer;
    private long _droppedEventCount;
    private long _detailedUntilUtcTicks;
    private volatile bool _isDegraded;
    private string? _activeFilePath;
    private long _activeFileSize;

    public ApplicationLogger(DiagnosticSettings settings, IDiagnosticRedactor? redactor = null, TimeProvider? timeProvider = null)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _redactor = redactor ?? new DiagnosticRedactor();
        _timeProvider = timeProvider ?? TimeProvider.System;
        // With the default full mode, TryWrite returns false instead of waiting when the queue is
        // full. SingleReader matches the one write loop.
        _queue = Channel.CreateBounded<LogItem>(new BoundedChannelOptions(settings.QueueCapacity) { SingleReader = true });
        // The write loop ends only after DisposeAsync completes the queue and the remaining items
        // are written.
        _writer = Task.Run(WriteLoopAsync);
    }

    public string LogDirectory => _settings.LogDirectory;

    public string SessionId { get; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// While the detailed window is open every level down to Trace is kept; zero ticks means the
    /// window is closed.
    /// </summary>
    public ApplicationEventLevel EffectiveMinimumLevel =>
        _timeProvider.GetUtcNow().UtcTicks < Interlocked.Read(ref _detailedUntilUtcTicks)
            ? ApplicationEventLevel.Trace
            : _settings.MinimumLevel;

    public long DroppedEventCount => Interlocked.Read(ref _droppedEventCount);

    public bool IsDegraded => _isDegraded;

    public Task<bool> WriteAsync(ApplicationEvent applicationEvent, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(applicationEvent);
        // Events below the threshold return false but are not counted as dropped.
        if (applicationEvent.Level < EffectiveMinimumLevel)
        {
            return Task.FromResult(false);
        }

        // TryWrite also fails once DisposeAsync has completed the queue; such events are counted
        // as dropped too.
        if (_queue.Writer.TryWrite(new LogItem(applicationEvent, null)))
        {
            return Task.FromResult(true);
        }

        Interlocked.Increment(ref _droppedEventCount);
        return Task.FromResult(false);
    }

    public void EnableDetailedLogging(TimeSpan duration) =>
        Interlocked.Exchange(ref _detailedUntilUtcTicks, _timeProvider.GetUtcNow().Add(duration).UtcTicks);

    public void DisableDetailedLogging() => Interlocked.Exchange(ref _detailedUntilUtcTicks, 0);

    public async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        // Asynchronous continuations keep the flushing caller's code off the write loop's thread.
        var flushed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            // Unlike events, the flush marker waits for room. It is resolved after everything
            // queued ahead of it has been handled. A closed queue leaves nothing to flush.
            await _queue.Writer.WriteAsync(new LogItem(null, flushed), cancellationToken).ConfigureAwait(false);
        }
        catch (ChannelClosedException)
        {
            return;
        }

        // Resolved even when the batch could not be written, so a completed flush means processed,
        // not persisted.
        await flushed.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<int> ClearAsync(CancellationToken cancellationToken = default)
    {
        await FlushAsync(cancellationToken).ConfigureAwait(false);
        await _fileLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Forget the active file so the next write resolves a path and its size again.
            _activeFilePath = null;
            if (!Directory.Exists(LogDirectory))
            {
                return 0;
            }

            var files = Directory.GetFiles(LogDirectory, FilePrefix + "*" + FileExtension);
            foreach (var file in files)
            {
                File.Delete(file);
            }

            return files.Length;
        }
        finally
        {
            _fileLock.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        _queue.Writer.TryComplete();
        await _writer.ConfigureAwait(false);
    }

    private async Task WriteLoopAsync()
    {
        var reader = _queue.Reader;
        while (await reader.WaitToReadAsync().ConfigureAwait(false))
        {
            // Everything available is drained into one batch, so the file lock is taken once per
            // batch.
            var events = new List<ApplicationEvent>();
            var flushes = new List<TaskCompletionSource>();
            while (reader.TryRead(out var item))
            {
                if (item.Event is not null)
                {
                    events.Add(item.Event);
                }
                else
                {
                    flushes.Add(item.Flushed!);
                }
            }

            await _fileLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await AppendAsync(events).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Nothing here clears the degraded flag again; the whole batch counts as dropped.
                _isDegraded = true;
                Interlocked.Add(ref _droppedEventCount, events.Count);
            }
            finally
            {
                _fileLock.Release();
            }

            flushes.ForEach(flushed => flushed.TrySetResult());
        }
    }

    private async Task AppendAsync(List<ApplicationEvent> events)
    {
        if (events.Count == 0)
        {
            return;
        }

        Directory.CreateDirectory(LogDirectory);
        var lines = new StringBuilder();
        string? batchPath = null;
        foreach (var applicationEvent in events)
        {
            var line = Serialize(applicationEvent) + "\n";
            var size = Encoding.UTF8.GetByteCount(line);
            var path = ResolveFile(applicationEvent.TimestampUtc, size);
            // When the day or the size limit moves the event to another file, the pending lines go
            // to the previous file first.
            if (batchPath is not null && path != batchPath)
            {
                await File.AppendAllTextAsync(batchPath, lines.ToString()).ConfigureAwait(false);
                lines.Clear();
            }

            batchPath = _activeFilePath = path;
            // Includes lines still held in the builder, so the next size check sees them.
            _activeFileSize += size;
            lines.Append(line);
        }

        await File.AppendAllTextAsync(batchPath!, lines.ToString()).ConfigureAwait(false);
    }

    private string ResolveFile(DateTimeOffset timestampUtc, long incomingBytes)
    {
        var day = timestampUtc.UtcDateTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        if (_activeFilePath is not null
            && Path.GetFileName(_activeFilePath).StartsWith(FilePrefix + day, StringComparison.Ordinal)
            && _activeFileSize + incomingBytes <= _settings.MaximumFileSizeBytes)
        {
            return _activeFilePath;
        }

        // Retention runs only when the active file changes, not for every event.
        ApplyRetention();
        // Tries application-<day>.jsonl, then the same name with -1, -2 and so on, until a file
        // has room.
        for (var index = 0; ; index++)
        {
            var path = Path.Combine(LogDirectory, FilePrefix + day + (index == 0 ? "" : "-" + index) + FileExtension);
            // The active file's size counts the batch's lines not yet written to disk.
            var length = path == _activeFilePath ? _activeFileSize : File.Exists(path) ? new FileInfo(path).Length : 0;
            // An empty file is always accepted, even for a line larger than the limit, so the
            // search always ends.
            if (length == 0 || length + incomingBytes <= _settings.MaximumFileSizeBytes)
            {
                _activeFileSize = length;
                return path;
            }
        }
    }

    private void ApplyRetention()
    {
        var oldest = _timeProvider.GetUtcNow().UtcDateTime.AddDays(-_settings.RetentionDays);
        var files = new DirectoryInfo(LogDirectory).GetFiles(FilePrefix + "*" + FileExtension)
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .ToArray();
        long total = 0;
        // Files are taken newest first. A file is deleted when it is past the archive count,
        // pushes the running total over the limit, or is older than the retention window. Deleted
        // files stay in the total. Example: with a 10 MB limit, files of 4, 4 and 4 MB keep the
        // first two.
        for (var index = 0; index < files.Length; index++)
        {
            total += files[index].Length;
            if (index >= _settings.MaximumArchiveCount
                || total > _settings.MaximumTotalSizeBytes
                || files[index].LastWriteTimeUtc < oldest)
            {
                files[index].Delete();
            }
        }
    }

    private string Serialize(ApplicationEvent applicationEvent)
    {
        // Only Outcome and the two technical fields pass through the redactor.
        var redacted = new ApplicationEvent(
            applicationEvent.TimestampUtc,
            applicationEvent.Level,
            applicationEvent.EventName,
            applicationEvent.Component,
            _redactor.Redact(applicationEvent.Outcome),
            applicationEvent.ExceptionType,
            applicationEvent.CorrelationId,
            applicationEvent.TechnicalDetails is null ? null : _redactor.Redact(applicationEvent.TechnicalDetails),
            applicationEvent.TechnicalException is null ? null : _redactor.Redact(applicationEvent.TechnicalException));
        var node = JsonSerializer.SerializeToNode(redacted, JsonOptions)!.AsObject();
        // Every line carries this instance's session id.
        node["sessionId"] = SessionId;
        return node.ToJsonString(JsonOptions);
    }

    private sealed record LogItem(ApplicationEvent? Event, TaskCompletionSource? Flushed);
}
