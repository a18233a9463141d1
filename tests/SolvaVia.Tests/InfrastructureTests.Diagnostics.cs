/*
 * Runs one application logger through its whole life. A warning with a sensitive message and
 * sensitive technical details is written, and a debug event is turned away. The log is flushed and
 * its single line is checked for redaction. The log folder is then exported into a zip with a
 * report and a summary, and finally cleared. The order matters: the export must find the log file,
 * and ClearAsync must still have it to delete.
 */
using System.IO.Compression;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Models;
using SolvaVia.Infrastructure.Diagnostics;
using SolvaVia.Services.Diagnostics;

namespace SolvaVia.Tests;

public sealed partial class InfrastructureTests
{
    [Fact]
    public async Task Logs_AreWrittenRedacted_Exported_AndCleared()
    {
        var logDirectory = Path.Combine(_root, "Logs");
        // The redactor gets the user name and home path that must vanish from every written line.
        await using var logger = new ApplicationLogger(
            new DiagnosticSettings(logDirectory),
            new DiagnosticRedactor("alice", "/home/alice"));
        Assert.True(await logger.WriteAsync(new ApplicationEvent(
            DateTimeOffset.UtcNow, ApplicationEventLevel.Warning, "SettingsSaved", "Tests", "Saved /home/alice/notes.txt",
            technicalDetails: new Dictionary<string, string> { ["password"] = "hunter2", ["contact"] = "alice@example.com" })));
        // With these default DiagnosticSettings a Debug event is refused, so WriteAsync reports
        // false and nothing reaches disk.
        Assert.False(await logger.WriteAsync(new ApplicationEvent(
            DateTimeOffset.UtcNow, ApplicationEventLevel.Debug, "Detail", "Tests", "Ignored")));
        await logger.FlushAsync();

        // Assert.Single over every line of every file proves the refused Debug event left nothing
        // behind.
        var line = Assert.Single(Directory.GetFiles(logDirectory).SelectMany(File.ReadAllLines));
        Assert.Contains("SettingsSaved", line);
        // The home-path prefix becomes the %USERPROFILE% token and the rest of the path is kept.
        Assert.Contains("%USERPROFILE%/notes.txt", line);
        Assert.Contains("[email]", line);
        Assert.DoesNotContain("hunter2", line);
        Assert.DoesNotContain("alice", line);

        var collector = new DiagnosticCollector([]);
        var exportPath = Path.Combine(_root, "diagnostic.zip");
        var export = await new DiagnosticExportService(collector, logger).ExportAsync(exportPath, await collector.CollectAsync());
        Assert.True(export.IsSuccess);
        Assert.Equal(1, export.IncludedLogCount);
        using (var archive = ZipFile.OpenRead(exportPath))
        {
            Assert.Contains(archive.Entries, entry => entry.FullName == "report.json");
            Assert.Contains(archive.Entries, entry => entry.FullName == "summary.txt");
            Assert.Contains(archive.Entries, entry => entry.FullName.StartsWith("logs/application-", StringComparison.Ordinal));
        }

        // ClearAsync returns how many log files it deleted, here the one file just exported.
        Assert.Equal(1, await logger.ClearAsync());
        Assert.Empty(Directory.GetFiles(logDirectory));
    }
}
