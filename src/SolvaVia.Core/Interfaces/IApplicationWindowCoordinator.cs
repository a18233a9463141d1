namespace SolvaVia.Core.Interfaces;

/// <summary>
/// Central entry point for application windows. Callers must not instantiate or
/// reference individual WinUI windows directly.
/// </summary>
public interface IApplicationWindowCoordinator : IAsyncDisposable
{
    bool IsOverlayActive { get; }

    /// <summary>
    /// Unlike the host's Show methods, which return no result, the Open methods here return a bool
    /// outcome.
    /// </summary>
    Task<bool> OpenMainAsync(CancellationToken cancellationToken = default);
    Task HideMainAsync(CancellationToken cancellationToken = default);
    Task<bool> OpenSettingsAsync(CancellationToken cancellationToken = default);
    Task<bool> OpenChangePasswordAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Same signature as IApplicationWindowHost.RecoverAsync, except that the token is optional
    /// here.
    /// </summary>
    Task<bool> RecoverAsync(CancellationToken cancellationToken = default);
    Task CloseAllAsync(CancellationToken cancellationToken = default);
}
