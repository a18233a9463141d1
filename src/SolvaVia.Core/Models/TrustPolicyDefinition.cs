/*
 * Maps each trust policy level to fixed requirements: a minimum trust total and a minimum number
 * of distinct authentication families.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

/// <summary>
/// Exigences immuables associées à un niveau de politique de confiance.
/// </summary>
public sealed record TrustPolicyDefinition(
    TrustPolicyLevel Level,
    int RequiredTrust,
    int RequiredDistinctFamilies)
{
    /// <summary>
    /// Requirements grow with the level: Standard needs 2 and 1, Enhanced 4 and 2, Maximum 6 and 3.
    /// Any other enum value, such as an undefined cast, throws rather than getting a default.
    /// </summary>
    public static TrustPolicyDefinition For(TrustPolicyLevel level)
        => level switch
        {
            TrustPolicyLevel.Standard => new TrustPolicyDefinition(TrustPolicyLevel.Standard, 2, 1),
            TrustPolicyLevel.Enhanced => new TrustPolicyDefinition(TrustPolicyLevel.Enhanced, 4, 2),
            TrustPolicyLevel.Maximum => new TrustPolicyDefinition(TrustPolicyLevel.Maximum, 6, 3),
            _ => throw new ArgumentOutOfRangeException(nameof(level), level, "Niveau de politique de confiance inconnu.")
        };
}
