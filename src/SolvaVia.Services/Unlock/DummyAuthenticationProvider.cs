/*
 * Acts as a Password-typed provider that is always available and answers every valid request with
 * a NotImplemented result, so nothing is ever unlocked through it.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Services.Unlock;

public sealed class DummyAuthenticationProvider : IAuthenticationProvider
{
    public AuthenticationProviderType ProviderType => AuthenticationProviderType.Password;

    public bool IsAvailable => true;

    public Task<UnlockResult> AuthenticateAsync(UnlockRequest request, CancellationToken cancellationToken = default)
    {
        // A null request or an already-cancelled token throws before any result is produced.
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(UnlockResult.NotImplemented(ProviderType));
    }
}
