/*
 * Describes the outcome of an unlock attempt as a status, the provider type involved and a
 * message. Every named factory routes through Create, which insists on message text, and most of
 * them supply a default message that callers may override.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

/// <summary>
/// Résultat d'une tentative de déverrouillage. Aucun secret n'y est conservé.
/// </summary>
public sealed record UnlockResult(
    UnlockResultStatus Status,
    AuthenticationProviderType ProviderType,
    string Message)
{
    public static UnlockResult Create(
        UnlockResultStatus status,
        AuthenticationProviderType providerType,
        string message)
    {
        // Null, empty and whitespace-only messages all throw ArgumentException, including when a
        // caller passes such a value to a factory's optional message parameter.
        if (string.IsNullOrWhiteSpace(message))
        {
            throw new ArgumentException(
                "Un resultat de deverrouillage requiert un message.",
                nameof(message));
        }

        return new UnlockResult(status, providerType, message);
    }

    /// <summary>
    /// Takes no message parameter, so this result always carries the fixed text below.
    /// </summary>
    public static UnlockResult NotImplemented(AuthenticationProviderType providerType)
        => Create(
            UnlockResultStatus.NotImplemented,
            providerType,
            "L'authentification n'est pas implementee dans la Mission 102.");

    public static UnlockResult Cancelled(
        AuthenticationProviderType providerType,
        string message = "La demande a ete annulee.")
        => Create(UnlockResultStatus.Cancelled, providerType, message);

    public static UnlockResult ProviderUnavailable(
        AuthenticationProviderType providerType,
        string message = "Le fournisseur demande n'est pas disponible.")
        => Create(UnlockResultStatus.ProviderUnavailable, providerType, message);

    public static UnlockResult Success(
        AuthenticationProviderType providerType,
        string message = "Authentification réussie.")
        => Create(UnlockResultStatus.Success, providerType, message);

    public static UnlockResult Failure(
        AuthenticationProviderType providerType,
        string message = "Mot de passe incorrect.")
        => Create(UnlockResultStatus.Failure, providerType, message);

    /// <summary>
    /// Unlike the other factories it has no default message; the caller must supply one, and Create
    /// still rejects blank text.
    /// </summary>
    public static UnlockResult LockedOut(AuthenticationProviderType providerType, string message)
        => Create(UnlockResultStatus.LockedOut, providerType, message);
}
