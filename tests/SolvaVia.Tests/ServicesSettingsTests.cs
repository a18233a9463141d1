/*
 * Checks the settings service across restarts on a real JSON file in a per-test temporary folder.
 * Each StartAsync builds a new service over a new repository at the same path, so settings carry
 * over only through the file. One test goes through first run, save with its change event, reload,
 * recovery from a corrupt file, and migration of an older version-2 record.
 */
using System.Text.Json;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Models;
using SolvaVia.Infrastructure.Settings;
using SolvaVia.Services.Settings;

namespace SolvaVia.Tests;

public sealed class ServicesSettingsTests : IDisposable
{
    /// <summary>
    /// The temporary root is deleted in Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("solvavia-settings-").FullName;

    private string FilePath => Path.Combine(_root, "settings.json");

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private async Task<SettingsService> StartAsync()
    {
        // A new repository on each start, so nothing cached in memory can carry over between
        // starts.
        var service = new SettingsService(new JsonSettingsRepository(FilePath));
        await service.InitializeAsync();
        return service;
    }

    [Fact]
    public async Task Settings_AreSavedReadBackRecoveredAndMigrated()
    {
        var first = await StartAsync();
        // No file exists yet, so the service asks for first-run setup.
        Assert.Equal(SettingsServiceStatus.FirstRunRequired, first.Status);
        SettingsChangedEventArgs? changed = null;
        first.SettingsChanged += (_, args) => changed = args;
        // The handler records the last event, which must carry the new ten-minute delay.
        Assert.True((await first.SaveAsync(first.Current.With(inactivityDelay: TimeSpan.FromMinutes(10), firstRunCompleted: true))).IsSuccess);
        Assert.Equal(TimeSpan.FromMinutes(10), changed?.Current.InactivityDelay);

        var second = await StartAsync();
        Assert.Equal(SettingsServiceStatus.Ready, second.Status);
        Assert.Equal(TimeSpan.FromMinutes(10), second.Current.InactivityDelay);

        // Invalid JSON is expected to come back as Recovered with default values.
        File.WriteAllText(FilePath, "{ not json");
        var recovered = await StartAsync();
        Assert.Equal(SettingsServiceStatus.Recovered, recovered.Status);
        Assert.Equal(ApplicationSettings.CreateDefault().InactivityDelay, recovered.Current.InactivityDelay);

        // A version-2 record with a five-minute delay stored as ticks. It is written with web
        // (camelCase) serializer defaults.
        var older = new SettingsRecord(SettingsVersion.V2, TimeSpan.FromMinutes(5).Ticks, true, false, true, false, true, true);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(older, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        var migrated = await StartAsync();
        Assert.Equal(SettingsServiceStatus.Ready, migrated.Status);
        Assert.Equal(TimeSpan.FromMinutes(5), migrated.Current.InactivityDelay);
        // The opacity field is absent from the version-2 record, so it takes the default after
        // migration.
        Assert.Equal(ApplicationSettings.DefaultOverlayOpacityPercent, migrated.Current.OverlayOpacityPercent);
        // Migration also rewrites the file at the current version, read back here through a
        // separate repository.
        Assert.Equal(SettingsVersion.Current, (await new JsonSettingsRepository(FilePath).LoadAsync()).Record?.Version);
    }
}
