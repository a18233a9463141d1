namespace SolvaVia.Core.Interfaces;

/// <summary>
/// WinUI-free factory/owner interface. The future WinUI host implements this
/// interface and is the only assembly that instantiates concrete windows.
/// </summary>
public interface IApplicationWindowHost
{
    bool IsOverlayActive { get; }

    /// <summary>
    /// The tokens are required here, while the coordinator's are optional. Only RecoverAsync
    /// returns a bool.
    /// </summary>
    Task ShowMainAsync(CancellationToken cancellationToken);
    Task HideMainAsync(CancellationToken cancellationToken);
    Task ShowSettingsAsync(CancellationToken cancellationToken);
    Task ShowChangePasswordAsync(CancellationToken cancellationToken);
    Task<bool> RecoverAsync(CancellationToken cancellationToken);
    Task CloseAllAsync(CancellationToken cancellationToken);
}
