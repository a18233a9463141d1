/*
 * Runs window operations on a host one at a time through a single-permit semaphore. Open requests
 * are refused, returning false, while the host reports an active overlay. Hide, recover and
 * close-all pass straight to the host under the same gate. Disposal closes every host window once
 * under that gate, and calls that get past the gate after it has finished throw
 * ObjectDisposedException.
 */
namespace SolvaVia.Services.Lifetime;

using SolvaVia.Core.Interfaces;

public sealed class ApplicationWindowCoordinator : IApplicationWindowCoordinator, IAsyncDisposable
{
    private readonly IApplicationWindowHost _host;
    /// <summary>
    /// The permit is held across each awaited host call, so the host must not call back into this
    /// coordinator from inside those calls, or that call waits forever.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _disposeSync = new();
    /// <summary>
    /// Holds the first disposal run so that repeated or concurrent DisposeAsync calls all await
    /// that same run.
    /// </summary>
    private Task? _disposeTask;
    private bool _isDisposed;

    public ApplicationWindowCoordinator(IApplicationWindowHost host)
    {
        _host = host;
    }

    public bool IsOverlayActive => _host.IsOverlayActive;

    public Task<bool> OpenMainAsync(CancellationToken cancellationToken = default) =>
        ExecuteOpenAsync(_host.ShowMainAsync, cancellationToken);

    public Task<bool> OpenSettingsAsync(CancellationToken cancellationToken = default) =>
        ExecuteOpenAsync(_host.ShowSettingsAsync, cancellationToken);

    public Task<bool> OpenChangePasswordAsync(CancellationToken cancellationToken = default) =>
        ExecuteOpenAsync(_host.ShowChangePasswordAsync, cancellationToken);

    public async Task HideMainAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked inside the gate because the flag is written only while the gate is held.
            ThrowIfDisposed();
            await _host.HideMainAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<bool> RecoverAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfDisposed();
            return await _host.RecoverAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task CloseAllAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfDisposed();
            await _host.CloseAllAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        Task task;
        lock (_disposeSync)
        {
            // The ??= under the lock means only the first caller starts DisposeCoreAsync, and
            // later callers get the same task.
            _disposeTask ??= DisposeCoreAsync();
            task = _disposeTask;
        }

        await task.ConfigureAwait(false);
    }

    /// <summary>
    /// The shared path for the three open methods: it takes the gate, checks disposal and the
    /// overlay, then runs the given host show action with the caller's token.
    /// </summary>
    private async Task<bool> ExecuteOpenAsync(Func<CancellationToken, Task> action, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfDisposed();
            // False means nothing was shown. True means the host action completed.
            if (_host.IsOverlayActive) return false;
            await action(cancellationToken).ConfigureAwait(false);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_isDisposed, this);
    }

    private async Task DisposeCoreAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_isDisposed) return;
            // CancellationToken.None, so closing the windows during disposal cannot be cancelled.
            await _host.CloseAllAsync(CancellationToken.None).ConfigureAwait(false);
            // Set only after CloseAllAsync returns. If it throws, the flag stays false, the
            // semaphore is not disposed, and the cached faulted task makes every later
            // DisposeAsync rethrow.
            _isDisposed = true;
        }
        finally
        {
            _gate.Release();
        }

        // The semaphore is disposed after the finally block has released it, not before the
        // release.
        _gate.Dispose();
    }
}
