namespace SolvaVia.Core.Enums
{
    /// <summary>
    /// Diagnostic severity without any user-facing text or presentation coupling.
    /// </summary>
    public enum DiagnosticSeverity
    {
        /// <summary>
        /// Information is zero and the members follow in declared order, so Warning is 1, Error is
        /// 2 and Critical is 3.
        /// </summary>
        Information = 0,
        Warning,
        Error,
        Critical
    }
}
