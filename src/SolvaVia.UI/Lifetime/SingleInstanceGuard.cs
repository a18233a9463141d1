/*
 * Grants one guard per logon session through a named mutex in the Local namespace; the caller gets
 * null when another instance already holds it, and disposing the guard releases the mutex.
 */
namespace SolvaVia.UI.Lifetime;

public sealed class SingleInstanceGuard : IDisposable
{
    private const string MutexName = @"Local\SolvaVia.SingleInstance";
    private readonly Mutex _mutex;

    private SingleInstanceGuard(Mutex mutex)
    {
        _mutex = mutex;
    }

    public static SingleInstanceGuard? TryAcquire()
    {
        var mutex = new Mutex(initiallyOwned: true, MutexName, out var createdNew);
        if (createdNew)
            return new SingleInstanceGuard(mutex);

        mutex.Dispose();
        return null;
    }

    public void Dispose()
    {
        // ReleaseMutex must run on the thread that called TryAcquire, since that thread owns the
        // mutex.
        _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
