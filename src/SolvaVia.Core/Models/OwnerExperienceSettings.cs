/*
 * Versioned owner settings; the default uses CurrentVersion with discreet mode turned off.
 */
namespace SolvaVia.Core.Models;

public sealed record OwnerExperienceSettings(int Version, bool DiscreetModeEnabled)
{
    public const int CurrentVersion = 1;

    public static OwnerExperienceSettings CreateDefault() => new(CurrentVersion, false);
}
