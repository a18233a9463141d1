/*
 * Timestamped log record of a named input-engine event, with optional detail.
 */
namespace SolvaVia.Core.Models;

public readonly record struct InputEngineLogEntry(
    DateTimeOffset Timestamp,
    string EventName,
    string? Detail = null);
