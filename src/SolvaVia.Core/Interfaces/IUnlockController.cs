/*
 * Authenticates an UnlockRequest asynchronously into an UnlockResult; IsProcessing exposes a busy
 * flag.
 */
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface IUnlockController
{
    bool IsProcessing { get; }

    Task<UnlockResult> AuthenticateAsync(UnlockRequest request, CancellationToken cancellationToken = default);
}
