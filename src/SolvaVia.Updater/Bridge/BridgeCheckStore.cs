/*
 * Persists when the channel was last checked and which version the owner put off. From that state
 * it decides whether a check is due and whether a version is still deferred.
 */
using System.Text.Json;

namespace SolvaVia.Updater.Bridge;

public sealed record BridgeCheckState(DateTimeOffset? LastCheck = null, string? DeferredVersion = null, DateTimeOffset? DeferUntil = null);

/// <summary>The last channel check and the owner's deferral (<c>check-state.json</c>).</summary>
public sealed class BridgeCheckStore
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);
    private readonly string _path;

    public BridgeCheckStore(string path) => _path = path;

    public BridgeCheckState Read()
    {
        // A missing file, a JSON null or malformed JSON each yield an empty state, which IsDue
        // reads as due. I/O errors still propagate.
        try { return File.Exists(_path) ? JsonSerializer.Deserialize<BridgeCheckState>(File.ReadAllText(_path)) ?? new() : new(); }
        catch (JsonException) { return new(); }
    }

    public void Save(BridgeCheckState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(state));
        File.Move(_path + ".tmp", _path, overwrite: true);
    }

    public static bool IsDue(BridgeCheckState state, DateTimeOffset now) =>
        state.LastCheck is not { } last || now - last >= CheckInterval;

    /// <summary>
    /// A null DeferUntil makes the lifted comparison false, so a version named without an end time
    /// is not deferred.
    /// </summary>
    public static bool IsDeferred(BridgeCheckState state, string version, DateTimeOffset now) =>
        state.DeferredVersion == version && state.DeferUntil > now;
}
