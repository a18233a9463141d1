using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

/// <summary>
/// CompletedUtc is set whether or not the test succeeded.
/// </summary>
public sealed record ProtectionTestResult(
    ProtectionTestScenario Scenario,
    bool Succeeded,
    DateTimeOffset CompletedUtc,
    string Message);
