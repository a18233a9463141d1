/*
 * Maps command-line arguments to a launch mode: WindowsStartup if any argument equals the startup
 * switch, ignoring case, otherwise Manual.
 */
namespace SolvaVia.Services.Lifetime;

using SolvaVia.Core.Enums;

public static class ApplicationLaunchModeParser
{
    public const string WindowsStartupArgument = "--autostart";

    public static ApplicationLaunchMode Parse(IEnumerable<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);

        // Example: {"--AUTOSTART", "x"} gives WindowsStartup, and an empty sequence gives Manual.
        return arguments.Any(argument =>
            string.Equals(argument, WindowsStartupArgument, StringComparison.OrdinalIgnoreCase))
            ? ApplicationLaunchMode.WindowsStartup
            : ApplicationLaunchMode.Manual;
    }
}
