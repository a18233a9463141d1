/*
 * Groups five asynchronous tray actions as delegates, each taking a cancellation token and
 * returning an awaitable task.
 */
using System.Threading;

namespace SolvaVia.Core.Models;

public sealed record SystemTrayCallbacks(
    Func<CancellationToken, Task> OpenAsync,
    Func<CancellationToken, Task> ToggleProtectionAsync,
    Func<CancellationToken, Task> LockNowAsync,
    Func<CancellationToken, Task> OpenSettingsAsync,
    Func<CancellationToken, Task> ExitAsync);
