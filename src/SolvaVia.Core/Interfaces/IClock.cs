using System.Threading.Tasks;
using System.Threading;

namespace SolvaVia.Core.Interfaces
{
    /// <summary>
    /// Testable clock and timing abstraction used by coordinators and monitors.
    /// </summary>
    public interface IClock
    {
        /// <summary>UTC wall-clock time supplied by the implementation.</summary>
        System.DateTimeOffset UtcNow { get; }

        /// <summary>Monotonic timestamp represented as Stopwatch ticks.</summary>
        long Timestamp { get; }

        /// <summary>Returns a non-negative high-resolution elapsed interval.</summary>
        System.TimeSpan GetElapsedTime(long startingTimestamp);

        /// <summary>Official cancellable delay operation.</summary>
        Task DelayAsync(System.TimeSpan delay, CancellationToken cancellationToken = default);
    }
}
