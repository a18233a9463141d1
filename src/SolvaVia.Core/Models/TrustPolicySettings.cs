using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

/// <summary>
/// Paramètres persistés de politique de confiance, versionnés de manière explicite.
/// </summary>
public sealed record TrustPolicySettings(
    int Version,
    TrustPolicyLevel Level)
{
    public const int CurrentVersion = 1;

    /// <summary>
    /// Starts at the current schema version and the Standard level.
    /// </summary>
    public static TrustPolicySettings CreateDefault()
        => new(CurrentVersion, TrustPolicyLevel.Standard);
}
