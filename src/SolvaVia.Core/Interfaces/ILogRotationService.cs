using System.Threading;
using System.Threading.Tasks;
using System;

namespace SolvaVia.Core.Interfaces
{
    /// <summary>
    /// Decides, preserves and opens diagnostic log files without presentation or
    /// security concerns.
    /// </summary>
    public interface ILogRotationService
    {
        /// <summary>
        /// Time is passed in rather than read from a clock, so the caller decides what now is.
        /// incomingBytes is the size about to be written.
        /// </summary>
        Task<bool> RotateIfRequiredAsync(
            string activeFilePath,
            DateTimeOffset currentUtc,
            long incomingBytes,
            CancellationToken cancellationToken = default);
    }
}
