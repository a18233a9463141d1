/*
 * Routes an unlock request to the provider registered for its type and turns each outcome into an
 * UnlockResult instead of letting an exception escape. The constructor indexes providers by
 * ProviderType, rejecting null entries and duplicate types. AuthenticateAsync admits one request
 * at a time through an interlocked flag, which IsProcessing exposes. A concurrent call returns
 * Cancelled at once.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Services.Unlock;

public sealed class UnlockController : IUnlockController
{
    private readonly IReadOnlyDictionary<AuthenticationProviderType, IAuthenticationProvider> _providers;
    /// <summary>
    /// The flag is 1 while a request runs and 0 otherwise. It is touched only through Interlocked
    /// and Volatile, so other threads see the current value.
    /// </summary>
    private int _isProcessing;

    public UnlockController(IEnumerable<IAuthenticationProvider> providers)
    {
        ArgumentNullException.ThrowIfNull(providers);

        var providerArray = providers.ToArray();
        if (providerArray.Any(provider => provider is null))
        {
            throw new ArgumentException("Un fournisseur ne peut pas etre nul.", nameof(providers));
        }

        // ToDictionary throws ArgumentException on a duplicate key. It is rethrown with a clearer
        // message and the original kept as the inner exception.
        try
        {
            _providers = providerArray.ToDictionary(provider => provider.ProviderType);
        }
        catch (ArgumentException exception)
        {
            throw new ArgumentException("Un seul fournisseur peut etre enregistre par type.", nameof(providers), exception);
        }
    }

    public bool IsProcessing => Volatile.Read(ref _isProcessing) == 1;

    public async Task<UnlockResult> AuthenticateAsync(
        UnlockRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Atomically sets 0 to 1. A caller that loses returns before the try, so its finally never
        // clears the flag held by the running request.
        if (Interlocked.CompareExchange(ref _isProcessing, 1, 0) != 0)
        {
            return UnlockResult.Cancelled(request.ProviderType, "Une demande de deverrouillage est deja en cours.");
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Both an unregistered type and a registered but unavailable provider give the same
            // result.
            if (!_providers.TryGetValue(request.ProviderType, out var provider) || !provider.IsAvailable)
            {
                return UnlockResult.ProviderUnavailable(
                    request.ProviderType,
                    "Le fournisseur demande n'est pas disponible.");
            }

            var result = await provider.AuthenticateAsync(request, cancellationToken).ConfigureAwait(false);

            // A result tagged with another provider type is replaced, so callers can rely on the
            // returned ProviderType matching the request.
            return result.ProviderType == request.ProviderType
                ? result
                : UnlockResult.ProviderUnavailable(
                    request.ProviderType,
                    "Le fournisseur a retourne un resultat incompatible.");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation of the caller's token lands here. An OperationCanceledException
            // raised while that token is not cancelled falls to the general catch instead.
            return UnlockResult.Cancelled(request.ProviderType, "La demande a ete annulee.");
        }
        catch (Exception exception)
        {
            // The message carries only the exception type name, e.g. "(TimeoutException)".
            return UnlockResult.ProviderUnavailable(
                request.ProviderType,
                $"Le fournisseur est indisponible ({exception.GetType().Name}).");
        }
        finally
        {
            // Runs on every path after the flag was taken, including early returns and caught
            // exceptions, so the next request can start.
            Volatile.Write(ref _isProcessing, 0);
        }
    }
}
