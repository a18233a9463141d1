/*
 * Lock coordinator contract: configure with inactivity settings, start and stop, lock on demand,
 * and step through begin, cancel and complete of authentication. It raises StateChanged with the
 * new ProtectionState and a separate LockTriggered event.
 */
using System;

namespace SolvaVia.Core.Interfaces
{
    using Enums;

    /// <summary>
    /// Main behavioral orchestrator connecting inactivity monitoring,
    /// overlay presentation, and authenticated unlock operations.
    /// </summary>
    public interface ILockCoordinator
    {
        ProtectionState CurrentState { get; }
        bool IsRunning { get; }
        bool IsInterceptorInstalled { get; }

        void Configure(Models.InactivitySettings settings);
        void Start();
        void Stop();

        /// <summary>
        /// Returns a bool telling whether the immediate lock request was taken.
        /// </summary>
        bool TryLockNow();
        void BeginAuthenticationAttempt();
        void CancelAuthenticationAttempt();
        void CompleteAuthenticatedUnlock();

        event EventHandler<ProtectionState> StateChanged;
        event EventHandler LockTriggered;
    }
}
