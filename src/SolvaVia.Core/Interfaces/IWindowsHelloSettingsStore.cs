/*
 * Loads WindowsHelloSettings wrapped in a read result, and saves bare settings.
 */
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface IWindowsHelloSettingsStore
{
    Task<WindowsHelloSettingsReadResult> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(WindowsHelloSettings settings, CancellationToken cancellationToken = default);
}
