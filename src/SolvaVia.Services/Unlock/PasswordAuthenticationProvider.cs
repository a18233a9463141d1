/*
 * Unlocks with the local password by passing the request's credential to the credential engine and
 * translating each verification status into an UnlockResult with a French user message.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Services.Unlock;

public sealed class PasswordAuthenticationProvider : IAuthenticationProvider
{
    private readonly ICredentialEngine _credentialEngine;

    public PasswordAuthenticationProvider(ICredentialEngine credentialEngine)
    {
        _credentialEngine = credentialEngine;
    }

    public AuthenticationProviderType ProviderType => AuthenticationProviderType.Password;

    /// <summary>
    /// Availability is constant. A missing password shows up only at authentication, through the
    /// NotInitialized status.
    /// </summary>
    public bool IsAvailable => true;

    public async Task<UnlockResult> AuthenticateAsync(UnlockRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var verification = await _credentialEngine.VerifyAsync(request.Credential, cancellationToken)
            .ConfigureAwait(false);

        // For a temporary block, the wait is rounded up to whole seconds with a minimum of 1.
        // Example: RetryAfter 2.3 s → Ceiling 3 → "3 seconde(s)", and 0 s gives 1. Any status not
        // listed falls through to "secure storage unavailable".
        return verification.Status switch
        {
            CredentialVerificationStatus.Success => UnlockResult.Success(ProviderType, "Authentification réussie."),
            CredentialVerificationStatus.InvalidPassword => UnlockResult.Failure(ProviderType, "Mot de passe incorrect."),
            CredentialVerificationStatus.TemporarilyBlocked => UnlockResult.LockedOut(
                ProviderType,
                $"Réessayez dans {Math.Max(1, Math.Ceiling(verification.RetryAfter.TotalSeconds)):0} seconde(s)."),
            CredentialVerificationStatus.Cancelled => UnlockResult.Cancelled(ProviderType, "La demande a ete annulee."),
            CredentialVerificationStatus.NotInitialized => UnlockResult.ProviderUnavailable(
                ProviderType,
                "Aucun mot de passe n'est configuré."),
            CredentialVerificationStatus.UnsupportedVersion => UnlockResult.ProviderUnavailable(
                ProviderType,
                "La version de l'identifiant n'est pas prise en charge."),
            _ => UnlockResult.ProviderUnavailable(ProviderType, "Le stockage sécurisé est indisponible.")
        };
    }
}
