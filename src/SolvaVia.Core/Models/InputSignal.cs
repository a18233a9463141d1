/*
 * Immutable value holding one input event's kind, time, native message code and flags.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

public readonly record struct InputSignal(
    InputSignalKind Kind,
    DateTimeOffset Timestamp,
    uint NativeMessage,
    bool IsInjected,
    bool IsSystemShortcut = false,
    uint InputCode = 0);
