/*
 * Decides whether the screen may be locked. It reads the current trust policy level, looks up that
 * level's definition and the current method availability, then returns Safe or Unsafe. The result
 * carries both the available and the required trust weight and distinct-family counts, so the
 * caller can show the gap.
 */
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Services.Unlock;

public sealed class PreLockSafetyCheck : IPreLockSafetyCheck
{
    private readonly ITrustPolicySettingsService _policySettings;
    private readonly ITrustPolicyAvailabilityService _availability;

    public PreLockSafetyCheck(
        ITrustPolicySettingsService policySettings,
        ITrustPolicyAvailabilityService availability)
    {
        _policySettings = policySettings;
        _availability = availability;
    }

    public PreLockSafetyResult Evaluate()
    {
        // The level is read once, so the definition, the availability test and the reported level
        // all refer to the same level even if settings change meanwhile.
        var level = _policySettings.CurrentLevel;
        var definition = TrustPolicyDefinition.For(level);
        var availability = _availability.GetAvailability();

        // The decision rests only on availability.IsAvailable(level). The definition's required
        // values are passed along for reporting and are not compared here.
        return availability.IsAvailable(level)
            ? PreLockSafetyResult.Safe(
                level,
                availability.AvailableTrustWeight,
                definition.RequiredTrust,
                availability.AvailableDistinctFamilies,
                definition.RequiredDistinctFamilies)
            : PreLockSafetyResult.Unsafe(
                level,
                availability.AvailableTrustWeight,
                definition.RequiredTrust,
                availability.AvailableDistinctFamilies,
                definition.RequiredDistinctFamilies,
                "SolvaVia ne peut pas verrouiller l'écran avec la configuration actuelle, car aucune "
                + "combinaison de déverrouillage suffisante n'est disponible. Ouvrez Paramètres → Sécurité "
                + "pour ajouter une méthode de déverrouillage ou choisir un niveau de protection adapté.");
    }
}
