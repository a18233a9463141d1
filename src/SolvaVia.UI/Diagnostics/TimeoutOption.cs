using System;

namespace SolvaVia.UI.Diagnostics;

/// <summary>
/// Callback-timeout preset.
///
/// The Label is the user-visible string; the TimeSpan is the duration
/// passed to the service callback timeout.
/// </summary>
public sealed record TimeoutOption(string Label, TimeSpan Duration)
{
    /// <summary>
    /// Overrides the record's generated member dump so lists display just the label.
    /// </summary>
    public override string ToString() => Label;
}
