/*
 * Reports whether locking is safe, along with the policy level and the available and required
 * trust weight and distinct family counts behind that verdict. Only the Safe status makes
 * IsSafeToLock true. Safe results carry an empty message, and Unsafe results carry the message the
 * caller passes in.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

public sealed record PreLockSafetyResult(
    PreLockSafetyStatus Status,
    TrustPolicyLevel Level,
    int AvailableTrustWeight,
    int RequiredTrustWeight,
    int AvailableDistinctFamilies,
    int RequiredDistinctFamilies,
    string Message)
{
    /// <summary>
    /// Fixed message used by Unknown when the check could not be completed, asking the user to try
    /// again.
    /// </summary>
    public const string UnknownMessage =
        "SolvaVia n'a pas pu vérifier que le verrouillage peut être récupéré en toute sécurité. Réessayez.";

    public bool IsSafeToLock => Status == PreLockSafetyStatus.Safe;

    public static PreLockSafetyResult Safe(
        TrustPolicyLevel level,
        int availableWeight,
        int requiredWeight,
        int availableFamilies,
        int requiredFamilies) =>
        new(
            PreLockSafetyStatus.Safe,
            level,
            availableWeight,
            requiredWeight,
            availableFamilies,
            requiredFamilies,
            string.Empty);

    public static PreLockSafetyResult Unsafe(
        TrustPolicyLevel level,
        int availableWeight,
        int requiredWeight,
        int availableFamilies,
        int requiredFamilies,
        string message) =>
        new(
            PreLockSafetyStatus.Unsafe,
            level,
            availableWeight,
            requiredWeight,
            availableFamilies,
            requiredFamilies,
            message);

    /// <summary>
    /// Unknown sets all four counts to zero, so only its status and level carry meaning and the
    /// zeros are not a measured shortfall.
    /// </summary>
    public static PreLockSafetyResult Unknown(TrustPolicyLevel level) =>
        new(
            PreLockSafetyStatus.Unknown,
            level,
            0,
            0,
            0,
            0,
            UnknownMessage);
}
