namespace SolvaVia.Core.Interfaces
{
    using Models;

    /// <summary>
    /// Normalized containment for the Windows current-session idle API.
    /// </summary>
    public interface IIdleTimeProvider
    {
        /// <summary>
        /// Returns a result value rather than a TimeSpan, so an API failure can be reported without
        /// throwing.
        /// </summary>
        IdleTimeResult GetIdleTime();
    }
}
