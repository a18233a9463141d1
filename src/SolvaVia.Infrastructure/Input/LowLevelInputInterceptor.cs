using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Infrastructure.Input;

/// <summary>
/// Low-level keyboard and mouse hooks (WH_KEYBOARD_LL, WH_MOUSE_LL) on a dedicated thread with
/// its own message loop. Each input is put to the gate: forwarded, held back, or held back with a
/// lock signal. A failing callback forwards the input and reports HookFailure; a loop that ends
/// without being asked reports InterceptorStopped, so the coordinator can fail open.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class LowLevelInputInterceptor : IInputInterceptor
{
    private const int WhKeyboardLl = 13;
    private const int WhMouseLl = 14;
    private const uint WmQuit = 0x0012;
    private const uint WmUser = 0x0400;
    private const uint LlkhfInjected = 0x10;
    private const uint LlkhfAltDown = 0x20;
    private const uint LlmhfInjected = 0x01;
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(5);

    private readonly IInputGate _gate;
    private readonly IInputSignalChannel _channel;
    /// <summary>
    /// The delegates are kept in fields so the GC cannot collect them while the native hooks still
    /// point at them.
    /// </summary>
    private readonly HookProc _keyboardProc;
    private readonly HookProc _mouseProc;
    private readonly object _sync = new();
    private Thread? _thread;
    private uint _threadId;
    private nint _keyboardHook;
    private nint _mouseHook;
    /// <summary>
    /// This is set on the caller's thread and read in the hook thread's finally block, which
    /// decides whether InterceptorStopped is reported.
    /// </summary>
    private volatile bool _stopping;
    private bool _isDisposed;

    public LowLevelInputInterceptor(IInputGate gate, IInputSignalChannel channel)
    {
        _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));
        _keyboardProc = KeyboardCallback;
        _mouseProc = MouseCallback;
    }

    private delegate nint HookProc(int code, nint wParam, nint lParam);

    public bool IsInstalled
    {
        get
        {
            lock (_sync) return _thread is not null;
        }
    }

    public void Install()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_isDisposed, this);
            if (_thread is not null) return;
            _stopping = false;
            var installError = 0;
            using var ready = new ManualResetEventSlim();
            // installError is written on the hook thread before ready.Set and read only after
            // ready.Wait returns, so the event orders the access.
            var thread = new Thread(() => RunHookLoop(ready, error => installError = error))
            {
                IsBackground = true,
                Name = "SolvaVia input hooks",
            };
            thread.Start();
            // This blocks until both hooks are in place or one has failed. _sync is held the whole
            // time, so Install and Uninstall cannot interleave.
            ready.Wait();
            if (installError != 0)
            {
                // On failure the thread has already unhooked and is returning, so Join only waits
                // for it to end.
                thread.Join(StopTimeout);
                throw new Win32Exception(installError);
            }

            _thread = thread;
        }
    }

    public void Uninstall()
    {
        lock (_sync)
        {
            if (_thread is null) return;
            // Set before WM_QUIT is posted, so the loop's finally block treats the exit as
            // requested and writes no InterceptorStopped.
            _stopping = true;
            PostThreadMessageW(_threadId, WmQuit, 0, 0);
            // If the thread does not end within 5 s, the reference is dropped anyway and a later
            // Install starts a new thread.
            _thread.Join(StopTimeout);
            _thread = null;
        }
    }

    public void Dispose()
    {
        Uninstall();
        lock (_sync) _isDisposed = true;
    }

    private void RunHookLoop(ManualResetEventSlim ready, Action<int> reportInstall)
    {
        // This is stored before ready.Set, so Uninstall, reachable only after Install returns,
        // posts to this thread.
        _threadId = GetCurrentThreadId();
        // Peeking creates this thread's message queue. Without a queue, the WM_QUIT posted by
        // Uninstall would have nowhere to go.
        PeekMessageW(out _, 0, WmUser, WmUser, 0);
        var module = GetModuleHandleW(null);
        // Low-level hook callbacks run on the installing thread through its message loop. The
        // hooks must be set here, and the loop must keep pumping or input stalls.
        _keyboardHook = SetWindowsHookExW(WhKeyboardLl, _keyboardProc, module, 0);
        var error = _keyboardHook == 0 ? Marshal.GetLastPInvokeError() : 0;
        // The mouse hook is tried only if the keyboard hook succeeded. On either failure Unhook
        // removes whatever was installed.
        _mouseHook = error == 0 ? SetWindowsHookExW(WhMouseLl, _mouseProc, module, 0) : 0;
        if (error == 0 && _mouseHook == 0) error = Marshal.GetLastPInvokeError();
        if (error != 0)
        {
            Unhook();
            reportInstall(error);
            ready.Set();
            return;
        }

        ready.Set();
        try
        {
            // GetMessageW returns 0 on WM_QUIT and -1 on error, and both end the loop. The
            // callbacks run from inside this call.
            while (GetMessageW(out _, 0, 0, 0) > 0)
            {
            }
        }
        finally
        {
            Unhook();
            if (!_stopping)
                _channel.TryWrite(new InputEngineSignal(InputEngineSignalKind.InterceptorStopped, DateTimeOffset.UtcNow));
        }
    }

    private void Unhook()
    {
        if (_keyboardHook != 0) UnhookWindowsHookEx(_keyboardHook);
        if (_mouseHook != 0) UnhookWindowsHookEx(_mouseHook);
        _keyboardHook = 0;
        _mouseHook = 0;
    }

    private nint KeyboardCallback(int code, nint wParam, nint lParam)
    {
        // A negative code must be passed on untouched.
        if (code < 0) return CallNextHookEx(_keyboardHook, code, wParam, lParam);
        var message = (uint)wParam;
        // KBDLLHOOKSTRUCT holds vkCode at offset 0 and flags at offset 8, after scanCode.
        var virtualKey = (uint)Marshal.ReadInt32(lParam, 0);
        var flags = (uint)Marshal.ReadInt32(lParam, 8);
        var kind = message switch
        {
            0x0100 => InputSignalKind.KeyboardKeyDown,
            0x0101 => InputSignalKind.KeyboardKeyUp,
            0x0104 => InputSignalKind.SystemKeyDown,
            0x0105 => InputSignalKind.SystemKeyUp,
            _ => InputSignalKind.Unknown,
        };
        var signal = new InputSignal(
            kind,
            DateTimeOffset.UtcNow,
            message,
            (flags & LlkhfInjected) != 0,
            IsSystemShortcut(virtualKey, (flags & LlkhfAltDown) != 0),
            virtualKey);
        return Decide(signal, _keyboardHook, code, wParam, lParam);
    }

    private nint MouseCallback(int code, nint wParam, nint lParam)
    {
        if (code < 0) return CallNextHookEx(_mouseHook, code, wParam, lParam);
        var message = (uint)wParam;
        // In MSLLHOOKSTRUCT, the 8-byte point is followed by mouseData at 8 and flags at 12.
        var flags = (uint)Marshal.ReadInt32(lParam, 12);
        var kind = message switch
        {
            0x0200 => InputSignalKind.MouseMove,
            0x0201 or 0x0204 or 0x0207 or 0x020B => InputSignalKind.MouseButtonDown,
            0x0202 or 0x0205 or 0x0208 or 0x020C => InputSignalKind.MouseButtonUp,
            0x020A or 0x020E => InputSignalKind.MouseWheel,
            _ => InputSignalKind.Unknown,
        };
        return Decide(
            new InputSignal(kind, DateTimeOffset.UtcNow, message, (flags & LlmhfInjected) != 0),
            _mouseHook, code, wParam, lParam);
    }

    private nint Decide(InputSignal signal, nint hook, int code, nint wParam, nint lParam)
    {
        try
        {
            switch (_gate.Evaluate(signal))
            {
                case InputDecision.Suppress:
                    // Returning nonzero without calling CallNextHookEx swallows the input.
                    return 1;
                case InputDecision.TriggerLock:
                    if (_channel.TryWrite(new InputEngineSignal(InputEngineSignalKind.TriggerLock, signal.Timestamp)))
                        return 1;
                    // If the lock signal cannot be queued, the input is forwarded and the gate
                    // fails open rather than holding input with no lock coming.
                    _gate.EnterFailOpen();
                    break;
            }
        }
        catch (Exception exception)
        {
            // Any exception from the gate or the channel fails open, is reported by type name
            // only, and the input is forwarded.
            _gate.EnterFailOpen();
            _channel.TryWrite(new InputEngineSignal(
                InputEngineSignalKind.HookFailure, DateTimeOffset.UtcNow, exception.GetType().Name));
        }

        return CallNextHookEx(hook, code, wParam, lParam);
    }

    // Keys that leave the lock screen or reach the shell: the Windows and menu keys, anything
    // pressed with a Windows key held, Alt+Tab/Esc/F4/Space and Ctrl+Esc (Start, Task Manager).
    private static bool IsSystemShortcut(uint virtualKey, bool altDown)
    {
        const uint tab = 0x09, space = 0x20, escape = 0x1B, f4 = 0x73, leftWin = 0x5B, rightWin = 0x5C, apps = 0x5D;
        if (virtualKey is leftWin or rightWin or apps) return true;
        // This reads the live key state, so any key pressed while a Windows key is held counts as
        // a shortcut.
        if (IsDown(leftWin) || IsDown(rightWin)) return true;
        if (altDown && virtualKey is tab or escape or f4 or space) return true;
        // 0x11 is the Ctrl key, so this catches Ctrl+Esc.
        return virtualKey == escape && IsDown(0x11);
    }

    /// <summary>
    /// The high bit 0x8000 is set while the key is down at the moment of the call.
    /// </summary>
    private static bool IsDown(uint virtualKey) => (GetAsyncKeyState((int)virtualKey) & 0x8000) != 0;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookExW(int idHook, HookProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern int GetMessageW(out NativeMessage lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PeekMessageW(out NativeMessage lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PostThreadMessageW(uint idThread, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string? lpModuleName);

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeMessage
    {
        public nint Hwnd;
        public uint Message;
        public nint WParam;
        public nint LParam;
        public uint Time;
        public int PointX;
        public int PointY;
        public uint Private;
    }
}
