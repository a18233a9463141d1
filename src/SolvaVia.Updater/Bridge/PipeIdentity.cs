using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SolvaVia.Updater.Bridge;

/// <summary>The handoff request the app sends the UpdateHost as one JSON line.</summary>
public sealed record ApplyRequest(string JobId, string CurrentVersion, string NextVersion);

/// <summary>Which process sits at the other end of a named pipe (kernel32, Windows Vista and later).</summary>
public static class PipeIdentity
{
    /// <summary>
    /// True only when the kernel call succeeds and reports exactly this process id; a failed call
    /// counts as a mismatch.
    /// </summary>
    public static bool IsServer(NamedPipeClientStream pipe, int processId) =>
        GetNamedPipeServerProcessId(pipe.SafePipeHandle, out uint id) && id == (uint)processId;

    /// <summary>
    /// Same rule for the client end: a failed call and a different id both give false.
    /// </summary>
    public static bool IsClient(NamedPipeServerStream pipe, int processId) =>
        GetNamedPipeClientProcessId(pipe.SafePipeHandle, out uint id) && id == (uint)processId;

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint serverProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);
}
