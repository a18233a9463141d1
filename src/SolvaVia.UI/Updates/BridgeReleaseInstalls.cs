/*
 * Provides the pieces that guard and test a bridge-style update apply. BridgeSafeState decides
 * from a protection snapshot whether applying may proceed. BridgeApplyGate keeps that decision
 * across an apply: Begin arms it, Observe is fed each new snapshot, CanCommit gives the final
 * answer, and Cancel disarms it. BridgeTestEnvironment builds the bridge layout next to the
 * running install. It also answers the health-probe and restart command lines by writing marker
 * files into the updates folder. BridgeTestStartupRegistration adds or removes a per-user Run
 * entry, but only for a release-preparation layout.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;
using SolvaVia.Updater.Bridge;

namespace SolvaVia.UI.Updates;

public static class BridgeSafeState
{
    /// <summary>
    /// All four conditions must hold: an Active state with no run in progress, no transition and no
    /// recorded error. A snapshot that is Active but transitioning is refused.
    /// </summary>
    public static bool Allows(ProtectionRuntimeSnapshot state) =>
        state.OfficialState is ProtectionState.Active && !state.IsRunning && !state.IsTransitioning && state.Error is null;
}

public sealed class BridgeApplyGate
{
    /// <summary>
    /// This lock guards both flags, so the three checks in Begin, Observe and CanCommit never see
    /// them half-updated.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// This flag is set by Begin only when the state was acceptable at that moment, and it is
    /// cleared by Cancel.
    /// </summary>
    private bool _pending;
    /// <summary>
    /// This flag latches once any snapshot observed while pending fails the check. Only Begin
    /// clears it again.
    /// </summary>
    private bool _unsafe;

    public bool Begin(ProtectionRuntimeSnapshot snapshot, bool overlayVisible)
    {
        lock (_sync)
        {
            // The unsafe flag is reset even when the gate is not armed, so an old failure never
            // carries into a new attempt.
            _unsafe = false;
            return _pending = BridgeSafeState.Allows(snapshot) && !overlayVisible;
        }
    }

    public void Observe(ProtectionRuntimeSnapshot snapshot)
    {
        lock (_sync)
        {
            // Snapshots that arrive while the gate is not pending are ignored. One bad snapshot is
            // enough to block the commit, even if the state later recovers.
            if (_pending && !BridgeSafeState.Allows(snapshot)) _unsafe = true;
        }
    }

    public bool CanCommit(ProtectionRuntimeSnapshot snapshot, bool overlayVisible)
    {
        // The current state is checked again here, because a passing state at Begin plus no bad
        // observations is not enough on its own.
        lock (_sync)
            return _pending && !_unsafe && BridgeSafeState.Allows(snapshot) && !overlayVisible;
    }

    public void Cancel()
    {
        lock (_sync) _pending = false;
    }
}

internal static class BridgeTestEnvironment
{
    public static UpdateChannelConfiguration UpdateConfiguration { get; } = UpdateBuildConfiguration.Current;

    /// <summary>
    /// AppContext.BaseDirectory usually ends with a separator, and trimming it makes GetParent step
    /// up one level. For example, C:\App\current\ becomes C:\App\current, whose parent C:\App is
    /// the root.
    /// </summary>
    public static BridgeLayout Layout { get; } = new(
        Directory.GetParent(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar))!.FullName,
        UpdateConfiguration);

    /// <summary>
    /// Single throws if the metadata key is missing or appears more than once.
    /// </summary>
    public static string Version => typeof(App).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(a => a.Key == "ReleaseBridgeVersion")
        .Value!;
    public static string Data(string name) => Layout.Data(name);
    /// <summary>
    /// This is the instance id, a hyphen, and the first 12 uppercase hex characters of the SHA-256
    /// of the layout root. Two installs in different folders therefore get different values.
    /// </summary>
    public static string Instance => UpdateConfiguration.InstanceId + "-" + Convert.ToHexString(
        SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Layout.Root))).Substring(0, 12);

    public static bool HandleProbe(string[] args)
    {
        // Only exactly two arguments are accepted: the probe flag and a 32-hex-digit GUID with no
        // hyphens. Anything else returns false and leaves nothing written.
        if (args.Length != 2 || args[0] != "--bridge-health-probe" || !Guid.TryParseExact(args[1], "N", out _))
            return false;
        SolvaVia.Updater.Bridge.BridgePolicy.Version(Version);
        foreach (string name in new[]
        {
            "SolvaVia.Core", "SolvaVia.Services", "SolvaVia.Security",
            "SolvaVia.Infrastructure", "SolvaVia.Updater"
        }) System.Reflection.Assembly.Load(name);
        // The health file is written last, after the version check and the assembly loads. If
        // either of those throws, no health file appears.
        Directory.CreateDirectory(Layout.Updates);
        File.WriteAllText(Path.Combine(Layout.Updates, "health-" + args[1]), Version);
        return true;
    }

    public static void Ready(string[] args)
    {
        try
        {
            // Any failure here, including a missing updates folder, is swallowed so that startup
            // continues.
            if (args.Length == 2 && args[0] == "--bridge-restart" && Guid.TryParseExact(args[1], "N", out _))
                File.WriteAllText(Path.Combine(Layout.Updates, "ready-" + args[1]), Version);
        }
        catch { }
    }
}

internal sealed class BridgeTestStartupRegistration : IStartupRegistrationService
{
    private const string ValueName = "SolvaVia.ReleasePreparation.R1";

    public Task SetEnabledAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A layout that is not in release preparation returns without touching the registry.
        if (!BridgeTestEnvironment.Layout.IsReleasePreparation) return Task.CompletedTask;
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Run", true)
            ?? throw new IOException("STARTUP_REGISTRATION_UNAVAILABLE");
        // The value quotes the executable path inside the Current folder and appends --autostart.
        // Passing false to DeleteValue means a missing value does not throw.
        if (enabled)
            key.SetValue(ValueName, "\"" + Path.Combine(
                BridgeTestEnvironment.Layout.Current, "SolvaVia.exe") + "\" --autostart");
        else key.DeleteValue(ValueName, false);
        return Task.CompletedTask;
    }
}
