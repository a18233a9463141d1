using System.Collections.Generic;

namespace SolvaVia.Core.Interfaces;

/// <summary>
/// Pure redaction utility for diagnostics, support reports and logs.
/// It has no dependency on presentation, storage, WinUI or inactivity code.
/// </summary>
public interface IDiagnosticRedactor
{
    /// <summary>
    /// Both overloads take and return strings, so redacted output keeps the shape of the input.
    /// </summary>
    string Redact(string value);
    IReadOnlyDictionary<string, string> Redact(IReadOnlyDictionary<string, string> values);
    string NormalizeException(System.Exception exception);
}
