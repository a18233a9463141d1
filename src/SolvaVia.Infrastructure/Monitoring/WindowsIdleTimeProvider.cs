using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Infrastructure.Monitoring;

/// <summary>
/// Idle time of the current session: the tick count now less the tick of the last input
/// (GetLastInputInfo), both taken on the 32-bit tick so the difference survives its wrap.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsIdleTimeProvider : IIdleTimeProvider
{
    public IdleTimeResult GetIdleTime()
    {
        // The size field must hold the struct size (8 bytes), or the call fails.
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        if (!GetLastInputInfo(ref info))
            return IdleTimeResult.Failure($"GetLastInputInfo:{Marshal.GetLastPInvokeError()}");

        // Truncating the 64-bit tick matches the 32-bit dwTime, and the unchecked subtraction
        // survives the wrap. For example, now 0x00000010 minus last 0xFFFFFFF0 gives 0x20, which
        // is 32 ms.
        var elapsed = unchecked((uint)GetTickCount64() - info.Time);
        return IdleTimeResult.Success(TimeSpan.FromMilliseconds(elapsed));
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetLastInputInfo(ref LastInputInfo plii);

    [DllImport("kernel32.dll")]
    private static extern ulong GetTickCount64();

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }
}
