/*
 * Five levels from Disabled at 0 to Ultra at 4; since Disabled is 0, default(AmbientVisualPreset)
 * is Disabled.
 */
namespace SolvaVia.Core.Models;

public enum AmbientVisualPreset
{
    Disabled = 0,
    Light = 1,
    Moderate = 2,
    High = 3,
    Ultra = 4
}
