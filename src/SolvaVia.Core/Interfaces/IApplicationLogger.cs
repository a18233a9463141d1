/*
 * Extends event writing and async disposal with session and directory identity, the effective
 * minimum level, a dropped-event count and a degraded flag. It also provides a detailed-logging
 * switch limited to a given duration, plus flushing and clearing.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SolvaVia.Core.Interfaces
{
    using SolvaVia.Core.Enums;

    /// <summary>
    /// Durable, non-blocking application logging service with explicit shutdown,
    /// flush and bounded detailed-logging controls.
    /// </summary>
    public interface IApplicationLogger : IApplicationEventLogger, System.IAsyncDisposable
    {
        string LogDirectory { get; }
        string SessionId { get; }
        ApplicationEventLevel EffectiveMinimumLevel { get; }
        /// <summary>
        /// Read together with IsDegraded to tell whether logged data may be incomplete.
        /// </summary>
        long DroppedEventCount { get; }
        bool IsDegraded { get; }

        /// <summary>
        /// The duration bounds how long detailed logging stays on; DisableDetailedLogging turns it
        /// off sooner.
        /// </summary>
        void EnableDetailedLogging(System.TimeSpan duration);
        void DisableDetailedLogging();
        Task FlushAsync(CancellationToken cancellationToken = default);
        Task<int> ClearAsync(CancellationToken cancellationToken = default);
    }
}
