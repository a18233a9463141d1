/*
 * Inactivity monitor contract. StartAsync takes settings and returns a success flag. While it
 * runs, the monitor exposes its settings, the current idle duration, the last error and a
 * completion task. Events report status updates, a reached threshold, and a refused automatic
 * lock.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces
{
    /// <summary>
    /// Inactivity monitoring lifecycle and status contract.
    /// </summary>
    public interface IInactivityMonitor : IAsyncDisposable
    {
        bool IsRunning { get; }
        InactivitySettings Settings { get; }
        TimeSpan CurrentIdleDuration { get; }
        string LastError { get; }
        Task Completion { get; }

        Task<bool> StartAsync(
            InactivitySettings settings,
            CancellationToken cancellationToken = default);

        Task StopAsync(CancellationToken cancellationToken = default);
        void ResetCycle();

        event EventHandler<InactivityStatus> StatusChanged;
        event EventHandler InactivityThresholdReached;
        /// <summary>
        /// The argument is the PreLockSafetyResult for the automatic lock that was refused.
        /// </summary>
        event EventHandler<PreLockSafetyResult> AutomaticLockRefused;
    }
}
