using System.Text.Json;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;
using SolvaVia.Infrastructure.Storage;

namespace SolvaVia.Infrastructure.WindowsHello;

/// <summary>The owner's Windows Hello choice as JSON in the configured file (windows-hello.dat by default).</summary>
public sealed class WindowsHelloSettingsStore : IWindowsHelloSettingsStore
{
    private readonly string _filePath;

    public WindowsHelloSettingsStore(WindowsHelloConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        _filePath = configuration.SettingsFilePath;
    }

    public async Task<WindowsHelloSettingsReadResult> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_filePath))
        {
            return WindowsHelloSettingsReadResult.Missing();
        }

        try
        {
            var settings = await AtomicJsonFile.ReadAsync<WindowsHelloSettings>(_filePath, cancellationToken).ConfigureAwait(false);
            if (settings is null)
            {
                return WindowsHelloSettingsReadResult.Corrupted("WINDOWS_HELLO_SETTINGS_EMPTY");
            }

            return settings.ConfigurationVersion == WindowsHelloSettings.CurrentConfigurationVersion
                ? WindowsHelloSettingsReadResult.Success(settings)
                : WindowsHelloSettingsReadResult.UnsupportedVersion("WINDOWS_HELLO_SETTINGS_VERSION");
        }
        catch (JsonException)
        {
            return WindowsHelloSettingsReadResult.Corrupted("WINDOWS_HELLO_SETTINGS_CORRUPTED");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return WindowsHelloSettingsReadResult.Unavailable(exception.GetType().Name);
        }
    }

    public Task SaveAsync(WindowsHelloSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return AtomicJsonFile.WriteAsync(_filePath, settings, cancellationToken);
    }
}
