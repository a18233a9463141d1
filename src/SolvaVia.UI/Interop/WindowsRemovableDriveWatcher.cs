/*
 * Creates a hidden window whose message hook reads device-change broadcasts, keeps only volume
 * arrivals and completed removals that are not network volumes, and raises one event per drive
 * letter in the message's unit mask. Start and Stop can each be called again without effect;
 * handlers run on the thread that called Start, whose message loop serves the window.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;
using SolvaVia.Core.Interfaces;

namespace SolvaVia.UI.Interop;

/// <summary>
/// Reports volumes that Windows mounts or removes (WM_DEVICECHANGE, DBT_DEVTYP_VOLUME) as drive
/// roots such as <c>E:\</c>. The window is a hidden top-level one: Windows broadcasts volume
/// changes only to top-level windows, not to message-only ones.
/// </summary>
public sealed class WindowsRemovableDriveWatcher : IRemovableDriveWatcher, IDisposable
{
    private const int WmDeviceChange = 0x0219;
    private const int DbtDeviceArrival = 0x8000;
    private const int DbtDeviceRemoveComplete = 0x8004;
    private const int DbtDevTypeVolume = 2;
    private const short DbtfNet = 0x0002;
    private HwndSource? _source;

    public event EventHandler<string>? DriveArrived;

    public event EventHandler<string>? DriveRemoved;

    public void Start()
    {
        if (_source is not null) return;
        _source = new HwndSource(new HwndSourceParameters("SolvaVia.RemovableDriveWatcher") { WindowStyle = 0, Width = 0, Height = 0 });
        _source.AddHook(WndProc);
    }

    public void Stop()
    {
        if (_source is null) return;
        _source.RemoveHook(WndProc);
        _source.Dispose();
        _source = null;
    }

    public void Dispose() => Stop();

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        var change = (int)wParam;
        if (msg != WmDeviceChange || lParam == 0 || change is not (DbtDeviceArrival or DbtDeviceRemoveComplete)) return 0;
        // Offsets follow DEV_BROADCAST_VOLUME: device type at 4, unit mask at 12, flags at 16.
        if (Marshal.ReadInt32(lParam, 4) != DbtDevTypeVolume || (Marshal.ReadInt16(lParam, 16) & DbtfNet) != 0) return 0;
        var unitMask = (uint)Marshal.ReadInt32(lParam, 12);
        // Bit n of the mask is the drive letter n places after A: a mask of 0x14 sets bits 2 and 4
        // and reports C:\ and E:\.
        for (var unit = 0; unit < 26; unit++)
        {
            if ((unitMask & (1u << unit)) == 0) continue;
            var root = $"{(char)('A' + unit)}:\\";
            (change == DbtDeviceArrival ? DriveArrived : DriveRemoved)?.Invoke(this, root);
        }

        // Returns 0 without setting handled, so the message still reaches other hooks and default
        // processing.
        return 0;
    }
}
