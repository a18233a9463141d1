using System.ComponentModel;
using System.Diagnostics;
using SolvaVia.Updater.Resilience;

// launcher\SolvaVia.Launcher.exe: starts the version that activation.json names (or its last known good)
// with the arguments it was given; exits 1 with the resolver's diagnostic when none can start.
string root = Directory.GetParent(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))!.FullName;
// With BaseDirectory "C:\App\launcher\", the trim gives "C:\App\launcher" and root becomes
// "C:\App".
var failed = new HashSet<string>();
// Each failed start adds one path to the failed set, which the check below treats as missing.
while (true)
{
    // A version whose SolvaVia.exe exists but cannot start counts as missing: the resolver offers the next one.
    LauncherResolution resolution = LauncherResolver.Resolve(root, path => !failed.Contains(path) && File.Exists(path));
    if (resolution.Decision == LauncherDecision.CannotStart)
    {
        Console.Error.WriteLine(resolution.Diagnostic);
        return 1;
    }
    // Runs inside the version's folder, so relative paths resolve there.
    var start = new ProcessStartInfo(resolution.ExecutablePath)
    {
        UseShellExecute = false,
        WorkingDirectory = Path.GetDirectoryName(resolution.ExecutablePath)!,
    };
    foreach (string argument in args) start.ArgumentList.Add(argument);
    try
    {
        using Process? started = Process.Start(start);
        // Exit 0 means a process was started, not that it ran; the launcher does not wait.
        return started is null ? 1 : 0;
    }
    catch (Win32Exception exception)
    {
        Console.Error.WriteLine(exception.Message);
        failed.Add(resolution.ExecutablePath);
    }
}
