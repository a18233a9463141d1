/*
 * Attempts a lock synchronously and returns a bool.
 */
namespace SolvaVia.Core.Interfaces;

public interface IWindowsSessionLocker
{
    bool TryLock();
}
