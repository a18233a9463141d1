/*
 * Pairs an AmbientVisualPreset with its description and shows it by Label.
 */
using SolvaVia.Core.Models;

namespace SolvaVia.UI.Settings;

public sealed record AmbientPresetOption(AmbientVisualPreset Value, string Label, string Description)
{
    public override string ToString() => Label;
}
