/*
 * A single async call that returns a SafeTransitionResult; a flag chooses whether autostart is
 * disabled as well.
 */
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface ISafeExitCoordinator
{
    Task<SafeTransitionResult> RestoreNormalWindowsOperationAsync(
        bool disableAutostart,
        CancellationToken cancellationToken = default);
}
