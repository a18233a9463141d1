/*
 * Locks the Windows session asynchronously and reports success as a bool.
 */
namespace SolvaVia.Core.Interfaces;

public interface IWindowsSessionLockService
{
    Task<bool> LockWindowsAsync(CancellationToken cancellationToken = default);
}
