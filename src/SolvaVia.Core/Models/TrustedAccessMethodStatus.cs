using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

/// <summary>
/// Etat intelligible d'un type de reprise "forte" independamment d'un appareil
/// precis.
/// </summary>
/// <param name="Kind">Type de reprise concerne</param>
/// <param name="IsConfigured">Ce type est-il configure ?</param>
/// <param name="IsCurrentlyUsable"><see langword="true"/> = un appareil de confiance eligible peut le debloquer maintenant</param>
/// <param name="Message">Phrase intelligible de l'etat (jamais de chiffres techniques)</param>
/// <param name="AssociatedDeviceIds">Appareils par lesquels on peut en jouir, vide pour un mot de passe</param>
public sealed record TrustedAccessMethodStatus(
    TrustedAccessMethodKind Kind,
    bool IsConfigured,
    bool IsCurrentlyUsable,
    string Message,
    IReadOnlyList<Guid> AssociatedDeviceIds);
