/*
 * Exposes the current Windows Hello settings, availability and an in-progress flag, with refresh,
 * enable, disable and verify operations; disposal is async.
 */
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface IWindowsHelloService : IAsyncDisposable
{
    WindowsHelloSettings CurrentSettings { get; }

    WindowsHelloAvailability CurrentAvailability { get; }

    bool IsVerificationInProgress { get; }

    Task<WindowsHelloAvailability> RefreshAvailabilityAsync(
        CancellationToken cancellationToken = default);

    Task<WindowsHelloActivationResult> EnableAsync(
        CancellationToken cancellationToken = default);

    Task DisableAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes no message, unlike the adapter's RequestVerificationAsync, so any prompt text comes
    /// from the implementation.
    /// </summary>
    Task<WindowsHelloVerificationResult> VerifyAsync(
        CancellationToken cancellationToken = default);
}
