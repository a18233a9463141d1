/*
 * Turns launch at sign-in on or off by adding or removing a SolvaVia value under the current
 * user's Run key.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;
using SolvaVia.Core.Interfaces;

namespace SolvaVia.Infrastructure.Startup;

/// <summary>
/// Starts SolvaVia with the Windows session through the current user's Run key, with the
/// <c>--autostart</c> argument that the launch-mode parser reads.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsStartupRegistrationService : IStartupRegistrationService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "SolvaVia";
    private readonly string _executablePath;

    public WindowsStartupRegistrationService(string? executablePath = null)
    {
        // Without an explicit path, the running process's executable is used; if neither is known,
        // construction fails.
        _executablePath = executablePath ?? Environment.ProcessPath
            ?? throw new InvalidOperationException("STARTUP_EXECUTABLE_UNKNOWN");
    }

    public Task SetEnabledAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, true)
            ?? throw new IOException("STARTUP_REGISTRATION_UNAVAILABLE");
        // The path is quoted so that spaces survive, giving e.g. "C:\Tools\app.exe" --autostart.
        // Deleting passes false, so a missing value is not an error.
        if (enabled) key.SetValue(ValueName, "\"" + _executablePath + "\" --autostart");
        else key.DeleteValue(ValueName, false);
        return Task.CompletedTask;
    }
}
