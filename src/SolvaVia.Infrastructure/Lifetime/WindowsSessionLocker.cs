/*
 * Asks Windows through the user32 LockWorkStation call to lock the session; true means the lock
 * request was accepted, since the lock itself happens asynchronously.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using SolvaVia.Core.Interfaces;

namespace SolvaVia.Infrastructure.Lifetime;

/// <summary>Locks the Windows session (LockWorkStation).</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsSessionLocker : IWindowsSessionLocker
{
    public bool TryLock() => LockWorkStation();

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool LockWorkStation();
}
