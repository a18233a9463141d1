/*
 * Timestamped input-engine signal of a given kind, with an optional diagnostic code.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

public readonly record struct InputEngineSignal(
    InputEngineSignalKind Kind,
    DateTimeOffset Timestamp,
    string? DiagnosticCode = null);
