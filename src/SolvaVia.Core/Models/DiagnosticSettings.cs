/*
 * Holds immutable, range-checked settings for local diagnostic logging: a log directory, a minimum
 * event level, a queue capacity, per-file and total size caps, a retention period in days and an
 * archive count. The constructor validates every numeric argument against fixed bounds before
 * storing anything, so a constructed instance always holds in-range values. CreateDefault keeps
 * all default values and only chooses the directory.
 */
using SolvaVia.Core.Enums;
using System;
using System.IO;

namespace SolvaVia.Core.Models;

/// <summary>Configuration de l'infrastructure de diagnostic locale.</summary>
public sealed record DiagnosticSettings
{
    /// <summary>
    /// Inclusive bounds used by the constructor's checks; the byte limits work out to 256 KiB, 20
    /// MiB and 100 MiB.
    /// </summary>
    public const int MinimumQueueCapacity = 32;
    public const int MaximumQueueCapacity = 16_384;
    public const long MinimumFileSizeBytes = 256 * 1024L;
    public const long MaximumFileSizeLimitBytes = 20L * 1024L * 1024L;
    public const long MaximumTotalSizeLimitBytes = 100L * 1024L * 1024L;

    private readonly string _logDirectory;
    private readonly ApplicationEventLevel _minimumLevel;
    private readonly int _queueCapacity;
    private readonly long _maximumFileSizeBytes;
    private readonly int _retentionDays;
    private readonly int _maximumArchiveCount;
    private readonly long _maximumTotalSizeBytes;

    public DiagnosticSettings(
        string logDirectory,
        ApplicationEventLevel minimumLevel = ApplicationEventLevel.Information,
        int queueCapacity = 2048,
        long maximumFileSizeBytes = 5L * 1024L * 1024L,
        int retentionDays = 10,
        int maximumArchiveCount = 14,
        long maximumTotalSizeBytes = 50L * 1024L * 1024L)
    {
        // A null, empty or whitespace directory throws here, before any numeric check runs.
        ArgumentException.ThrowIfNullOrWhiteSpace(logDirectory);
        // Range checks are inclusive at both ends: 32 and 16384 are accepted, while 31 or 16385
        // throw.
        if (queueCapacity is < MinimumQueueCapacity or > MaximumQueueCapacity)
        {
            throw new ArgumentOutOfRangeException(nameof(queueCapacity));
        }

        if (maximumFileSizeBytes is < MinimumFileSizeBytes or > MaximumFileSizeLimitBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumFileSizeBytes));
        }

        if (retentionDays is < 1 or > 30)
        {
            throw new ArgumentOutOfRangeException(nameof(retentionDays));
        }

        if (maximumArchiveCount is < 1 or > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumArchiveCount));
        }

        // The total cap is compared with the file cap passed in the same call, so it can never be
        // smaller than one file: for example, a 5 MiB file cap with a 4 MiB total throws.
        if (maximumTotalSizeBytes < maximumFileSizeBytes
            || maximumTotalSizeBytes > MaximumTotalSizeLimitBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumTotalSizeBytes));
        }

        // A relative path is resolved against the current directory once, at construction, so
        // later working-directory changes do not move the logs.
        _logDirectory = Path.GetFullPath(logDirectory);
        _minimumLevel = minimumLevel;
        _queueCapacity = queueCapacity;
        _maximumFileSizeBytes = maximumFileSizeBytes;
        _retentionDays = retentionDays;
        _maximumArchiveCount = maximumArchiveCount;
        _maximumTotalSizeBytes = maximumTotalSizeBytes;
    }

    public string LogDirectory => _logDirectory;
    public ApplicationEventLevel MinimumLevel => _minimumLevel;
    public int QueueCapacity => _queueCapacity;
    public long MaximumFileSizeBytes => _maximumFileSizeBytes;
    public int RetentionDays => _retentionDays;
    public int MaximumArchiveCount => _maximumArchiveCount;
    public long MaximumTotalSizeBytes => _maximumTotalSizeBytes;

    public static DiagnosticSettings CreateDefault()
    {
        // When the local application data folder cannot be resolved, the temp path is used
        // instead, and logs go to <base>/SolvaVia/Logs.
        string localApplicationData = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData);
        if (string.IsNullOrWhiteSpace(localApplicationData))
        {
            localApplicationData = Path.GetTempPath();
        }

        return new DiagnosticSettings(
            Path.Combine(localApplicationData, "SolvaVia", "Logs"));
    }
}
