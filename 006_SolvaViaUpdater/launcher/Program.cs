using System.Diagnostics;
using SolvaVia.Updater.Resilience;

// launcher\SolvaVia.Launcher.exe: starts the version that activation.json names (or its last known good)
// with the arguments it was given; exits 1 with the resolver's diagnostic when none can start.
string root = Directory.GetParent(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))!.FullName;
LauncherResolution resolution = LauncherResolver.Resolve(root);
if (resolution.Decision == LauncherDecision.CannotStart)
{
    Console.Error.WriteLine(resolution.Diagnostic);
    return 1;
}
var start = new ProcessStartInfo(resolution.ExecutablePath)
{
    UseShellExecute = false,
    WorkingDirectory = Path.GetDirectoryName(resolution.ExecutablePath)!,
};
foreach (string argument in args) start.ArgumentList.Add(argument);
using Process? started = Process.Start(start);
return started is null ? 1 : 0;
