/*
 * Checks Windows Hello availability and requests a verification with a prompt message string; both
 * calls are async and cancellable.
 */
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface IWindowsHelloPlatformAdapter
{
    Task<WindowsHelloAvailability> CheckAvailabilityAsync(CancellationToken cancellationToken = default);

    Task<WindowsHelloVerificationResult> RequestVerificationAsync(
        string message,
        CancellationToken cancellationToken = default);
}
