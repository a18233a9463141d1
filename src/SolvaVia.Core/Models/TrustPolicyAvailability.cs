/*
 * Holds a snapshot of how usable the authentication factor families are for judging trust policy
 * levels: a summed trust weight, a count of distinct families, a yes/no map per level, and two
 * optional family lists. Callers ask IsAvailable for a level, and Registered and AvailableNow give
 * non-null views of the optional lists.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

/// <summary>
/// Observation consolidée des familles présentes et réellement utilisables pour évaluer
/// une politique, sans qu'aucune prétention de suffisance ne transite par une dépendance plateforme.
/// </summary>
public sealed record TrustPolicyAvailability
{
    public TrustPolicyAvailability(
        int AvailableTrustWeight,
        int AvailableDistinctFamilies,
        IReadOnlyDictionary<TrustPolicyLevel, bool> LevelAvailability,
        IReadOnlyCollection<AuthenticationFactorFamily>? RegisteredFamilies = null,
        IReadOnlyCollection<AuthenticationFactorFamily>? AvailableNowFamilies = null)
    {
        this.AvailableTrustWeight = AvailableTrustWeight;
        this.AvailableDistinctFamilies = AvailableDistinctFamilies;
        this.LevelAvailability = LevelAvailability;
        this.RegisteredFamilies = RegisteredFamilies;
        this.AvailableNowFamilies = AvailableNowFamilies;
    }

    public int AvailableTrustWeight { get; init; }

    public int AvailableDistinctFamilies { get; init; }

    public IReadOnlyDictionary<TrustPolicyLevel, bool> LevelAvailability { get; init; }

    public IReadOnlyCollection<AuthenticationFactorFamily>? RegisteredFamilies { get; init; }

    public IReadOnlyCollection<AuthenticationFactorFamily>? AvailableNowFamilies { get; init; }

    /// <summary>
    /// Falls back to an empty collection when the optional list was left null, so callers can
    /// enumerate without null checks while RegisteredFamilies keeps the raw value.
    /// </summary>
    public IReadOnlyCollection<AuthenticationFactorFamily> Registered => RegisteredFamilies ?? [];

    public IReadOnlyCollection<AuthenticationFactorFamily> AvailableNow => AvailableNowFamilies ?? [];

    /// <summary>
    /// A level missing from the map counts as unavailable, the same as an explicit false; for
    /// example, a map holding only Standard = true gives false for Enhanced.
    /// </summary>
    public bool IsAvailable(TrustPolicyLevel level)
        => LevelAvailability.TryGetValue(level, out var available) && available;
}
