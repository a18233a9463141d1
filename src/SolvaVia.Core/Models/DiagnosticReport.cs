using SolvaVia.Core.Enums;
using System;
using System.Collections.Generic;

namespace SolvaVia.Core.Models;

/// <summary>Section structurée d'un diagnostic.</summary>
public sealed record DiagnosticSection(
    string Name,
    IReadOnlyList<DiagnosticEntry> Entries);

/// <summary>Rapport anonymisé destiné au support.</summary>
public sealed record DiagnosticReport(
    DateTimeOffset GeneratedAtUtc,
    string ApplicationVersion,
    string ExportCorrelationId,
    IReadOnlyList<DiagnosticSection> Sections,
    string PrivacyNotice);
