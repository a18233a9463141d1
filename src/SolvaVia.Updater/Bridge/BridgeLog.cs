/*
 * Appends one JSON object per line for each event, holding the UTC time, the event name, an
 * optional detail and the writing process id.
 */
using System.Text.Json;

namespace SolvaVia.Updater.Bridge;

/// <summary>Append-only JSON Lines journal of the update bridge (app: <c>update.log.jsonl</c>, host: <c>updater.log.jsonl</c>).</summary>
public sealed class BridgeLog
{
    private readonly string _path;
    private readonly object _sync = new();

    public BridgeLog(string path) => _path = path;

    public void Write(string eventName, string? detail = null)
    {
        string line = JsonSerializer.Serialize(new { at = DateTimeOffset.UtcNow, @event = eventName, detail, pid = Environment.ProcessId });
        // The lock keeps each append whole within this instance only. It does not coordinate with
        // other instances or processes.
        lock (_sync)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.AppendAllText(_path, line + Environment.NewLine);
        }
    }
}
