/*
 * A single cancellable async call that yields a ShutdownAuthorizationResult.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Interfaces;

public interface IShutdownAuthorizationService
{
    Task<ShutdownAuthorizationResult> AuthorizeAsync(CancellationToken cancellationToken = default);
}
