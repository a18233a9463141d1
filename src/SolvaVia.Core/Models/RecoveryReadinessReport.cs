using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

/// <summary>
/// Critical issues and warnings are kept apart; either list may be empty.
/// </summary>
public sealed record RecoveryReadinessReport(
    RecoveryReadinessStatus Status,
    bool PolicyCanBeSatisfied,
    bool HasRecoveryPath,
    DateTimeOffset EvaluatedAtUtc,
    IReadOnlyList<string> CriticalIssues,
    IReadOnlyList<string> Warnings);
