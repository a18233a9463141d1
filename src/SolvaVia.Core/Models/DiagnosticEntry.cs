/*
 * Names one diagnostic value, defaulting to Information severity with no description.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

public sealed record DiagnosticEntry(
    string Name,
    string Value,
    DiagnosticSeverity Severity = DiagnosticSeverity.Information,
    string? Description = null);
