/*
 * Reads the Windows Hello settings into a result that tells apart five cases: missing, loaded,
 * unsupported version, corrupted and unavailable. Callers can therefore branch on the outcome
 * instead of catching exceptions. Saving writes the whole record through AtomicJsonFile.
 */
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
        // The configured path is used as given; it is not resolved to an absolute path.
        _filePath = configuration.SettingsFilePath;
    }

    public async Task<WindowsHelloSettingsReadResult> LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var settings = await AtomicJsonFile.ReadIfExistsAsync<WindowsHelloSettings>(_filePath, cancellationToken).ConfigureAwait(false);
            // Only an exact ConfigurationVersion match succeeds. Both an older and a newer version
            // give UnsupportedVersion.
            return settings is null ? WindowsHelloSettingsReadResult.Missing()
                : settings.ConfigurationVersion == WindowsHelloSettings.CurrentConfigurationVersion ? WindowsHelloSettingsReadResult.Success(settings)
                : WindowsHelloSettingsReadResult.UnsupportedVersion("WINDOWS_HELLO_SETTINGS_VERSION");
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException)
        {
            // A file that exists but cannot be parsed is reported as corrupted, with a fixed code.
            return WindowsHelloSettingsReadResult.Corrupted("WINDOWS_HELLO_SETTINGS_CORRUPTED");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The message carries only the exception type name, for example IOException, and not
            // the exception text.
            return WindowsHelloSettingsReadResult.Unavailable(exception.GetType().Name);
        }
    }

    public Task SaveAsync(WindowsHelloSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return AtomicJsonFile.WriteAsync(_filePath, settings, cancellationToken);
    }
}
