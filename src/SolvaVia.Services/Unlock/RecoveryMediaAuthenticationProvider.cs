/*
 * Unlocks with registered recovery media. Availability requires at least one Active medium in the
 * recovery service's list, and verification is delegated to ValidateAnyAsync, whose outcome and
 * expected exceptions map to UnlockResult values.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Services.Unlock;

public sealed class RecoveryMediaAuthenticationProvider : IAuthenticationProvider
{
    private readonly IRecoveryMediaService _recoveryMediaService;

    public RecoveryMediaAuthenticationProvider(IRecoveryMediaService recoveryMediaService)
    {
        _recoveryMediaService = recoveryMediaService;
    }

    public AuthenticationProviderType ProviderType => AuthenticationProviderType.RecoveryMedia;

    /// <summary>
    /// Only the registration status is checked here. Whether a medium is actually inserted is left
    /// to ValidateAnyAsync.
    /// </summary>
    public bool IsAvailable => _recoveryMediaService.Media.Any(media => media.Status == RecoveryMediaStatus.Active);

    public async Task<UnlockResult> AuthenticateAsync(UnlockRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A request for another provider type is answered as "provider unavailable", not as a
        // failed attempt.
        if (request.ProviderType != ProviderType)
        {
            return UnlockResult.ProviderUnavailable(
                ProviderType,
                "La demande ne cible pas un support de récupération.");
        }

        if (!IsAvailable)
        {
            return UnlockResult.ProviderUnavailable(
                ProviderType,
                "Aucun support de récupération actif n'est enregistré.");
        }

        try
        {
            // The service's message is passed through unchanged for both success and failure.
            var result = await _recoveryMediaService.ValidateAnyAsync(cancellationToken).ConfigureAwait(false);
            return result.Succeeded
                ? UnlockResult.Success(ProviderType, result.Message)
                : UnlockResult.Failure(ProviderType, result.Message);
        }
        catch (OperationCanceledException)
        {
            // Cancellation thrown during validation becomes a Cancelled result.
            return UnlockResult.Cancelled(ProviderType, "Vérification annulée.");
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            // Only InvalidOperationException and ArgumentException become a failure; other
            // exceptions propagate to the caller.
            return UnlockResult.Failure(
                ProviderType,
                "Impossible de vérifier ce support. SolvaVia reste verrouillé.");
        }
    }
}
