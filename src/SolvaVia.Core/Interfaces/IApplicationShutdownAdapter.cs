using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Interfaces;

/// <summary>
/// Strictly named operations used by the future WinUI shell. Method names are
/// intentionally not Close, Destroy or Exit to prevent confusing overlay closure
/// with application exit.
/// </summary>
public interface IApplicationShutdownAdapter
{
    /// <summary>
    /// Used only for a manual, non-authorized exit. Session-ending callbacks
    /// must not call this because no modal UI is allowed then.
    /// </summary>
    Task<bool> ConfirmExitAsync(CancellationToken cancellationToken = default);


    /// <summary>
    /// Current owner authorization used only before manual and automatic exit.
    /// The host must not blindly fail open when Windows provides no UI.
    /// </summary>
    Task<ShutdownAuthorizationResult> AuthorizeExitAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Teardown is split per resource. Only ShutdownApplicationAsync is named for ending the
    /// application, so stopping protection or closing windows never means exit.
    /// </summary>
    Task StopProtectionAsync(CancellationToken cancellationToken = default);
    Task CloseWindowsAsync(CancellationToken cancellationToken = default);
    Task DisposeTrayAsync(CancellationToken cancellationToken = default);
    Task ShutdownApplicationAsync(CancellationToken cancellationToken = default);
}
